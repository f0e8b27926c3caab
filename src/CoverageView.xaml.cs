/*
 * Loads test coverage figures from the API and shows them as summary tiles and a per-app table. A
 * busy label is shown while waiting, and an error box appears on failure. LoadAsync drives the
 * flow: it warms app names, fetches coverage, then hands the result to RenderTiles and
 * RenderTable, which only fill controls and share the Pct formatter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

public partial class CoverageView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;

    public CoverageView() => InitializeComponent();

    public async Task LoadAsync()
    {
        // Shows the busy label and hides any error from a previous load, so a refresh starts
        // clean.
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;

        // The per-app table shows friendly names, so app_name must be warm.
        await AppState.AppNamesAsync();

        var result = await _api.CoverageAsync();
        BusyText.Visibility = Visibility.Collapsed;

        if (!result.Ok)
        {
            // Clearing the table on failure keeps rows from an earlier load from showing beside
            // the error.
            AppTable.ItemsSource = null;
            ErrorText.Text = result.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        // A successful result with no data falls back to a default Coverage rather than
        // dereferencing null.
        var cov = result.Data ?? new Coverage();
        RenderTiles(cov);
        RenderTable(cov.ByApp);
    }

    // -- top tiles ----------------------------------------------------------

    private void RenderTiles(Coverage c)
    {
        var o = c.Overall;
        CoverageTile.Text = Pct(o.CoveragePct);
        CoverageSub.Text = $"{o.Executed} of {o.Total} executed";
        TotalTile.Text = o.Total.ToString();
        ApprovedTile.Text = o.Approved.ToString();
        AwaitingTile.Text = o.AwaitingApproval.ToString();
        ToTestTile.Text = o.ToTest.ToString();
        FailedTile.Text = o.Failed.ToString();

        PassRateTile.Text = c.Runs.PassRatePct is { } pr ? Pct(pr) : "—";
        // Pass rate bands: 90 and above is Ok, 70 up to 90 is Warn, and lower is Bad, so 75 gives
        // Warn; a missing rate is Muted.
        PassRateTile.Foreground = c.Runs.PassRatePct is double p
            ? (p >= 90 ? Palette.Ok : p >= 70 ? Palette.Warn : Palette.Bad)
            : Palette.Muted;
        PassRateSub.Text = c.Runs.PassRatePct is null
            ? "no finished runs yet"
            : $"{c.Runs.Passed} passed · {c.Runs.Failed} failed";

        // open bugs, rolled up and broken out
        int open = c.OpenBugs.Values.Sum();
        BugsTile.Text = open.ToString();
        BugsTile.Foreground = open == 0 ? Palette.Ok : Palette.Warn;
        // Only nonzero counts are listed, largest first, so counts high 2 and low 5 become "low 5
        // · high 2".
        BugsSub.Text = open == 0
            ? "nothing open"
            : string.Join(" · ", c.OpenBugs.Where(kv => kv.Value > 0)
                .OrderByDescending(kv => kv.Value)
                .Select(kv => $"{kv.Key} {kv.Value}"));
    }

    // -- per-app table ------------------------------------------------------

    private void RenderTable(List<AppCov> apps)
    {
        // A blank server name falls back to AppState.AppName, which is why names are awaited first
        // in LoadAsync; coverage of 80 or more is Ok, 40 up to 80 is Warn, and below that is Bad.
        var rows = apps.Select(a => new AppCovVm
        {
            Name = !string.IsNullOrWhiteSpace(a.Name) ? a.Name : AppState.AppName(a.App),
            Total = a.Total.ToString(),
            Approved = a.Approved.ToString(),
            Failed = a.Failed.ToString(),
            ToTest = a.ToTest.ToString(),
            CoveragePct = a.CoveragePct,
            CoverageLabel = Pct(a.CoveragePct),
            PassRateLine = a.PassRatePct is { } p ? Pct(p) + " pass rate" : "not yet resolved",
            CoverageBrush = a.CoveragePct >= 80 ? Palette.Ok
                          : a.CoveragePct >= 40 ? Palette.Warn
                          : Palette.Bad,
        }).ToList();

        AppTable.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses at most one decimal and the invariant culture, so 87.24 becomes "87.2%" and 50 becomes
    /// "50%".
    /// </summary>
    private static string Pct(double value) =>
        value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
}
