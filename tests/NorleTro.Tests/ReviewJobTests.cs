/*
 * Drives the admin's review of executed cases: the per-tester summary and work list, single
 * approvals and rejections, reopening an approved review, bulk approval, and the verification
 * gate. After each admin action the tests sign in as the tester to see what reaches their queue,
 * plans and dashboard. SignOffAsync makes fresh signed-off work by starting a run, recording a
 * verdict on each step and finishing it, so the tests that need new reviews call it before the
 * admin signs in. Because ApiClient.Instance holds one session, every change of user goes through
 * Flows.SignInAsync again.
 */
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;
using NorleTro.Wpf.Ui;

namespace NorleTro.Tests;

/// <summary>Tester Work Review: the chips and list, single rulings, bulk approval and the gate.</summary>
public sealed class ReviewJobTests : StandInTest
{
    /// <summary>Signs in, runs a case with the given verdicts and evidence, and finishes it.</summary>
    private static async Task SignOffAsync(string tester, int featureId, string verdict, string evidence, int answered = int.MaxValue)
    {
        // This sign-in replaces whatever session was held before.
        Assert.Null(await Flows.SignInAsync(tester, Flows.TesterPassword));
        // Starting returns only a run id; RunAsync then loads the run with its steps.
        var run = (await Api.RunAsync((await Api.StartRunAsync(featureId)).Data.RunId)).Data;
        // answered caps how many steps get a verdict; the int.MaxValue default answers every step,
        // and Math.Min keeps the index inside the step list, so answered: 1 leaves every later
        // step without a verdict.
        for (var i = 0; i < Math.Min(answered, run.Steps.Count); i++)
        {
            // Every answered step gets the same verdict and evidence with an empty note; an empty
            // evidence string attaches none.
            await Api.RecordStepAsync(run.Id, i, verdict, "", evidence);
        }
        // Finishing must report "passed" even for skipped or unanswered steps, since no step
        // failed; the gate test relies on such runs reaching review.
        Assert.Equal("passed", (await Api.FinishRunAsync(run.Id, "done")).Data.Status);
    }

    [Fact]
    public async Task Review_shows_tester_chips_and_executed_cases_with_their_steps()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        await AppState.AppNamesAsync();
        // Starting a run on case 2 gives the list unfinished work next to the seeded reviews.
        await Api.StartRunAsync(2);

        var summaryTask = Api.TesterWorkSummaryAsync(30);
        var itemsTask = Api.TesterWorkAsync("", "", "", 30);
        // Both requests use the same 30-day window and run together.
        await Task.WhenAll(summaryTask, itemsTask);

        var chips = summaryTask.Result.Data.Testers;
        Assert.Equal(new[] { "Tess Tester", "Tom Tester" }, chips.Select(c => c.Display));
        // Tess ran 2 cases, all passed, half with evidence; Format.Minutes renders her average as
        // "12m".
        Assert.Equal((2, 100.0, 50.0, "12m"), (chips[0].CasesExecuted, chips[0].PassRatePct, chips[0].EvidencePct, Format.Minutes(chips[0].AvgMinutes)));
        var items = itemsTask.Result.Data.Items;
        // The list order shows every review status once.
        Assert.Equal(new[] { "pending", "rejected", "approved", "signed_off" }, items.Select(i => i.Review.Status));
        Assert.Null(items[0].DurationMin);
        var signedOff = items[3];
        Assert.True(signedOff.IsSignedOff);
        // The signed-off item is Tom's case 6, with a 12-minute run and one piece of evidence.
        Assert.Equal(("TC-0006", Flows.Tom, 12.0, 1), (signedOff.TcLabel, signedOff.Tester, signedOff.DurationMin, signedOff.EvidenceCount));
        Assert.Equal(new[] { "pass", "pass" }, signedOff.AllSteps.Select(s => s.EffectiveStatus));
        Assert.Equal("Three emails received", signedOff.AllSteps[1].EffectiveNote);

        // Returns review ids, so each filter below is checked by which reviews it keeps.
        async Task<int[]> Reviews(string tester, string app, string status, int days) =>
            (await Api.TesterWorkAsync(tester, app, status, days)).Data.Items.Select(i => i.ReviewId).ToArray();

        // A tester and an app together keep only review 1.
        Assert.Equal(new[] { 1 }, await Reviews(Flows.Tom, "admin-portal", "", 30));
        Assert.Equal(new[] { 2 }, await Reviews("", "", "approved", 30));
        // A 1-day window keeps only review 4.
        Assert.Equal(new[] { 4 }, await Reviews("", "", "", 1));
    }

    [Fact]
    public async Task Approving_locks_the_case_credits_the_tester_and_closes_a_plan_now_all_approved()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        // The plan's scope is admin-portal on web, and approving review 1 then leaves it with no
        // unapproved case.
        var plan = (await Api.CreatePlanAsync(new NewPlan { Name = "Invites", Apps = new() { "admin-portal" }, Platforms = new() { "web" } })).Data;

        // false approves; the rejecting test passes true.
        var approved = await Api.ApproveReviewAsync(1, "Good", false);

        Assert.Equal(("approved", Flows.Admin, "Good"), (approved.Data.Status, approved.Data.ApprovedBy, approved.Data.ApprovalNote));
        var closed = (await Api.PlansAsync("completed")).Data.Plans.Single();
        // The plan was closed by the approval itself: marked automatic, with the approving admin
        // as closer.
        Assert.Equal((plan.Id, true, Flows.Admin), (closed.Id, closed.IsAutoClosed, closed.ClosedBy));
        var credits = (await Api.TesterCreditsAsync()).Data;
        // Tom's leaderboard row, and the newest credit entry giving 3 credits.
        Assert.Equal(("Tom Tester", 3), (credits.Leaderboard.Single(r => r.Email == Flows.Tom).Display, credits.Recent[0].Credits));
        // A review already approved is refused with 409.
        Assert.Equal(409, (await Api.ApproveReviewAsync(1, "", false)).Status);

        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        Assert.True((await Api.FeatureDetailAsync(6)).Data.IsApprovedLocked);
        // The server refuses too, not only the client-side lock check in RunTests' LaunchAsync.
        Assert.Equal(403, (await Api.StartRunAsync(6)).Status);
    }

    [Fact]
    public async Task Rejecting_and_reopening_send_the_case_back_to_the_tester_who_signed_it_off()
    {
        Assert.Null(await Flows.SignInAdminAsync());
        // true rejects, and the note becomes the reopen note Tom sees on his card below.
        var rejected = await Api.ApproveReviewAsync(1, "Attach the invite email itself.", true);
        Assert.Equal("rejected", rejected.Data.Status);
        var searchPlan = (await Api.CreatePlanAsync(new NewPlan { Name = "Search", Apps = new() { "shop-web" }, Priorities = new() { "P3" } })).Data;
        // The Search plan is closed first so that the reopen below can be seen to make it active
        // again.
        await Api.ClosePlanAsync(searchPlan.Id);

        // Review 2 is already approved; reopening it sends its case back and returns its plan to
        // the active list.
        var reopened = await Api.ReopenReviewAsync(2, "Search for 'LAMP' in capitals as well.");

        Assert.Equal(("reopened", Flows.Admin), (reopened.Data.Status, reopened.Data.ReopenedBy));
        Assert.Contains((await Api.PlansAsync("active")).Data.Plans, p => p.Id == searchPlan.Id);

        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        // Sent-back work is listed first, so Items[0] is case 6 as a retest.
        var card = (await Api.MyWorkAsync()).Data.Items[0];
        Assert.Equal((6, true, "Attach the invite email itself."), (card.FeatureId, card.IsRetest, card.ReopenNote));
        var summary = (await Api.ReviewsSummaryAsync()).Data;
        // Tom has one rejection and nothing left awaiting approval.
        Assert.Equal((1, 0), (summary.Me.Rejected, summary.Me.AwaitingApproval));
        Assert.Equal("TC-0006", summary.Reopened.Single().TcNo);

        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));
        // The reopened review's case 9 goes back to Tess, who signed it off.
        Assert.Contains((await Api.MyWorkAsync()).Data.Items, i => i.FeatureId == 9 && i.IsRetest);
    }

    [Fact]
    public async Task A_case_sent_back_twice_is_listed_once_on_the_dashboard_with_its_latest_note()
    {
        // The seed already holds one rejection for Tess on case 5; this signs the same case off
        // again.
        await SignOffAsync(Flows.Tess, 5, "pass", "report.csv");
        Assert.Null(await Flows.SignInAdminAsync());
        // The only signed-off review of Tess's in the last 30 days is the one just made.
        var review = (await Api.TesterWorkAsync(Flows.Tess, "", "signed_off", 30)).Data.Items.Single();
        await Api.ApproveReviewAsync(review.ReviewId, "The header row is still missing.", true);

        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));
        var summary = (await Api.ReviewsSummaryAsync()).Data;

        // Both send-backs count, yet Reopened lists case 5 once, with the newer note.
        Assert.Equal(2, summary.Me.Rejected);
        var reopened = Assert.Single(summary.Reopened);
        Assert.Equal(("TC-0005", "The header row is still missing."), (reopened.TcNo, reopened.ReopenNote));
    }

    [Fact]
    public async Task Bulk_approve_approves_what_it_can_and_says_why_the_rest_failed()
    {
        Assert.Null(await Flows.SignInAdminAsync());

        // Review 1 can be approved, 2 is already approved and 99 does not exist; one failure does
        // not stop the rest.
        var result = (await Api.BulkApproveAsync(new() { 1, 2, 99 }, "Batch")).Data;

        Assert.Equal((1, 2), (result.ApprovedCount, result.FailedCount));
        // Each failure keeps its id and its reason, in the order sent.
        Assert.Equal(new[] { (2, "not awaiting approval (approved)"), (99, "no such review") },
            result.Failed.Select(f => (f.ReviewId, f.Error)));
        // The batch note becomes case 6's approval note.
        Assert.Equal("Batch", (await Api.FeatureDetailAsync(6)).Data.Reviews.Single().ApprovalNote);
    }

    [Fact]
    public async Task The_gate_approves_complete_work_and_sends_each_failed_check_back_with_its_reason()
    {
        // Five sign-offs are made to meet different gate checks: case 2 with one step answered,
        // case 4 all skipped, case 1 without evidence, and Tess's cases 7 and 3 with evidence.
        await SignOffAsync(Flows.Tom, 2, "pass", "cart.png", answered: 1);
        await SignOffAsync(Flows.Tom, 4, "skip", "");
        await SignOffAsync(Flows.Tom, 1, "pass", "");
        await SignOffAsync(Flows.Tess, 7, "pass", "wish.png");
        await SignOffAsync(Flows.Tess, 3, "pass", "paid.png");
        Assert.Null(await Flows.SignInAdminAsync());

        // Covers 30 days; an empty tester means all testers.
        var result = (await Api.VerifyApproveAllAsync(30, "")).Data;

        // Of the reviews judged, only one passes every check and five are sent back.
        Assert.Equal((1, 5), (result.ApprovedCount, result.ReassignedCount));
        var reasons = result.Reassigned.ToDictionary(r => r.Reason, r => r.Id);
        // ToDictionary would throw on a repeated reason, so each of the five reasons occurs
        // exactly once.
        Assert.Equal(new[] { "all_skipped", "incomplete", "no_evidence", "placeholder", "stale" }, reasons.Keys.Order());
        // Explain turns each reason code into wording different from the code itself.
        Assert.All(reasons.Keys, r => Assert.NotEqual(r, VerifyGate.Explain(r)));
        Assert.Equal("approved", (await Api.FeatureDetailAsync(3)).Data.CurrentStatus);
        // Case 3 passed the gate; case 6's seeded review was sent back for a retest.
        Assert.Equal("retest", (await Api.FeatureDetailAsync(6)).Data.CurrentStatus);

        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        var card = (await Api.MyWorkAsync()).Data.Items.Single(i => i.FeatureId == 2);
        // The card's reopen note carries the gate's explanation of the "incomplete" reason.
        Assert.Equal("Sent back by the verification gate: a step has no verdict.", card.ReopenNote);
    }

    [Fact]
    public async Task The_gate_covers_only_the_selection_or_the_chosen_tester()
    {
        // This adds a second signed-off review beside the seeded one on case 6.
        await SignOffAsync(Flows.Tess, 3, "pass", "paid.png");
        Assert.Null(await Flows.SignInAdminAsync());

        // Only review 4 is judged; case 6's review stays signed off.
        var selected = (await Api.VerifyApproveAsync(new() { 4 })).Data;
        Assert.Equal((1, 0), (selected.ApprovedCount, selected.ReassignedCount));
        Assert.Equal("signed_off", (await Api.FeatureDetailAsync(6)).Data.Reviews.Single().Status);

        var tess = (await Api.VerifyApproveAllAsync(30, Flows.Tess)).Data;
        // Scoped to Tess, the gate finds nothing left to judge.
        Assert.Equal((0, 0), (tess.ApprovedCount, tess.ReassignedCount));
    }
}
