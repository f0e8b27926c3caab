/*
 * Checks what a signed-in tester sees in their own views: the dashboard's queue counts, review
 * summary and activity, the order of the work queue, the case list's filters, and a case's detail
 * with attachments and comments. Every value asserted is the seed of the server StandInTest
 * starts, read as Tess or Tom.
 */
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Tests;

/// <summary>The tester's own views: dashboard, queue, case list and case detail.</summary>
public sealed class TesterJobTests : StandInTest
{
    [Fact]
    public async Task Dashboard_shows_the_queue_counts_and_the_reopened_and_approved_cases()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));

        // DashboardView.LoadAsync starts all three at once.
        var summaryTask = Api.ReviewsSummaryAsync();
        // All three requests are started before any is awaited, so they run together.
        var workTask = Api.MyWorkAsync();
        var activityTask = Api.ActivityMeAsync();
        await Task.WhenAll(summaryTask, workTask, activityTask);
        // Result is read only after WhenAll, once every task has completed.
        var (summary, work, activity) = (summaryTask.Result.Data, workTask.Result.Data, activityTask.Result.Data);

        // Built as the dashboard's queue line from the two counts.
        Assert.Equal("1 retest · 2 assigned", $"{work.Counts.Retest} retest · {work.Counts.Assigned} assigned");
        // Tess: one approved, two completed, one rejected, none awaiting approval.
        Assert.Equal((1, 2, 1, 0), (summary.Me.Approved, summary.Me.Completed, summary.Me.Rejected, summary.Me.AwaitingApproval));
        var reopened = Assert.Single(summary.Reopened);
        Assert.Equal("TC-0005", reopened.TcNo);
        Assert.StartsWith("Open the exported CSV", reopened.ReopenNote);
        // ByOn starts with "by", the person, then "on" and the date.
        Assert.StartsWith("by ada@norletro.test on ", Format.ByOn(reopened.ReopenedBy, reopened.ReopenedAt));
        var approved = Assert.Single(summary.MyApproved);
        Assert.Equal(("TC-0009", "ada@norletro.test"), (approved.TcNo, approved.ApprovedBy));
        // With no activity today, Format.Minutes renders zero as "0m".
        Assert.Equal("0m", Format.Minutes(activity.Today.ActiveMin));
        Assert.Equal(0, activity.Today.PunchedIn);
    }

    [Fact]
    public async Task My_work_lists_cases_sent_back_before_assigned_ones()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));

        var work = await Api.MyWorkAsync();

        Assert.True(work.Ok);
        // The retest case 5 comes first, then assigned cases 3 and 7.
        Assert.Equal(new[] { 5, 3, 7 }, work.Data.Items.Select(i => i.FeatureId));
        var retest = work.Data.Items[0];
        Assert.True(retest.IsRetest);
        Assert.Equal(("ada@norletro.test", "retest"), (retest.ReopenedBy, retest.Status));
        Assert.NotEmpty(retest.ReopenNote);
        // Only the first item is a retest.
        Assert.All(work.Data.Items.Skip(1), i => Assert.False(i.IsRetest));
    }

    [Fact]
    public async Task Test_cases_filter_by_app_status_priority_and_search()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var catalog = await Api.CatalogAsync();
        Assert.Contains(catalog.Data.Groups.SelectMany(g => g.Apps), a => a.Id == "shop-app");

        // Returns feature ids; the fourth filter argument is left empty throughout.
        async Task<int[]> Ids(string app, string status, string priority, string search) =>
            (await Api.FeaturesAsync(app, status, priority, "", search)).Data.Features.Select(f => f.Id).ToArray();

        // The seed holds 9 cases.
        Assert.Equal(9, (await Ids("", "", "", "")).Length);
        Assert.Equal(new[] { 1, 2, 7, 8, 9 }, await Ids("shop-web", "", "", ""));
        Assert.Equal(new[] { 9 }, await Ids("shop-web", "approved", "", ""));
        // P1 alone gives cases 1 and 3.
        Assert.Equal(new[] { 1, 3 }, await Ids("", "", "P1", ""));
        // Search text alone narrows the list to case 2.
        Assert.Equal(new[] { 2 }, await Ids("", "", "", "CART"));
        // App and priority must both match, and no admin-portal case is P1.
        Assert.Empty(await Ids("admin-portal", "", "P1", ""));
    }

    [Fact]
    public async Task Case_detail_shows_steps_lock_history_attachments_and_comments()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        var detail = await Api.FeatureDetailAsync(1);
        // Case 1 is untested and not locked.
        Assert.Equal(("TC-0001", "untested", false), (detail.Data.Feature.TcNo, detail.Data.CurrentStatus, detail.Data.IsApprovedLocked));
        Assert.Equal("Open the sign-in page", detail.Data.Feature.TestSteps[0].Title);
        Assert.Equal("Sign-in page mock-up", Assert.Single((await Api.AttachmentsAsync(1)).Data.Attachments).Caption);
        // Comments are asked for by entity kind and id.
        Assert.Equal("ada@norletro.test", Assert.Single((await Api.CommentsAsync("feature", 1)).Data.Comments).Author);

        var approved = await Api.FeatureDetailAsync(9);
        // Approved case 9 is locked, with its single approved review.
        Assert.True(approved.Data.IsApprovedLocked);
        var review = Assert.Single(approved.Data.Reviews);
        Assert.Equal(("approved", "Looks right."), (review.Status, review.ApprovalNote));
        Assert.Equal("search.png", Assert.Single(review.SignoffEvidence));
        // A case without attachments gives an empty list, not an error.
        Assert.Empty((await Api.AttachmentsAsync(9)).Data.Attachments);
    }

    [Fact]
    public async Task Unknown_case_is_a_404_with_a_reason()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        var missing = await Api.FeatureDetailAsync(999);

        Assert.Equal(404, missing.Status);
        // An unknown case gives HTTP 404, and the error names the id asked for.
        Assert.Equal("There is no case 999.", missing.Error);
    }
}
