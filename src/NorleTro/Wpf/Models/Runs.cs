namespace NorleTro.Wpf.Models;

/// <summary>One execution of a case: a copy of its steps, each with what the tester recorded.</summary>
public sealed class Run
{
    public int Id { get; init; }
    public RunTc? Tc { get; init; }
    public string SuiteId { get; init; } = "";
    public string SuiteName { get; init; } = "";
    public string App { get; init; } = "";
    public string Status { get; init; } = "";
    public string Tester { get; init; } = "";
    public string Environment { get; init; } = "";
    public string Build { get; init; } = "";
    public string AdminStatus { get; init; } = "";
    public string AdminBy { get; init; } = "";
    public int BugsCreated { get; init; }
    public string Notes { get; init; } = "";
    public List<RunStep> Steps { get; init; } = new();
}

/// <summary>The case a run belongs to; missing for a run not started from a case.</summary>
public sealed class RunTc
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
}

/// <summary>
/// A step of a run. A draft is a result without a status, so a resumed run gets its typed notes
/// back while the step still counts as unanswered.
/// </summary>
public sealed class RunStep
{
    public string Title { get; init; } = "";
    public string Action { get; init; } = "";
    public string Expected { get; init; } = "";
    public StepResult? Result { get; init; }

    public string EffectiveStatus => Result?.Status ?? "";

    public string EffectiveNote => Result?.Note ?? "";

    /// <summary>The evidence box holds one artefact per line; the review lists them one by one.</summary>
    public List<string> EffectiveEvidence => (Result?.Evidence ?? "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();
}

public sealed class StepResult
{
    public string Status { get; init; } = "";
    public string Note { get; init; } = "";
    public string Evidence { get; init; } = "";
}

public sealed class StartRunResp
{
    public int RunId { get; init; }
}

/// <summary>How a finished run came out, and how many bugs its failed steps opened.</summary>
public sealed class FinishResp
{
    public string Status { get; init; } = "";
    public int BugsCreated { get; init; }
}

public sealed class RunsResp
{
    public List<RunSummary> Runs { get; init; } = new();
}

/// <summary>A run as the Runs list shows it, with its answered and failed step counts.</summary>
public sealed class RunSummary
{
    public int Id { get; init; }
    public string SuiteId { get; init; } = "";
    public string SuiteName { get; init; } = "";
    public string App { get; init; } = "";
    public string Status { get; init; } = "";
    public string Tester { get; init; } = "";
    public string Environment { get; init; } = "";
    public string Build { get; init; } = "";
    public int Automated { get; init; }
    public string StartedAt { get; init; } = "";
    public string AdminStatus { get; init; } = "";
    public int TotalSteps { get; init; }
    public int Answered { get; init; }
    public int Fails { get; init; }

    public bool IsInProgress => string.Equals(Status, "in_progress", StringComparison.OrdinalIgnoreCase);
}
