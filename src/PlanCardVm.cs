/*
 * Holds the ready-to-show values for one plan card and the chips inside it. Every value is
 * display-ready: counts are strings, visibilities are WPF Visibility values, and colours are
 * brushes. Unset properties fall back to safe defaults: empty text, "0" counts, the muted palette
 * brush and Collapsed visibility. As a result, a card built from only a few properties still
 * renders, with its optional sections hidden.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>Small display presenter for one plan card: everything the row
/// shows is resolved up front.</summary>
public sealed class PlanCardVm
{
    public int PlanId { get; init; }
    public string PlanRef { get; init; } = "";
    public string Title { get; init; } = "";
    public string MetaLine { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>
    /// Notes stay hidden unless a caller sets this explicitly; a non-empty Notes string alone does
    /// not show them.
    /// </summary>
    public Visibility NotesVisibility { get; init; } = Visibility.Collapsed;
    public string StatusLabel { get; init; } = "";
    public Brush StatusBrush { get; init; } = Palette.Muted;
    /// <summary>
    /// The counts are held as text so they bind straight into the view, with "0" shown until they
    /// are set.
    /// </summary>
    public string TotalCount { get; init; } = "0";
    public string CompletedCount { get; init; } = "0";
    public string PendingCount { get; init; } = "0";
    public List<ChipVm> AppChips { get; init; } = new();
    public List<ChipVm> SurfaceChips { get; init; } = new();
    public string ClosedHeadline { get; init; } = "";
    public string ClosedDetail { get; init; } = "";
    /// <summary>
    /// The closed banner and the three action visibilities all start Collapsed, so each one must be
    /// turned on for it to appear.
    /// </summary>
    public Visibility ClosedVisibility { get; init; } = Visibility.Collapsed;
    public Visibility ReadyVisibility { get; init; } = Visibility.Collapsed;
    public Visibility CloseVisibility { get; init; } = Visibility.Collapsed;
    public Visibility ReopenVisibility { get; init; } = Visibility.Collapsed;
}
/// <summary>
/// A label and its colour, used for the app and surface chips on a card.
/// </summary>
public sealed class ChipVm
{
    public string Text { get; init; } = "";
    public Brush Brush { get; init; } = Palette.Muted;
    /// <summary>
    /// The empty constructor lets a chip be built with an object initializer, and the two-argument
    /// constructor sets both values at once.
    /// </summary>
    public ChipVm() { }
    public ChipVm(string text, Brush brush) { Text = text; Brush = brush; }
}
