/*
 * Fetches a reviews summary, the user's work queue and today's activity in parallel, then fills
 * the counter tiles, a list of re-opened cases and a list of approved cases. Only a failed summary
 * raises the error banner, and the empty state shows only when both lists are hidden and the
 * summary succeeded. The re-opened row handlers open a runner or a detail dialog and reload the
 * whole view when that call returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Wpf.Views;

public partial class DashboardView : UserControl, IRefreshableView
{
    private readonly ApiClient _api = ApiClient.Instance;

    public DashboardView()
    {
        InitializeComponent();
    }

    public async Task LoadAsync()
    {
        // Hide the banner first so that an error from an earlier load does not stay on screen
        // after a reload succeeds.
        ErrorBox.Visibility = Visibility.Collapsed;

        // All three requests start before any await, so they run at the same time; reading Result
        // after WhenAll does not block because every task has already finished.
        var summaryTask = _api.ReviewsSummaryAsync();
        var workTask = _api.MyWorkAsync();
        var activityTask = _api.ActivityMeAsync();
        await Task.WhenAll(summaryTask, workTask, activityTask);
        var summary = summaryTask.Result;
        var work = workTask.Result;
        var activity = activityTask.Result;

        // The counters are the one block all three roles must get: if they fail,
        // say so rather than rendering a board of zeros that looks like "nobody
        // did anything today".
        if (!summary.Ok)
        {
            ErrorText.Text = summary.Error;
            ErrorBox.Visibility = Visibility.Visible;
        }

        // Errors from work or activity are never shown; if their Data is null, RenderTiles falls
        // back to zero or default values.
        RenderTiles(summary.Data, work.Data, activity.Data);
        RenderReopened(summary.Data);
        RenderApproved(summary.Data);

        // These read the visibility that the two Render calls above just set, so those calls must
        // come first.
        var reopenedVisible = ReopenedSection.Visibility == Visibility.Visible;
        var approvedVisible = ApprovedSection.Visibility == Visibility.Visible;
        // Requiring summary.Ok keeps a failed load from showing the empty state on top of the
        // error banner.
        EmptyState.Visibility = !reopenedVisible && !approvedVisible && summary.Ok
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RenderTiles(ReviewsSummary? summary, MyWorkResp? work, ActivityMe? activity)
    {
        // With no summary, a default MeCounts fills the tiles with its default values.
        var me = summary?.Me ?? new MeCounts();

        var retest = work?.Counts.Retest ?? 0;
        var assigned = work?.Counts.Assigned ?? 0;
        // For example, 2 retest and 3 assigned show 5 on the tile and "2 retest · 3 assigned"
        // beneath it.
        QueueTile.Text = (retest + assigned).ToString();
        QueueBreakdown.Text = $"{retest} retest · {assigned} assigned";

        AwaitingTile.Text = me.AwaitingApproval.ToString();
        ApprovedTile.Text = me.Approved.ToString();
        CompletedTile.Text = me.Completed.ToString();
        ReopenedTile.Text = me.Reopened.ToString();
        RejectedTile.Text = me.Rejected.ToString();

        var day = activity?.Today ?? new Day();
        WorkingTile.Text = Format.Minutes(day.ActiveMin);
        IdleTile.Text = Format.Minutes(day.IdleMin);
        // Any non-zero PunchedIn counts as punched in; the status is appended only when it is not
        // blank.
        var punch = day.PunchedIn != 0 ? "punched in" : "not punched in";
        if (!string.IsNullOrWhiteSpace(day.FiniteTimeStatus))
            punch += " · " + day.FiniteTimeStatus;
        PunchText.Text = punch;
    }

    private void RenderReopened(ReviewsSummary? summary)
    {
        // Blank names and notes get placeholder text, and ReopenedLine stays empty when
        // Format.ByOn returns nothing.
        var rows = (summary?.Reopened ?? new List<ReopenedRow>()).Select(r => new ReopenRowVm
        {
            FeatureId = r.FeatureId,
            TcNo = r.TcNo,
            Name = string.IsNullOrWhiteSpace(r.FeatureName) ? "(untitled case)" : r.FeatureName,
            App = r.App,
            ReopenNote = string.IsNullOrWhiteSpace(r.ReopenNote)
                ? "No reason was recorded. Re-run the case end to end and note anything that looks wrong."
                : r.ReopenNote.Trim(),
            ReopenedLine = Format.ByOn(r.ReopenedBy, r.ReopenedAt) is { Length: > 0 } by ? "Re-opened " + by : "",
        }).ToList();

        ReopenedList.ItemsSource = rows;
        ReopenedSection.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderApproved(ReviewsSummary? summary)
    {
        // Unlike the re-opened list, an empty by/on string still gives the plain label "Approved".
        var rows = (summary?.MyApproved ?? new List<ReopenedRow>()).Select(r => new ApprovedRowVm
        {
            FeatureId = r.FeatureId,
            TcNo = r.TcNo,
            Name = string.IsNullOrWhiteSpace(r.FeatureName) ? "(untitled case)" : r.FeatureName,
            App = r.App,
            ApprovedLine = Format.ByOn(r.ApprovedBy, r.ApprovedAt) is { Length: > 0 } l ? "Approved " + l : "Approved",
        }).ToList();

        ApprovedList.ItemsSource = rows;
        ApprovedSection.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Re-opened row: re-run the case straight from the dashboard.</summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // The handler acts only when the clicked element's DataContext is a ReopenRowVm.
        if (sender is not FrameworkElement fe || fe.DataContext is not ReopenRowVm row) return;
        var win = Window.GetWindow(this);
        // The dashboard reloads only when LaunchAsync returns true.
        if (await RunnerWindow.LaunchAsync(win, row.FeatureId)) await LoadAsync();
    }

    /// <summary>Whole-row click: open this case's detail dialog.</summary>
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ReopenRowVm row) return;
        if (CaseDetailWindow.Open(Window.GetWindow(this), row.FeatureId)) await LoadAsync();
    }
}
