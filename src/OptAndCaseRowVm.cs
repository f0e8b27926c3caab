/*
 * Two view-model classes whose properties can only be set at construction: Opt pairs a display
 * label with a value, and CaseRowVm holds one test-case row's text and brushes. Both brushes
 * default to Palette.Muted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

public sealed class Opt
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";

    public Opt() { }

    public Opt(string label, string value)
    {
        Label = label;
        Value = value;
    }
}

/// <summary>
/// The strings start empty, so a row built with only some properties set binds without nulls.
/// </summary>
public sealed class CaseRowVm
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string Priority { get; init; } = "";
    public Brush PriorityBrush { get; init; } = Palette.Muted;
    public string Meta { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public Brush StatusBrush { get; init; } = Palette.Muted;
}
