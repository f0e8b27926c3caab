/*
 * Holds one report step as init-only values: its number, title, verdict label and colour, and four
 * text sections, each paired with its own Visibility. Texts default to empty, the colour to
 * Palette.Muted, and every section to Collapsed.
 */
using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>One step of a run report: its text, verdict and which parts are shown.</summary>
public sealed class ReportStepVm
{
    public string Number { get; init; } = "";
    public string Title { get; init; } = "";
    public string VerdictLabel { get; init; } = "";
    public Brush VerdictBrush { get; init; } = Palette.Muted;
    public string Action { get; init; } = "";
    /// <summary>
    /// Set apart from Action, so a filled Action stays hidden until this is set to Visible.
    /// </summary>
    public Visibility ActionVisibility { get; init; } = Visibility.Collapsed;
    public string Expected { get; init; } = "";
    public Visibility ExpectedVisibility { get; init; } = Visibility.Collapsed;
    public string Note { get; init; } = "";
    public Visibility NoteVisibility { get; init; } = Visibility.Collapsed;
    public string Evidence { get; init; } = "";
    public Visibility EvidenceVisibility { get; init; } = Visibility.Collapsed;
}
