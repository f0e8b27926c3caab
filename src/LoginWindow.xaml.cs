/*
 * Drives sign-in through up to three cards in one window: resume a stored session, email and
 * password, then an authenticator code. On load a persisted session is tried first and checked
 * with WhoAmIAsync; if that fails, the credentials card is shown. A password response that needs
 * MFA leaves its ticket in _ticket for the code step. Both a direct password success and an
 * accepted code go through ConfirmIdentityAsync. That method stores the identity in AppState.Me
 * before GoToMain persists the session and swaps this window for MainWindow.
 */
using System;
using System.Windows;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views
{
    /// <summary>Three sequential cards in one window: stored session → email/password → TOTP code.</summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Shared client instance, so the session loaded, persisted or forgotten here is the one
        /// MainWindow later logs out of.
        /// </summary>
        private readonly ApiClient _api = ApiClient.Instance;

        /// <summary>
        /// Empty until a password response asks for MFA with a non-blank ticket, and cleared again
        /// by the back button; Verify_Click sends whatever it holds to MfaAsync.
        /// </summary>
        private string _ticket = "";            // returned by the password step when MFA is required
        /// <summary>
        /// GoToMain sets this before calling Close, so OnClosed can tell a hand-off to the main
        /// window from the user dismissing the login.
        /// </summary>
        private bool _authenticated;            // true once we have moved to the main window

        public LoginWindow()
        {
            InitializeComponent();
            DarkTitleBar.Attach(this);
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A false result means there is nothing to resume, so the user goes straight to the
            // password card without a server call.
            if (!_api.LoadPersistedSession())
            {
                ShowCredentials();
                return;
            }

            // A stored session exists — verify it before skipping the password step.
            var me = await _api.WhoAmIAsync();
            // Both checks are needed: the request must succeed and the server must still report
            // the session as signed in, otherwise the stored session is treated as stale.
            if (me.Ok && me.Data is { IsSignedIn: true })
            {
                AppState.Me = me.Data;
                GoToMain();
            }
            else
            {
                // Drops the session that failed verification before asking for credentials.
                _api.ForgetSession();
                ShowCredentials();
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Closing the login window without signing in leaves no other window and nowhere to go.
            if (!_authenticated) App.ExitApp();
        }

        // ----------------------------------------------------------------
        // View state

        private void ShowCredentials()
        {
            ResumePanel.Visibility    = Visibility.Collapsed;
            MfaPanel.Visibility       = Visibility.Collapsed;
            CredentialsPanel.Visibility = Visibility.Visible;
            EmailBox.Focus();
        }

        private void ShowMfa()
        {
            ResumePanel.Visibility       = Visibility.Collapsed;
            CredentialsPanel.Visibility  = Visibility.Collapsed;
            MfaPanel.Visibility          = Visibility.Visible;
            CodeBox.Clear();
            CodeBox.Focus();
        }

        /// <summary>
        /// Disabling both panels while a request is in flight stops a second click from starting a
        /// parallel sign-in; the previous error is hidden only when turning busy on.
        /// </summary>
        private void Busy(bool on, string message = "Signing in…")
        {
            BusyText.Text = message;
            BusyPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            CredentialsPanel.IsEnabled = !on;
            MfaPanel.IsEnabled = !on;
            if (on) HideError();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }

        private void HideError() => ErrorBox.Visibility = Visibility.Collapsed;

        // ----------------------------------------------------------------
        // Step 1 — credentials

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed but the password is taken exactly as typed, so surrounding
            // spaces in a password are kept.
            var email = EmailBox.Text.Trim();
            var password = PasswordBox.Password;

            if (email.Length == 0 || password.Length == 0)
            {
                ShowError("Enter your email and password.");
                return;
            }

            Busy(true, "Signing in…");
            var result = await _api.LoginAsync(email, password);
            // Busy is cleared before any result is inspected, so every branch below leaves the
            // panels enabled again.
            Busy(false);

            // Transport / 5xx — distinct from a wrong password, since the message tells the user what to do.
            if (!result.Ok)
            {
                ShowError(result.Error);
                return;
            }

            var resp = result.Data!;

            // MFA required: hold the ticket in memory, ask for the code.
            if (resp.MfaRequired && !string.IsNullOrWhiteSpace(resp.Ticket))
            {
                _ticket = resp.Ticket!;
                ShowMfa();
                return;
            }

            if (resp.SetupRequired)
            {
                ShowError("Two-factor authentication still needs to be set up for this account. " +
                          "Finish the setup in the web console, then sign in here.");
                return;
            }

            // With no Detail from the server, a generic credentials message is shown instead.
            if (!resp.Ok)
            {
                ShowError(string.IsNullOrWhiteSpace(resp.Detail)
                    ? "Sign-in failed. Check your email and password."
                    : resp.Detail);
                return;
            }

            // Reached only when the password alone signed the user in and no MFA was asked for.
            await ConfirmIdentityAsync();
        }

        // ----------------------------------------------------------------
        // Step 2 — authenticator code

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text.Trim();
            if (code.Length == 0)
            {
                ShowError("Enter the code from your authenticator app.");
                return;
            }

            Busy(true, "Verifying…");
            var result = await _api.MfaAsync(_ticket, code);
            Busy(false);

            if (!result.Ok)
            {
                ShowError(result.Error);
                return;
            }
            // The transport succeeded, but the server may still reject the code; its Detail is
            // preferred over the default hint.
            if (!result.Data!.Ok)
            {
                ShowError(string.IsNullOrWhiteSpace(result.Data.Detail)
                    ? "That code was not accepted. Try the next one your app shows."
                    : result.Data.Detail);
                return;
            }

            await ConfirmIdentityAsync();
        }

        private void BackToCredentials_Click(object sender, RoutedEventArgs e)
        {
            // Discarding the ticket means going back always needs a fresh password step before
            // another code can be tried.
            _ticket = "";
            HideError();
            ShowCredentials();
        }

        // ----------------------------------------------------------------
        // Step 3 — confirm identity

        private async System.Threading.Tasks.Task ConfirmIdentityAsync()
        {
            // A success envelope does not guarantee a body: handle a missing identity here rather than
            // forwarding null to AppState.
            Busy(true, "Loading your profile…");
            var who = await _api.WhoAmIAsync();
            Busy(false);

            if (!who.Ok)
            {
                ShowError(who.Error);
                return;
            }
            // The pattern also fails when Data is null, which covers a success envelope with no
            // body.
            if (who.Data is not { IsSignedIn: true })
            {
                ShowError("Signed in, but the server did not return an identity. Ask an admin to confirm " +
                          "this account has NorleTro access.");
                return;
            }

            AppState.Me = who.Data;
            GoToMain();
        }

        private void GoToMain()
        {
            // The session is persisted only after an identity has been confirmed, on both the
            // resume path and the fresh sign-in path.
            _api.PersistSession();
            _authenticated = true;
            var main = new MainWindow();
            // Main is made the application's main window before this one closes, so the app never
            // sits without one.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
    }
}
