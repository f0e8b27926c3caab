using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

/// <summary>One day in a person's stretch, with the bar width already worked out against the
/// most active day on the whole team so every row is drawn on the same scale.</summary>
public sealed class TeamDayVm
{
    public string DayLabel { get; init; } = "";
    public double ActiveMin { get; init; }
    /// <summary>
    /// Defaults to 1 so a day built without a span never gets a zero-width bar range.
    /// </summary>
    public double Span { get; init; } = 1;
    public string Summary { get; init; } = "";
}

public sealed class TeamPersonVm
{
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>"Nh working · Mh idle" — totals across the whole loaded stretch.</summary>
    public string Totals { get; init; } = "";
    public List<TeamDayVm> Days { get; init; } = new();
}

public partial class TeamActivityView : UserControl, IRefreshableView
{
    readonly ApiClient _api = ApiClient.Instance;

    public TeamActivityView()
    {
        InitializeComponent();
    }

    public async Task LoadAsync()
    {
        BusyText.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;

        var res = await _api.ActivityAllAsync();
        BusyText.Visibility = Visibility.Collapsed;

        if (!res.Ok)
        {
            // Cleared so rows from an earlier load don't stay on screen under the error.
            PeopleList.ItemsSource = null;
            ErrorText.Text = res.Error;
            ErrorBox.Visibility = Visibility.Visible;
            return;
        }

        var days = res.Data.Days;
        // This also guards days.Max, which throws on an empty sequence. A lone 20-minute day gets
        // span 60 and draws a one-third bar.
        if (days.Count == 0)
        {
            PeopleList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        // One scale for the whole view — otherwise a 90-minute day drawn against its own
        // maximum and a 600-minute day drawn against its own maximum look the same size.
        var span = Math.Max(60, days.Max(d => d.ActiveMin));

        // Keyed on email rather than name: two people can share a first name.
        var people = days
            .GroupBy(d => string.IsNullOrWhiteSpace(d.Email) ? d.Name : d.Email)
            .Select(g =>
            {
                // Name, email and org come from the group's first entry in the order returned.
                // People without an email are grouped by name.
                var latest = g.First();
                // Totals cover every loaded day for this person, not just the latest one.
                var working = g.Sum(d => d.ActiveMin);
                var idle = g.Sum(d => d.IdleMin);
                return new TeamPersonVm
                {
                    Name = string.IsNullOrWhiteSpace(latest.Name) ? latest.Email : latest.Name,
                    Email = latest.Email,
                    Totals = Format.Minutes(working) + " working · " + Format.Minutes(idle) + " idle"
                              + (string.IsNullOrWhiteSpace(latest.Org) ? "" : " · " + latest.Org),
                    Days = g.OrderByDescending(d => d.DayStr).Select(d => new TeamDayVm
                    {
                        DayLabel = d.DayStr,
                        ActiveMin = d.ActiveMin,
                        Span = span,
                        Summary = Format.Minutes(d.ActiveMin) + " working · " + Format.Minutes(d.IdleMin) + " idle",
                    }).ToList(),
                };
            })
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        PeopleList.ItemsSource = people;
    }
}
