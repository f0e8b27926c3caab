/*
 * Display-only view models for the case detail and coverage screens: each holds strings, brushes
 * and visibility values computed beforehand, so the XAML binds to them directly. Every property is
 * init-only, so an instance is filled once when it is created and is replaced rather than edited.
 * None of the classes raise change notifications.
 */
using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

// ── View models: everything the XAML binds to, pre-rendered as display strings ──

public sealed class AuthoredStepVm
{
    public string Number   { get; init; } = "";
    public string Title    { get; init; } = "";
    public string Action   { get; init; } = "";
    public string Expected { get; init; } = "";
}

/// <summary>
/// One entry in a case's history. Each optional block pairs its text with a Visibility, and the
/// defaults leave every optional block collapsed until a builder sets it.
/// </summary>
public sealed class ReviewVm
{
    public string     StatusLabel    { get; init; } = "";
    public Brush      StatusBrush    { get; init; } = Palette.Muted;
    public string     SignoffLine    { get; init; } = "";
    public string     NoteText       { get; init; } = "";
    public Visibility NoteVisibility { get; init; } = Visibility.Collapsed;
    public string     EvidenceText   { get; init; } = "";
    public Visibility EvidenceVisibility { get; init; } = Visibility.Collapsed;
    public string     ApprovalLine   { get; init; } = "";
    public Visibility ApprovalVisibility { get; init; } = Visibility.Collapsed;
    public string     ReopenNote     { get; init; } = "";
    public string     ReopenedLine   { get; init; } = "";
    public Visibility ReopenVisibility { get; init; } = Visibility.Collapsed;
}

public sealed class AttachmentVm
{
    public string Caption      { get; init; } = "";
    public string Reference    { get; init; } = "";
    public string AddedLine    { get; init; } = "";
}

public sealed class CommentVm
{
    public string Header { get; init; } = "";
    public string Body   { get; init; } = "";
}

// ── Coverage view models ──

public sealed class AppCovVm
{
    public string Name             { get; init; } = "";
    /// <summary>
    /// Counts are kept as display strings and default to "0", so an unset count still shows a
    /// number.
    /// </summary>
    public string Total            { get; init; } = "0";
    public string Approved         { get; init; } = "0";
    public string Failed           { get; init; } = "0";
    public string ToTest           { get; init; } = "0";
    public string CoverageLabel    { get; init; } = "";
    public string PassRateLine     { get; init; } = "";
    /// <summary>
    /// Coverage is the only numeric value here, kept next to its CoverageLabel text.
    /// </summary>
    public double CoveragePct      { get; init; }
    public Brush  CoverageBrush    { get; init; } = Palette.Accent;
}
