/*
 * Exercises plans and bugs through ApiClient against the freshly seeded server that StandInTest
 * starts for each test, so every count and id asserted here is the seed's state plus whatever the
 * test itself created first. Each test signs in through Flows first, because every call runs on
 * ApiClient.Instance's one session. The plan tests read lists, previews and a plan's cases, then
 * move a plan between the active and completed lists by closing and reopening it. The bug tests
 * file issues and read them back through the three filters of IssuesAsync.
 */
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Tests;

/// <summary>Test Plans, the new-plan dialog, a plan's cases, closing and re-opening, and Bugs.</summary>
public sealed class PlanAndBugTests : StandInTest
{
    [Fact]
    public async Task Plans_list_by_category_with_progress_scope_and_estimate()
    {
        // Tom is a tester, so no authenticator step is taken; Flows returns null once the sign-in
        // succeeds.
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        // The app names are loaded first so that AppState.AppName below has the catalog's names to
        // look up.
        await AppState.AppNamesAsync();

        var active = (await Api.PlansAsync("active")).Data;

        // The seed holds one active plan and no completed one.
        Assert.Equal((1, 0), (active.ActiveCount, active.CompletedCount));
        var plan = Assert.Single(active.Plans);
        Assert.Equal(("Shop web regression", "in_progress", Flows.Tom, "2027-03-31"), (plan.Title, plan.Status, plan.Assignee, plan.DueDate));
        // Five cases, one counted as completed and four as pending; with the statuses asserted in
        // the plan-cases test (three untested, one skipped, one approved), a skipped case counts
        // as pending.
        Assert.Equal((5, 1, 4), (plan.Progress.Total, plan.Progress.CompletedOrDerived, plan.Progress.PendingOrDerived));
        Assert.Equal(("Shop Web", "web"), (AppState.AppName(plan.Apps.Single()), plan.Platforms.Single()));
        Assert.Equal("30m", plan.EstHuman);
        Assert.False(plan.Overdue || plan.ReadyToComplete || plan.IsCompleted);
        // The same single plan shows under "all" and not under "completed".
        Assert.Empty((await Api.PlansAsync("completed")).Data.Plans);
        Assert.Single((await Api.PlansAsync("all")).Data.Plans);
    }

    [Fact]
    public async Task New_plan_previews_the_picked_scope_and_stores_its_cases()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        var testers = (await Api.TestersAsync()).Data.Testers;
        // The tester list includes the account that still needs setup in the sign-in tests, after
        // Tom and Tess.
        Assert.Equal(new[] { Flows.Tom, Flows.Tess, "sam@norletro.test" }, testers.Select(t => t.Email));

        // Empty priority and platform lists put no limit on those; shop-app alone gives 2 cases,
        // one on android and one on ios.
        var preview = (await Api.PlanPreviewAsync(new() { "shop-app" }, new(), new())).Data;
        Assert.Equal((2, "25m"), (preview.MemberCount, preview.EstHuman));
        Assert.Equal(new Dictionary<string, int> { ["android"] = 1, ["ios"] = 1 }, preview.ByPlatform);

        // Same app scope as the preview, with priorities and platforms left unset.
        var created = await Api.CreatePlanAsync(new NewPlan
        {
            Name = "App push and pay", Assignee = Flows.Tess, DueDate = "2027-01-15", Apps = new() { "shop-app" },
        });

        Assert.True(created.Ok);
        // The stored plan holds exactly the 2 cases the preview counted, and it starts as "open".
        Assert.Equal(("App push and pay", 2, "open"), (created.Data.Title, created.Data.MemberCount, created.Data.Status));
        var cases = (await Api.PlanCasesAsync(created.Data.Id)).Data;
        // The plan's cases come back in id order.
        Assert.Equal(new[] { 3, 4 }, cases.Cases.Select(c => c.Id));
        // The new plan is listed ahead of the seeded one.
        Assert.Equal(created.Data.Id, (await Api.PlansAsync("active")).Data.Plans[0].Id);
    }

    [Fact]
    public async Task Preview_selects_by_app_priority_and_surface_together()
    {
        Assert.Null(await Flows.SignInAdminAsync());

        // Returns only MemberCount, so each line below reads as a filter and its count.
        async Task<int> Count(List<string> apps, List<string> priorities, List<string> platforms) =>
            (await Api.PlanPreviewAsync(apps, priorities, platforms)).Data.MemberCount;

        // All lists empty selects every case, 9 in the seed.
        Assert.Equal(9, await Count(new(), new(), new()));
        Assert.Equal(2, await Count(new(), new() { "P1" }, new()));
        // Adding a platform narrows the two P1 cases to the one on web: different kinds of filter
        // must all match.
        Assert.Equal(1, await Count(new(), new() { "P1" }, new() { "web" }));
        // Values within one kind widen the match: either app, and either P1 or P2, gives 3.
        Assert.Equal(3, await Count(new() { "shop-app", "admin-portal" }, new() { "P1", "P2" }, new()));
        // A combination that nothing matches gives 0 rather than an error.
        Assert.Equal(0, await Count(new() { "admin-portal" }, new(), new() { "ios" }));
    }

    [Fact]
    public async Task Plan_cases_show_the_plan_header_and_each_case_status()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        var result = await Api.PlanCasesAsync(1);

        Assert.Equal("Shop web regression", result.Data.Plan.Title);
        // Statuses follow the plan's case order.
        Assert.Equal(new[] { "untested", "untested", "untested", "skipped", "approved" },
            result.Data.Cases.Select(c => c.CurrentStatus));
        // An unknown plan id comes back as HTTP 404 in Status.
        Assert.Equal(404, (await Api.PlanCasesAsync(99)).Status);
    }

    [Fact]
    public async Task Closing_needs_every_case_approved_and_only_a_completed_plan_reopens()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        // Plan 1 still has 4 unapproved cases, so closing is refused with 409 and the count is
        // named in the message.
        var refused = await Api.ClosePlanAsync(1);
        Assert.Equal(409, refused.Status);
        Assert.Equal("4 case(s) in this plan are not approved yet.", refused.Error);
        // A plan that is not completed cannot be reopened either.
        Assert.Equal(409, (await Api.ReopenPlanAsync(1)).Status);

        // This scope picks only cases already approved, so ReadyToComplete is true as soon as the
        // plan exists.
        var approvedOnly = (await Api.CreatePlanAsync(new NewPlan { Name = "Search", Apps = new() { "shop-web" }, Priorities = new() { "P3" } })).Data;
        Assert.True(approvedOnly.ReadyToComplete);
        // The first close does the closing; closing again on the later call reports AlreadyClosed
        // instead of failing.
        Assert.False((await Api.ClosePlanAsync(approvedOnly.Id)).Data.AlreadyClosed);
        var closed = Assert.Single((await Api.PlansAsync("completed")).Data.Plans);
        // A close by hand records who closed it and is not marked as automatic.
        Assert.Equal((approvedOnly.Id, Flows.Admin, false), (closed.Id, closed.ClosedBy, closed.IsAutoClosed));
        Assert.True(closed.IsCompleted);
        Assert.True((await Api.ClosePlanAsync(approvedOnly.Id)).Data.AlreadyClosed);

        Assert.True((await Api.ReopenPlanAsync(approvedOnly.Id)).Ok);
        // Reopening returns it to the active list, next to the seeded plan: 2 active.
        Assert.Equal(2, (await Api.PlansAsync("active")).Data.ActiveCount);
    }

    [Fact]
    public async Task Bugs_filter_by_status_app_and_severity_newest_first_with_every_section()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));
        // The seed holds one bug, so this filed bug becomes id 2.
        await Api.CreateIssueAsync(new NewIssue { Title = "Export has no header", App = "admin-portal", Severity = "low" });

        // An empty string leaves that filter off.
        async Task<int[]> Ids(string status, string app, string severity) =>
            (await Api.IssuesAsync(status, app, severity)).Data.Issues.Select(i => i.Id).ToArray();

        // Newest first: the new bug 2 ahead of seeded bug 1.
        Assert.Equal(new[] { 2, 1 }, await Ids("", "", ""));
        Assert.Equal(new[] { 1 }, await Ids("open", "shop-web", "high"));
        Assert.Equal(new[] { 2 }, await Ids("", "admin-portal", ""));
        // No bug has the "fixed" status.
        Assert.Empty(await Ids("fixed", "", ""));
        // The only shop-web bug is the seeded one, with every report section filled in.
        var seeded = (await Api.IssuesAsync("", "shop-web", "")).Data.Issues.Single();
        Assert.Equal(("Add one item, open the cart.", "The badge shows 1.", "The badge shows 2."),
            (seeded.Steps, seeded.Expected, seeded.Actual));
        Assert.Equal(("Cart", "badge.png"), (seeded.Area, seeded.Evidence.Single()));
    }

    [Fact]
    public async Task Filing_a_bug_stores_it_with_the_signed_in_reporter_and_its_evidence()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        // Reporter comes from AppState.Me, which Flows filled in from whoami.
        var filed = await Api.CreateIssueAsync(new NewIssue
        {
            Title = "Checkout spinner never stops", App = "shop-app", Platform = "android", Severity = "critical",
            Area = "Checkout", Steps = "Pay with the test card", Expected = "Confirmation", Actual = "Spinner",
            Reporter = AppState.Me.Email, Evidence = new() { "spinner.mp4", "logcat.txt" },
        });

        Assert.True(filed.Ok);
        // Status, app and severity together narrow the list to the bug just filed.
        var listed = Assert.Single((await Api.IssuesAsync("open", "shop-app", "critical")).Data.Issues);
        Assert.Equal((filed.Data.Id, Flows.Tom, "android"), (listed.Id, listed.Reporter, listed.Platform));
        // Evidence keeps the order it was sent in.
        Assert.Equal(new[] { "spinner.mp4", "logcat.txt" }, listed.Evidence);
        // CreatedAt is set even though the request never sent it.
        Assert.NotEmpty(listed.CreatedAt);
    }
}
