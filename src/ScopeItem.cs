/*
 * Holds one checkable option: a display label, its value and a Checked flag.
 */
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>A checkable row with a label and a value.</summary>
public sealed class ScopeItem
{
    /// <summary>
    /// Only Checked can change after creation; Label and Value are set at construction.
    /// </summary>
    public bool Checked { get; set; }
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public ScopeItem() { }
    public ScopeItem(string label, string value) { Label = label; Value = value; }
}
