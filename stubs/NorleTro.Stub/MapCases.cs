// Stand-in for the real NorleTro server: test cases, guided runs, the tester's queue and dashboard.
using static NorleTro.Stub.StubServer;

namespace NorleTro.Stub;

public static class MapCases
{
    private record StepBody(string? Status, string? Note, string? Evidence);

    private record FinishBody(string? Comment);

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/api/features", (string? app, string? status, string? priority, string? platform, string? q) =>
        {
            var found = store.Cases.Where(c => Matches(app, c.App) && Matches(status, c.CurrentStatus)
                                               && Matches(priority, c.Priority) && Matches(platform, c.Platform)
                                               && (string.IsNullOrWhiteSpace(q)
                                                   || $"{c.TcNo} {c.Name} {c.Tags}".Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)));
            return Results.Ok(new { features = found.OrderBy(c => c.Id) });
        });

        app.MapGet("/api/features/{id:int}", (int id) =>
        {
            if (store.Cases.FirstOrDefault(c => c.Id == id) is not { } c) return Refuse(404, $"There is no case {id}.");
            return Results.Ok(new
            {
                feature = c,
                c.CurrentStatus,
                is_approved_locked = c.CurrentStatus == "approved",
                reviews = store.Reviews.Where(r => r.FeatureId == id),
            });
        });

        app.MapGet("/api/features/{id:int}/attachments", (int id) =>
            Results.Ok(new { attachments = store.Attachments.Where(a => a.FeatureId == id) }));

        app.MapGet("/api/comments", (string? kind, int id) =>
            Results.Ok(new { comments = store.Comments.Where(c => c.Kind == kind && c.TargetId == id) }));

        app.MapPost("/api/features/{id:int}/runs", (int id, HttpContext ctx) =>
        {
            if (store.Cases.FirstOrDefault(c => c.Id == id) is not { } c) return Refuse(404, $"There is no case {id}.");
            if (c.CurrentStatus == "approved" && Me(ctx).Role != "admin")
            {
                return Refuse(403, "This case is approved and locked; only an admin can run it again.");
            }
            var run = new Run
            {
                Id = Store.NextId(store.Runs, r => r.Id),
                FeatureId = id,
                Tester = Me(ctx).Email,
                StartedAt = DateTimeOffset.UtcNow,
                Steps = c.TestSteps.Select(s => new RunStep { Title = s.Title, Action = s.Action, Expected = s.Expected }).ToList(),
            };
            store.Runs.Add(run);
            // The sign-off waits, pending, until the run is finished.
            store.Reviews.Add(new Review { Id = Store.NextId(store.Reviews, r => r.Id), FeatureId = id, RunId = run.Id });
            return Results.Ok(new { run_id = run.Id });
        });

        app.MapGet("/api/runs/{id:int}", (int id) =>
            store.Runs.FirstOrDefault(r => r.Id == id) is { } run ? Results.Ok(RunJson(store, run)) : Refuse(404, $"There is no run {id}."));

        app.MapPost("/api/runs/{id:int}/steps/{index:int}", (int id, int index, StepBody body) =>
        {
            if (body.Status is not ("pass" or "fail" or "skip")) return Refuse(400, "A verdict is pass, fail or skip.");
            return Record(store, id, index, body.Status, body);
        });

        app.MapPost("/api/runs/{id:int}/steps/{index:int}/draft", (int id, int index, StepBody body) =>
            Record(store, id, index, null, body));

        app.MapPost("/api/runs/{id:int}/finish", (int id, FinishBody body) => Finish(store, id, body.Comment ?? ""));

        app.MapGet("/api/runs", (int? limit) =>
            Results.Ok(new { runs = store.Runs.OrderByDescending(r => r.Id).Take(limit ?? 100).Select(r => RunSummary(store, r)) }));

        app.MapGet("/api/my-work", (HttpContext ctx) =>
        {
            var me = Me(ctx).Email;
            var retest = SentBackTo(store, me).Select(r => WorkItem(store.CaseOf(r.FeatureId), r)).ToList();
            var assigned = store.Cases.Where(c => c.Assignee == me && c.CurrentStatus is "untested" or "failed")
                .Select(c => WorkItem(c, null)).ToList();
            return Results.Ok(new { counts = new { retest = retest.Count, assigned = assigned.Count }, items = retest.Concat(assigned) });
        });

        app.MapGet("/api/reviews/summary", (HttpContext ctx) =>
        {
            var mine = store.Reviews.Where(r => r.SignoffBy == Me(ctx).Email).OrderByDescending(r => r.Id).ToList();
            int Count(string status) => mine.Count(r => r.Status == status);
            return Results.Ok(new
            {
                me = new
                {
                    awaiting_approval = Count("signed_off"),
                    approved = Count("approved"),
                    completed = store.Runs.Count(r => r.Tester == Me(ctx).Email && r.FinishedAt is not null),
                    reopened = Count("reopened"),
                    rejected = Count("rejected"),
                },
                reopened = SentBackTo(store, Me(ctx).Email).OrderByDescending(r => r.Id).Select(r => SummaryRow(store, r)),
                my_approved = mine.Where(r => r.Status == "approved").Select(r => SummaryRow(store, r)),
            });
        });

        app.MapGet("/api/activity/me", (HttpContext ctx) =>
        {
            var today = store.Runs.Where(r => r.Tester == Me(ctx).Email && r.StartedAt.UtcDateTime.Date == DateTime.UtcNow.Date).ToList();
            var (active, idle) = Minutes(today);
            return Results.Ok(new { today = new { active_min = active, idle_min = idle, punched_in = today.Count > 0 ? 1 : 0 } });
        });
    }

    /// <summary>
    /// The latest ruling on each case in retest that sent back this tester's sign-off, so My Work and
    /// the dashboard list each such case once, with the same note.
    /// </summary>
    private static IEnumerable<Review> SentBackTo(Store store, string tester) =>
        store.Cases.Where(c => c.CurrentStatus == "retest")
            .Select(c => store.Reviews.Where(r => r.FeatureId == c.Id && r.Status != "pending").MaxBy(r => r.Id))
            .Where(r => r?.SignoffBy == tester).Select(r => r!);

    /// <summary>A day's working minutes are its runs' durations; idle is the rest of the span they cover.</summary>
    public static (double Active, double Idle) Minutes(IReadOnlyCollection<Run> runs)
    {
        if (runs.Count == 0) return (0, 0);
        var now = DateTimeOffset.UtcNow;
        var active = runs.Sum(r => ((r.FinishedAt ?? now) - r.StartedAt).TotalMinutes);
        var span = (runs.Max(r => r.FinishedAt ?? now) - runs.Min(r => r.StartedAt)).TotalMinutes;
        return (Math.Round(active), Math.Round(Math.Max(0, span - active)));
    }

    private static object RunJson(Store store, Run r)
    {
        var c = store.CaseOf(r.FeatureId);
        return new
        {
            r.Id, tc = new { feature_id = c.Id, c.TcNo }, suite_id = c.TcNo, suite_name = c.Name, c.App, r.Status,
            r.Tester, r.AdminStatus, r.AdminBy, r.BugsCreated, r.Notes, r.StartedAt, r.Steps,
        };
    }

    private static object RunSummary(Store store, Run r)
    {
        var c = store.CaseOf(r.FeatureId);
        return new
        {
            r.Id, suite_id = c.TcNo, suite_name = c.Name, c.App, r.Status, r.Tester, r.StartedAt, r.AdminStatus,
            total_steps = r.Steps.Count,
            answered = r.Steps.Count(s => s.Result?.Status is { Length: > 0 }),
            fails = r.Steps.Count(s => s.Result?.Status == "fail"),
        };
    }

    private static object WorkItem(Case c, Review? sentBack) => new
    {
        feature_id = c.Id, c.TcNo, c.Name, c.App, c.Priority, status = c.CurrentStatus, is_retest = sentBack is not null,
        reopen_note = sentBack?.ReopenNote, reopened_by = sentBack?.ReopenedBy, reopened_at = sentBack?.ReopenedAt,
    };

    private static object SummaryRow(Store store, Review r)
    {
        var c = store.CaseOf(r.FeatureId);
        return new
        {
            feature_id = c.Id, c.TcNo, feature_name = c.Name, c.App, r.ReopenNote, r.ReopenedBy, r.ReopenedAt,
            r.ApprovedBy, r.ApprovedAt,
        };
    }

    /// <summary>A verdict, or a draft (no status) that keeps the verdict already given.</summary>
    private static IResult Record(Store store, int id, int index, string? status, StepBody body)
    {
        if (store.Runs.FirstOrDefault(r => r.Id == id) is not { } run) return Refuse(404, $"There is no run {id}.");
        if (run.Status != "in_progress") return Refuse(409, "This run is finished; start a new one.");
        if (index < 0 || index >= run.Steps.Count) return Refuse(404, $"Run {id} has no step {index + 1}.");
        var step = run.Steps[index];
        step.Result = new StepResult
        {
            Status = status ?? step.Result?.Status ?? "",
            Note = body.Note ?? "",
            Evidence = body.Evidence ?? "",
        };
        return Results.Ok(new { ok = true });
    }

    /// <summary>No failed step signs the case off; a failed step sends it back as failed and opens a bug per failed step.</summary>
    private static IResult Finish(Store store, int id, string comment)
    {
        if (store.Runs.FirstOrDefault(r => r.Id == id) is not { } run) return Refuse(404, $"There is no run {id}.");
        if (run.Status != "in_progress") return Refuse(409, "This run is already finished.");
        var c = store.CaseOf(run.FeatureId);
        var now = DateTimeOffset.UtcNow;
        var failed = run.Steps.Select((s, i) => (s, i)).Where(x => x.s.Result?.Status == "fail").ToList();
        run.FinishedAt = now;
        run.Notes = comment;
        run.Status = failed.Count > 0 ? "failed" : "passed";

        if (failed.Count > 0)
        {
            c.CurrentStatus = "failed";
            foreach (var (step, i) in failed)
            {
                store.Bugs.Add(new Bug
                {
                    Id = Store.NextId(store.Bugs, b => b.Id),
                    Title = $"{c.TcNo} step {i + 1} failed: {step.Title}",
                    App = c.App,
                    Platform = c.Platform,
                    Severity = c.Priority == "P1" ? "high" : "medium",
                    Area = c.Category,
                    Reporter = run.Tester,
                    CreatedAt = now,
                    Steps = step.Action,
                    Expected = step.Expected,
                    Actual = step.Result!.Note,
                    Evidence = Lines(step.Result.Evidence),
                });
            }
            run.BugsCreated = failed.Count;
            return Results.Ok(new { status = run.Status, bugs_created = run.BugsCreated });
        }

        var review = store.Reviews.First(r => r.RunId == run.Id);
        review.Status = "signed_off";
        review.SignoffBy = run.Tester;
        review.SignoffAt = now;
        review.SignoffNote = comment;
        review.SignoffEvidence = run.Steps.SelectMany(s => Lines(s.Result?.Evidence)).ToList();
        c.CurrentStatus = "awaiting";
        return Results.Ok(new { status = run.Status, bugs_created = 0 });
    }

    public static List<string> Lines(string? text) =>
        (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
