// Stand-in for the real NorleTro server: review of sign-offs, the verification gate, coverage,
// credits, team activity and settings.
using static NorleTro.Stub.StubServer;

namespace NorleTro.Stub;

public static class MapAdmin
{
    private record BulkBody(List<int>? ReviewIds, string? Note);

    private record GateBody(List<int>? ReviewIds, int? Days, string? Tester);

    private record RulingBody(string? Note, bool Reject);

    private static readonly Dictionary<string, string> GateNotes = new()
    {
        ["incomplete"] = "a step has no verdict",
        ["all_skipped"] = "every step was skipped",
        ["placeholder"] = "the case has no real steps",
        ["stale"] = "the case's steps changed after the run started",
        ["no_evidence"] = "this P1 or security case carries no evidence",
    };

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/api/tester-work/summary", (int? days, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            var since = DateTimeOffset.UtcNow.AddDays(-(days ?? 30));
            var testers = store.Runs.Where(r => r.FinishedAt is not null && r.StartedAt >= since).GroupBy(r => r.Tester)
                .Select(g => new
                {
                    filter_value = g.Key,
                    display = store.UserBy(g.Key)?.Name ?? g.Key,
                    cases_executed = g.Select(r => r.FeatureId).Distinct().Count(),
                    pass_rate_pct = Math.Round(100.0 * g.Count(r => r.Status == "passed") / g.Count(), 1),
                    evidence_pct = Math.Round(100.0 * g.Count(r => r.Steps.Any(s => s.Result?.Evidence is { Length: > 0 })) / g.Count(), 1),
                    avg_minutes = Math.Round(g.Average(r => (r.FinishedAt!.Value - r.StartedAt).TotalMinutes), 1),
                })
                .OrderBy(t => t.display);
            return Results.Ok(new { testers });
        });

        app.MapGet("/api/tester-work", (string? tester, string? app, string? status, int? days, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            var since = DateTimeOffset.UtcNow.AddDays(-(days ?? 30));
            var items = store.Reviews.OrderByDescending(r => r.Id)
                .Select(r => (review: r, run: store.RunOf(r), c: store.CaseOf(r.FeatureId)))
                .Where(x => x.run.StartedAt >= since && Matches(tester, x.run.Tester) && Matches(app, x.c.App) && Matches(status, x.review.Status))
                .Select(x => new
                {
                    review_id = x.review.Id, feature_id = x.c.Id, x.c.TcNo, x.c.Name, x.c.App, x.c.Priority, x.run.Tester,
                    x.run.StartedAt,
                    duration_min = x.run.FinishedAt is { } end ? Math.Round((end - x.run.StartedAt).TotalMinutes, 1) : (double?)null,
                    steps_passed = Verdicts(x.run, "pass"),
                    steps_failed = Verdicts(x.run, "fail"),
                    steps_skipped = Verdicts(x.run, "skip"),
                    evidence_count = x.run.Steps.Sum(s => MapCases.Lines(s.Result?.Evidence).Count),
                    x.review,
                    all_steps = x.run.Steps,
                });
            return Results.Ok(new { items });
        });

        app.MapPost("/api/reviews/{id:int}/approve", (int id, RulingBody body, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            if (store.Reviews.FirstOrDefault(r => r.Id == id) is not { } review) return Refuse(404, $"There is no review {id}.");
            if (review.Status != "signed_off") return Refuse(409, "Only a sign-off awaiting approval can be approved or rejected.");
            if (body.Reject) SendBack(store, review, Me(ctx).Email, body.Note ?? "", "rejected");
            else Approve(store, review, Me(ctx).Email, body.Note ?? "");
            return Results.Ok(review);
        });

        app.MapPost("/api/reviews/{id:int}/reopen", (int id, RulingBody body, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            if (store.Reviews.FirstOrDefault(r => r.Id == id) is not { } review) return Refuse(404, $"There is no review {id}.");
            if (review.Status == "pending") return Refuse(409, "This run has not been signed off yet.");
            SendBack(store, review, Me(ctx).Email, body.Note ?? "", "reopened");
            return Results.Ok(review);
        });

        app.MapPost("/api/reviews/bulk-approve", (BulkBody body, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            var failed = new List<object>();
            var approved = 0;
            foreach (var id in body.ReviewIds ?? new())
            {
                var review = store.Reviews.FirstOrDefault(r => r.Id == id);
                if (review?.Status != "signed_off")
                {
                    failed.Add(new { review_id = id, error = review is null ? "no such review" : $"not awaiting approval ({review.Status})" });
                    continue;
                }
                Approve(store, review, Me(ctx).Email, body.Note ?? "");
                approved++;
            }
            return Results.Ok(new { approved_count = approved, failed_count = failed.Count, failed });
        });

        app.MapPost("/api/reviews/verify-approve", (GateBody body, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            var since = DateTimeOffset.UtcNow.AddDays(-(body.Days ?? 30));
            var scope = body.ReviewIds is { } ids
                ? store.Reviews.Where(r => ids.Contains(r.Id))
                : store.Reviews.Where(r => r.SignoffAt >= since && Matches(body.Tester, r.SignoffBy));
            var reassigned = new List<object>();
            var approved = 0;
            foreach (var review in scope.Where(r => r.Status == "signed_off").ToList())
            {
                if (GateReason(store, review) is { } reason)
                {
                    SendBack(store, review, Me(ctx).Email, $"Sent back by the verification gate: {GateNotes[reason]}.", "reopened");
                    reassigned.Add(new { review.Id, reason });
                }
                else
                {
                    Approve(store, review, Me(ctx).Email, "Passed the verification gate.");
                    approved++;
                }
            }
            return Results.Ok(new { approved_count = approved, reassigned_count = reassigned.Count, reassigned });
        });

        app.MapGet("/api/coverage", () =>
        {
            var finished = store.Runs.Where(r => r.FinishedAt is not null).ToList();
            return Results.Ok(new
            {
                overall = Tally(store.Cases),
                runs = new
                {
                    passed = finished.Count(r => r.Status == "passed"),
                    failed = finished.Count(r => r.Status == "failed"),
                    pass_rate_pct = PassRate(finished),
                },
                open_bugs = store.Bugs.Where(b => b.Status is "open" or "in_progress").GroupBy(b => b.Severity)
                    .ToDictionary(g => g.Key, g => g.Count()),
                by_app = store.Groups.SelectMany(g => g.Apps).Select(a => new
                {
                    app = a.Id,
                    a.Name,
                    tally = Tally(store.Cases.Where(c => c.App == a.Id).ToList()),
                    pass_rate_pct = PassRate(finished.Where(r => store.CaseOf(r.FeatureId).App == a.Id).ToList()),
                }).OrderBy(x => x.tally.CoveragePct).Select(x => new
                {
                    x.app, x.Name, x.tally.Total, x.tally.Approved, x.tally.Failed, x.tally.ToTest, x.tally.CoveragePct, x.pass_rate_pct,
                }),
            });
        });

        app.MapGet("/api/credits", () => Results.Ok(new
        {
            leaderboard = store.Awards.GroupBy(a => a.Email).Select(g => new
            {
                email = g.Key,
                display = store.UserBy(g.Key)?.Name ?? g.Key,
                total_credits = g.Sum(a => a.Credits),
                cases_approved = g.Count(),
                avg_credits = Math.Round(g.Average(a => a.Credits), 1),
            }),
            recent = store.Awards.OrderByDescending(a => a.AwardedAt).Take(20),
        }));

        app.MapGet("/api/activity", (HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            var since = DateTime.UtcNow.Date.AddDays(-6);
            var days = store.Runs.Where(r => r.StartedAt.UtcDateTime.Date >= since)
                .GroupBy(r => (r.Tester, Day: r.StartedAt.UtcDateTime.Date))
                .Select(g =>
                {
                    var user = store.UserBy(g.Key.Tester);
                    var (active, idle) = MapCases.Minutes(g.ToList());
                    return new
                    {
                        email = g.Key.Tester, name = user?.Name ?? "", org = user?.Org ?? "",
                        day_str = g.Key.Day.ToString("yyyy-MM-dd"), active_min = active, idle_min = idle,
                    };
                });
            return Results.Ok(new { days });
        });

        app.MapGet("/api/settings", (HttpContext ctx) => AdminOnly(ctx) ?? Results.Ok(store.Settings));

        app.MapPut("/api/settings", (Dictionary<string, string> changed, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            foreach (var (key, value) in changed) store.Settings[key] = value;
            return Results.Ok(store.Settings);
        });
    }

    private static int Verdicts(Run run, string verdict) => run.Steps.Count(s => s.Result?.Status == verdict);

    private static double? PassRate(List<Run> finished) =>
        finished.Count == 0 ? null : Math.Round(100.0 * finished.Count(r => r.Status == "passed") / finished.Count, 1);

    private record CaseTally(int Total, int Executed, int Approved, int AwaitingApproval, int ToTest, int Failed, double CoveragePct);

    /// <summary>Executed is every case that has had a finished run: awaiting, approved, failed or sent back.</summary>
    private static CaseTally Tally(List<Case> cases)
    {
        int Count(params string[] statuses) => cases.Count(c => statuses.Contains(c.CurrentStatus));
        var executed = Count("awaiting", "approved", "failed", "retest");
        return new CaseTally(cases.Count, executed, Count("approved"), Count("awaiting"), Count("untested", "retest"),
            Count("failed"), cases.Count == 0 ? 0 : Math.Round(100.0 * executed / cases.Count, 1));
    }

    /// <summary>The first of the gate's checks that this sign-off fails, or null when it passes them all.</summary>
    private static string? GateReason(Store store, Review review)
    {
        var run = store.RunOf(review);
        var c = store.CaseOf(review.FeatureId);
        if (run.Steps.Any(s => string.IsNullOrEmpty(s.Result?.Status))) return "incomplete";
        if (run.Steps.Count > 0 && run.Steps.All(s => s.Result!.Status == "skip")) return "all_skipped";
        if (c.TestSteps.All(s => string.IsNullOrWhiteSpace(s.Action) && string.IsNullOrWhiteSpace(s.Expected))) return "placeholder";
        if (c.StepsChangedAt > run.StartedAt) return "stale";
        var mustEvidence = c.Priority == "P1" || c.TestType == "security";
        if (mustEvidence && review.SignoffEvidence.Count == 0 && run.Steps.All(s => MapCases.Lines(s.Result?.Evidence).Count == 0))
        {
            return "no_evidence";
        }
        return null;
    }

    /// <summary>Closes the case, credits the tester and closes each plan that is now all approved.</summary>
    private static void Approve(Store store, Review review, string by, string note)
    {
        var now = DateTimeOffset.UtcNow;
        var c = store.CaseOf(review.FeatureId);
        (review.Status, review.ApprovedBy, review.ApprovedAt, review.ApprovalNote) = ("approved", by, now, note);
        c.CurrentStatus = "approved";
        var run = store.RunOf(review);
        (run.AdminStatus, run.AdminBy) = ("approved", by);
        store.Awards.Add(new Award
        {
            FeatureId = c.Id, TcNo = c.TcNo, Email = review.SignoffBy, Reason = $"approved by {by}", AwardedAt = now,
            Credits = c.Priority switch { "P1" => 4, "P2" => 3, "P3" => 2, _ => 1 },
        });
        MapPlans.AutoClose(store, by);
    }

    /// <summary>Sends the case back to the tester who signed it off, and re-opens any completed plan holding it.</summary>
    private static void SendBack(Store store, Review review, string by, string note, string status)
    {
        (review.Status, review.ReopenedBy, review.ReopenedAt, review.ReopenNote) = (status, by, DateTimeOffset.UtcNow, note);
        store.CaseOf(review.FeatureId).CurrentStatus = "retest";
        var run = store.RunOf(review);
        (run.AdminStatus, run.AdminBy) = (status, by);
        foreach (var plan in store.Plans.Where(p => p.ClosedAt is not null && p.Members.Contains(review.FeatureId)))
        {
            MapPlans.Reopen(plan);
        }
    }
}
