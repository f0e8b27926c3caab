using System.Globalization;

namespace NorleTro.Wpf.Ui;

/// <summary>The few ways times and durations are written, so every view writes them alike.</summary>
public static class Format
{
    /// <summary>Whole minutes: 0 reads "0m", 45 "45m", 90 "1h 30m", 120 "2h".</summary>
    public static string Minutes(double minutes)
    {
        var total = (int)Math.Round(Math.Max(0, minutes));
        var (h, m) = (total / 60, total % 60);
        if (h == 0) return $"{m}m";
        return m == 0 ? $"{h}h" : $"{h}h {m}m";
    }

    /// <summary>"by alice on 2026-08-01 10:00"; either half alone, or "" when both are blank.</summary>
    public static string ByOn(string? by, string? on)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(by)) parts.Add("by " + by.Trim());
        var stamp = Stamp(on);
        if (stamp.Length > 0) parts.Add("on " + stamp);
        return string.Join(" ", parts);
    }

    /// <summary>A server timestamp in local time, "" when blank, and as sent when it does not parse.</summary>
    public static string Stamp(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : iso.Trim();
    }

    /// <summary>Cuts text to at most <paramref name="max"/> characters, ending in "…" when cut.</summary>
    public static string Ellipsis(string? text, int max)
    {
        var s = (text ?? "").Trim();
        return s.Length <= max ? s : s[..Math.Max(0, max - 1)].TrimEnd() + "…";
    }
}
