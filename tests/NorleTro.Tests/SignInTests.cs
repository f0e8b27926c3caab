/*
 * Checks the sign-in paths through ApiClient and AppState: a tester's password-only login, the
 * admin's authenticator step, refusals, the first-login setup case, sessions persisted across a
 * new ApiClient, sign-out, and an unreachable server. Results keep two layers apart: Ok and Status
 * describe the HTTP exchange, while Data.Ok and Data.Detail carry a refusal the server answered
 * normally.
 */
using NorleTro.Stub;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

namespace NorleTro.Tests;

/// <summary>LoginWindow's three steps and MainWindow's sign-out, through ApiClient and AppState.</summary>
public sealed class SignInTests : StandInTest
{
    [Fact]
    public async Task Tester_signs_in_with_a_password_and_gets_no_admin_sections()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));

        Assert.Equal("Tom Tester", AppState.Me.Name);
        Assert.Equal("tester", AppState.Me.Role);
        // IsAdmin follows the role read into AppState.Me.
        Assert.False(AppState.IsAdmin);
        // The app names every list shows come from the catalog.
        Assert.Equal("Shop Web", (await AppState.AppNamesAsync())["shop-web"]);
        Assert.Equal("Admin Portal", AppState.AppName("admin-portal"));
    }

    [Fact]
    public async Task Admin_needs_the_current_authenticator_code()
    {
        // LoginAsync is called directly to see the authenticator step that Flows takes on its own.
        var login = await Api.LoginAsync(Flows.Admin, Flows.AdminPassword);
        Assert.True(login.Data.MfaRequired);
        Assert.NotEmpty(login.Data.Ticket);

        var good = Totp.Code(Flows.AdminSecret, DateTimeOffset.UtcNow);
        // Adding 500000 modulo 1000000 always gives a different six-digit code, padded by "D6":
        // "012345" becomes "512345".
        var wrong = await Api.MfaAsync(login.Data.Ticket, ((int.Parse(good) + 500_000) % 1_000_000).ToString("D6"));
        Assert.True(wrong.Ok);
        // The wrong code is a normal answer with a refusal in the body, not a transport error.
        Assert.False(wrong.Data.Ok);
        Assert.NotEmpty(wrong.Data.Detail);

        var right = await Api.MfaAsync(login.Data.Ticket, good);
        Assert.True(right.Data.Ok);
        var who = await Api.WhoAmIAsync();
        // IsAdmin reads AppState.Me, so whoami must be stored there first.
        AppState.Me = who.Data;
        Assert.True(who.Data.IsSignedIn);
        Assert.True(AppState.IsAdmin);
    }

    [Fact]
    public async Task Refusals_come_back_in_the_body_not_as_transport_errors()
    {
        var wrong = await Api.LoginAsync(Flows.Tom, "not-the-password");
        // A wrong password still gives HTTP 200, with the refusal in Data.
        Assert.True(wrong.Ok);
        Assert.Equal(200, wrong.Status);
        Assert.False(wrong.Data.Ok);
        Assert.Equal("Wrong email or password.", wrong.Data.Detail);

        // This account must finish setup: no authenticator step and an empty token.
        var setup = await Api.LoginAsync("sam@norletro.test", "setup-pass");
        Assert.True(setup.Data.SetupRequired);
        Assert.False(setup.Data.MfaRequired);
        Assert.Empty(setup.Data.Token);
    }

    [Fact]
    public async Task A_persisted_session_is_recognised_after_a_restart_and_a_forgotten_one_is_not()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tess, Flows.TesterPassword));

        // A new client reads the session that Flows persisted.
        var restarted = new ApiClient(BaseUrl);
        Assert.True(restarted.LoadPersistedSession());
        var me = await restarted.WhoAmIAsync();
        Assert.True(me.Ok);
        Assert.Equal(Flows.Tess, me.Data.Email);

        restarted.ForgetSession();
        // ForgetSession clears the persisted copy too, so a later client finds nothing, and this
        // client's own next call is refused with 401.
        Assert.False(new ApiClient(BaseUrl).LoadPersistedSession());
        var after = await restarted.WhoAmIAsync();
        Assert.False(after.Ok);
        Assert.Equal(401, after.Status);
        Assert.NotEmpty(after.Error);
    }

    [Fact]
    public async Task After_sign_out_the_old_token_is_refused()
    {
        Assert.Null(await Flows.SignInAsync(Flows.Tom, Flows.TesterPassword));
        // A second client shares the persisted token.
        var sameSession = new ApiClient(BaseUrl);
        Assert.True(sameSession.LoadPersistedSession());

        // MainWindow.SignOut_Click, in its order.
        await Api.LogoutAsync();
        // LogoutAsync runs while the client still holds the token; ForgetSession then drops it
        // locally and on disk.
        Api.ForgetSession();
        AppState.Me = new WhoAmI();

        // The second client is refused too, so the logout ended the session on the server, not
        // only in this client.
        Assert.Equal(401, (await sameSession.WhoAmIAsync()).Status);
        Assert.Equal(401, (await Api.WhoAmIAsync()).Status);
        Assert.False(Api.LoadPersistedSession());
    }

    [Fact]
    public async Task A_server_that_is_not_running_gives_status_0_and_an_actionable_error()
    {
        // Nothing is expected to listen on loopback port 9, so the call cannot connect.
        var down = new ApiClient("http://127.0.0.1:9/");

        var result = await down.LoginAsync(Flows.Tom, Flows.TesterPassword);

        Assert.False(result.Ok);
        // A connection failure gives status 0, with no HTTP status.
        Assert.Equal(0, result.Status);
        Assert.Contains("Could not reach the server at http://127.0.0.1:9/", result.Error);
        // The error names the address and the environment variable that sets it.
        Assert.Contains("API_BASE_URL", result.Error);
    }
}
