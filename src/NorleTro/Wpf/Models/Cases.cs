/*
 * Shapes that ApiClient fills from the server's JSON for cases, their detail and sign-offs,
 * attachments, comments, the tester's queue and the tester's review summary. Property names are
 * matched in snake_case through ApiClient's serializer options, so TcNo reads tc_no and StepsN
 * reads steps_n. Every property has an empty or zero default, so a field absent from an answer
 * reads as "", 0, false, an empty list or an empty nested object rather than null. The types hold
 * no logic of their own.
 */
namespace NorleTro.Wpf.Models;

/// <summary>One test case as every list and detail view reads it.</summary>
public sealed class Feature
{
    /// <summary>
    /// Id is the number the per-case calls put in their paths, such as api/features/{id} and the
    /// attachments and runs under it.
    /// </summary>
    public int Id { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string Category { get; init; } = "";
    public string TestType { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Assignee { get; init; } = "";
    public string Tags { get; init; } = "";
    public double EstMinutes { get; init; }
    public int Skipped { get; init; }
    public string SkipReason { get; init; } = "";
    public string CurrentStatus { get; init; } = "";
    /// <summary>
    /// StepsN is a field of its own beside TestSteps, and nothing here keeps it equal to
    /// TestSteps.Count.
    /// </summary>
    public int StepsN { get; init; }
    public List<TestStep> TestSteps { get; init; } = new();
}

/// <summary>A step as the case's author wrote it.</summary>
public sealed class TestStep
{
    public string Title { get; init; } = "";
    public string Action { get; init; } = "";
    public string Expected { get; init; } = "";
}

public sealed class FeaturesResp
{
    public List<Feature> Features { get; init; } = new();
}

/// <summary>A case with its status, its approval lock and the history of its sign-offs.</summary>
public sealed class FeatureDetail
{
    public Feature Feature { get; init; } = new();
    /// <summary>
    /// FeatureDetail carries CurrentStatus both here and inside Feature; the two are read
    /// separately and nothing here reconciles them.
    /// </summary>
    public string CurrentStatus { get; init; } = "";
    public bool IsApprovedLocked { get; init; }
    public List<Review> Reviews { get; init; } = new();
}

/// <summary>One sign-off of a case and what the admin ruled on it.</summary>
public sealed class Review
{
    public int Id { get; init; }
    public string Status { get; init; } = "";
    public string SignoffBy { get; init; } = "";
    /// <summary>
    /// Times stay as the strings the server sent; nothing here parses them.
    /// </summary>
    public string SignoffAt { get; init; } = "";
    public string SignoffNote { get; init; } = "";
    /// <summary>
    /// Sign-off evidence arrives as a list of separate entries, unlike RunStep's evidence, which is
    /// one text block split by lines.
    /// </summary>
    public List<string> SignoffEvidence { get; init; } = new();
    public string ApprovedBy { get; init; } = "";
    public string ApprovedAt { get; init; } = "";
    public string ApprovalNote { get; init; } = "";
    /// <summary>
    /// The approval and reopen groups keep their empty defaults when the answer leaves them out.
    /// </summary>
    public string ReopenedBy { get; init; } = "";
    public string ReopenedAt { get; init; } = "";
    public string ReopenNote { get; init; } = "";
}

public sealed class AttachmentsResp
{
    public List<Attachment> Attachments { get; init; } = new();
}

public sealed class Attachment
{
    public string Caption { get; init; } = "";
    public string EvidenceRef { get; init; } = "";
    public string AddedBy { get; init; } = "";
    public string CreatedAt { get; init; } = "";
}

public sealed class CommentsResp
{
    public List<Comment> Comments { get; init; } = new();
}

public sealed class Comment
{
    public string Author { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public string Body { get; init; } = "";
}

/// <summary>The tester's own queue: cases sent back first, then the ones assigned.</summary>
public sealed class MyWorkResp
{
    /// <summary>
    /// Counts defaults to an instance with zeros, so a missing counts object still reads as 0
    /// retest and 0 assigned.
    /// </summary>
    public MyWorkCounts Counts { get; init; } = new();
    public List<MyWorkItem> Items { get; init; } = new();
}

public sealed class MyWorkCounts
{
    public int Retest { get; init; }
    public int Assigned { get; init; }
}

public sealed class MyWorkItem
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string Name { get; init; } = "";
    public string App { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Status { get; init; } = "";
    public bool IsRetest { get; init; }
    public string ReopenNote { get; init; } = "";
    public string ReopenedBy { get; init; } = "";
    public string ReopenedAt { get; init; } = "";
}

/// <summary>The signed-in tester's own sign-off counts and the cases ruled on for them.</summary>
public sealed class ReviewsSummary
{
    public MeCounts Me { get; init; } = new();
    /// <summary>
    /// Both lists use ReopenedRow, which carries reopen and approval fields side by side; whichever
    /// group a row's answer omits keeps its empty default.
    /// </summary>
    public List<ReopenedRow> Reopened { get; init; } = new();
    public List<ReopenedRow> MyApproved { get; init; } = new();
}

public sealed class MeCounts
{
    public int AwaitingApproval { get; init; }
    public int Approved { get; init; }
    public int Completed { get; init; }
    public int Reopened { get; init; }
    public int Rejected { get; init; }
}

/// <summary>A case ruled on for the tester: re-opened with a note, or approved.</summary>
public sealed class ReopenedRow
{
    public int FeatureId { get; init; }
    public string TcNo { get; init; } = "";
    public string FeatureName { get; init; } = "";
    public string App { get; init; } = "";
    public string ReopenNote { get; init; } = "";
    public string ReopenedBy { get; init; } = "";
    public string ReopenedAt { get; init; } = "";
    public string ApprovedBy { get; init; } = "";
    public string ApprovedAt { get; init; } = "";
}
