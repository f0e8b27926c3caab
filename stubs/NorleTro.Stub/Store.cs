// Stand-in for the real NorleTro server: what it holds, in memory, seeded from seed.json at start.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorleTro.Stub;

public sealed class User
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "tester";
    public string Designation { get; set; } = "";
    public string Org { get; set; } = "";
    public string Password { get; set; } = "";
    public string MfaSecret { get; set; } = "";
    public bool MfaSetupRequired { get; set; }
}

public sealed class AppGroup
{
    public string Name { get; set; } = "";
    public List<AppEntry> Apps { get; set; } = new();
}

public sealed class AppEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Step
{
    public string Title { get; set; } = "";
    public string Action { get; set; } = "";
    public string Expected { get; set; } = "";
}

/// <summary>A test case; serialised as is, so its names are the wire's.</summary>
public sealed class Case
{
    public int Id { get; set; }
    public string TcNo { get; set; } = "";
    public string Name { get; set; } = "";
    public string App { get; set; } = "";
    public string Category { get; set; } = "";
    public string TestType { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Assignee { get; set; } = "";
    public string Tags { get; set; } = "";
    public double EstMinutes { get; set; }
    public int Skipped { get; set; }
    public string SkipReason { get; set; } = "";
    public string CurrentStatus { get; set; } = "untested";
    public List<Step> TestSteps { get; set; } = new();
    public int StepsN => TestSteps.Count;
    public DateTimeOffset StepsChangedAt { get; set; }
    public int? StepsChangedDaysAgo { get; set; }
}

public sealed class StepResult
{
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public string Evidence { get; set; } = "";
}

public sealed class RunStep
{
    public string Title { get; set; } = "";
    public string Action { get; set; } = "";
    public string Expected { get; set; } = "";
    public StepResult? Result { get; set; }
}

public sealed class Run
{
    public int Id { get; set; }
    public int FeatureId { get; set; }
    public string Tester { get; set; } = "";
    public string Status { get; set; } = "in_progress";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string Notes { get; set; } = "";
    public int BugsCreated { get; set; }
    public string AdminStatus { get; set; } = "";
    public string AdminBy { get; set; } = "";
    public List<RunStep> Steps { get; set; } = new();
    public int DaysAgo { get; set; }
}

public sealed class Review
{
    public int Id { get; set; }
    public int FeatureId { get; set; }
    public int RunId { get; set; }
    public string Status { get; set; } = "pending";
    public string SignoffBy { get; set; } = "";
    public DateTimeOffset? SignoffAt { get; set; }
    public string SignoffNote { get; set; } = "";
    public List<string> SignoffEvidence { get; set; } = new();
    public string ApprovedBy { get; set; } = "";
    public DateTimeOffset? ApprovedAt { get; set; }
    public string ApprovalNote { get; set; } = "";
    public string ReopenedBy { get; set; } = "";
    public DateTimeOffset? ReopenedAt { get; set; }
    public string ReopenNote { get; set; } = "";
}

public sealed class Plan
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Assignee { get; set; } = "";
    public string DueDate { get; set; } = "";
    public List<string> Apps { get; set; } = new();
    public List<string> Priorities { get; set; } = new();
    public List<string> Platforms { get; set; } = new();
    public List<int> Members { get; set; } = new();
    public string ClosedBy { get; set; } = "";
    public DateTimeOffset? ClosedAt { get; set; }
    public bool IsAutoClosed { get; set; }
}

public sealed class Bug
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string App { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Severity { get; set; } = "medium";
    public string Status { get; set; } = "open";
    public string Area { get; set; } = "";
    public string Reporter { get; set; } = "";
    public string Assignee { get; set; } = "";
    public string Triage { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public int FixApproved { get; set; }
    public string Steps { get; set; } = "";
    public string Expected { get; set; } = "";
    public string Actual { get; set; } = "";
    public string Resolution { get; set; } = "";
    public string FixSuggestion { get; set; } = "";
    public List<string> Evidence { get; set; } = new();
}

public sealed class Attachment
{
    public int FeatureId { get; set; }
    public string Caption { get; set; } = "";
    public string EvidenceRef { get; set; } = "";
    public string AddedBy { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

public sealed class Comment
{
    public string Kind { get; set; } = "";
    public int TargetId { get; set; }
    public string Author { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Body { get; set; } = "";
}

public sealed class Award
{
    public int FeatureId { get; set; }
    public string TcNo { get; set; } = "";
    public string Email { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTimeOffset AwardedAt { get; set; }
    public int Credits { get; set; }
}

/// <summary>Everything the stand-in knows. Requests are handled one at a time, so no locking inside.</summary>
public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public List<User> Users { get; set; } = new();
    public List<AppGroup> Groups { get; set; } = new();
    public List<Case> Cases { get; set; } = new();
    public List<Run> Runs { get; set; } = new();
    public List<Review> Reviews { get; set; } = new();
    public List<Plan> Plans { get; set; } = new();
    public List<Bug> Bugs { get; set; } = new();
    public List<Attachment> Attachments { get; set; } = new();
    public List<Comment> Comments { get; set; } = new();
    public List<Award> Awards { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();

    [JsonIgnore] public Dictionary<string, string> Sessions { get; } = new();
    [JsonIgnore] public Dictionary<string, string> Tickets { get; } = new();

    /// <summary>Reads the seed; its history is given in days before now, so it stays recent.</summary>
    public static Store Load(string path)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json)!;
        var now = DateTimeOffset.UtcNow;
        foreach (var c in store.Cases)
        {
            c.StepsChangedAt = c.StepsChangedDaysAgo is { } d ? now.AddDays(-d) : DateTimeOffset.MinValue;
        }
        foreach (var run in store.Runs)
        {
            run.StartedAt = now.AddDays(-run.DaysAgo);
            run.FinishedAt = run.StartedAt.AddMinutes(12);
            foreach (var review in store.Reviews.Where(r => r.RunId == run.Id))
            {
                review.SignoffAt = run.FinishedAt;
                if (review.ApprovedBy.Length > 0) review.ApprovedAt = run.FinishedAt.Value.AddHours(2);
                if (review.ReopenedBy.Length > 0) review.ReopenedAt = run.FinishedAt.Value.AddHours(2);
            }
        }
        foreach (var award in store.Awards) award.AwardedAt = now.AddDays(-1);
        foreach (var bug in store.Bugs) bug.CreatedAt = now.AddDays(-2);
        return store;
    }

    public User? UserBy(string email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public Case CaseOf(int featureId) => Cases.First(c => c.Id == featureId);

    public Run RunOf(Review review) => Runs.First(r => r.Id == review.RunId);

    public string AppName(string id) =>
        Groups.SelectMany(g => g.Apps).FirstOrDefault(a => a.Id == id)?.Name ?? id;

    public static int NextId<T>(List<T> items, Func<T, int> id) => items.Count == 0 ? 1 : items.Max(id) + 1;
}
