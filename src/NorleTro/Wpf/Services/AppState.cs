using NorleTro.Wpf.Models;

namespace NorleTro.Wpf.Services;

/// <summary>
/// What every window needs to know about the session: who is signed in, and the names of the apps
/// that lists show by id.
/// </summary>
public static class AppState
{
    private static Dictionary<string, string>? _appNames;

    public static WhoAmI Me { get; set; } = new();

    public static bool IsAdmin => string.Equals(Me.Role, "admin", StringComparison.OrdinalIgnoreCase);

    public static string Version
    {
        get
        {
            var v = typeof(AppState).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// App id to name, from the catalog. Kept once loaded; a failed load gives an empty map and is
    /// tried again next time.
    /// </summary>
    public static async Task<Dictionary<string, string>> AppNamesAsync()
    {
        if (_appNames is not null) return _appNames;
        var res = await ApiClient.Instance.CatalogAsync();
        if (!res.Ok) return new Dictionary<string, string>();

        var map = new Dictionary<string, string>();
        foreach (var app in res.Data.Groups.SelectMany(g => g.Apps))
        {
            if (!string.IsNullOrWhiteSpace(app.Id)) map[app.Id] = string.IsNullOrWhiteSpace(app.Name) ? app.Id : app.Name;
        }
        _appNames = map;
        return map;
    }

    /// <summary>The app's name once the catalog is loaded, else the id itself.</summary>
    public static string AppName(string id) =>
        _appNames is not null && _appNames.TryGetValue(id, out var name) ? name : id;
}
