/*
 * Holds one editable setting for a settings form, exposing it as text or as an on/off toggle, with
 * visibility flags for the template and a dirty check against the value it started with.
 */
using System;
using System.Windows;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

public sealed class SettingFieldVm : Vm
{
    private string _value = "";

    public string KeyName { get; init; } = "";
    public string Label { get; init; } = "";
    public string Help { get; init; } = "";
    public bool IsToggle { get; init; }
    public bool IsSecret { get; init; }
    public string Original { get; set; } = "";

    public string Value
    {
        get => _value;
        set
        {
            // Set reports whether the value changed. Only then are the toggle-based properties
            // raised, since they are derived from the same string.
            if (Set(ref _value, value, nameof(Value)))
            {
                RaiseAll(nameof(BoolValue), nameof(ToggleLabel));
            }
        }
    }

    public bool BoolValue
    {
        // Only the exact lowercase strings "1", "true" and "yes" read as on, so "TRUE" reads as
        // off. Writing always stores "1" or "0".
        get => _value == "1" || _value == "true" || _value == "yes";
        set => Value = value ? "1" : "0";
    }

    public string ToggleLabel => BoolValue ? "Enabled" : "Disabled";

    public Visibility HelpVisibility =>
        string.IsNullOrWhiteSpace(Help) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TextVisibility => IsToggle ? Visibility.Collapsed : Visibility.Visible;

    public Visibility BoolVisibility => IsToggle ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exact, case-sensitive comparison, so a stored "true" that is toggled off and on again
    /// becomes "1" and counts as changed.
    /// </summary>
    public bool IsDirty => !string.Equals(Value, Original, StringComparison.Ordinal);
}
