using NorleTro.Stub;
using NorleTro.Wpf.Services;

namespace NorleTro.Tests;

/// <summary>The seed's people, and the client's own sign-in steps as LoginWindow takes them.</summary>
public static class Flows
{
    public const string Admin = "ada@norletro.test";
    public const string AdminPassword = "admin-pass";
    public const string AdminSecret = "JBSWY3DPEHPK3PXP";
    public const string Tom = "tom@norletro.test";
    public const string Tess = "tess@norletro.test";
    public const string TesterPassword = "tester-pass";

    /// <summary>
    /// LoginWindow: password, then the authenticator code when asked, then whoami into AppState and
    /// the session persisted. Returns the error the window would show, or null once signed in.
    /// </summary>
    public static async Task<string?> SignInAsync(string email, string password, string? secret = null)
    {
        var api = ApiClient.Instance;
        var login = await api.LoginAsync(email, password);
        if (!login.Ok) return login.Error;
        if (login.Data.MfaRequired)
        {
            var code = Totp.Code(secret ?? "", DateTimeOffset.UtcNow);
            var mfa = await api.MfaAsync(login.Data.Ticket, code);
            if (!mfa.Ok) return mfa.Error;
            if (!mfa.Data.Ok) return mfa.Data.Detail;
        }
        else if (login.Data.SetupRequired) return "setup required";
        else if (!login.Data.Ok) return login.Data.Detail;

        var who = await api.WhoAmIAsync();
        if (!who.Ok) return who.Error;
        if (!who.Data.IsSignedIn) return "no identity";
        AppState.Me = who.Data;
        api.PersistSession();
        return null;
    }

    public static Task<string?> SignInAdminAsync() => SignInAsync(Admin, AdminPassword, AdminSecret);
}
