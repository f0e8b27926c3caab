/*
 * Runs the modal dialog that builds a new plan. It gathers a name, notes, an assignee, a due date
 * and checked apps, priorities and surfaces, then sends them to the API client. While the user
 * checks boxes, a debounced timer asks the API for a preview and shows the case count,
 * per-platform counts and estimated time. The loaded flag `_ready` keeps change handlers idle
 * until the lists are filled. `Open` reports whether creation succeeded through `_created`.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>The "New plan" dialog. Pick apps to draw every case of every
/// included feature across them (the union), set Priority / Platform
/// filters, see a live preview of the resulting group, then create
/// it.</summary>
public partial class PlanCreateWindow : Window
{
    private readonly ApiClient _api = ApiClient.Instance;
    private readonly DispatcherTimer _debounce;
    private bool _ready;
    private bool _created;
    /// <summary>
    /// Counts preview requests, so a reply that arrives after a newer request was made is dropped.
    /// </summary>
    private int _previews;

    /// <summary>
    /// The constructor is private, so the dialog is only created through `Open`.
    /// </summary>
    private PlanCreateWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        // The timer is stopped before the await, so it ticks once per pause instead of repeating
        // while a preview is in flight.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshPreviewAsync(); };
        Loaded += async (_, _) => await InitAsync();
    }

    /// <returns>True when a plan was created (the caller refreshes its list).</returns>
    public static bool Open(Window owner)
    {
        var dialog = new PlanCreateWindow();
        // The dialog is attached only to a loaded owner; otherwise it centres on screen.
        if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        // This stays false on Cancel, on closing the window, or on any failed create.
        return dialog._created;
    }

    private async Task InitAsync()
    {
        PriorityBoxes.ItemsSource = new List<ScopeItem>
        {
            new("P1", "P1"), new("P2", "P2"), new("P3", "P3"), new("P4", "P4"),
        };
        SurfaceBoxes.ItemsSource = Surface.All.Select(s => new ScopeItem(Surface.Label(s), s)).ToList();
        var apps = await AppState.AppNamesAsync();
        // Apps are sorted by display name, ignoring case, while each checkbox carries the app key
        // as its value.
        AppBoxes.ItemsSource = apps.OrderBy(a => a.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(a => new ScopeItem(a.Value, a.Key)).ToList();
        await LoadAssigneesAsync();
        // This flag is set only after every list is filled, so check events raised during setup do
        // not trigger previews; one preview then runs immediately.
        _ready = true;
        await RefreshPreviewAsync();
        NameBox.Focus();
    }

    private async Task LoadAssigneesAsync()
    {
        // "Unassigned" maps to an empty email. If loading the testers fails, it is the only
        // option, and testers with a blank email are skipped.
        var opts = new List<Opt> { new("Unassigned", "") };
        var result = await _api.TestersAsync();
        if (result.Ok)
            foreach (var t in result.Data.Testers)
                if (!string.IsNullOrWhiteSpace(t.Email)) opts.Add(new Opt(t.Display, t.Email));
        AssigneeCombo.ItemsSource = opts;
        AssigneeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the values of the checked items, or an empty list when the items source is not a
    /// list of ScopeItem.
    /// </summary>
    private static List<string> Picked(ItemsControl host)
        => ((host.ItemsSource as IEnumerable<ScopeItem>) ?? Array.Empty<ScopeItem>())
            .Where(i => i.Checked).Select(i => i.Value).ToList();

    private void Scope_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _debounce.Stop();
        // Restarting the timer on every change means the preview runs only after 280 ms without
        // further changes.
        _debounce.Start();
    }

    private async Task RefreshPreviewAsync()
    {
        var preview = ++_previews;
        var result = await _api.PlanPreviewAsync(Picked(AppBoxes), Picked(PriorityBoxes), Picked(SurfaceBoxes));
        // A stale reply is dropped before touching the UI, so it cannot overwrite a newer result
        // or show an old error.
        if (preview != _previews) return;
        if (!result.Ok)
        {
            PreviewText.Text = "—";
            PreviewError.Text = result.Error;
            PreviewError.Visibility = Visibility.Visible;
            return;
        }
        PreviewError.Visibility = Visibility.Collapsed;
        var p = result.Data;
        // For example, MemberCount 1 gives "1 case" and MemberCount 5 gives "5 cases".
        var parts = new List<string> { p.MemberCount == 1 ? "1 case" : $"{p.MemberCount} cases" };
        foreach (var platform in Surface.All)
            if (p.ByPlatform.TryGetValue(platform, out var n) && n > 0) parts.Add($"{Surface.Label(platform)} {n}");
        // Platform keys outside `Surface.All` are appended under their raw key, after the known
        // ones. Zero counts are skipped in both loops.
        foreach (var extra in p.ByPlatform)
            if (!Surface.All.Contains(extra.Key, StringComparer.OrdinalIgnoreCase) && extra.Value > 0) parts.Add($"{extra.Key} {extra.Value}");
        // The server's human-readable estimate wins; otherwise the minutes are formatted, and a
        // "0m" result is left out.
        var time = !string.IsNullOrWhiteSpace(p.EstHuman) ? p.EstHuman : Format.Minutes(p.EstMinutes);
        if (!string.IsNullOrWhiteSpace(time) && time != "0m") parts.Add("⏱ " + time);
        PreviewText.Text = string.Join("  ·  ", parts);
    }

    private void Due_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        DueError.Visibility = DueDateValid() ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool DueDateValid()
    {
        var txt = DueBox.Text.Trim();
        // An empty field is valid. Otherwise the text must match yyyy-MM-dd exactly, so a
        // single-digit month or day fails.
        return txt.Length == 0 || DateTime.TryParseExact(txt, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private void ShowFormError(string message)
    {
        FormError.Text = message;
        FormError.Visibility = Visibility.Visible;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        FormError.Visibility = Visibility.Collapsed;
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowFormError("Give the plan a name.");
            NameBox.Focus();
            return;
        }
        if (!DueDateValid())
        {
            ShowFormError("The due date must be YYYY-MM-DD, for example 2026-08-31.");
            DueBox.Focus();
            return;
        }

        // An empty due date is sent as "", and so is the assignee when nothing or "Unassigned" is
        // selected.
        var plan = new NewPlan
        {
            Name = name,
            Notes = NotesBox.Text.Trim(),
            Assignee = (AssigneeCombo.SelectedItem as Opt)?.Value ?? "",
            DueDate = DueBox.Text.Trim(),
            Apps = Picked(AppBoxes),
            Priorities = Picked(PriorityBoxes),
            Platforms = Picked(SurfaceBoxes),
        };

        // The button is disabled while the request runs so it cannot be submitted twice. It is
        // re-enabled afterwards so the user can retry after an error.
        CreateBtn.IsEnabled = false;
        var result = await _api.CreatePlanAsync(plan);
        CreateBtn.IsEnabled = true;
        if (!result.Ok)
        {
            ShowFormError(result.Error);
            return;
        }

        // The flag is set before `Close` so that `Open` returns true.
        _created = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
