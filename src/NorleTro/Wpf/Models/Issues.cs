/*
 * Shapes for bugs: Issue and IssuesResp are filled from the server's JSON, and NewIssue is
 * serialized as the body of CreateIssueAsync. Names go through snake_case, so FixSuggestion is
 * fix_suggestion, and every property defaults to empty or zero so an omitted field is never null.
 */
namespace NorleTro.Wpf.Models;

/// <summary>A bug, raised by hand or opened from a failed step.</summary>
public sealed class Issue
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string App { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Status { get; init; } = "";
    public string Area { get; init; } = "";
    public string Reporter { get; init; } = "";
    public string Assignee { get; init; } = "";
    public string Triage { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    /// <summary>
    /// FixApproved is an int, not a bool, so it holds the number the server sends as is.
    /// </summary>
    public int FixApproved { get; init; }
    public string Steps { get; init; } = "";
    public string Expected { get; init; } = "";
    public string Actual { get; init; } = "";
    public string Resolution { get; init; } = "";
    public string FixSuggestion { get; init; } = "";
    public List<string> Evidence { get; init; } = new();
}

public sealed class IssuesResp
{
    public List<Issue> Issues { get; init; } = new();
}

/// <summary>The bug form as it is sent; the reporter is the signed-in user.</summary>
public sealed class NewIssue
{
    public string Title { get; init; } = "";
    public string App { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Area { get; init; } = "";
    public string Steps { get; init; } = "";
    public string Expected { get; init; } = "";
    public string Actual { get; init; } = "";
    /// <summary>
    /// CreateIssueAsync sends the whole object, so an empty Reporter still goes out as an empty
    /// string.
    /// </summary>
    public string Reporter { get; init; } = "";
    public List<string> Evidence { get; init; } = new();
}
