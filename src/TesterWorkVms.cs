/*
 * View models for the tester work screen: tester chips, steps, and feature rows that own a list of
 * steps. TesterChipVm and TwStepVm are set once through init properties. TwItemVm builds on Vm:
 * Selected and Expanded change after creation and raise change notifications, and its other
 * computed properties read values fixed at creation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>One tester chip in the tester bar.</summary>
public sealed class TesterChipVm
{
    public string FilterValue { get; init; } = "";
    public string Name { get; init; } = "";
    public string Stats { get; init; } = "";
    public Brush Background { get; init; } = Palette.Line;
    public Brush Border { get; init; } = Palette.Line;
}

/// <summary>One step of a test-work row.</summary>
public sealed class TwStepVm
{
    public string Number { get; init; } = "";
    public string Title { get; init; } = "";
    public string VerdictLabel { get; init; } = "";
    public Brush VerdictBrush { get; init; } = Palette.Muted;
    public string Note { get; init; } = "";
    /// <summary>
    /// The note and evidence visibilities are set by whoever builds the step and start collapsed.
    /// </summary>
    public Visibility NoteVisibility { get; init; } = Visibility.Collapsed;
    public string Evidence { get; init; } = "";
    public Visibility EvidenceVisibility { get; init; } = Visibility.Collapsed;
}

/// <summary>One feature row in the test-work list.</summary>
public sealed class TwItemVm : Vm
{
    private bool _selected;
    private bool _expanded;

    public int ReviewId { get; init; }
    public int FeatureId { get; init; }
    public bool IsSignedOff { get; init; }

    // --- display ---
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string Priority { get; init; } = "";
    public string MetaLine { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public Brush PriorityBrush { get; init; } = Palette.Muted;
    public Brush StatusBrush { get; init; } = Palette.Muted;
    public string SignoffNote { get; init; } = "";
    public Visibility NoteVisibility { get; init; } = Visibility.Collapsed;
    public string EvidenceLine { get; init; } = "";
    public Visibility EvidenceVisibility { get; init; } = Visibility.Collapsed;
    public List<TwStepVm> Steps { get; init; } = new();

    // --- interactive ---
    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            // StepsVisibility and ExpandLabel are computed from Expanded, so they are raised only
            // when Set returns true, meaning the value was replaced.
            if (Set(ref _expanded, value)) RaiseAll(nameof(StepsVisibility), nameof(ExpandLabel));
        }
    }

    // --- visibility helpers ---
    public Visibility NoStepsVisibility => Steps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Selection and ruling controls appear only for signed-off items.
    /// </summary>
    public Visibility SelectVisibility => IsSignedOff ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RulingVisibility => IsSignedOff ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StepsVisibility => Expanded ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Collapsed with 3 steps this reads "▸ 3 steps", with 1 step "▸ 1 step"; expanded it always
    /// reads "▾ Hide steps".
    /// </summary>
    public string ExpandLabel => Expanded ? "▾ Hide steps" : $"▸ {Steps.Count} step{(Steps.Count == 1 ? "" : "s")}";
}
