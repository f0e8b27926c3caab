/*
 * Shows a team lead the executed test cases, narrowed by tester, app, status and period, and lets
 * them rule on the sign-offs one at a time or in batches. LoadAsync fills the app filter once,
 * then loads the tester chip strip and the case list side by side, and every filter change, chip
 * click and successful ruling calls it again. The list is held in _items, which the selection
 * count, select-all and batch actions all read. Each sign-off action goes to the server, shows the
 * outcome in a dialog, and reloads only if the call succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// "Test engineer's work" for the lead.
///
///   * WHICH TESTER is the first thing the lead picks, from chips with each
///     engineer's own numbers on them — not buried in a dropdown;
///   * one place for the whole review queue, so the lead approves a batch
///     instead of opening cases one at a time;
///   * and a strict verification gate that approves complete work and sends
///     the rest back to the tester, with rejections explained.
/// </summary>
public partial class TesterWorkView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;

    /// <summary>Every sign-off currently on screen, including unselected ones.</summary>
    private List<TwItemVm> _items = new();

    /// <summary>
    /// Filter value of the chosen tester chip; empty means all testers, and the Verify dialog shows
    /// it by name when it is set.
    /// </summary>
    private string _tester = "";
    /// <summary>
    /// Stays false while code sets combo selections, so the SelectionChanged events that those
    /// changes raise do not each start a reload through Filter_Changed.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Count the summary and list loads apart, since both start together, so a reply that arrives
    /// after a newer request was made is dropped.
    /// </summary>
    private int _summaryLoads;
    private int _itemLoads;

    /// <summary>
    /// Filters are built here, but no data is loaded until LoadAsync is called.
    /// </summary>
    public TesterWorkView()
    {
        InitializeComponent();
        BuildStaticFilters();
    }

    private void BuildStaticFilters()
    {
        // Days first, because it is the question ("over what period") that the
        // rest of the filters answer in relation to.
        DaysCombo.ItemsSource = new List<Opt>
        {
            new("Last 7 days", "7"),
            new("Last 30 days", "30"),
            new("Last 90 days", "90"),
            new("Last year", "365"),
        };
        // Index 1 is "Last 30 days", the same period that Days falls back to.
        DaysCombo.SelectedIndex = 1;

        StatusCombo.ItemsSource = new List<Opt>
        {
            new("All statuses", ""),
            new("Awaiting approval", "signed_off"),
            new("Approved", "approved"),
            new("Rejected", "rejected"),
            new("Re-opened", "reopened"),
            new("Pending", "pending"),
        };
        StatusCombo.SelectedIndex = 0;

        AppCombo.ItemsSource = new List<Opt> { new("All apps", "") };
        AppCombo.SelectedIndex = 0;
        // Set only after all three combos have their starting selection, so building them does not
        // trigger a load.
        _ready = true;
    }

    /// <summary>
    /// An unparsable or missing selection, such as "" when nothing is selected, gives 30.
    /// </summary>
    private int Days =>
        int.TryParse(Selected(DaysCombo), out var d) ? d : 30;

    /// <summary>
    /// Returns "" when nothing is selected, which the server calls treat the same as the "All …"
    /// options.
    /// </summary>
    private static string Selected(ComboBox combo) =>
        (combo.SelectedItem as Opt)?.Value ?? "";

    public async Task LoadAsync()
    {
        // Runs before the two loads so that the app filter is settled before the list request
        // reads it.
        await EnsureAppsAsync();
        // The chip strip and the list are requested at the same time; each one drops its own stale
        // replies through its counter.
        await Task.WhenAll(LoadSummaryAsync(), LoadItemsAsync());
    }

    private async Task EnsureAppsAsync()
    {
        // More than the single "All apps" placeholder means the names were already loaded, so this
        // runs once per view.
        if (AppCombo.Items.Count > 1) return;
        var apps = await AppState.AppNamesAsync();
        // With no names, the placeholder stays and the next LoadAsync tries again.
        if (apps.Count == 0) return;

        var opts = new List<Opt> { new("All apps", "") };
        // Entries are sorted by display name, ignoring case; the shown text is the value and the
        // key is what is sent as the filter.
        opts.AddRange(apps.OrderBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new Opt(kv.Value, kv.Key)));

        // Replacing ItemsSource and the index raises SelectionChanged; with _ready false that does
        // not start a second, nested LoadAsync.
        _ready = false;
        AppCombo.ItemsSource = opts;
        AppCombo.SelectedIndex = 0;
        _ready = true;
    }

    private async Task LoadSummaryAsync()
    {
        // Each call takes the next number; if another call starts while this one waits, the
        // numbers differ and this reply is thrown away.
        var load = ++_summaryLoads;
        var result = await _api.TesterWorkSummaryAsync(Days);
        if (load != _summaryLoads) return;
        if (!result.Ok)
        {
            // The chip strip is a convenience; if it cannot load, the list below
            // is still fully usable and still tells the user the real error.
            TesterChips.ItemsSource = null;
            return;
        }

        var chips = new List<TesterChipVm>
        {
            new()
            {
                // The "All testers" chip has an empty filter value, so clicking it sets _tester
                // back to "" and clears the filter.
                FilterValue = "",
                Name = "All testers",
                Stats = "clear the tester filter",
                Background = _tester.Length == 0 ? Palette.Accent : Palette.Line,
                Border = _tester.Length == 0 ? Palette.Accent : Palette.Line,
            },
        };

        foreach (var row in result.Data.Testers)
        {
            // Tester values are compared without regard to case, and an empty _tester highlights
            // only the "All testers" chip.
            var active = !string.IsNullOrEmpty(_tester)
                && string.Equals(row.FilterValue, _tester, StringComparison.OrdinalIgnoreCase);
            // The "0.#" format shows at most one decimal, so 83.333 becomes "83.3% pass" and 100
            // becomes "100% pass".
            var stats = new List<string>
            {
                $"{row.CasesExecuted} case(s)",
                $"{row.PassRatePct:0.#}% pass",
                $"{row.EvidencePct:0.#}% evidenced",
                $"avg {Format.Minutes(row.AvgMinutes)}",
            };
            chips.Add(new TesterChipVm
            {
                FilterValue = row.FilterValue,
                Name = row.Display,
                Stats = string.Join("  ·  ", stats),
                Background = active ? Palette.Accent : Palette.Line,
                Border = active ? Palette.Accent : Palette.Line,
            });
        }

        TesterChips.ItemsSource = chips;
    }

    private async Task LoadItemsAsync()
    {
        // Error and empty panels are hidden before the request so that an earlier result does not
        // stay on screen while it loads.
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;

        var load = ++_itemLoads;
        var result = await _api.TesterWorkAsync(_tester, Selected(AppCombo), Selected(StatusCombo), Days);
        // A stale reply returns before the busy text is hidden, so the newer load that is still
        // running keeps it visible.
        if (load != _itemLoads) return;
        BusyText.Visibility = Visibility.Collapsed;

        if (!result.Ok)
        {
            // On failure the old list is dropped too, and UpdateSelectionUi then disables bulk
            // approve because nothing is left to select.
            _items = new List<TwItemVm>();
            ItemList.ItemsSource = null;
            CountText.Text = "";
            ErrorText.Text = result.Error;
            ErrorBox.Visibility = Visibility.Visible;
            UpdateSelectionUi();
            return;
        }

        // Kept as a list I own, not the bound collection, so "select all",
        // "bulk approve" and "verify selection" are ordinary operations on my
        // own data rather than walks over visual children.
        _items = result.Data.Items.Select(ToVm).ToList();
        foreach (var vm in _items)
        {
            // Each reload makes new item objects, so these handlers go away with the old list
            // instead of piling up on reused items.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(TwItemVm.Selected)) UpdateSelectionUi();
            };
        }
        ItemList.ItemsSource = _items;

        var awaiting = _items.Count(i => i.IsSignedOff);
        CountText.Text = $"{_items.Count} executed case(s)  ·  {awaiting} awaiting approval";
        EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Cleared because the list underneath it has been replaced.
        SelectAllBox.IsChecked = false;
        UpdateSelectionUi();
    }

    private static TwItemVm ToVm(TwItem it)
    {
        // A blank priority is shown and coloured as "P2".
        var priority = string.IsNullOrWhiteSpace(it.Priority) ? "P2" : it.Priority;
        var status = it.Review.Status;

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(it.Tester)) meta.Add("by " + it.Tester);
        // A positive duration shows "took …"; a null duration with a start time shows "still
        // running"; zero, or null without a start time, adds nothing.
        if (it.DurationMin is > 0) meta.Add("took " + Format.Minutes((double)it.DurationMin));
        else if (it.DurationMin is null && !string.IsNullOrWhiteSpace(it.StartedAt))
            meta.Add("still running");
        meta.Add($"{it.StepsPassed} passed · {it.StepsFailed} failed · {it.StepsSkipped} skipped");
        if (it.EvidenceCount > 0) meta.Add($"📎 {it.EvidenceCount} evidence");
        else meta.Add("no evidence");
        var by = Format.ByOn(it.Review.SignoffBy, it.Review.SignoffAt);
        if (by.Length > 0) meta.Add("signed off " + by);

        var steps = it.AllSteps.Select((s, i) =>
        {
            // The step's effective verdict, note and evidence feed the row; a blank verdict shows
            // as "NO VERDICT" in the warning colour instead of a verdict colour.
            var verdict = s.EffectiveStatus;
            var note = s.EffectiveNote;
            var ev = s.EffectiveEvidence;
            return new TwStepVm
            {
                Number = (i + 1).ToString(),
                Title = string.IsNullOrWhiteSpace(s.Title) ? $"Step {i + 1}" : s.Title,
                VerdictLabel = string.IsNullOrWhiteSpace(verdict) ? "NO VERDICT" : verdict.ToUpperInvariant(),
                VerdictBrush = string.IsNullOrWhiteSpace(verdict) ? Palette.Warn : Palette.ForVerdict(verdict),
                Note = note,
                NoteVisibility = string.IsNullOrWhiteSpace(note) ? Visibility.Collapsed : Visibility.Visible,
                Evidence = ev.Count > 0 ? "📎 " + string.Join("   ", ev) : "",
                EvidenceVisibility = ev.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            };
        }).ToList();

        // Blank evidence entries are removed, so a list of only empty strings hides the evidence
        // line.
        var evidence = it.Review.SignoffEvidence.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();

        return new TwItemVm
        {
            ReviewId = it.ReviewId,
            FeatureId = it.FeatureId,
            IsSignedOff = it.IsSignedOff,
            TcNo = it.TcLabel,
            Name = string.IsNullOrWhiteSpace(it.Name) ? "(untitled case)" : it.Name,
            App = AppState.AppName(it.App),
            Priority = priority,
            MetaLine = string.Join("  ·  ", meta),
            StatusLabel = Palette.StatusLabel(status),
            PriorityBrush = Palette.ForPriority(priority),
            StatusBrush = Palette.ForStatus(status),
            SignoffNote = it.Review.SignoffNote.Trim(),
            NoteVisibility = string.IsNullOrWhiteSpace(it.Review.SignoffNote) ? Visibility.Collapsed : Visibility.Visible,
            EvidenceLine = evidence.Count > 0 ? "Sign-off evidence: " + string.Join("   ", evidence) : "",
            EvidenceVisibility = evidence.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            Steps = steps,
        };
    }

    /// <summary>
    /// Only signed-off items count, so a selected flag on any other item never reaches a batch
    /// action.
    /// </summary>
    private List<TwItemVm> SelectedItems => _items.Where(i => i.IsSignedOff && i.Selected).ToList();

    private void UpdateSelectionUi()
    {
        // Shows the count and enables bulk approve only when at least one signed-off item is
        // selected.
        var n = SelectedItems.Count;
        SelectionText.Text = n == 0 ? "nothing selected" : $"{n} selected";
        ApproveSelectedBtn.IsEnabled = n > 0;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var state = SelectAllBox.IsChecked == true;
        // Select-all checks or clears only signed-off items, the same set that SelectedItems
        // counts.
        foreach (var vm in _items.Where(i => i.IsSignedOff)) vm.Selected = state;
        UpdateSelectionUi();
    }

    private void ItemSelect_Click(object sender, RoutedEventArgs e) => UpdateSelectionUi();

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TwItemVm vm)
            vm.Expanded = !vm.Expanded;
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the events raised while _ready is false, while combos are being set in code.
        if (!_ready) return;
        await LoadAsync();
    }

    private async void TesterChip_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TesterChipVm vm) return;
        // Picking a chip only changes _tester; the other filters stay as they are.
        _tester = vm.FilterValue;
        await LoadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Resetting three combos would raise three SelectionChanged events; the flag turns them
        // into the single load at the end.
        _ready = false;
        _tester = "";
        // Index 1 is the 30-day option, as in BuildStaticFilters.
        DaysCombo.SelectedIndex = 1;
        AppCombo.SelectedIndex = 0;
        StatusCombo.SelectedIndex = 0;
        BulkNoteBox.Clear();
        _ready = true;
        await LoadAsync();
    }

    // ---- sign-off actions ----------------------------------------------------

    private async void ApproveSelected_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied before the dialog opens, so the IDs sent are the ones that were
        // counted in its title.
        var selected = SelectedItems;
        if (selected.Count == 0) return;

        if (!FsDialog.Confirm(
                Window.GetWindow(this),
                $"Approve {selected.Count} sign-off(s)?",
                "These are approved exactly as submitted — no verification is run, so anything " +
                "incomplete or stale is approved too.\n\nUse “Verify & auto-approve” if you want the " +
                "strict gate applied instead.",
                "Approve", "Cancel"))
        {
            return;
        }

        SetBusy(true);
        // Sends all selected review IDs in one call, with the trimmed batch note shared by every
        // one of them.
        var result = await _api.BulkApproveAsync(
            selected.Select(i => i.ReviewId).ToList(),
            BulkNoteBox.Text.Trim());
        SetBusy(false);

        if (!result.Ok) { FsDialog.Error(Window.GetWindow(this), "Could not approve", result.Error); return; }

        var data = result.Data!;
        var message = $"{data.ApprovedCount} sign-off(s) approved.";
        // Lists at most 12 failures; with 15 failed, 12 lines are shown, followed by "• …".
        if (data.FailedCount > 0)
        {
            message += $"\n\n{data.FailedCount} could not be approved:\n"
                     + string.Join("\n", data.Failed.Take(12).Select(f => $"  • review {f.ReviewId} — {f.Error}"));
            if (data.Failed.Count > 12) message += "\n  • …";
        }
        FsDialog.Info(Window.GetWindow(this), "Approval finished", message);

        BulkNoteBox.Clear();
        await LoadAsync();
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems;
        // With nothing selected, the scope becomes everything awaiting approval in the period,
        // narrowed by tester only; the app and status filters are not sent to the server.
        var scope = selected.Count > 0
            ? $"the {selected.Count} selected sign-off(s)"
            : $"EVERY sign-off awaiting approval in the last {Days} days" +
              (string.IsNullOrEmpty(_tester) ? "" : " from " + _tester);

        var go = FsDialog.Confirm(
            Window.GetWindow(this),
            "Verify & auto-approve",
            "This runs the strict gate over " + scope + ".\n\n" +
            "This approves only work that passes every check:\n\n" +
            "  • COMPLETE — every step carries a pass/fail/skip verdict\n" +
            "  • MEANINGFUL — not every step skipped, and not a placeholder case\n" +
            "  • CURRENT — executed against the case's steps as they read today\n" +
            "  • EVIDENCED — P1 and security cases carry at least one artefact\n\n" +
            "Anything that fails a check is sent back to the tester who signed it off, " +
            "with a written explanation of what was missed. This is not a dry run: " +
            "approvals award credits and close cases, and bounces re-assign work.",
            "Run the gate", "Cancel");
        if (!go) return;

        SetBusy(true);
        // Chooses between the ID-based call and the period-and-tester call, the same choice that
        // built the scope text above.
        var result = selected.Count > 0
            ? await _api.VerifyApproveAsync(selected.Select(i => i.ReviewId).ToList())
            : await _api.VerifyApproveAllAsync(Days, _tester);
        SetBusy(false);

        if (!result.Ok) { FsDialog.Error(Window.GetWindow(this), "Could not run the gate", result.Error); return; }

        ShowVerdictSplit(result.Data!);
        await LoadAsync();
    }

    private void ShowVerdictSplit(TwVerifyResp data)
    {
        var lines = new List<string>
        {
            $"✅ Approved: {data.ApprovedCount}",
            $"↩ Sent back: {data.ReassignedCount}",
        };

        if (data.Reassigned.Count > 0)
        {
            // Explain why it bounced — that is the integrity we want: the gate is
            // strict, but the tester must find out what was wrong, not lose work.
            lines.Add("");
            lines.Add("Why work went back:");
            // Reasons are grouped without regard to case, and the largest group is listed first.
            foreach (var group in data.Reassigned.GroupBy(r => r.Reason, StringComparer.OrdinalIgnoreCase)
                                                 .OrderByDescending(g => g.Count()))
            {
                // Each group lists at most 8 IDs, so a reason shared by 10 reviews shows 8 IDs,
                // then "…", with the count line still saying 10.
                var ids = string.Join(", ", group.Take(8).Select(r => r.Id));
                if (group.Count() > 8) ids += ", …";
                lines.Add("");
                lines.Add($"  • {VerifyGate.Explain(group.Key)}");
                lines.Add($"      {group.Count()} review(s): {ids}");
            }
            lines.Add("");
            lines.Add("Each tester has been told what to fix.");
        }

        FsDialog.Info(Window.GetWindow(this), "Verification finished", string.Join("\n", lines));
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TwItemVm vm) return;

        var note = PromptWindow.Ask(Window.GetWindow(this), $"Approve {vm.TcNo}",
            "Optional note recorded against the approval.", 0, "Approve");
        // Null means the prompt was dismissed, so the item is not touched.
        if (note is null) return; // dismissed

        // Approve and reject use the same call; the last argument is false here and true in
        // Reject_Click.
        await RuleAsync(() => _api.ApproveReviewAsync(vm.ReviewId, note, false), "Could not approve");
    }

    private async void Reject_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TwItemVm vm) return;

        var note = PromptWindow.Ask(Window.GetWindow(this), $"Reject {vm.TcNo}",
            "Say what is wrong with this sign-off. The tester sees this note.",
            0, "Reject");
        if (note is null) return;

        await RuleAsync(() => _api.ApproveReviewAsync(vm.ReviewId, note, true), "Could not reject");
    }

    private async void Reopen_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TwItemVm vm) return;

        var note = PromptWindow.Ask(Window.GetWindow(this), $"Re-open {vm.TcNo}",
            "This case goes back to the tester who signed it off.\n\n" +
            "Write WHAT was missed and WHAT must be tested now — the note is the only " +
            "thing they get, and a vague one just bounces the same work back.",
            20, "Re-open case");
        if (note is null) return;

        await RuleAsync(() => _api.ReopenReviewAsync(vm.ReviewId, note), "Could not re-open");
    }

    /// <summary>
    /// Shared path for the three single-item rulings: the list and batch buttons are disabled
    /// during the call, a failure shows an error under the given title without reloading, and
    /// success reloads.
    /// </summary>
    private async Task RuleAsync(Func<Task<ApiResult<Review>>> call, string failureTitle)
    {
        SetBusy(true);
        var result = await call();
        SetBusy(false);

        if (!result.Ok) { FsDialog.Error(Window.GetWindow(this), failureTitle, result.Error); return; }
        await LoadAsync();
    }

    private async void OpenCase_Click(object sender, RoutedEventArgs e)
    {
        // Items without a positive FeatureId have no case to open.
        if ((sender as FrameworkElement)?.DataContext is not TwItemVm vm || vm.FeatureId <= 0) return;
        // Reloads only when the detail window returns true.
        if (CaseDetailWindow.Open(Window.GetWindow(this), vm.FeatureId)) await LoadAsync();
    }

    private void SetBusy(bool busy)
    {
        // After a call, bulk approve is enabled again only if a signed-off item is still selected;
        // the list is disabled meanwhile so the selection cannot change during the call.
        ApproveSelectedBtn.IsEnabled = !busy && SelectedItems.Count > 0;
        VerifyBtn.IsEnabled = !busy;
        ItemList.IsEnabled = !busy;
    }
}
