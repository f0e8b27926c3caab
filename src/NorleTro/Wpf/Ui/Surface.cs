using System.Windows.Media;

namespace NorleTro.Wpf.Ui;

/// <summary>The surfaces (platforms) a case is tested on, with their names and colours.</summary>
public static class Surface
{
    public static readonly IReadOnlyList<string> All = new[] { "web", "android", "ios", "desktop" };

    public static string Label(string? surface) => (surface ?? "").ToLowerInvariant() switch
    {
        "web" => "Web",
        "android" => "Android",
        "ios" => "iOS",
        "desktop" => "Desktop",
        _ => surface ?? "",
    };

    /// <summary>A blank surface means the case is not tied to one.</summary>
    public static string Pill(string? surface) =>
        string.IsNullOrWhiteSpace(surface) ? "Any surface" : Label(surface);

    public static Brush Brush(string? surface) => (surface ?? "").ToLowerInvariant() switch
    {
        "web" => Palette.Accent,
        "android" => Palette.Ok,
        "ios" => Palette.Warn,
        "desktop" => Palette.Bad,
        _ => Palette.Muted,
    };

    /// <summary>"Web", "Web and iOS", "Web, Android and iOS"; no surface at all means every one.</summary>
    public static string Sentence(IEnumerable<string> surfaces)
    {
        var labels = surfaces.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Label).ToList();
        return labels.Count switch
        {
            0 => "every surface",
            1 => labels[0],
            _ => string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[^1],
        };
    }
}
