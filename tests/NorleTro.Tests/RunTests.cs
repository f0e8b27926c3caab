/*
 * Follows a tester's run of a case from launch to finish through ApiClient, then checks what the
 * finish leaves behind: the case status and reviews, bugs filed from failed steps, the tester's
 * queue, and the runs list. LaunchAsync repeats the client's launch order, so a case already
 * approved is stopped on the client before the server is asked to start it, unless the user is an
 * admin. Steps are answered by zero-based index with RecordStepAsync, while DraftStepAsync saves a
 * note and evidence without a verdict; an unfinished run later resumes on its first step with no
 * verdict.
 */
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Tests;

/// <summary>The guided run (RunnerWindow, FinishWindow), resuming it, and Runs &amp; Reports.</summary>
public sealed class RunTests : StandInTest
{
    /// <summary>RunnerWindow.LaunchAsync: detail, the client's own lock check, start, load.</summary>
    private static async Task<Run?> LaunchAsync(int featureId)
    {
        var detail = await Api.FeatureDetailAsync(featureId);
        // && binds tighter than ||, so this returns null when the detail fails, or when the case
        // is locked and the user is not an admin.
        if (!detail.Ok || detail.Data.IsApprovedLocked && !AppState.IsAdmin) return null;
        var started = await Api.StartRunAsync(featureId);
        if (!started.Ok) return null;
        var run = await Api.RunAsync(started.Data.RunId);
        // A run that loads with no steps also counts as a failed launch.
        return run.Ok && run.Data.Steps.Count > 0 ? run.Data : null;
    }

    [Fact]
    public async Task A_run_with_a_failed_step_sends_the_case_back_as_failed_and_opens_a_bug()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var run = await LaunchAsync(2);
        Assert.NotNull(run);
        Assert.Equal(3, run.Steps.Count);

        Assert.True((await Api.RecordStepAsync(run.Id, 0, "pass", "", "")).Ok);
        // This note and evidence become the bug's Actual and Evidence below.
        Assert.True((await Api.RecordStepAsync(run.Id, 1, "fail", "The badge shows 2", "badge.png")).Ok);
        Assert.True((await Api.DraftStepAsync(run.Id, 2, "Listed twice", "")).Ok);
        var reloaded = (await Api.RunAsync(run.Id)).Data;
        // A draft stores a Result whose status stays empty.
        Assert.Equal(("", "Listed twice"), (reloaded.Steps[2].Result!.Status, reloaded.Steps[2].Result!.Note));
        // The drafted step then gets its verdict, keeping the drafted note.
        Assert.True((await Api.RecordStepAsync(run.Id, 2, "skip", "Listed twice", "")).Ok);

        var finished = await Api.FinishRunAsync(run.Id, "Cart is off by one");

        // One failed step makes the run "failed" and files one bug.
        Assert.Equal(("failed", 1), (finished.Data.Status, finished.Data.BugsCreated));
        var detail = (await Api.FeatureDetailAsync(2)).Data;
        Assert.Equal("failed", detail.CurrentStatus);
        // A failed run produces no signed-off review.
        Assert.DoesNotContain(detail.Reviews, r => r.Status == "signed_off");
        var report = (await Api.RunAsync(run.Id)).Data;
        Assert.Equal(new[] { "pass", "fail", "skip" }, report.Steps.Select(s => s.Result!.Status));
        Assert.Equal(1, report.BugsCreated);
        var bug = (await Api.IssuesAsync("open", "shop-web", "medium")).Data.Issues[0];
        // The bug title counts steps from one: step index 1 becomes "step 2".
        Assert.Equal(("TC-0002 step 2 failed: Add to cart", "The badge shows 2", Flows.Tom), (bug.Title, bug.Actual, bug.Reporter));
        Assert.Equal("badge.png", Assert.Single(bug.Evidence));
        // A failed case stays in the tester's queue.
        Assert.Contains((await Api.MyWorkAsync()).Data.Items, i => i.FeatureId == 2 && i.Status == "failed");
    }

    [Fact]
    public async Task A_run_with_no_failed_step_is_signed_off_and_waits_for_approval()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var run = await LaunchAsync(4);
        Assert.NotNull(run);

        // A newline separates evidence files, stored as the two entries asserted below.
        await Api.RecordStepAsync(run.Id, 0, "pass", "Arrived in 20 s", "push.png\nlog.txt");
        var finished = await Api.FinishRunAsync(run.Id, "Works");

        Assert.Equal(("passed", 0), (finished.Data.Status, finished.Data.BugsCreated));
        var detail = (await Api.FeatureDetailAsync(4)).Data;
        // The case now waits for approval and leaves Tom's queue.
        Assert.Equal("awaiting", detail.CurrentStatus);
        var review = Assert.Single(detail.Reviews);
        Assert.Equal(("signed_off", Flows.Tom, "Works"), (review.Status, review.SignoffBy, review.SignoffNote));
        Assert.Equal(new[] { "push.png", "log.txt" }, review.SignoffEvidence);
        Assert.DoesNotContain((await Api.MyWorkAsync()).Data.Items, i => i.FeatureId == 4);
        // This sign-off and Tom's seeded one on case 6 make 2 awaiting approval.
        Assert.Equal(2, (await Api.ReviewsSummaryAsync()).Data.Me.AwaitingApproval);
        // Finishing twice is refused.
        Assert.Equal(409, (await Api.FinishRunAsync(run.Id, "again")).Status);
    }

    [Fact]
    public async Task An_approved_case_is_locked_for_testers_but_not_for_admins()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        // The client's own lock check stops the launch for a tester.
        Assert.Null(await LaunchAsync(9));
        var refused = await Api.StartRunAsync(9);
        Assert.Equal(403, refused.Status);
        // Called directly, the server refuses with 403 as well.
        Assert.Contains("only an admin", refused.Error);

        Assert.Null(await Flows.SignInAdminAsync());
        var run = await LaunchAsync(9);
        Assert.NotNull(run);
        // An admin passes both checks, and the run is recorded under the admin.
        Assert.Equal(Flows.Admin, run.Tester);
    }

    [Fact]
    public async Task An_unfinished_run_resumes_on_its_first_open_step_with_what_was_recorded()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var run = await LaunchAsync(1);
        Assert.NotNull(run);
        await Api.RecordStepAsync(run.Id, 0, "pass", "Form shows", "login.png");
        await Api.DraftStepAsync(run.Id, 1, "Half way", "half.png");

        // RunnerWindow.ResumeAsync: the run, then its case's detail for the lock.
        var loaded = (await Api.RunAsync(run.Id)).Data;
        // The loaded run carries its case's feature id, which resuming needs in order to fetch the
        // lock state.
        Assert.Equal(1, loaded.Tc!.FeatureId);
        Assert.False((await Api.FeatureDetailAsync(loaded.Tc.FeatureId)).Data.IsApprovedLocked);

        // The first step with no status is index 1, the drafted one: that is where the run
        // resumes.
        Assert.Equal(1, loaded.Steps.FindIndex(s => string.IsNullOrEmpty(s.Result?.Status)));
        Assert.Equal(("pass", "Form shows", "login.png"),
            (loaded.Steps[0].Result!.Status, loaded.Steps[0].Result!.Note, loaded.Steps[0].Result!.Evidence));
        Assert.Equal(("Half way", "half.png"), (loaded.Steps[1].Result!.Note, loaded.Steps[1].Result!.Evidence));
    }

    [Fact]
    public async Task Runs_and_reports_list_newest_first_with_progress_and_every_step()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var run = await LaunchAsync(2);
        // One step fails and the run stays unfinished.
        await Api.RecordStepAsync(run!.Id, 0, "fail", "Broken", "");

        var runs = (await Api.RunsAsync(100)).Data.Runs;

        // Newest first: Tom's new run 4 ahead of the seeded runs 3, 2 and 1.
        Assert.Equal(new[] { 4, 3, 2, 1 }, runs.Select(r => r.Id));
        var mine = runs[0];
        Assert.True(mine.IsInProgress);
        // 1 of 3 steps answered, that one failed, and SuiteId shows the TC number.
        Assert.Equal((Flows.Tom, 1, 3, 1, "TC-0002"), (mine.Tester, mine.Answered, mine.TotalSteps, mine.Fails, mine.SuiteId));
        Assert.Equal("rejected", runs[1].AdminStatus);
        // The argument caps how many runs come back.
        Assert.Equal(2, (await Api.RunsAsync(2)).Data.Runs.Count);

        var report = (await Api.RunAsync(1)).Data;
        Assert.Equal(("passed", "TC-0006", "All invites arrived."), (report.Status, report.Tc!.TcNo, report.Notes));
        // A step without evidence reports an empty string.
        Assert.Equal(new[] { "invites.png", "" }, report.Steps.Select(s => s.Result!.Evidence));
    }
}
