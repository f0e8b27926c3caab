/*
 * Shows one QA plan in a modal window and loads it once the window has loaded. RenderHeader fills
 * status, tiles, app and platform text, a meta line and an optional closing note. ToRow turns each
 * case into a PlanCaseRowVm of ready-made labels and brushes. Opening a case shows its detail
 * window, and a reported change reloads the whole plan and marks the result that Open returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// Display-only row for the case list: ToRow preformats every text, and each brush falls back to
/// Palette.Muted when not set.
/// </summary>
public sealed class PlanCaseRowVm
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Meta { get; init; } = "";
    public string SurfaceLabel { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public System.Windows.Media.Brush PriorityBrush { get; init; } = Palette.Muted;
    public System.Windows.Media.Brush SurfaceBrush { get; init; } = Palette.Muted;
    public System.Windows.Media.Brush StatusBrush { get; init; } = Palette.Muted;
}

/// <summary>
/// A single QA plan opened for testing: a plan header showing the progress
/// tiles and meta line, below it the plan's test cases as rows; double-click
/// a case to open its detail.
/// </summary>
public partial class PlanCasesWindow : Window
{
    private readonly ApiClient _api = ApiClient.Instance;
    private readonly int _planId;
    /// <summary>
    /// Set once any opened case reports a change and never reset, so several edits still give a
    /// single true from Open.
    /// </summary>
    private bool _changed;

    private PlanCasesWindow(int planId)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _planId = planId;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Opens the plan modally; returns true when any case here was changed.</summary>
    public static bool Open(Window? owner, int planId)
    {
        var w = new PlanCasesWindow(planId);
        // An owner that is not yet loaded is not attached, and the window centres on screen
        // instead.
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
        // ShowDialog blocks until the window closes, so _changed here covers every detail edit
        // made meanwhile.
        return w._changed;
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;
        // Awaited before the plan fetch so it finishes before the render steps that call
        // AppState.AppName.
        await AppState.AppNamesAsync();
        var result = await _api.PlanCasesAsync(_planId);
        BusyText.Visibility = Visibility.Collapsed;
        // On failure only the error box shows; on a reload, the header and list from the previous
        // load stay as they were.
        if (!result.Ok) { ErrorText.Text = result.Error; ErrorBox.Visibility = Visibility.Visible; return; }
        RenderHeader(result.Data.Plan);
        RenderCases(result.Data.Cases);
    }

    private void RenderHeader(Plan p)
    {
        bool completed = p.IsCompleted;
        Title = $"Plan #{p.Id} · {Format.Ellipsis(p.Title, 60)}";
        PlanRefText.Text = $"#{p.Id}";
        TitleText.Text = string.IsNullOrWhiteSpace(p.Title) ? "(untitled plan)" : p.Title;

        // Completed wins over status; otherwise "in_progress" in any letter case, e.g.
        // "IN_PROGRESS", reads In progress with the accent brush, and anything else reads Open in
        // muted.
        StatusText.Text = completed ? "✅ Completed"
            : p.Status.Equals("in_progress", StringComparison.OrdinalIgnoreCase) ? "In progress" : "Open";
        var statusBrush = completed ? Palette.Ok
            : p.Status.Equals("in_progress", StringComparison.OrdinalIgnoreCase) ? Palette.Accent : Palette.Muted;
        StatusText.Foreground = statusBrush;
        StatusPill.BorderBrush = statusBrush;

        TotalTile.Text = p.Progress.Total.ToString();
        CompletedTile.Text = p.Progress.CompletedOrDerived.ToString();
        PendingTile.Text = p.Progress.PendingOrDerived.ToString();

        // An empty app list shows as "All apps"; otherwise each app is mapped through
        // AppState.AppName.
        string appLabel = p.Apps.Count == 0
            ? "All apps"
            : string.Join(", ", p.Apps.Select(AppState.AppName));
        SurfaceText.Text = appLabel + "  ·  test on " + Surface.Sentence(p.Platforms);

        var parts = new List<string>
        {
            string.IsNullOrWhiteSpace(p.Assignee) ? "unassigned" : "assigned to " + p.Assignee,
        };
        if (!string.IsNullOrWhiteSpace(p.DueDate)) parts.Add("due " + p.DueDate);
        if (p.Priorities.Count > 0) parts.Add("priorities: " + string.Join(", ", p.Priorities));
        // The human estimate is preferred over formatted minutes, and a blank or "0m" result adds
        // no estimate part.
        string estimate = !string.IsNullOrWhiteSpace(p.EstHuman) ? p.EstHuman : Format.Minutes(p.EstMinutes);
        if (!string.IsNullOrWhiteSpace(estimate) && estimate != "0m") parts.Add("⏱ est " + estimate);
        // Overdue is not shown on completed plans even when the flag is set.
        if (!completed && p.Overdue) parts.Add("⚠ OVERDUE");
        MetaText.Text = string.Join("  ·  ", parts);

        if (completed)
        {
            // Closer and date are each appended only when non-empty, e.g. a closer with no date
            // gives "Closed  ·  closer".
            var by = string.IsNullOrWhiteSpace(p.ClosedBy) ? "" : p.ClosedBy;
            var date = !string.IsNullOrWhiteSpace(p.ClosedAtHuman) ? p.ClosedAtHuman : Format.Stamp(p.ClosedAt);
            var label = p.IsAutoClosed ? "Closed automatically — every case was approved" : "Closed";
            if (by.Length > 0) label += "  ·  " + by;
            if (date.Length > 0) label += "  ·  " + date;
            ClosedText.Text = label;
            ClosedText.Visibility = Visibility.Visible;
        }
        else ClosedText.Visibility = Visibility.Collapsed;
    }

    private void RenderCases(List<Feature> cases)
    {
        var rows = cases.Select(ToRow).ToList();
        CaseList.ItemsSource = rows;
        CountText.Text = rows.Count == 1 ? "1 test case in this plan" : $"{rows.Count} test cases in this plan";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static PlanCaseRowVm ToRow(Feature f)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.App)) meta.Add(AppState.AppName(f.App));
        if (!string.IsNullOrWhiteSpace(f.TestType)) meta.Add(f.TestType);
        if (f.EstMinutes > 0) meta.Add("⏱ " + Format.Minutes(f.EstMinutes));
        if (f.StepsN > 0) meta.Add($"{f.StepsN} step(s)");

        // A case without a priority is treated as P2 for both its label and its brush.
        string prio = string.IsNullOrWhiteSpace(f.Priority) ? "P2" : f.Priority;
        return new PlanCaseRowVm
        {
            FeatureId = f.Id,
            TcNo = f.TcNo,
            Name = string.IsNullOrWhiteSpace(f.Name) ? "(untitled case)" : f.Name,
            Priority = prio,
            Meta = string.Join("  ·  ", meta),
            SurfaceLabel = Surface.Pill(f.Platform),
            StatusLabel = Palette.StatusLabel(f.CurrentStatus),
            PriorityBrush = Palette.ForPriority(prio),
            SurfaceBrush = Surface.Brush(f.Platform),
            StatusBrush = Palette.ForStatus(f.CurrentStatus)
        };
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked element's DataContext, so a button inside a row opens
        // that row's case whatever is selected.
        if ((sender as FrameworkElement)?.DataContext is not PlanCaseRowVm r) return;
        await OpenDetailAsync(r.FeatureId);
    }

    private async void CaseList_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // Double-click uses the current selection and does nothing when no row is selected.
        if (CaseList.SelectedItem is not PlanCaseRowVm r) return;
        await OpenDetailAsync(r.FeatureId);
    }

    private async System.Threading.Tasks.Task OpenDetailAsync(int featureId)
    {
        // The list is reloaded only when the detail window reports a change.
        if (CaseDetailWindow.Open(this, featureId))
        {
            _changed = true;
            await LoadAsync();
        }
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
}
