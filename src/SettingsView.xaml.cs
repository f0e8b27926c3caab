/*
 * Edits the server settings as a flat map from key to string, split into four groups that are
 * bound to separate item controls. The constructor calls BuildFields, which creates the fields
 * once and makes every Value change call UpdateDirty. LoadAsync fetches the map, and Apply copies
 * each value into both Original and Value, so no field starts dirty. Save sends only the dirty
 * fields and applies the map the server sends back. Revert copies Original back into Value, and
 * the dirty count drives the status text and the Revert button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

public partial class SettingsView : UserControl, IRefreshableView
{
    readonly ApiClient _api = ApiClient.Instance;
    /// <summary>
    /// All four groups joined in display order; Apply, UpdateDirty, Save and Revert work over this
    /// list, not over the bound group lists.
    /// </summary>
    List<SettingFieldVm> _fields = new();

    public SettingsView()
    {
        InitializeComponent();
        BuildFields();
    }

    /// <summary>
    /// The order inside each list is the display order; KeyName must match the server's key,
    /// because Apply looks values up by it and Save sends it back.
    /// </summary>
    void BuildFields()
    {
        var time = new List<SettingFieldVm>
        {
            new() { KeyName = "tracking_enabled", Label = "Track working and idle time", IsToggle = true,
                    Help = "Master switch for activity tracking across the console." },
            new() { KeyName = "idle_autopunch_minutes", Label = "Auto clock-out after (minutes)",
                    Help = "Minutes of CONTINUOUS work-hours inactivity before an engineer is automatically clocked out. Server default is 30." },
            new() { KeyName = "idle_alert_minutes", Label = "Idle alert threshold (minutes)",
                    Help = "Raises an admin alert once the day's TOTAL idle time crosses this. Server default is 90. Not the same as the auto clock-out above." },
            new() { KeyName = "idle_punchout_minutes", Label = "Legacy punch-out threshold (minutes)",
                    Help = "The older single idle threshold, kept separate from the two above. Server default is 60." },
            new() { KeyName = "finitetime_url", Label = "FiniteTime URL" },
            new() { KeyName = "finitetime_api_key", Label = "FiniteTime API key", IsSecret = true },
        };

        var mail = new List<SettingFieldVm>
        {
            new() { KeyName = "smtp_host", Label = "SMTP host" },
            new() { KeyName = "smtp_port", Label = "SMTP port", Help = "Server default is 587." },
            new() { KeyName = "smtp_user", Label = "SMTP username" },
            new() { KeyName = "smtp_password", Label = "SMTP password", IsSecret = true },
            new() { KeyName = "smtp_from", Label = "From address" },
        };

        var integrations = new List<SettingFieldVm>
        {
            new() { KeyName = "github_owner", Label = "GitHub owner" },
            new() { KeyName = "github_pat", Label = "GitHub personal access token", IsSecret = true },
            new() { KeyName = "repo_scan_enabled", Label = "Scan repositories", IsToggle = true },
            new() { KeyName = "repo_scan_minutes", Label = "Repository scan interval (minutes)",
                    Help = "Server default is 15." },
            new() { KeyName = "github_issues_repo", Label = "GitHub issues repository" },
            new() { KeyName = "github_issues_token", Label = "GitHub issues token", IsSecret = true },
            new() { KeyName = "jira_url", Label = "Jira URL" },
            new() { KeyName = "jira_email", Label = "Jira account email" },
            new() { KeyName = "jira_project_key", Label = "Jira project key" },
            new() { KeyName = "jira_token", Label = "Jira API token", IsSecret = true },
            new() { KeyName = "linear_team_id", Label = "Linear team id" },
            new() { KeyName = "linear_key", Label = "Linear API key", IsSecret = true },
            new() { KeyName = "defects_webhook_secret", Label = "Defects webhook secret", IsSecret = true },
        };

        var ai = new List<SettingFieldVm>
        {
            new() { KeyName = "llm_model", Label = "Model", Help = "Server default is gpt-4o-mini." },
            new() { KeyName = "llm_base_url", Label = "API base URL" },
            new() { KeyName = "llm_api_key", Label = "API key", IsSecret = true },
            new() { KeyName = "anthropic_api_key", Label = "Anthropic API key", IsSecret = true },
        };

        // Concat keeps the same field objects, so an edit made through a group's control is seen
        // in _fields and counted as dirty.
        _fields = time.Concat(mail).Concat(integrations).Concat(ai).ToList();
        // Changes to any other property, such as Original, are ignored here, which is why Apply
        // recounts on its own after its loop.
        foreach (var f in _fields) f.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SettingFieldVm.Value)) UpdateDirty(); };

        TimeFields.ItemsSource = time;
        MailFields.ItemsSource = mail;
        IntegrationFields.ItemsSource = integrations;
        AiFields.ItemsSource = ai;
    }

    public async Task LoadAsync()
    {
        // The error and saved messages from an earlier action are hidden before the request, so
        // they don't sit beside the new result.
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        SavedBox.Visibility = Visibility.Collapsed;

        var res = await _api.SettingsAsync();
        BusyText.Visibility = Visibility.Collapsed;
        if (!res.Ok)
        {
            ErrorText.Text = res.Error;
            ErrorBox.Visibility = Visibility.Visible;
            // A failed load disables Save, and only a later successful load turns it back on.
            SaveBtn.IsEnabled = false;
            return;
        }
        Apply(res.Data);
        SaveBtn.IsEnabled = true;
    }

    void Apply(Dictionary<string, string> doc)
    {
        foreach (var f in _fields)
        {
            // A missing key and a null value both become an empty string, so a field the server
            // leaves out shows blank and is unchanged until edited.
            var v = doc.TryGetValue(f.KeyName, out var found) ? found ?? "" : "";
            // Original and Value get the same string, so once Apply finishes no field is dirty.
            f.Original = v;
            f.Value = v;
        }
        UpdateDirty();
    }

    void UpdateDirty()
    {
        var n = _fields.Count(f => f.IsDirty);
        // For example, n = 3 gives "3 unsaved changes."; the singular wording is used only when n
        // is 1.
        DirtyText.Text = n == 0 ? "No unsaved changes." : (n == 1 ? "1 unsaved change." : $"{n} unsaved changes.");
        RevertBtn.IsEnabled = n > 0;
    }

    async void Save_Click(object sender, RoutedEventArgs e)
    {
        SavedBox.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        // The dirty fields are captured before the await, and this list is still used for the
        // message after Apply has reset them.
        var changed = _fields.Where(f => f.IsDirty).ToList();
        if (changed.Count == 0)
        {
            SavedText.Text = "Nothing to save.";
            SavedBox.Visibility = Visibility.Visible;
            return;
        }

        // Only changed keys are sent; ToDictionary throws on a repeated key, so each KeyName in
        // BuildFields must stay unique.
        var body = changed.ToDictionary(f => f.KeyName, f => f.Value);
        // Disabled while the request runs so a second click can't send the same changes again; it
        // is re-enabled whether the save succeeds or fails.
        SaveBtn.IsEnabled = false;
        var res = await _api.SaveSettingsAsync(body);
        SaveBtn.IsEnabled = true;

        if (!res.Ok)
        {
            ErrorText.Text = res.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }
        // Applying the returned map makes it the new baseline, which clears every dirty flag.
        Apply(res.Data);
        SavedText.Text = changed.Count == 1 ? $"Saved {changed[0].Label}." : $"Saved {changed.Count} settings.";
        SavedBox.Visibility = Visibility.Visible;
    }

    void Revert_Click(object sender, RoutedEventArgs e)
    {
        // Revert makes no request; each Value change calls UpdateDirty, and the call below gives
        // the final count.
        foreach (var f in _fields) f.Value = f.Original;
        SavedBox.Visibility = Visibility.Collapsed;
        UpdateDirty();
    }
}
