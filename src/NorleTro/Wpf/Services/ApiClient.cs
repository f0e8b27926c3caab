/*
 * Turns each server call into one HTTP request and wraps the outcome in an ApiResult, reporting
 * network failures, non-2xx statuses and unreadable JSON as messages rather than exceptions. Every
 * public call funnels through SendAsync, which adds the bearer token and serializes the body in
 * snake_case. The token is the one piece of shared state: LoginAsync and MfaAsync set it through
 * KeepToken, LoadPersistedSession reads it from a per-user file, PersistSession writes it there
 * and ForgetSession clears both.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorleTro.Wpf.Models;

namespace NorleTro.Wpf.Services;

/// <summary>
/// The client's only way to its server. One shared instance holds the session token, so every
/// window acts as the same signed-in user; each call is one HTTP request and never throws.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give case-insensitive matching and accept numbers written as strings; the
    /// snake_case policy maps TcNo to tc_no on reads and turns anonymous bodies such as new {
    /// reviewIds, note } into review_ids and note on writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>Kept per user on this machine, so a restart can skip the password step.</summary>
    private static readonly string SessionFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleTro", "session");

    private readonly HttpClient _http;
    /// <summary>
    /// Empty means no session: SendAsync then sends no Authorization header.
    /// </summary>
    private string _token = "";

    /// <summary>
    /// An unset or empty API_BASE_URL falls back to the local address, and the one instance is
    /// built once for the process.
    /// </summary>
    public static ApiClient Instance { get; } =
        new(Environment.GetEnvironmentVariable("API_BASE_URL") is { Length: > 0 } url ? url : "http://localhost:5080/");

    internal ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    // ---- session ---------------------------------------------------------

    public bool LoadPersistedSession()
    {
        // True only means a non-blank token was read; it has not been checked against the server,
        // and an IOException leaves the client signed out.
        try
        {
            _token = File.Exists(SessionFile) ? File.ReadAllText(SessionFile).Trim() : "";
        }
        catch (IOException)
        {
            _token = "";
        }
        return _token.Length > 0;
    }

    /// <summary>
    /// Writes whatever token is held now, so it belongs after a sign-in has set one; an empty file
    /// later makes LoadPersistedSession return false.
    /// </summary>
    public void PersistSession()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        File.WriteAllText(SessionFile, _token);
    }

    /// <summary>
    /// Clears the in-memory token first, so later calls go out without a token even if removing the
    /// file fails.
    /// </summary>
    public void ForgetSession()
    {
        _token = "";
        if (File.Exists(SessionFile)) File.Delete(SessionFile);
    }

    // ---- sign-in -----------------------------------------------------------

    public async Task<ApiResult<AuthResp>> LoginAsync(string email, string password) =>
        KeepToken(await SendAsync<AuthResp>(HttpMethod.Post, "api/auth/login", new { email, password }));

    /// <summary>
    /// Posts the ticket and code and keeps any token through the same KeepToken step as LoginAsync.
    /// </summary>
    public async Task<ApiResult<AuthResp>> MfaAsync(string ticket, string code) =>
        KeepToken(await SendAsync<AuthResp>(HttpMethod.Post, "api/auth/mfa", new { ticket, code }));

    public Task<ApiResult<WhoAmI>> WhoAmIAsync() => SendAsync<WhoAmI>(HttpMethod.Get, "api/auth/whoami");

    /// <summary>
    /// Leaves _token and the session file as they are; ForgetSession is what clears them.
    /// </summary>
    public Task<ApiResult<OkResp>> LogoutAsync() => SendAsync<OkResp>(HttpMethod.Post, "api/auth/logout");

    /// <summary>
    /// Keeps a token only from a 2xx answer whose body has Ok true and a non-blank Token; a
    /// refusal, an answer without a token or a failed call leaves the current token untouched.
    /// </summary>
    private ApiResult<AuthResp> KeepToken(ApiResult<AuthResp> result)
    {
        if (result.Ok && result.Data.Ok && result.Data.Token.Length > 0) _token = result.Data.Token;
        return result;
    }

    // ---- cases and runs ------------------------------------------------------

    public Task<ApiResult<Catalog>> CatalogAsync() => SendAsync<Catalog>(HttpMethod.Get, "api/catalog");

    /// <summary>
    /// Blank filters are dropped by Query, so all-blank arguments request plain api/features.
    /// </summary>
    public Task<ApiResult<FeaturesResp>> FeaturesAsync(string app, string status, string priority, string platform, string search) =>
        SendAsync<FeaturesResp>(HttpMethod.Get, "api/features" + Query(("app", app), ("status", status),
            ("priority", priority), ("platform", platform), ("q", search)));

    public Task<ApiResult<FeatureDetail>> FeatureDetailAsync(int id) =>
        SendAsync<FeatureDetail>(HttpMethod.Get, $"api/features/{id}");

    public Task<ApiResult<AttachmentsResp>> AttachmentsAsync(int featureId) =>
        SendAsync<AttachmentsResp>(HttpMethod.Get, $"api/features/{featureId}/attachments");

    public Task<ApiResult<CommentsResp>> CommentsAsync(string kind, int id) =>
        SendAsync<CommentsResp>(HttpMethod.Get, "api/comments" + Query(("kind", kind), ("id", id.ToString())));

    public Task<ApiResult<StartRunResp>> StartRunAsync(int featureId) =>
        SendAsync<StartRunResp>(HttpMethod.Post, $"api/features/{featureId}/runs");

    public Task<ApiResult<Run>> RunAsync(int runId) => SendAsync<Run>(HttpMethod.Get, $"api/runs/{runId}");

    public Task<ApiResult<OkResp>> RecordStepAsync(int runId, int index, string status, string note, string evidence) =>
        SendAsync<OkResp>(HttpMethod.Post, $"api/runs/{runId}/steps/{index}", new { status, note, evidence });

    public Task<ApiResult<OkResp>> DraftStepAsync(int runId, int index, string note, string evidence) =>
        SendAsync<OkResp>(HttpMethod.Post, $"api/runs/{runId}/steps/{index}/draft", new { note, evidence });

    public Task<ApiResult<FinishResp>> FinishRunAsync(int runId, string comment) =>
        SendAsync<FinishResp>(HttpMethod.Post, $"api/runs/{runId}/finish", new { comment });

    /// <summary>
    /// limit goes straight into the path rather than through Query, so it is sent even when 0.
    /// </summary>
    public Task<ApiResult<RunsResp>> RunsAsync(int limit) => SendAsync<RunsResp>(HttpMethod.Get, $"api/runs?limit={limit}");

    public Task<ApiResult<MyWorkResp>> MyWorkAsync() => SendAsync<MyWorkResp>(HttpMethod.Get, "api/my-work");

    public Task<ApiResult<ReviewsSummary>> ReviewsSummaryAsync() =>
        SendAsync<ReviewsSummary>(HttpMethod.Get, "api/reviews/summary");

    public Task<ApiResult<ActivityMe>> ActivityMeAsync() => SendAsync<ActivityMe>(HttpMethod.Get, "api/activity/me");

    public Task<ApiResult<ActivityAll>> ActivityAllAsync() => SendAsync<ActivityAll>(HttpMethod.Get, "api/activity");

    // ---- plans and bugs --------------------------------------------------------

    public Task<ApiResult<PlansResp>> PlansAsync(string category) =>
        SendAsync<PlansResp>(HttpMethod.Get, "api/plans" + Query(("category", category)));

    public Task<ApiResult<PlanCasesResp>> PlanCasesAsync(int id) => SendAsync<PlanCasesResp>(HttpMethod.Get, $"api/plans/{id}/cases");

    public Task<ApiResult<PlanPreview>> PlanPreviewAsync(List<string> apps, List<string> priorities, List<string> platforms) =>
        SendAsync<PlanPreview>(HttpMethod.Post, "api/plans/preview", new { apps, priorities, platforms });

    public Task<ApiResult<Plan>> CreatePlanAsync(NewPlan plan) => SendAsync<Plan>(HttpMethod.Post, "api/plans", plan);

    public Task<ApiResult<ClosePlanResp>> ClosePlanAsync(int id) => SendAsync<ClosePlanResp>(HttpMethod.Post, $"api/plans/{id}/close");

    public Task<ApiResult<OkResp>> ReopenPlanAsync(int id) => SendAsync<OkResp>(HttpMethod.Post, $"api/plans/{id}/reopen");

    public Task<ApiResult<TestersResp>> TestersAsync() => SendAsync<TestersResp>(HttpMethod.Get, "api/testers");

    public Task<ApiResult<IssuesResp>> IssuesAsync(string status, string app, string severity) =>
        SendAsync<IssuesResp>(HttpMethod.Get, "api/issues" + Query(("status", status), ("app", app), ("severity", severity)));

    public Task<ApiResult<Issue>> CreateIssueAsync(NewIssue issue) => SendAsync<Issue>(HttpMethod.Post, "api/issues", issue);

    // ---- review and admin ----------------------------------------------------------

    public Task<ApiResult<Coverage>> CoverageAsync() => SendAsync<Coverage>(HttpMethod.Get, "api/coverage");

    public Task<ApiResult<CreditsResp>> TesterCreditsAsync() => SendAsync<CreditsResp>(HttpMethod.Get, "api/credits");

    public Task<ApiResult<TesterWorkSummary>> TesterWorkSummaryAsync(int days) =>
        SendAsync<TesterWorkSummary>(HttpMethod.Get, $"api/tester-work/summary?days={days}");

    public Task<ApiResult<TesterWorkResp>> TesterWorkAsync(string tester, string app, string status, int days) =>
        SendAsync<TesterWorkResp>(HttpMethod.Get, "api/tester-work" + Query(("tester", tester), ("app", app),
            ("status", status), ("days", days.ToString())));

    public Task<ApiResult<BulkApproveResp>> BulkApproveAsync(List<int> reviewIds, string note) =>
        SendAsync<BulkApproveResp>(HttpMethod.Post, "api/reviews/bulk-approve", new { reviewIds, note });

    public Task<ApiResult<TwVerifyResp>> VerifyApproveAsync(List<int> reviewIds) =>
        SendAsync<TwVerifyResp>(HttpMethod.Post, "api/reviews/verify-approve", new { reviewIds });

    /// <summary>
    /// Posts to the same path as VerifyApproveAsync but with days and tester instead of review_ids;
    /// a blank tester is still sent, since bodies bypass Query.
    /// </summary>
    public Task<ApiResult<TwVerifyResp>> VerifyApproveAllAsync(int days, string tester) =>
        SendAsync<TwVerifyResp>(HttpMethod.Post, "api/reviews/verify-approve", new { days, tester });

    /// <summary>
    /// Approve and reject share one endpoint, told apart by the reject flag sent with the note.
    /// </summary>
    public Task<ApiResult<Review>> ApproveReviewAsync(int reviewId, string note, bool reject) =>
        SendAsync<Review>(HttpMethod.Post, $"api/reviews/{reviewId}/approve", new { note, reject });

    public Task<ApiResult<Review>> ReopenReviewAsync(int reviewId, string note) =>
        SendAsync<Review>(HttpMethod.Post, $"api/reviews/{reviewId}/reopen", new { note });

    public Task<ApiResult<Dictionary<string, string>>> SettingsAsync() =>
        SendAsync<Dictionary<string, string>>(HttpMethod.Get, "api/settings");

    public Task<ApiResult<Dictionary<string, string>>> SaveSettingsAsync(Dictionary<string, string> changed) =>
        SendAsync<Dictionary<string, string>>(HttpMethod.Put, "api/settings", changed);

    // ---- transport -------------------------------------------------------------------

    /// <summary>Blank values are left out, so a blank filter means no filter.</summary>
    private static string Query(params (string Key, string Value)[] pairs)
    {
        // Values are escaped one by one: ("app", "Web"), ("status", ""), ("q", "a b") give
        // ?app=Web&q=a%20b, and all-blank input gives "" so no stray ? is added.
        var parts = pairs.Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)).ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body = null) where T : new()
    {
        using var request = new HttpRequestMessage(method, path);
        if (_token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // body.GetType() serializes the runtime type, which is what lets anonymous objects carry
        // their fields.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        HttpResponseMessage response;
        string text;
        try
        {
            // Only HttpRequestException and TaskCanceledException become the unreachable-server
            // message; the 30-second timeout ends up here too.
            response = await _http.SendAsync(request);
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApiResult<T>
            {
                Error = $"Could not reach the server at {_http.BaseAddress}. Check that it is running, " +
                        "or point API_BASE_URL at it.",
            };
        }

        // The body text is already read, so the response can be disposed before the status is
        // judged.
        var status = (int)response.StatusCode;
        response.Dispose();
        if (status is < 200 or > 299)
        {
            // A JSON detail string from the server wins over the fixed message for the status.
            return new ApiResult<T> { Status = status, Error = Detail(text) ?? FallbackError(status) };
        }

        try
        {
            // An empty body or a literal null both become new T(), so a 204 from a call that only
            // changes something still reads as Ok.
            var data = text.Trim().Length == 0 ? new T() : JsonSerializer.Deserialize<T>(text, Json) ?? new T();
            return new ApiResult<T> { Ok = true, Status = status, Data = data };
        }
        catch (JsonException)
        {
            // A 2xx answer that fails to parse is reported as not Ok, with its status kept.
            return new ApiResult<T> { Status = status, Error = "The server sent an answer this client could not read." };
        }
    }

    /// <summary>
    /// Returns a non-empty string detail from an object root only: {"detail":"Plan is closed"}
    /// gives that text, while {"detail":["x"]}, a plain-text body or an empty body give null.
    /// </summary>
    private static string? Detail(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("detail", out var d)
                   && d.ValueKind == JsonValueKind.String
                   && d.GetString() is { Length: > 0 } s ? s : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used only when Detail found nothing; 500, for example, falls to the last arm and names the
    /// status.
    /// </summary>
    private static string FallbackError(int status) => status switch
    {
        401 => "Your session has ended. Sign out and sign in again.",
        403 => "Your account is not allowed to do this.",
        404 => "The server does not know this item. Refresh and try again.",
        409 => "The server refused this because of the item's current state. Refresh and try again.",
        _ => $"The server answered with status {status}. Try again, or ask an admin to check the server.",
    };
}
