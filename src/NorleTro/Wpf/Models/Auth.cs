namespace NorleTro.Wpf.Models;

/// <summary>
/// The answer to the password and the MFA step. A wrong password is a refusal in this body, not a
/// failed call, so the sign-in window can tell it apart from a server that is down.
/// </summary>
public sealed class AuthResp
{
    public bool Ok { get; init; }
    public bool MfaRequired { get; init; }
    public string Ticket { get; init; } = "";
    public bool SetupRequired { get; init; }
    public string Detail { get; init; } = "";
    public string Token { get; init; } = "";
}

/// <summary>Who the session belongs to; the role decides which sections the shell offers.</summary>
public sealed class WhoAmI
{
    public bool IsSignedIn { get; init; }
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string Designation { get; init; } = "";
    public string Org { get; init; } = "";
}

/// <summary>The plain acknowledgement of calls that only change something.</summary>
public sealed class OkResp
{
    public bool Ok { get; init; }
}

/// <summary>The apps the server knows, in the groups the filters show them under.</summary>
public sealed class Catalog
{
    public List<AppGroup> Groups { get; init; } = new();
}

public sealed class AppGroup
{
    public string Name { get; init; } = "";
    public List<AppRef> Apps { get; init; } = new();
}

public sealed class AppRef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

/// <summary>The people a plan can be assigned to.</summary>
public sealed class TestersResp
{
    public List<TesterRef> Testers { get; init; } = new();
}

public sealed class TesterRef
{
    public string Email { get; init; } = "";
    public string Display { get; init; } = "";
}
