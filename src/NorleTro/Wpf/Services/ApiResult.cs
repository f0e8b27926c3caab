namespace NorleTro.Wpf.Services;

/// <summary>
/// Every server call answers with this rather than throwing, so a view can show a sentence the user
/// can act on. Status is 0 when the server was not reached at all.
/// </summary>
public sealed class ApiResult<T>
{
    public bool Ok { get; init; }
    public T Data { get; init; } = default!;
    public string Error { get; init; } = "";
    public int Status { get; init; }
}
