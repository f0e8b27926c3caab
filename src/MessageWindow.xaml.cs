using System.Windows;

namespace NorleTro.Wpf.Views
{
    /// <summary>In-app dialog used instead of MessageBox.Show — same look as the login and main windows.</summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
            Ui.DarkTitleBar.Attach(this);
        }

        /// <summary>
        /// Show() reads DialogResult true as the primary choice and anything else as not chosen.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)     { DialogResult = true;  Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }

    /// <summary>Thin static wrapper so call sites read the same as the old <c>MessageBox</c> API.</summary>
    public static class FsDialog
    {
        /// <param name="owner">The window to centre on. Ignored when it is this dialog itself or not yet shown — WPF throws on either.</param>
        public static void Info(Window owner, string title, string message) =>
            Show(owner, title, message, okText: "OK", cancelText: null);

        public static void Error(Window owner, string title, string message) =>
            Show(owner, title, message, okText: "Close", cancelText: null);

        /// <summary>Returns true only when the user clicks the primary button.</summary>
        public static bool Confirm(Window owner, string title, string message, string okText = "Continue",
                                   string? cancelText = "Cancel") =>
            Show(owner, title, message, okText, cancelText);

        private static bool Show(Window owner, string title, string message, string okText, string? cancelText)
        {
            var w = new MessageWindow { Title = title };
            w.TitleText.Text = title;
            w.BodyText.Text = message;
            w.OkBtn.Content = okText;

            // With no cancel text, only the primary button remains. Info and Error rely on this.
            if (cancelText == null) w.CancelBtn.Visibility = Visibility.Collapsed;
            else w.CancelBtn.Content = cancelText;

            // Only centre on a parent that is actually visible — otherwise WPF throws.
            if (owner != null && !ReferenceEquals(owner, w) && owner.IsLoaded) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Closing the dialog from the title bar leaves DialogResult unset. Only true counts as
            // the primary button.
            return w.ShowDialog() == true;
        }
    }
}
