using NorleTro.Wpf.Models;

namespace NorleTro.Tests;

/// <summary>The members the models work out from their own fields.</summary>
public sealed class ModelTests
{
    [Fact]
    public void Plan_progress_works_out_the_count_the_server_left_out()
    {
        Assert.Equal((3, 2), Counts(new PlanProgress { Total = 5, Completed = 3 }));
        Assert.Equal((1, 4), Counts(new PlanProgress { Total = 5, Pending = 4 }));
        Assert.Equal((0, 5), Counts(new PlanProgress { Total = 5 }));
        Assert.Equal((2, 1), Counts(new PlanProgress { Total = 5, Completed = 2, Pending = 1 }));

        static (int, int) Counts(PlanProgress p) => (p.CompletedOrDerived, p.PendingOrDerived);
    }

    [Fact]
    public void A_run_step_reads_blank_without_a_result_and_lists_evidence_one_per_line()
    {
        var bare = new RunStep();
        Assert.Equal(("", "", 0), (bare.EffectiveStatus, bare.EffectiveNote, bare.EffectiveEvidence.Count));

        var step = new RunStep { Result = new StepResult { Status = "pass", Evidence = " a.png \r\n\nb.log" } };
        Assert.Equal(new[] { "a.png", "b.log" }, step.EffectiveEvidence);
    }

    [Fact]
    public void Derived_states_and_labels()
    {
        Assert.True(new RunSummary { Status = "IN_PROGRESS" }.IsInProgress);
        Assert.True(new TwItem { Review = new Review { Status = "signed_off" } }.IsSignedOff);
        Assert.False(new TwItem { Review = new Review { Status = "approved" } }.IsSignedOff);
        Assert.Equal("TC-0007", new TwItem { FeatureId = 7 }.TcLabel);
        Assert.Equal("TC-0042", new CreditAward { FeatureId = 7, TcNo = "TC-0042" }.TcLabel);
        Assert.True(new Plan { Status = "completed" }.IsCompleted);
    }
}
