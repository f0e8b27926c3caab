namespace NorleTro.Wpf.Models;

/// <summary>How much of the fleet has been tested, overall and per app.</summary>
public sealed class Coverage
{
    public CoverageOverall Overall { get; init; } = new();
    public CoverageRuns Runs { get; init; } = new();
    public Dictionary<string, int> OpenBugs { get; init; } = new();
    public List<AppCov> ByApp { get; init; } = new();
}

public sealed class CoverageOverall
{
    public int Total { get; init; }
    public int Executed { get; init; }
    public int Approved { get; init; }
    public int AwaitingApproval { get; init; }
    public int ToTest { get; init; }
    public int Failed { get; init; }
    public double CoveragePct { get; init; }
}

/// <summary>The pass rate is missing while no run has finished, so it is never read as 0%.</summary>
public sealed class CoverageRuns
{
    public int Passed { get; init; }
    public int Failed { get; init; }
    public double? PassRatePct { get; init; }
}

public sealed class AppCov
{
    public string App { get; init; } = "";
    public string Name { get; init; } = "";
    public int Total { get; init; }
    public int Approved { get; init; }
    public int Failed { get; init; }
    public int ToTest { get; init; }
    public double CoveragePct { get; init; }
    public double? PassRatePct { get; init; }
}

public sealed class CreditsResp
{
    public List<CreditRow> Leaderboard { get; init; } = new();
    public List<CreditAward> Recent { get; init; } = new();
}

public sealed class CreditRow
{
    public string Email { get; init; } = "";
    public string Display { get; init; } = "";
    public int TotalCredits { get; init; }
    public int CasesApproved { get; init; }
    public double AvgCredits { get; init; }
}

/// <summary>Credits given for one approved case.</summary>
public sealed class CreditAward
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Email { get; init; } = "";
    public string Reason { get; init; } = "";
    public string AwardedAt { get; init; } = "";
    public int Credits { get; init; }

    public string TcLabel => string.IsNullOrWhiteSpace(TcNo) ? $"TC-{FeatureId:D4}" : TcNo;
}

public sealed class ActivityMe
{
    public Day Today { get; init; } = new();
}

/// <summary>The signed-in person's working and idle minutes today.</summary>
public sealed class Day
{
    public double ActiveMin { get; init; }
    public double IdleMin { get; init; }
    public int PunchedIn { get; init; }
    public string FiniteTimeStatus { get; init; } = "";
}

public sealed class ActivityAll
{
    public List<ActivityDay> Days { get; init; } = new();
}

/// <summary>One person's minutes on one day.</summary>
public sealed class ActivityDay
{
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Org { get; init; } = "";
    public string DayStr { get; init; } = "";
    public double ActiveMin { get; init; }
    public double IdleMin { get; init; }
}

public sealed class TesterWorkSummary
{
    public List<TesterWorkRow> Testers { get; init; } = new();
}

/// <summary>One tester's numbers over the chosen days, shown on their chip.</summary>
public sealed class TesterWorkRow
{
    public string FilterValue { get; init; } = "";
    public string Display { get; init; } = "";
    public int CasesExecuted { get; init; }
    public double PassRatePct { get; init; }
    public double EvidencePct { get; init; }
    public double AvgMinutes { get; init; }
}

public sealed class TesterWorkResp
{
    public List<TwItem> Items { get; init; } = new();
}

/// <summary>One executed case under review: its sign-off and the run behind it.</summary>
public sealed class TwItem
{
    public int ReviewId { get; init; }
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Tester { get; init; } = "";
    public string StartedAt { get; init; } = "";
    public double? DurationMin { get; init; }
    public int StepsPassed { get; init; }
    public int StepsFailed { get; init; }
    public int StepsSkipped { get; init; }
    public int EvidenceCount { get; init; }
    public Review Review { get; init; } = new();
    public List<RunStep> AllSteps { get; init; } = new();

    /// <summary>Only a sign-off still waiting for a ruling can be approved, rejected or selected.</summary>
    public bool IsSignedOff => string.Equals(Review.Status, "signed_off", StringComparison.OrdinalIgnoreCase);

    public string TcLabel => string.IsNullOrWhiteSpace(TcNo) ? $"TC-{FeatureId:D4}" : TcNo;
}

public sealed class BulkApproveResp
{
    public int ApprovedCount { get; init; }
    public int FailedCount { get; init; }
    public List<BulkFailure> Failed { get; init; } = new();
}

public sealed class BulkFailure
{
    public int ReviewId { get; init; }
    public string Error { get; init; } = "";
}

/// <summary>What the verification gate approved, and what it sent back and why.</summary>
public sealed class TwVerifyResp
{
    public int ApprovedCount { get; init; }
    public int ReassignedCount { get; init; }
    public List<Reassigned> Reassigned { get; init; } = new();
}

public sealed class Reassigned
{
    public int Id { get; init; }
    public string Reason { get; init; } = "";
}
