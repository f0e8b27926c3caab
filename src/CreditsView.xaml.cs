/*
 * Shows a read-only credits leaderboard and a list of recent awards, both fetched from the API in
 * one call. On success, LoadAsync passes the leaderboard rows to RenderLeaderboard and the awards
 * to RenderRecent. Both project server models into the two view-model classes declared first,
 * which the XAML binds to. Rank text and colour come from each row's position in the sorted list,
 * through Medal and RankBrush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>
/// One leaderboard row with its values preformatted as strings, plus a visibility and a brush for
/// binding.
/// </summary>
public sealed class CreditRowVm
{
    public string Rank { get; init; } = "";          // medal or "#N"
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public Visibility EmailVisibility { get; init; } = Visibility.Collapsed;
    public string TotalCredits { get; init; } = "0";
    public string CasesApproved { get; init; } = "0";
    public string AvgLine { get; init; } = "";
    public Brush RankBrush { get; init; } = Palette.Line;
}

/// <summary>
/// One recent award, preformatted for display.
/// </summary>
public sealed class AwardVm
{
    public string TcNo { get; init; } = "";
    public string Who { get; init; } = "";
    public string Detail { get; init; } = "";
    public string CreditsLine { get; init; } = "";
}

/// <summary>
/// Leaderboard: each named tester's approved cases and credits earned, plus
/// the recent awards. Read-only — credits are not awarded here.
/// </summary>
public partial class CreditsView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;

    public CreditsView() => InitializeComponent();

    public async Task LoadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;

        var result = await _api.TesterCreditsAsync();
        BusyText.Visibility = Visibility.Collapsed;

        if (!result.Ok)
        {
            // On failure the list and the empty and recent sections are all hidden, so only the
            // error box shows.
            Leaderboard.ItemsSource = null;
            RecentSection.Visibility = Visibility.Collapsed;
            NoCreditsText.Visibility = Visibility.Collapsed;
            ErrorText.Text = result.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        // The null-forgiving operator relies on a successful result carrying Data.
        RenderLeaderboard(result.Data!.Leaderboard);
        RenderRecent(result.Data.Recent);
    }

    private void RenderLeaderboard(List<CreditRow> rows)
    {
        // Sorts by total credits, highest first. Rank comes from the index after sorting, so ties
        // keep their incoming order and still get different medals.
        var ranked = rows.OrderByDescending(r => r.TotalCredits).ToList();
        // Email shows only when it is present and differs from the display name. The average line
        // stays empty unless the average is positive, so 1.5 gives "avg 1.5 per case".
        var vms = ranked.Select((r, i) => new CreditRowVm
        {
            Rank = Medal(i),
            Name = r.Display,
            Email = r.Email,
            EmailVisibility = string.IsNullOrWhiteSpace(r.Email) || r.Email == r.Display
                ? Visibility.Collapsed : Visibility.Visible,
            TotalCredits = r.TotalCredits.ToString(),
            CasesApproved = r.CasesApproved.ToString(),
            AvgLine = r.AvgCredits > 0 ? "avg " + r.AvgCredits.ToString("0.#", CultureInfo.InvariantCulture) + " per case" : "",
            RankBrush = RankBrush(i),
        }).ToList();

        Leaderboard.ItemsSource = vms;
        NoCreditsText.Visibility = vms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Indexes 0 to 2 get medals; from index 3 on, the 1-based position is shown, so index 3 gives
    /// "#4".
    /// </summary>
    private static string Medal(int index) => index switch
    {
        0 => "🥇",
        1 => "🥈",
        2 => "🥉",
        _ => $"#{index + 1}",
    };

    private static Brush RankBrush(int index) => index switch
    {
        0 => Palette.Warn,
        1 => Palette.Muted,
        2 => Palette.Accent,
        _ => Palette.Line,
    };

    private void RenderRecent(List<CreditAward> awards)
    {
        // With no awards the whole section is hidden instead of showing an empty list.
        if (awards.Count == 0)
        {
            RecentSection.Visibility = Visibility.Collapsed;
            return;
        }

        // Detail joins reason and timestamp and drops blank parts, so no stray separator appears.
        // CreditsLine is singular only for exactly 1.
        RecentList.ItemsSource = awards.Select(a => new AwardVm
        {
            TcNo = a.TcLabel,
            Who = string.IsNullOrWhiteSpace(a.Email) ? "(unknown tester)" : a.Email,
            Detail = string.Join("  ·  ",
                new[] { a.Reason, Format.Stamp(a.AwardedAt) }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
            CreditsLine = a.Credits == 1 ? "+1 credit" : $"+{a.Credits} credits",
        }).ToList();
        RecentSection.Visibility = Visibility.Visible;
    }
}
