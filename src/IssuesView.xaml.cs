/*
 * Fetches the team's bugs through ApiClient, filtered by the three combo boxes, and shows them as
 * prebuilt row models. LoadAsync fills the app filter from AppState, then reloads. Every filter
 * change, Clear, and each newly filed bug triggers ReloadAsync. The _ready flag stops
 * SelectionChanged from reloading while combos are set in code. A reload counter drops replies
 * that a newer request has overtaken. The last fetched issues stay in _issues so a row can open
 * its full Issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// The team's bug list, filterable by lifecycle, product and severity.
/// Double-clicking a row opens the full bug in <see cref="IssueDetailWindow"/>.
/// </summary>
public partial class IssuesView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;
    /// <summary>
    /// False while combos are changed in code, so Filter_Changed does not start a reload for each
    /// programmatic selection.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Full models from the last successful load. Rows carry only IssueId, and OpenDetail looks the
    /// issue up here.
    /// </summary>
    private List<Issue> _issues = new();
    /// <summary>
    /// Counts reloads, so a reply that arrives after a newer request was made is dropped.
    /// </summary>
    private int _reloads;

    public IssuesView()
    {
        InitializeComponent();
        BuildStaticFilters();
    }

    private void BuildStaticFilters()
    {
        // Each Opt pairs a label with the value sent to the API. An empty value means no filter.
        StatusCombo.ItemsSource = new List<Opt>
        {
            new("All statuses", ""),
            new("Open", "open"),
            new("In progress", "in_progress"),
            new("Fixed", "fixed"),
            new("Verified", "verified"),
            new("Closed", "closed"),
            new("Won't fix", "wontfix"),
        };
        StatusCombo.SelectedIndex = 0;

        SeverityCombo.ItemsSource = new List<Opt>
        {
            new("All", ""),
            new("Critical", "critical"),
            new("High", "high"),
            new("Medium", "medium"),
            new("Low", "low"),
            new("Cosmetic", "cosmetic"),
        };
        SeverityCombo.SelectedIndex = 0;

        AppCombo.ItemsSource = new List<Opt> { new("All apps", "") };
        AppCombo.SelectedIndex = 0;

        // Set only after all defaults are selected, so the initial SelectedIndex assignments start
        // no reload.
        _ready = true;
    }

    /// <summary>
    /// Returns "" when nothing is selected, which matches the "All" options.
    /// </summary>
    private static string Selected(ComboBox combo) => (combo.SelectedItem as Opt)?.Value ?? "";

    public async Task LoadAsync()
    {
        await EnsureAppsAsync();
        await ReloadAsync();
    }

    /// <summary>Populate the product list from what the server knows about.</summary>
    private async Task EnsureAppsAsync()
    {
        // More than one item means the server list was already added. If the lookup comes back
        // empty, only "All apps" remains, so the next LoadAsync tries again.
        if (AppCombo.Items.Count > 1) return; // already filled this session
        var apps = await AppState.AppNamesAsync();
        if (apps.Count == 0) return;

        var options = new List<Opt> { new("All apps", "") };
        // Sorted by display name, ignoring case; the key is the value sent to the API.
        options.AddRange(apps
            .OrderBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new Opt(kv.Value, kv.Key)));

        // Replacing ItemsSource and resetting the index raise SelectionChanged; clearing _ready
        // keeps that from reloading.
        _ready = false;
        AppCombo.ItemsSource = options;
        AppCombo.SelectedIndex = 0;
        _ready = true;
    }

    private async Task ReloadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;

        // Each call takes a new number. If another reload began during the await, this reply is
        // ignored, e.g. reload 3 returning after reload 4 started. BusyText stays visible for the
        // newer call.
        var reload = ++_reloads;
        var result = await _api.IssuesAsync(Selected(StatusCombo), Selected(AppCombo), Selected(SeverityCombo));
        if (reload != _reloads) return;
        BusyText.Visibility = Visibility.Collapsed;

        if (!result.Ok)
        {
            // The old list is cleared as well, so OpenDetail cannot open a bug from before the
            // failure.
            _issues = new List<Issue>();
            IssueList.ItemsSource = null;
            CountText.Text = "";
            ErrorText.Text = result.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        _issues = result.Data!.Issues;
        IssueList.ItemsSource = _issues.Select(ToRow).ToList();
        // Only exactly one gives the singular: "1 bug", but "0 bugs" and "5 bugs".
        CountText.Text = _issues.Count == 1 ? "1 bug" : $"{_issues.Count} bugs";
        EmptyText.Visibility = _issues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static IssueRowVm ToRow(Issue i)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(i.App)) meta.Add(AppState.AppName(i.App));
        if (!string.IsNullOrWhiteSpace(i.Area)) meta.Add(i.Area!);
        if (!string.IsNullOrWhiteSpace(i.Reporter)) meta.Add($"by {i.Reporter}");
        var when = Format.Stamp(i.CreatedAt);
        if (when.Length > 0) meta.Add(when);

        // Like the detail window, a blank title or severity gets fallback text. The metadata here
        // is shorter, with "by" in place of "reported by".
        return new IssueRowVm
        {
            IssueId = i.Id,
            Ref = $"BUG-{i.Id:D4}",
            Title = string.IsNullOrWhiteSpace(i.Title) ? "(untitled bug)" : i.Title,
            Severity = string.IsNullOrWhiteSpace(i.Severity) ? "medium" : i.Severity,
            SurfaceLabel = Surface.Pill(i.Platform),
            Meta = string.Join("  ·  ", meta),
            StatusLabel = Palette.IssueStatusLabel(i.Status),
            SeverityBrush = Palette.ForSeverity(i.Severity),
            SurfaceBrush = Surface.Brush(i.Platform),
            StatusBrush = Palette.ForIssueStatus(i.Status),
        };
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        await ReloadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Resetting three combos would otherwise start three reloads; one reload runs afterwards
        // instead.
        _ready = false;
        StatusCombo.SelectedIndex = 0;
        AppCombo.SelectedIndex = 0;
        SeverityCombo.SelectedIndex = 0;
        _ready = true;
        await ReloadAsync();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The row's Open button gets the row model through its DataContext; any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not IssueRowVm row) return;
        OpenDetail(row.IssueId);
    }

    private void IssueList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Uses the list's current selection; a double-click with nothing selected does nothing.
        if (IssueList.SelectedItem is not IssueRowVm row) return;
        OpenDetail(row.IssueId);
    }

    private void OpenDetail(int issueId)
    {
        var issue = _issues.FirstOrDefault(i => i.Id == issueId);
        // An id missing from _issues, e.g. after a failed reload cleared it, opens nothing.
        if (issue is null) return;
        IssueDetailWindow.Open(Window.GetWindow(this)!, issue);
    }

    private async void NewIssue_Click(object sender, RoutedEventArgs e)
    {
        // When a bug was filed, reload so it shows immediately without a
        // manual refresh.
        var filed = IssueCreateWindow.Open(Window.GetWindow(this)!);
        if (filed) await ReloadAsync();
    }
}

/// <summary>Pre-rendered display values for one issue row.</summary>
public sealed class IssueRowVm
{
    /// <summary>
    /// IssueId lets OpenDetail find the full Issue. The remaining properties are ready-made display
    /// strings and brushes, and each brush defaults to Palette.Muted.
    /// </summary>
    public int IssueId { get; init; }
    public string Ref { get; init; } = "";
    public string Title { get; init; } = "";
    public string Severity { get; init; } = "";
    public string SurfaceLabel { get; init; } = "";
    public string Meta { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public Brush SeverityBrush { get; init; } = Palette.Muted;
    public Brush SurfaceBrush { get; init; } = Palette.Muted;
    public Brush StatusBrush { get; init; } = Palette.Muted;
}
