/*
 * Shows the current user's list of test runs and lets them filter the list, resume their own
 * unfinished runs or open a run's report. LoadAsync fetches up to the selected limit from the API
 * into _runs, and Render re-filters that cached list by outcome and "mine only" without another
 * request. Each run is turned into a RunRowVm for display, and the resume banner is built from all
 * cached runs, whatever the filters. After a resumed run's window returns, the list is fetched
 * again so statuses and progress are current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Wpf.Views;

public partial class RunsView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;
    private List<RunSummary> _runs = new();
    private bool _ready;
    /// <summary>
    /// Counts reloads, so a reply that arrives after a newer request was made is dropped.
    /// </summary>
    private int _loads;

    public RunsView()
    {
        InitializeComponent();
        BuildStaticFilters();
    }

    private void BuildStaticFilters()
    {
        LimitCombo.ItemsSource = new List<Opt>
        {
            new("Latest 50", "50"),
            new("Latest 100", "100"),
            new("Latest 250", "250"),
            new("Latest 500", "500"),
        };
        // Index 1 is the "100" entry, matching the fallback used by Limit.
        LimitCombo.SelectedIndex = 1; // 100
        StatusCombo.ItemsSource = new List<Opt>
        {
            new("All outcomes", ""),
            new("In progress", "in_progress"),
            new("Passed", "passed"),
            new("Failed", "failed"),
        };
        StatusCombo.SelectedIndex = 0;
        // Admins start with "mine only" ticked.
        MineOnlyBox.IsChecked = AppState.IsAdmin;
        // Set last so SelectionChanged and Checked events raised while the defaults above are
        // applied are ignored by the filter handlers instead of loading or rendering early.
        _ready = true;
    }

    private static string Selected(ComboBox combo) => (combo.SelectedItem as Opt)?.Value ?? "";

    /// <summary>
    /// Falls back to 100 when nothing is selected or the value does not parse.
    /// </summary>
    private int Limit => int.TryParse(Selected(LimitCombo), out int n) ? n : 100;

    /// <summary>
    /// A run is the user's when its tester equals their email or their name, ignoring case. Blank
    /// email or name values are skipped so they cannot match a run with an empty tester.
    /// </summary>
    private static bool IsMine(RunSummary r)
    {
        var me = AppState.Me;
        if (!string.IsNullOrWhiteSpace(me.Email) && string.Equals(r.Tester, me.Email, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(me.Name) && string.Equals(r.Tester, me.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return false;
    }

    // ---- Load ---------------------------------------------------------

    public async Task LoadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        // Each call takes a new number before awaiting; if another load started meanwhile, this
        // reply is stale and is dropped, and the busy text stays up for the newer load.
        var load = ++_loads;
        ApiResult<RunsResp> resp = await _api.RunsAsync(Limit);
        if (load != _loads) return;
        BusyText.Visibility = Visibility.Collapsed;
        if (!resp.Ok)
        {
            // On failure the cached runs, rows, count and banner are cleared so old data is not
            // shown beside the error.
            _runs = new();
            RunList.ItemsSource = null;
            CountText.Text = "";
            ResumeBanner.Visibility = Visibility.Collapsed;
            ErrorText.Text = resp.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }
        _runs = resp.Data.Runs;
        Render();
    }

    private void Render()
    {
        // An empty value is the "All outcomes" choice and lets every status through.
        string wanted = Selected(StatusCombo);
        bool mineOnly = MineOnlyBox.IsChecked == true;
        List<RunSummary> shown = _runs
            .Where(r => wanted.Length == 0 || string.Equals(r.Status, wanted, StringComparison.OrdinalIgnoreCase))
            .Where(r => !mineOnly || IsMine(r))
            .ToList();
        RunList.ItemsSource = shown.Select(ToRow).ToList();
        CountText.Text = shown.Count == 1 ? "1 run" : $"{shown.Count} runs";
        EmptyState.Visibility = shown.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The banner reads the unfiltered _runs, so it still shows when the status filter hides
        // in-progress runs.
        RenderResumeBanner();
    }

    private void RenderResumeBanner()
    {
        // The user's in-progress runs, highest Id first. The first one is treated as the latest:
        // with open runs 7 and 12, the title says 2 runs and the details describe run #12.
        List<RunSummary> open = _runs
            .Where(r => r.IsInProgress && IsMine(r))
            .OrderByDescending(r => r.Id)
            .ToList();
        if (open.Count == 0)
        {
            ResumeBanner.Visibility = Visibility.Collapsed;
            return;
        }
        RunSummary latest = open[0];
        ResumeTitle.Text = open.Count == 1
            ? "▶ You have a run in progress"
            : $"▶ You have {open.Count} runs in progress";
        List<string> parts = new() { $"run #{latest.Id}" };
        if (!string.IsNullOrWhiteSpace(latest.SuiteName))
        {
            parts.Add(latest.SuiteName);
        }
        if (latest.TotalSteps > 0)
        {
            parts.Add($"{latest.Answered} of {latest.TotalSteps} steps answered");
        }
        string started = Ui.Format.Stamp(latest.StartedAt);
        if (started.Length > 0)
        {
            parts.Add("started " + started);
        }
        ResumeDetail.Text = string.Join("  ·  ", parts) + "  —  it stays in your queue until a run is finished.";
        // The Id is kept on the button so ResumeLatest_Click knows which run to reopen.
        ResumeBtn.Tag = latest.Id;
        ResumeBanner.Visibility = Visibility.Visible;
    }

    private static RunRowVm ToRow(RunSummary r)
    {
        // Known statuses get a fixed label and colour. Any other value is shown as it is in the
        // muted colour, or as "Unknown" when blank.
        var (statusLabel, statusBrush) = r.Status.ToLowerInvariant() switch
        {
            "in_progress" => ("In progress", Ui.Palette.Warn),
            "passed" => ("Passed", Ui.Palette.Ok),
            "failed" => ("Failed", Ui.Palette.Bad),
            _ => (string.IsNullOrWhiteSpace(r.Status) ? "Unknown" : r.Status, Ui.Palette.Muted),
        };

        // Only fields that have a value are joined into the meta line, so no empty separators
        // appear.
        List<string> meta = new();
        if (!string.IsNullOrWhiteSpace(r.App))
        {
            meta.Add(AppState.AppName(r.App));
        }
        if (!string.IsNullOrWhiteSpace(r.Tester))
        {
            meta.Add("by " + r.Tester);
        }
        if (!string.IsNullOrWhiteSpace(r.Environment))
        {
            meta.Add(r.Environment);
        }
        if (!string.IsNullOrWhiteSpace(r.Build))
        {
            meta.Add("build " + r.Build);
        }
        if (r.Automated != 0)
        {
            meta.Add("automated");
        }
        string started = Ui.Format.Stamp(r.StartedAt);
        if (started.Length > 0)
        {
            meta.Add(started);
        }
        if (r.Fails > 0)
        {
            meta.Add($"{r.Fails} failed step(s)");
        }

        // The suite Id stands in when the suite has no name. ProgressMax is at least 1, so a run
        // with no steps still gets a valid bar range: TotalSteps 0 gives max 1 and the line "no
        // steps". Only the user's own in-progress runs get a resume button.
        return new RunRowVm
        {
            RunId = r.Id,
            RunRef = $"RUN-{r.Id}",
            Name = string.IsNullOrWhiteSpace(r.SuiteName) ? r.SuiteId : r.SuiteName,
            MetaLine = string.Join("  ·  ", meta),
            StatusLabel = statusLabel,
            StatusBrush = statusBrush,
            AdminStatusLabel = string.IsNullOrWhiteSpace(r.AdminStatus) ? "" : r.AdminStatus,
            AdminStatusVisibility = string.IsNullOrWhiteSpace(r.AdminStatus) ? Visibility.Collapsed : Visibility.Visible,
            ProgressLine = r.TotalSteps > 0 ? $"{r.Answered}/{r.TotalSteps} steps" : "no steps",
            ProgressValue = r.Answered,
            ProgressMax = Math.Max(1, r.TotalSteps),
            ResumeVisibility = r.IsInProgress && IsMine(r)
                ? Visibility.Visible
                : Visibility.Collapsed,
        };
    }

    // ---- Filter wiring ------------------------------------------------

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        // The limit is sent to the API, so changing it needs a new fetch. The status filter works
        // on the cached list and only needs a re-render.
        if (sender == LimitCombo)
        {
            await LoadAsync();
            return;
        }
        Render();
    }

    /// <summary>
    /// Handles the "mine only" box, which filters the cached list.
    /// </summary>
    private void Filter_Clicked(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        Render();
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        // The row's view model comes from the button's DataContext.
        if ((sender as FrameworkElement)?.DataContext is not RunRowVm row)
        {
            return;
        }
        await ResumeAsync(row.RunId);
    }

    private async void ResumeLatest_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is int runId)
        {
            await ResumeAsync(runId);
        }
    }

    private async Task ResumeAsync(int runId)
    {
        // The list is reloaded once the runner returns, because the resumed run may have changed
        // status or progress.
        await RunnerWindow.ResumeAsync(Window.GetWindow(this), runId);
        await LoadAsync();
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RunRowVm row)
        {
            return;
        }
        // Opening a report changes nothing, so no reload follows.
        RunReportWindow.Open(Window.GetWindow(this), row.RunId);
    }
}
