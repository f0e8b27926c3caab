using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Tests;

/// <summary>Coverage, Tester Credits, Team Activity, Settings, and the admin check.</summary>
public sealed class AdminJobTests : StandInTest
{
    [Fact]
    public async Task Coverage_counts_the_fleet_the_runs_open_bugs_and_each_app_worst_first()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        await AppState.AppNamesAsync();

        var cov = (await Api.CoverageAsync()).Data;

        var o = cov.Overall;
        // The counts add up: 9 total is 3 executed plus 6 still to test. Comparing tuples checks
        // every field in one assertion, and a failure prints the whole tuple.
        Assert.Equal((9, 3, 1, 1, 6, 0, 33.3), (o.Total, o.Executed, o.Approved, o.AwaitingApproval, o.ToTest, o.Failed, o.CoveragePct));
        // 3 passed and 0 failed give a pass rate of 100.0.
        Assert.Equal((3, 0, 100.0), (cov.Runs.Passed, cov.Runs.Failed, cov.Runs.PassRatePct));
        Assert.Equal(new Dictionary<string, int> { ["high"] = 1 }, cov.OpenBugs);
        Assert.Equal(new[] { "Shop App", "Shop Web", "Admin Portal" }, cov.ByApp.Select(a => a.Name));
        // An app can have a null pass rate rather than 0.
        Assert.Null(cov.ByApp[0].PassRatePct);
        Assert.Equal((5, 1, 20.0), (cov.ByApp[1].Total, cov.ByApp[1].Approved, cov.ByApp[1].CoveragePct));
    }

    [Fact]
    public async Task Credits_rank_testers_and_list_recent_awards()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        var credits = (await Api.TesterCreditsAsync()).Data;

        var row = Assert.Single(credits.Leaderboard);
        Assert.Equal(("Tess Tester", Flows.Tess, 2, 1, 2.0), (row.Display, row.Email, row.TotalCredits, row.CasesApproved, row.AvgCredits));
        var award = Assert.Single(credits.Recent);
        Assert.Equal(("TC-0009", "approved by ada@norletro.test", 2), (award.TcLabel, award.Reason, award.Credits));
    }

    [Fact]
    public async Task Team_activity_gives_each_person_their_working_minutes_per_day()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        // Tom starts a run on case 1 so that today has a row for him. The test then signs in as
        // the admin, because the activity call refuses testers.
        await Api.StartRunAsync(1);
        Assert.Null(await Flows.SignInAdminAsync());

        var days = (await Api.ActivityAllAsync()).Data.Days;

        Assert.Equal(4, days.Count);
        Assert.Equal(2, days.Count(d => d.Email == Flows.Tess && d.ActiveMin == 12 && d.Name == "Tess Tester"));
        // The day is matched on the UTC date, so it lines up with the run Tom just started.
        var today = days.Single(d => d.DayStr == DateTime.UtcNow.ToString("yyyy-MM-dd"));
        Assert.Equal((Flows.Tom, "NorleTro QA"), (today.Email, today.Org));
    }

    [Fact]
    public async Task Settings_save_only_changed_keys_and_answer_with_the_whole_document()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        var loaded = (await Api.SettingsAsync()).Data;
        Assert.Equal(("1", "587"), (loaded["tracking_enabled"], loaded["smtp_port"]));

        // One existing key is changed and one new key is added. The reply holds the whole
        // document, so the untouched llm_model comes back too.
        var saved = await Api.SaveSettingsAsync(new() { ["smtp_port"] = "2525", ["jira_url"] = "https://jira.norletro.test" });

        Assert.Equal(("2525", "https://jira.norletro.test", "gpt-4o-mini"), (saved.Data["smtp_port"], saved.Data["jira_url"], saved.Data["llm_model"]));
        // The count grows by exactly one, because smtp_port replaces its old value and only
        // jira_url is new.
        Assert.Equal(loaded.Count + 1, (await Api.SettingsAsync()).Data.Count);
    }

    [Fact]
    public async Task Every_admin_call_refuses_a_tester_with_403()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        var statuses = new[]
        {
            (await Api.ActivityAllAsync()).Status,
            (await Api.CreatePlanAsync(new NewPlan { Name = "Mine" })).Status,
            (await Api.ClosePlanAsync(1)).Status,
            (await Api.ReopenPlanAsync(1)).Status,
            (await Api.TesterWorkSummaryAsync(30)).Status,
            (await Api.TesterWorkAsync("", "", "", 30)).Status,
            (await Api.BulkApproveAsync(new() { 1 }, "")).Status,
            (await Api.VerifyApproveAsync(new() { 1 })).Status,
            (await Api.VerifyApproveAllAsync(30, "")).Status,
            (await Api.ApproveReviewAsync(1, "", false)).Status,
            (await Api.ReopenReviewAsync(1, "note")).Status,
            (await Api.SettingsAsync()).Status,
            (await Api.SaveSettingsAsync(new() { ["smtp_port"] = "1" })).Status,
        };

        Assert.All(statuses, s => Assert.Equal(403, s));
        // The review still reads signed_off after the refused approve and reopen calls.
        Assert.Equal("signed_off", (await Api.FeatureDetailAsync(6)).Data.Reviews.Single().Status);
    }
}
