using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>One row of the step summary: "#2 Open order details" and its verdict.</summary>
public sealed class StepVerdictVm
{
    public string Label { get; init; } = "";
    public string Verdict { get; init; } = "";
    public Brush VerdictBrush { get; init; } = Palette.Muted;
}

/// <summary>
/// The "all done?" sign-off: a read-only count of the run's verdicts, a per-step
/// breakdown, and an optional note handed back to the caller.
/// </summary>
public partial class FinishWindow : Window
{
    /// <summary>The (possibly empty) note the user typed.</summary>
    public string Notes => NotesBox.Text.Trim();

    /// <summary>
    /// Private so every instance goes through Ask, which fills the fields before showing.
    /// </summary>
    private FinishWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
    }

    /// <summary>
    /// Asks the user to confirm finishing the run. Returns the note they wrote, or
    /// null if they cancelled. <paramref name="owner"/> follows the app's rule: a
    /// still-loaded owner keeps the dialog centred over it; anything else falls back
    /// to CenterScreen rather than opening at (0,0) of the virtual desktop and
    /// throwing on a second monitor.
    /// </summary>
    public static string? Ask(Window? owner, string heading,
        IReadOnlyList<StepVerdictVm> steps, int passed, int failed, int skipped, string? warning)
    {
        var win = new FinishWindow();
        win.HeadingText.Text = heading;
        win.StepList.ItemsSource = steps;
        win.PassCount.Text = passed.ToString();
        win.FailCount.Text = failed.ToString();
        win.SkipCount.Text = skipped.ToString();
        // The warning box stays collapsed for a null or blank warning.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            win.WarnText.Text = warning;
            win.WarnBox.Visibility = Visibility.Visible;
        }
        if (owner is not null && owner.IsLoaded) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Only Finish yields true. Cancel, Esc or the title-bar close return null. A confirmed run
        // with no note returns "", not null, so callers must test for null rather than emptiness.
        return win.ShowDialog() == true ? win.Notes : null;
    }

    private void Finish_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
