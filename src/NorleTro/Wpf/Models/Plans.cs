namespace NorleTro.Wpf.Models;

/// <summary>A batch of cases chosen by app, priority and surface, worked through as one.</summary>
public sealed class Plan
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string Notes { get; init; } = "";
    public string Status { get; init; } = "";
    public string Assignee { get; init; } = "";
    public string DueDate { get; init; } = "";
    public string DeadlineHuman { get; init; } = "";
    public bool Overdue { get; init; }
    public double EstMinutes { get; init; }
    public string EstHuman { get; init; } = "";
    public int MemberCount { get; init; }
    public List<string> Apps { get; init; } = new();
    public List<string> Priorities { get; init; } = new();
    public List<string> Platforms { get; init; } = new();
    public PlanProgress Progress { get; init; } = new();
    public bool ReadyToComplete { get; init; }
    public bool IsAutoClosed { get; init; }
    public string ClosedBy { get; init; } = "";
    public string ClosedAt { get; init; } = "";
    public string ClosedAtHuman { get; init; } = "";

    public bool IsCompleted => string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A plan's case counts. A server may send only one of completed and pending; the missing one is
/// worked out from the total rather than shown as zero.
/// </summary>
public sealed class PlanProgress
{
    public int Total { get; init; }
    public int? Completed { get; init; }
    public int? Pending { get; init; }

    public int CompletedOrDerived => Completed ?? (Pending is { } p ? Math.Max(0, Total - p) : 0);

    public int PendingOrDerived => Pending ?? Math.Max(0, Total - CompletedOrDerived);
}

public sealed class PlansResp
{
    public int ActiveCount { get; init; }
    public int CompletedCount { get; init; }
    public List<Plan> Plans { get; init; } = new();
}

public sealed class PlanCasesResp
{
    public Plan Plan { get; init; } = new();
    public List<Feature> Cases { get; init; } = new();
}

/// <summary>What a plan with the picked scope would hold, before it is created.</summary>
public sealed class PlanPreview
{
    public int MemberCount { get; init; }
    public Dictionary<string, int> ByPlatform { get; init; } = new();
    public double EstMinutes { get; init; }
    public string EstHuman { get; init; } = "";
}

/// <summary>The new-plan form as it is sent.</summary>
public sealed class NewPlan
{
    public string Name { get; init; } = "";
    public string Notes { get; init; } = "";
    public string Assignee { get; init; } = "";
    public string DueDate { get; init; } = "";
    public List<string> Apps { get; init; } = new();
    public List<string> Priorities { get; init; } = new();
    public List<string> Platforms { get; init; } = new();
}

public sealed class ClosePlanResp
{
    public bool AlreadyClosed { get; init; }
}
