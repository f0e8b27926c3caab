using System.Windows.Media;

namespace NorleTro.Wpf.Ui;

/// <summary>
/// The app's colours and the words for the status values the server sends, in one place so every
/// list and pill says and colours a status the same way.
/// </summary>
public static class Palette
{
    public static readonly SolidColorBrush Muted = Make(0x8A, 0x8F, 0x98);
    public static readonly SolidColorBrush Accent = Make(0x3B, 0x82, 0xF6);
    public static readonly SolidColorBrush Ok = Make(0x22, 0xA0, 0x5A);
    public static readonly SolidColorBrush Warn = Make(0xE0, 0x9B, 0x1A);
    public static readonly SolidColorBrush Bad = Make(0xE0, 0x4F, 0x4F);
    public static readonly SolidColorBrush Line = Make(0x44, 0x48, 0x50);

    private static SolidColorBrush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes can be shared by every window and thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>A case's current status or a review's status.</summary>
    public static Brush ForStatus(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "approved" or "passed" => Ok,
        "signed_off" or "awaiting" or "retest" or "reopened" or "in_progress" => Warn,
        "failed" or "rejected" => Bad,
        "pending" => Accent,
        _ => Muted,
    };

    public static string StatusLabel(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "" or "untested" => "Untested",
        "retest" => "Re-test",
        "awaiting" or "signed_off" => "Awaiting approval",
        "approved" => "Approved",
        "failed" => "Failed",
        "skipped" => "Not relevant",
        "pending" => "Pending",
        "rejected" => "Rejected",
        "reopened" => "Re-opened",
        _ => status!,
    };

    public static Brush ForPriority(string? priority) => (priority ?? "").ToUpperInvariant() switch
    {
        "P1" => Bad,
        "P2" => Warn,
        "P3" => Accent,
        _ => Muted,
    };

    public static Brush ForVerdict(string? verdict) => (verdict ?? "").ToLowerInvariant() switch
    {
        "pass" => Ok,
        "fail" => Bad,
        "skip" => Warn,
        _ => Muted,
    };

    public static Brush ForSeverity(string? severity) => (severity ?? "").ToLowerInvariant() switch
    {
        "critical" or "high" => Bad,
        "medium" => Warn,
        "low" => Accent,
        _ => Muted,
    };

    public static Brush ForIssueStatus(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "open" => Bad,
        "in_progress" => Warn,
        "fixed" or "verified" => Ok,
        _ => Muted,
    };

    public static string IssueStatusLabel(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "" or "open" => "Open",
        "in_progress" => "In progress",
        "fixed" => "Fixed",
        "verified" => "Verified",
        "closed" => "Closed",
        "wontfix" => "Won't fix",
        _ => status!,
    };
}
