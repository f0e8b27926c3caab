/*
 * Shows one bug in a modal, read-only dialog. Open builds the window, centres it on its owner or
 * on the screen, and blocks until it closes. The constructor renders the issue once. Render fills
 * the header, the coloured pills, a joined metadata line and the optional text sections, and hides
 * any section with nothing in it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// Read-only detail for a single bug. Sections with nothing recorded
/// are hidden.
/// </summary>
public partial class IssueDetailWindow : Window
{
    private IssueDetailWindow(Issue issue)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        Render(issue);
    }

    public static void Open(Window owner, Issue issue)
    {
        var w = new IssueDetailWindow(issue);
        // The owner is set only when it is already loaded; otherwise the dialog is centred on the
        // screen.
        if (owner is not null && owner.IsLoaded) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks, so Open returns only after the user closes the window.
        w.ShowDialog();
    }

    private void Render(Issue i)
    {
        // D4 pads the id to at least four digits, e.g. id 42 gives "BUG-0042"; longer ids print in
        // full.
        var reference = $"BUG-{i.Id:D4}";
        RefText.Text = reference;
        // The window title passes the bug title through Format.Ellipsis with a limit of 60, while
        // TitleText shows it in full.
        Title = $"{reference} · {Format.Ellipsis(i.Title, 60)}";
        TitleText.Text = string.IsNullOrWhiteSpace(i.Title) ? "(untitled bug)" : i.Title;

        // A blank severity falls back to "medium", and that one value drives the text and both
        // brushes.
        var severity = string.IsNullOrWhiteSpace(i.Severity) ? "medium" : i.Severity;
        SeverityText.Text = severity;
        SeverityText.Foreground = Palette.ForSeverity(severity);
        SeverityPill.BorderBrush = Palette.ForSeverity(severity);

        StatusText.Text = Palette.IssueStatusLabel(i.Status);
        StatusText.Foreground = Palette.ForIssueStatus(i.Status);
        StatusPill.BorderBrush = Palette.ForIssueStatus(i.Status);

        SurfaceText.Text = Surface.Pill(i.Platform);
        SurfaceText.Foreground = Surface.Brush(i.Platform);
        SurfacePill.BorderBrush = Surface.Brush(i.Platform);

        // Only non-blank fields join the line, e.g. area "Login" and triage "p2" give "Login  ·
        // triage: p2".
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(i.App)) meta.Add(AppState.AppName(i.App));
        if (!string.IsNullOrWhiteSpace(i.Area)) meta.Add(i.Area!);
        if (!string.IsNullOrWhiteSpace(i.Reporter)) meta.Add($"reported by {i.Reporter}");
        if (!string.IsNullOrWhiteSpace(i.Assignee)) meta.Add($"assigned to {i.Assignee}");
        if (!string.IsNullOrWhiteSpace(i.Triage)) meta.Add($"triage: {i.Triage}");
        var when = Format.Stamp(i.CreatedAt);
        // An empty stamp from Format.Stamp leaves the date out.
        if (when.Length > 0) meta.Add(when);
        // Any non-zero FixApproved counts as approved.
        if (i.FixApproved != 0) meta.Add("fix approved");
        MetaText.Text = string.Join("  ·  ", meta);

        Section(StepsSection, StepsText, i.Steps);
        Section(ExpectedSection, ExpectedText, i.Expected);
        Section(ActualSection, ActualText, i.Actual);
        Section(ResolutionSection, ResolutionText, i.Resolution);
        Section(FixSection, FixText, i.FixSuggestion);

        // Blank entries are dropped before counting, so evidence made only of blanks hides the
        // section.
        var evidence = i.Evidence.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        EvidenceList.ItemsSource = evidence;
        EvidenceSection.Visibility = evidence.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void Section(FrameworkElement section, TextBlock target, string? text)
    {
        // Visibility is set in both branches, so the section state always follows the current
        // text.
        if (string.IsNullOrWhiteSpace(text)) { section.Visibility = Visibility.Collapsed; return; }
        target.Text = text.Trim();
        section.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
