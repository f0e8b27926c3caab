/*
 * Shows one test case in a modal window: its header and run access, authored steps, review
 * history, attachments and comments. Each part is fetched through the shared ApiClient and turned
 * into the view models that the XAML binds to. Open builds the window and blocks in ShowDialog,
 * and loading starts from the Loaded event. The detail request must succeed before attachments and
 * comments are requested. Running the case goes through RunnerWindow, then everything is reloaded
 * and a flag records the run, which Open returns to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// Evidence viewer: what a case does, its full history, and — if the user can
/// run it — a launch button that opens the interactive runner window.
/// </summary>
public partial class CaseDetailWindow : Window
{
    private readonly ApiClient _api = ApiClient.Instance;
    private readonly int _featureId;
    /// <summary>
    /// Set only after a run reports that it executed, and read by Open once the dialog has closed.
    /// </summary>
    private bool _ranSomething;

    private CaseDetailWindow(int featureId)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _featureId = featureId;
        // Loading waits for Loaded so the named elements exist; an exception in this async lambda
        // surfaces on the dispatcher.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Shows the window modally; returns whether the user ran the case.</summary>
    public static bool Open(Window? owner, int featureId)
    {
        var win = new CaseDetailWindow(featureId);
        // The owner is used only once it is loaded; otherwise the dialog centres on the screen.
        if (owner != null && owner.IsLoaded) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
        // ShowDialog has returned by this point, so this is the flag's final value.
        return win._ranSomething;
    }

    // ── Loading ──────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Both indicators are reset because LoadAsync also runs again after a run.
        BusyText.Visibility  = Visibility.Visible;
        ErrorBox.Visibility  = Visibility.Collapsed;

        var detail = await _api.FeatureDetailAsync(_featureId);
        // On failure the API's error text is shown and none of the sections are rendered.
        if (!detail.Ok)
        {
            BusyText.Visibility = Visibility.Collapsed;
            ErrorText.Text      = detail.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        var d = detail.Data;
        BusyText.Visibility = Visibility.Collapsed;

        RenderHeader(d);
        RenderSteps(d.Feature);
        RenderHistory(d);
        // Attachments and comments use separate requests, awaited one after the other; if either
        // fails, only that section stays hidden.
        await RenderAttachmentsAsync();
        await RenderCommentsAsync();
    }

    private void RenderHeader(FeatureDetail detail)
    {
        var f = detail.Feature;
        // Fallback when the returned feature has no positive Id: the number is built from the
        // requested id, so 7 gives TC-0007.
        var tc = f.Id > 0 ? f.TcNo : $"TC-{_featureId:D4}";
        TcText.Text = tc;
        // The window title pairs the case number with the name, cut by Format.Ellipsis to 60.
        Title       = $"{tc} · {Format.Ellipsis(f.Name, 60)}";

        NameText.Text = string.IsNullOrWhiteSpace(f.Name) ? "(untitled case)" : f.Name;

        // A blank priority is shown as P2, and the same value picks the brush for both the text
        // and the pill border.
        var priority = string.IsNullOrWhiteSpace(f.Priority) ? "P2" : f.Priority;
        PriorityText.Text       = priority;
        PriorityText.Foreground       = Palette.ForPriority(priority);
        PriorityPill.BorderBrush      = Palette.ForPriority(priority);

        var status = detail.CurrentStatus;
        StatusText.Text         = Palette.StatusLabel(status);
        StatusText.Foreground         = Palette.ForStatus(status);
        StatusPill.BorderBrush        = Palette.ForStatus(status);

        // Only non-blank parts are joined, so missing fields leave no empty separators.
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.TestType)) metaParts.Add(f.TestType);
        if (!string.IsNullOrWhiteSpace(f.App))      metaParts.Add(f.App);
        if (!string.IsNullOrWhiteSpace(f.Category)) metaParts.Add(f.Category);
        MetaText.Text = string.Join("  ·  ", metaParts);

        var subParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.Assignee))   subParts.Add("assigned to " + f.Assignee);
        if (!string.IsNullOrWhiteSpace(f.Platform)) subParts.Add("surface: " + f.Platform);
        if (!string.IsNullOrWhiteSpace(f.Tags))     subParts.Add("tags: " + f.Tags);
        if (f.EstMinutes > 0)                       subParts.Add("est. " + Format.Minutes(f.EstMinutes));
        // The skip reason appears only when the case is flagged as skipped and a reason is
        // present.
        if (f.Skipped != 0 && !string.IsNullOrWhiteSpace(f.SkipReason))
            subParts.Add("marked not relevant: " + f.SkipReason);
        SubMetaText.Text = string.Join("  ·  ", subParts);

        // Run access: a case an overseer has locked down can only be run by an admin.
        bool locked = detail.IsApprovedLocked;
        // Non-admins see the lock panel instead of the run panel and stop here. Admins get the run
        // panel plus a hint that the case is locked.
        if (locked && !AppState.IsAdmin)
        {
            LockPanel.Visibility = Visibility.Visible;
            RunPanel.Visibility  = Visibility.Collapsed;
            return;
        }

        LockPanel.Visibility        = Visibility.Collapsed;
        RunPanel.Visibility         = Visibility.Visible;
        AdminRunHint.Visibility     = locked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderSteps(Feature f)
    {
        // Steps are numbered from 1 by position; a blank title becomes "Step n", and a blank
        // action or expected text becomes a placeholder.
        var authored = f.TestSteps
            .Select((s, i) => new AuthoredStepVm
            {
                Number   = (i + 1).ToString(),
                Title    = string.IsNullOrWhiteSpace(s.Title) ? $"Step {i + 1}" : s.Title,
                Action   = string.IsNullOrWhiteSpace(s.Action) ? "(none recorded)" : s.Action,
                Expected = string.IsNullOrWhiteSpace(s.Expected) ? "(none recorded)" : s.Expected
            })
            .ToList();

        StepsList.ItemsSource      = authored;
        NoStepsText.Visibility     = authored.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The section is always shown; an empty list shows NoStepsText instead.
        StepsSection.Visibility    = Visibility.Visible;
    }

    private void RenderHistory(FeatureDetail detail)
    {
        // Ordered by descending Id, so reviews with higher ids are listed first.
        var reviews = detail.Reviews
            .OrderByDescending(r => r.Id)
            .Select(ToReviewVm)
            .ToList();

        HistoryList.ItemsSource    = reviews;
        NoHistoryText.Visibility   = reviews.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistorySection.Visibility  = Visibility.Visible;
    }

    private static ReviewVm ToReviewVm(Review r)
    {
        // The results of Format.ByOn are checked by length below, and an empty string means that
        // line is left out or replaced.
        var signoffLine = Format.ByOn(r.SignoffBy, r.SignoffAt);
        // Blank evidence entries are dropped, so evidence that is all blank hides the block.
        var evidence    = r.SignoffEvidence.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        var approvalLine= Format.ByOn(r.ApprovedBy, r.ApprovedAt);
        var reopenLine  = Format.ByOn(r.ReopenedBy, r.ReopenedAt);

        // The approval line is shown if either the approver or the approval time is present.
        bool hasApproval = !string.IsNullOrWhiteSpace(r.ApprovedBy) || !string.IsNullOrWhiteSpace(r.ApprovedAt);
        // The reopen block shows for a "reopened" status in any letter case, or whenever a reopen
        // note or reopener is present, even under another status.
        bool showReopen  = string.Equals(r.Status, "reopened", StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrWhiteSpace(r.ReopenNote)
                        || !string.IsNullOrWhiteSpace(r.ReopenedBy);

        var approvalText = hasApproval
            ? "Approved " + approvalLine + (string.IsNullOrWhiteSpace(r.ApprovalNote) ? "" : " — " + r.ApprovalNote)
            : "";

        return new ReviewVm
        {
            StatusLabel  = Palette.StatusLabel(r.Status),
            StatusBrush  = Palette.ForStatus(r.Status),
            SignoffLine  = signoffLine.Length > 0 ? "Signed off " + signoffLine : "Not yet executed",
            NoteText     = r.SignoffNote,
            NoteVisibility = string.IsNullOrWhiteSpace(r.SignoffNote) ? Visibility.Collapsed : Visibility.Visible,
            EvidenceText = evidence.Count > 0 ? "Evidence: " + string.Join("   ", evidence) : "",
            EvidenceVisibility = evidence.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            ApprovalLine = approvalText,
            ApprovalVisibility = approvalText.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            ReopenNote   = string.IsNullOrWhiteSpace(r.ReopenNote) ? "No reason was recorded." : r.ReopenNote.Trim(),
            ReopenedLine = reopenLine.Length > 0 ? "Re-opened " + reopenLine : "",
            ReopenVisibility = showReopen ? Visibility.Visible : Visibility.Collapsed
        };
    }

    private async Task RenderAttachmentsAsync()
    {
        var result = await _api.AttachmentsAsync(_featureId);
        if (!result.Ok || result.Data.Attachments.Count == 0) return; // panel stays hidden
        var vms = result.Data.Attachments.Select(a =>
        {
            var added = Format.ByOn(a.AddedBy, a.CreatedAt);
            return new AttachmentVm
            {
                Caption   = string.IsNullOrWhiteSpace(a.Caption) ? "(no caption)" : a.Caption,
                Reference = a.EvidenceRef,
                AddedLine = added.Length > 0 ? "Added " + added : ""
            };
        }).ToList();
        AttachmentsList.ItemsSource = vms;
        AttachmentsSection.Visibility = Visibility.Visible;
    }

    private async Task RenderCommentsAsync()
    {
        // Comments are requested for the "feature" kind with this case's id.
        var result = await _api.CommentsAsync("feature", _featureId);
        if (!result.Ok || result.Data.Comments.Count == 0) return; // panel stays hidden
        var vms = result.Data.Comments.Select(c => new CommentVm
        {
            Header = Format.ByOn(c.Author, c.CreatedAt),
            Body   = c.Body
        }).ToList();
        CommentsList.ItemsSource = vms;
        CommentsSection.Visibility = Visibility.Visible;
    }

    // ── Run ──────────────────────────────────────────────────────────────

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // LaunchAsync reports whether the case was actually executed; if it was not, nothing is
        // reloaded.
        bool executed = await RunnerWindow.LaunchAsync(this, _featureId);
        if (!executed) return;
        // The flag is set before the reload, so the caller learns of the run even if the reload
        // then fails.
        _ranSomething = true;
        // Reload so the history shows the case's new sign-off.
        await LoadAsync();
    }
}
