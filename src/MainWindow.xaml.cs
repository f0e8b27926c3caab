/*
 * Hosts the signed-in shell: a sidebar of NavEntry items, a header, a shared content host and a
 * footer describing the current user. The footer is built from AppState.Me, which LoginWindow
 * assigns before it creates this window. Picking a sidebar item sets the header text, then fetches
 * or creates that section's view. The view is placed in the host and, if it is an
 * IRefreshableView, loaded through SafeLoadAsync, which keeps the Refresh button disabled during
 * the load. Sign-out reverses the login hand-off and opens a new LoginWindow, with _signingOut
 * keeping OnClosed from exiting the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views
{
    /// <summary>One navigable area. Admin-only ones are filtered from the list for testers.</summary>
    public sealed class NavEntry
    {
        /// <summary>
        /// GetOrCreate switches on this key; a key it does not know falls back to the My Work view.
        /// </summary>
        public string Key { get; init; } = "";
        public string Icon { get; init; } = "";
        public string Label { get; init; } = "";
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
        /// <summary>
        /// When true, BuildNav drops the entry unless AppState.IsAdmin is set.
        /// </summary>
        public bool AdminOnly { get; init; }
    }

    /// <summary>Sidebar shell. Each nav item swaps the shared section host's content; the views themselves load lazily.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only in SignOut_Click, just before Close, so closing for a sign-out does not end the
        /// process.
        /// </summary>
        private bool _signingOut;

        // Views are created on first visit and kept.
        private readonly Dictionary<string, UserControl> _views = new();

        public MainWindow()
        {
            InitializeComponent();
            DarkTitleBar.Attach(this);
            Closed += OnClosed;
            BuildFooter();
            BuildNav();
        }

        private void OnClosed(object? sender, System.EventArgs e)
        {
            if (!_signingOut) App.ExitApp();
        }

        private void BuildFooter()
        {
            var me = AppState.Me;
            // With a blank Name only the email is shown; otherwise the name is followed by the
            // email in parentheses. Designation and Org are each appended after a "  ·  "
            // separator, and only when they are not blank.
            FooterUser.Text = string.IsNullOrWhiteSpace(me.Name) ? me.Email : $"{me.Name}  ({me.Email})";
            if (!string.IsNullOrWhiteSpace(me.Designation)) FooterUser.Text += $"  ·  {me.Designation}";
            if (!string.IsNullOrWhiteSpace(me.Org)) FooterUser.Text += $"  ·  {me.Org}";
            // A blank role is displayed as "tester".
            RoleText.Text = string.IsNullOrWhiteSpace(me.Role) ? "tester" : me.Role;
            FooterVersion.Text = $"NorleTro Desktop v{AppState.Version}";
        }

        private void BuildNav()
        {
            var all = new List<NavEntry>
            {
                new() { Key = "dashboard", Icon = "📊", Label = "My Dashboard",
                        Title = "My Dashboard",
                        Subtitle = "Your own queue, sign-offs and approvals — not fleet-wide numbers." },
                new() { Key = "mywork", Icon = "📋", Label = "My Work",
                        Title = "My Work",
                        Subtitle = "Cases bounced back to you, then everything assigned to you." },
                new() { Key = "cases", Icon = "🧪", Label = "Test Cases",
                        Title = "Test Cases",
                        Subtitle = "Browse every case, read the steps and open its execution history." },
                new() { Key = "plans", Icon = "🗂", Label = "Test Plans",
                        Title = "Test Plans",
                        Subtitle = "Batches of cases by app, priority and surface. Plans close themselves once every case in them is approved." },
                new() { Key = "runs", Icon = "🏃", Label = "Runs & Reports",
                        Title = "Runs & Reports",
                        Subtitle = "Every execution, step by step — and anything you left unfinished." },
                new() { Key = "coverage", Icon = "📈", Label = "Coverage",
                        Title = "Coverage",
                        Subtitle = "How much of the fleet has actually been tested, worst app first." },
                new() { Key = "issues", Icon = "🐞", Label = "Bugs",
                        Title = "Bugs",
                        Subtitle = "Defects raised from failed steps and reported by hand." },
                new() { Key = "credits", Icon = "🏆", Label = "Tester Credits",
                        Title = "Tester Credits",
                        Subtitle = "Credits awarded when an admin approves a signed-off case." },

                // Admin only.
                new() { Key = "review", Icon = "🛡", Label = "Tester Work Review",
                        Title = "Tester Work Review",
                        Subtitle = "Every executed case with its step verdicts — approve it, or run the strict gate and send weak work back.",
                        AdminOnly = true },
                new() { Key = "team", Icon = "👥", Label = "Team Activity",
                        Title = "Team Activity",
                        Subtitle = "Working and idle time per testing engineer, last 7 days.",
                        AdminOnly = true },
                new() { Key = "settings", Icon = "⚙", Label = "Settings",
                        Title = "Settings",
                        Subtitle = "Tracking thresholds, mail, integrations and AI keys.",
                        AdminOnly = true },
            };

            // Non-admins see the eight ordinary entries and admins see all eleven; either way
            // index 0 is the dashboard, since it is not admin-only.
            var visible = all.Where(n => !n.AdminOnly || AppState.IsAdmin).ToList();
            Nav.ItemsSource = visible;
            Nav.SelectedIndex = 0;
        }

        private async void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against an empty selection, where SelectedItem is null.
            if (Nav.SelectedItem is not NavEntry entry) return;

            SectionTitle.Text = entry.Title;
            SectionSubtitle.Text = entry.Subtitle;

            var view = GetOrCreate(entry.Key);
            // The view is placed in the host before its load is awaited, so the section appears at
            // once and fills in when the data arrives.
            Host.Content = view;

            // Views that do not implement IRefreshableView are shown as they are, with nothing
            // loaded.
            if (view is IRefreshableView r) await SafeLoadAsync(r);
        }

        private UserControl GetOrCreate(string key)
        {
            if (_views.TryGetValue(key, out var existing)) return existing;

            // Only reached on the first visit to a key; the new view is cached below.
            UserControl view = key switch
            {
                "dashboard" => new DashboardView(),
                "mywork"    => new MyWorkView(),
                "cases"     => new TestCasesView(),
                "plans"     => new PlansView(),
                "runs"      => new RunsView(),
                "coverage"  => new CoverageView(),
                "issues"    => new IssuesView(),
                "credits"   => new CreditsView(),
                "review"    => new TesterWorkView(),
                "team"      => new TeamActivityView(),
                "settings"  => new SettingsView(),
                _           => new MyWorkView(),
            };

            _views[key] = view;
            return view;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloads whatever the host currently shows, which may be a view cached from an
            // earlier visit.
            if (Host.Content is IRefreshableView r) await SafeLoadAsync(r);
        }

        /// <summary>Wraps a view load so its Refresh button is disabled while in flight — a second click would just race the first.</summary>
        private async System.Threading.Tasks.Task SafeLoadAsync(IRefreshableView view)
        {
            RefreshBtn.IsEnabled = false;
            // The finally block re-enables Refresh even when LoadAsync throws.
            try   { await view.LoadAsync(); }
            finally { RefreshBtn.IsEnabled = true; }
        }

        /// <summary>Reloads the view currently shown.</summary>
        public async System.Threading.Tasks.Task RefreshCurrentAsync()
        {
            // Public, so code outside this window can ask for the current section to be reloaded.
            if (Host.Content is IRefreshableView r) await SafeLoadAsync(r);
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // Confirm returns true only for the primary button, so closing the dialog cancels the
            // sign-out.
            if (!FsDialog.Confirm(this, "Sign out",
                "You will need your password (and 2FA code) to sign back in on this machine.", "Sign out"))
                return;

            // Disabled for the rest of the sign-out so a second click cannot start another logout.
            SignOutBtn.IsEnabled = false;
            // The logout result is not inspected; the local session is forgotten and the identity
            // cleared afterwards, in that order.
            await ApiClient.Instance.LogoutAsync();
            ApiClient.Instance.ForgetSession();
            // An empty identity replaces the old one, so later readers of AppState.Me do not see
            // the signed-out user.
            AppState.Me = new WhoAmI();

            // Must be set before Close, because OnClosed exits the app whenever this flag is
            // false.
            _signingOut = true;
            var login = new LoginWindow();
            Application.Current.MainWindow = login;
            login.Show();
            Close();
        }
    }
}
