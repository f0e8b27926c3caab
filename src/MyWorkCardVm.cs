using System.Windows;
using System.Windows.Media;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views
{
    /// <summary>
    /// One card on the My Work screen. The reopen lines stay collapsed unless the case was sent back.
    /// </summary>
    public sealed class MyWorkCardVm
    {
        public int    FeatureId { get; init; }
        public string TcNo      { get; init; } = "";
        public string Name      { get; init; } = "";
        public string App       { get; init; } = "";
        public string Priority  { get; init; } = "";
        public string StatusLabel { get; init; } = "";

        /// <summary>
        /// A card created without brushes falls back to the muted colour.
        /// </summary>
        public Brush  PriorityBrush { get; init; } = Palette.Muted;
        public Brush  StatusBrush   { get; init; } = Palette.Muted;

        /// <summary>Displayed text for the rejection note.</summary>
        public string  ReopenNote           { get; init; } = "";
        public string  ReopenedLine         { get; init; } = "";
        /// <summary>
        /// Both reopen visibilities default to collapsed and are set separately, so the note and
        /// the reopened line can each be shown on their own.
        /// </summary>
        public Visibility ReopenVisibility  { get; init; } = Visibility.Collapsed;
        public Visibility ReopenedLineVisibility { get; init; } = Visibility.Collapsed;
    }
}
