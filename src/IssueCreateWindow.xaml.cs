/*
 * A modal bug-report form. Open shows the dialog, and on Loaded it fills the severity, platform
 * and app choices. Create checks the title, builds a NewIssue from the fields and posts it. Only a
 * successful post sets the flag that Open returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// The create-bug form. The reporter is the signed-in user; the caller learns
/// whether a bug was filed.
/// </summary>
public partial class IssueCreateWindow : Window
{
    /// <summary>
    /// Stays false on Cancel, on a failed post, or when the window is closed any other way.
    /// </summary>
    private bool _created;
    private readonly ApiClient _api = ApiClient.Instance;

    private IssueCreateWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        // Setup waits for Loaded because filling the app list awaits a fetch of app names.
        Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>Opens the form over <paramref name="owner"/>; true when a bug was filed.</summary>
    public static bool Open(Window? owner)
    {
        var win = new IssueCreateWindow();
        if (owner is not null && owner.IsLoaded) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
        // Returns the flag rather than the ShowDialog result, so only a completed post counts as
        // filing a bug.
        return win._created;
    }

    private async Task InitAsync()
    {
        SeverityCombo.ItemsSource = new List<Opt>
        {
            new("Critical", "critical"),
            new("High", "high"),
            new("Medium", "medium"),
            new("Low", "low"),
            new("Cosmetic", "cosmetic"),
        };
        // Index 2 is Medium, the default severity.
        SeverityCombo.SelectedIndex = 2;

        PlatformCombo.ItemsSource = Surface.All
            .Select(s => new Opt(Surface.Label(s), s)).ToList();
        PlatformCombo.SelectedIndex = 0;

        var apps = await AppState.AppNamesAsync();
        // The "(none)" entry with an empty value comes first, so no app is chosen by default. Apps
        // are sorted by display name, ignoring case, and each option's value is the key.
        var appOpts = new List<Opt> { new("(none)", "") };
        appOpts.AddRange(apps.OrderBy(kv => kv.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new Opt(kv.Value, kv.Key)));
        AppCombo.ItemsSource = appOpts;
        AppCombo.SelectedIndex = 0;

        TitleBox.Focus();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        FormError.Visibility = Visibility.Collapsed;
        var title = TitleBox.Text.Trim();
        if (title.Length == 0)
        {
            FormError.Text = "A bug needs a title.";
            FormError.Visibility = Visibility.Visible;
            TitleBox.Focus();
            return;
        }

        // Each non-blank line becomes one evidence item, up to 20. For example, "a\r\n  \r\nb"
        // gives ["a", "b"].
        var evidence = EvidenceBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Take(20)
            .ToList();

        // When a combo has no selection, the values fall back to no app, "web" and "medium".
        var ni = new NewIssue
        {
            Title = title,
            App = (AppCombo.SelectedItem as Opt)?.Value ?? "",
            Platform = (PlatformCombo.SelectedItem as Opt)?.Value ?? "web",
            Severity = (SeverityCombo.SelectedItem as Opt)?.Value ?? "medium",
            Area = AreaBox.Text.Trim(),
            Steps = StepsBox.Text.Trim(),
            Expected = ExpectedBox.Text.Trim(),
            Actual = ActualBox.Text.Trim(),
            Reporter = AppState.Me.Email,
            Evidence = evidence,
        };

        // The button stays disabled while the request is in flight, so it cannot be submitted
        // twice. It is re-enabled after either outcome.
        CreateBtn.IsEnabled = false;
        var r = await _api.CreateIssueAsync(ni);
        CreateBtn.IsEnabled = true;
        if (!r.Ok)
        {
            FormError.Text = r.Error;
            FormError.Visibility = Visibility.Visible;
            return;
        }

        // The flag is set before Close so that Open reads true once ShowDialog returns.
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
