// Stand-in for the real NorleTro server: test plans, the testers who take them, and bugs.
using System.Globalization;
using static NorleTro.Stub.StubServer;

namespace NorleTro.Stub;

public static class MapPlans
{
    private record ScopeBody(List<string>? Apps, List<string>? Priorities, List<string>? Platforms);

    private record PlanBody(string? Name, string? Notes, string? Assignee, string? DueDate,
        List<string>? Apps, List<string>? Priorities, List<string>? Platforms);

    private record IssueBody(string? Title, string? App, string? Platform, string? Severity, string? Area,
        string? Steps, string? Expected, string? Actual, List<string>? Evidence);

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/api/plans", (string? category) =>
        {
            var shown = store.Plans.Where(p => category switch
            {
                "completed" => p.ClosedAt is not null,
                "all" => true,
                _ => p.ClosedAt is null,
            });
            return Results.Ok(new
            {
                active_count = store.Plans.Count(p => p.ClosedAt is null),
                completed_count = store.Plans.Count(p => p.ClosedAt is not null),
                plans = shown.OrderByDescending(p => p.Id).Select(p => PlanJson(store, p)),
            });
        });

        app.MapGet("/api/plans/{id:int}/cases", (int id) =>
            store.Plans.FirstOrDefault(p => p.Id == id) is { } plan
                ? Results.Ok(new { plan = PlanJson(store, plan), cases = Members(store, plan) })
                : Refuse(404, $"There is no plan {id}."));

        app.MapPost("/api/plans/preview", (ScopeBody body) =>
        {
            var cases = Scope(store, body.Apps ?? new(), body.Priorities ?? new(), body.Platforms ?? new());
            var minutes = cases.Sum(c => c.EstMinutes);
            return Results.Ok(new
            {
                member_count = cases.Count,
                by_platform = cases.GroupBy(c => c.Platform).ToDictionary(g => g.Key, g => g.Count()),
                est_minutes = minutes,
                est_human = Human(minutes),
            });
        });

        app.MapPost("/api/plans", (PlanBody body, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            if (string.IsNullOrWhiteSpace(body.Name)) return Refuse(400, "Give the plan a name.");
            var due = body.DueDate?.Trim() ?? "";
            if (due.Length > 0 && !DateOnly.TryParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return Refuse(400, "The due date must be YYYY-MM-DD.");
            }
            var plan = new Plan
            {
                Id = Store.NextId(store.Plans, p => p.Id),
                Title = body.Name.Trim(),
                Notes = body.Notes ?? "",
                Assignee = body.Assignee ?? "",
                DueDate = due,
                Apps = body.Apps ?? new(),
                Priorities = body.Priorities ?? new(),
                Platforms = body.Platforms ?? new(),
            };
            plan.Members = Scope(store, plan.Apps, plan.Priorities, plan.Platforms).Select(c => c.Id).ToList();
            store.Plans.Add(plan);
            return Results.Ok(PlanJson(store, plan));
        });

        app.MapPost("/api/plans/{id:int}/close", (int id, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            if (store.Plans.FirstOrDefault(p => p.Id == id) is not { } plan) return Refuse(404, $"There is no plan {id}.");
            if (plan.ClosedAt is not null) return Results.Ok(new { already_closed = true });
            var open = Members(store, plan).Count(c => c.CurrentStatus != "approved");
            if (open > 0) return Refuse(409, $"{open} case(s) in this plan are not approved yet.");
            (plan.ClosedAt, plan.ClosedBy, plan.IsAutoClosed) = (DateTimeOffset.UtcNow, Me(ctx).Email, false);
            return Results.Ok(new { already_closed = false });
        });

        app.MapPost("/api/plans/{id:int}/reopen", (int id, HttpContext ctx) =>
        {
            if (AdminOnly(ctx) is { } refused) return refused;
            if (store.Plans.FirstOrDefault(p => p.Id == id) is not { } plan) return Refuse(404, $"There is no plan {id}.");
            if (plan.ClosedAt is null) return Refuse(409, "Only a completed plan can be re-opened.");
            Reopen(plan);
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/testers", () =>
            Results.Ok(new { testers = store.Users.Where(u => u.Role != "admin").Select(u => new { u.Email, display = u.Name }) }));

        app.MapGet("/api/issues", (string? status, string? app, string? severity) =>
            Results.Ok(new
            {
                issues = store.Bugs.Where(b => Matches(status, b.Status) && Matches(app, b.App) && Matches(severity, b.Severity))
                    .OrderByDescending(b => b.Id),
            }));

        app.MapPost("/api/issues", (IssueBody body, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title)) return Refuse(400, "A bug needs a title.");
            var bug = new Bug
            {
                Id = Store.NextId(store.Bugs, b => b.Id),
                Title = body.Title.Trim(),
                App = body.App ?? "",
                Platform = body.Platform ?? "",
                Severity = string.IsNullOrWhiteSpace(body.Severity) ? "medium" : body.Severity,
                Area = body.Area ?? "",
                Steps = body.Steps ?? "",
                Expected = body.Expected ?? "",
                Actual = body.Actual ?? "",
                Reporter = Me(ctx).Email,
                CreatedAt = DateTimeOffset.UtcNow,
                Evidence = body.Evidence ?? new(),
            };
            store.Bugs.Add(bug);
            return Results.Ok(bug);
        });
    }

    /// <summary>Closes, as done by <paramref name="by"/>, every open plan whose cases are now all approved.</summary>
    public static void AutoClose(Store store, string by)
    {
        foreach (var plan in store.Plans.Where(p => p.ClosedAt is null && p.Members.Count > 0))
        {
            if (Members(store, plan).All(c => c.CurrentStatus == "approved"))
            {
                (plan.ClosedAt, plan.ClosedBy, plan.IsAutoClosed) = (DateTimeOffset.UtcNow, by, true);
            }
        }
    }

    public static void Reopen(Plan plan) => (plan.ClosedAt, plan.ClosedBy, plan.IsAutoClosed) = (null, "", false);

    private static List<Case> Members(Store store, Plan plan) =>
        store.Cases.Where(c => plan.Members.Contains(c.Id)).ToList();

    private static string Human(double minutes)
    {
        var m = (int)Math.Round(minutes);
        return m < 60 ? $"{m}m" : m % 60 == 0 ? $"{m / 60}h" : $"{m / 60}h {m % 60}m";
    }

    private static object PlanJson(Store store, Plan p)
    {
        var cases = Members(store, p);
        var completed = cases.Count(c => c.CurrentStatus == "approved");
        var done = p.ClosedAt is not null;
        var minutes = cases.Sum(c => c.EstMinutes);
        return new
        {
            p.Id, p.Title, p.Notes, p.Assignee, p.DueDate, p.Apps, p.Priorities, p.Platforms,
            status = done ? "completed" : cases.Any(c => c.CurrentStatus is not ("untested" or "skipped")) ? "in_progress" : "open",
            overdue = !done && DateOnly.TryParse(p.DueDate, CultureInfo.InvariantCulture, out var due)
                            && due < DateOnly.FromDateTime(DateTime.UtcNow),
            est_minutes = minutes,
            est_human = Human(minutes),
            member_count = cases.Count,
            progress = new { total = cases.Count, completed, pending = cases.Count - completed },
            ready_to_complete = cases.Count > 0 && completed == cases.Count,
            p.IsAutoClosed, p.ClosedBy, p.ClosedAt,
        };
    }
}
