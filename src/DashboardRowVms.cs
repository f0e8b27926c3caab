/*
 * Declares two init-only view models for dashboard rows, one for approved cases and one for
 * reopened cases with a note; every value arrives preformatted as a string except the integer
 * feature id.
 */
using System.Windows;
using System.Windows.Controls;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Wpf.Views;

public sealed class ApprovedRowVm
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string ApprovedLine { get; init; } = "";
}

public sealed class ReopenRowVm
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string ReopenNote { get; init; } = "";
    public string ReopenedLine { get; init; } = "";
}
