/*
 * Lists workspace features as test-case rows, filtered by app, status, priority and search text.
 * LoadAsync fills the app filter from the catalog once, then reloads; filter changes, searches,
 * clearing and detail-window changes also call ReloadAsync, which sends the current filter values
 * to FeaturesAsync and maps each feature to a CaseRowVm. The _ready flag makes Filter_Changed
 * ignore selections set in code, so a batch of changes costs one reload. The _reloads counter lets
 * only the newest reply update the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// Workspace → Test Cases: every test case in the workspace, filterable and
/// searchable, one feature per row.
/// </summary>
public partial class TestCasesView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;
    private bool _appsLoaded;
    private bool _ready;
    /// <summary>
    /// Counts reloads, so a reply that arrives after a newer request was made is dropped.
    /// </summary>
    private int _reloads;

    public TestCasesView()
    {
        InitializeComponent();
        BuildStaticFilters();
    }

    private void BuildStaticFilters()
    {
        // Each "All" entry carries an empty value, the same value Selected returns when nothing
        // usable is selected.
        StatusCombo.ItemsSource = new List<Opt>
        {
            new("All statuses", ""),
            new("Untested", "untested"),
            new("Re-opened (retest)", "retest"),
            new("Awaiting approval", "awaiting"),
            new("Approved", "approved"),
            new("Failed", "failed"),
            new("Not relevant", "skipped")
        };
        StatusCombo.SelectedIndex = 0;

        PriorityCombo.ItemsSource = new List<Opt>
        {
            new("All", ""), new("P1", "P1"), new("P2", "P2"), new("P3", "P3")
        };
        PriorityCombo.SelectedIndex = 0;

        // Until the catalog arrives, keep a working "All apps" entry.
        AppCombo.ItemsSource = new List<Opt> { new("All apps", "") };
        AppCombo.SelectedIndex = 0;
        // _ready turns true only after all three combos have their starting selection, so setting
        // SelectedIndex above cannot start a reload through Filter_Changed.
        _ready = true;
    }

    public async Task LoadAsync()
    {
        await EnsureAppsAsync();
        await ReloadAsync();
    }

    private async Task EnsureAppsAsync()
    {
        // On a failed catalog call, _appsLoaded stays false, so the next LoadAsync tries again
        // while the placeholder entry stays in place.
        if (_appsLoaded) return;
        var res = await _api.CatalogAsync();
        if (!res.Ok) return;

        var opts = new List<Opt> { new("All apps", "") };
        foreach (var app in res.Data.Groups.SelectMany(g => g.Apps))
        {
            // Apps without an Id are skipped, and an app with a blank Name is labelled by its Id,
            // e.g. Id "crm" with no name shows as "crm".
            if (string.IsNullOrWhiteSpace(app.Id)) continue;
            opts.Add(new Opt(string.IsNullOrWhiteSpace(app.Name) ? app.Id : app.Name, app.Id));
        }
        // Swapping ItemsSource and resetting the index raises selection changes; _ready is cleared
        // so they do not reload, because LoadAsync reloads right after this anyway.
        _ready = false;
        AppCombo.ItemsSource = opts;
        AppCombo.SelectedIndex = 0;
        _ready = true;
        _appsLoaded = true;
    }

    private async Task ReloadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;

        // If request 1 is still pending when request 2 starts, _reloads becomes 2, so request 1's
        // reply fails the check and is dropped, leaving the busy text and results to request 2.
        var reload = ++_reloads;
        var res = await _api.FeaturesAsync(
            Selected(AppCombo), Selected(StatusCombo), Selected(PriorityCombo),
            "", SearchBox.Text.Trim());
        if (reload != _reloads) return;

        BusyText.Visibility = Visibility.Collapsed;

        if (!res.Ok)
        {
            // On error the list and count are cleared so rows from an earlier filter are not shown
            // beside the error.
            CaseList.ItemsSource = null;
            CountText.Text = "";
            ErrorText.Text = res.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        var rows = res.Data.Features.Select(ToRow).ToList();
        CaseList.ItemsSource = rows;
        // Zero rows reads "0 test cases" and also shows EmptyText.
        CountText.Text = rows.Count == 1 ? "1 test case" : $"{rows.Count} test cases";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Meta joins only the non-blank test type, app and category in that order, e.g. "Manual  ·
    /// Billing" when category is blank. A blank priority is labelled "P2", while PriorityBrush is
    /// computed from the raw value.
    /// </summary>
    private static CaseRowVm ToRow(Feature f)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.TestType)) meta.Add(f.TestType);
        if (!string.IsNullOrWhiteSpace(f.App)) meta.Add(f.App);
        if (!string.IsNullOrWhiteSpace(f.Category)) meta.Add(f.Category);

        return new CaseRowVm
        {
            FeatureId = f.Id,
            TcNo = f.TcNo,
            Name = f.Name,
            Priority = string.IsNullOrWhiteSpace(f.Priority) ? "P2" : f.Priority,
            Meta = string.Join("  ·  ", meta),
            StatusLabel = Palette.StatusLabel(f.CurrentStatus),
            PriorityBrush = Palette.ForPriority(f.Priority),
            StatusBrush = Palette.ForStatus(f.CurrentStatus)
        };
    }

    private static string Selected(ComboBox combo) => (combo.SelectedItem as Opt)?.Value ?? "";

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        await ReloadAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled stops it from being routed further after the search starts.
        e.Handled = true;
        await ReloadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // All fields are reset with events suppressed, so the three index changes cause one
        // reload, not three.
        _ready = false;
        SearchBox.Clear();
        AppCombo.SelectedIndex = 0;
        StatusCombo.SelectedIndex = 0;
        PriorityCombo.SelectedIndex = 0;
        _ready = true;
        await ReloadAsync();
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a row, so its DataContext is that row's CaseRowVm.
        if ((sender as FrameworkElement)?.DataContext is CaseRowVm row)
            await OpenDetailAsync(row.FeatureId);
    }

    private async void CaseList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking with no row selected does nothing.
        if (CaseList.SelectedItem is not CaseRowVm row) return;
        await OpenDetailAsync(row.FeatureId);
    }

    /// <summary>
    /// Opens the case detail window and reloads the list when it reports a change.
    /// </summary>
    private async Task OpenDetailAsync(int featureId)
    {
        if (CaseDetailWindow.Open(Window.GetWindow(this), featureId))
            await ReloadAsync();
    }
}
