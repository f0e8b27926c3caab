using System.Windows;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// A small in-app dialog for short typed answers: why a test failed, who ran
/// it, a demand, a name to switch to.
///
/// It is modal to the window that asked, when that window is loaded, and
/// carries the app's dark title bar.
/// </summary>
public partial class PromptWindow : Window
{
    // The length a reason must reach before Save accepts it. Zero means any
    // answer will do. When it is set the counter shows as the writer
    // types, so they never type a whole reason to be told it is too short.
    private int _minLength;

    public PromptWindow()
    {
        InitializeComponent();

        DarkTitleBar.Attach(this);
    }

    /// <summary>Asks one question and returns the answer, or null if it was dismissed.</summary>
    public static string? Ask(
        Window? owner,
        string title,
        string message,
        int minLength = 0,
        string okText = "Save",
        string initial = "")
    {
        // The private minimum is set in the initializer, before the text is filled in, so any
        // TextChanged raised by a non-empty initial answer already counts against the right
        // length.
        var w = new PromptWindow
        {
            Title = title,
            _minLength = minLength,
        };

        w.TitleText.Text = title;
        w.BodyText.Text = message;
        w.OkBtn.Content = okText;
        w.InputBox.Text = initial;

        // Without a loaded owner the dialog opens in the middle of the screen.
        if (owner is not null && owner.IsLoaded)
        {
            w.Owner = owner;
        }
        else
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Setting an empty initial text into an empty box raises no TextChanged, so the counter is
        // drawn here once by hand.
        w.UpdateCounter();
        // Focus waits for Loaded because the box cannot take focus before the window is shown.
        w.Loaded += (_, _) => w.InputBox.Focus();

        // Closing by the title bar or Escape leaves DialogResult unset or false, so only Save
        // yields a string.
        return w.ShowDialog() == true ? w._result : null;
    }

    private string _result = "";

    private void UpdateCounter()
    {
        if (_minLength <= 0)
        {
            CounterText.Text = "";
            return;
        }

        // Trimmed the same way as in Ok_Click, so the counter and Save agree: "  abc  " counts as
        // 3.
        var len = InputBox.Text.Trim().Length;

        CounterText.Text = len >= _minLength
            ? $"{len} characters — long enough."
            : $"{len} of at least {_minLength} characters.";

        CounterText.Foreground = len >= _minLength ? Palette.Ok : Palette.Muted;
    }

    private void Input_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateCounter();

        // The error is cleared the moment the writer starts again.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();

        if (_minLength > 0 && text.Length < _minLength)
        {
            ErrorText.Text =
                $"Write at least {_minLength} characters. Say what was missed and " +
                "what must be tested now, so the case does not come straight back.";

            ErrorText.Visibility = Visibility.Visible;
            InputBox.Focus();
            // The dialog stays open, so the typed text is kept for the writer to extend.
            return;
        }

        _result = text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
