using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using NorleTro.Stub;
using NorleTro.Wpf.Models;
using NorleTro.Wpf.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleTro.Tests;

/// <summary>
/// Each test gets a freshly seeded stand-in on 127.0.0.1, always at the same free port, which
/// API_BASE_URL points at before ApiClient.Instance is first read. Tests run one at a time, since
/// the client holds one session.
/// </summary>
public abstract class StandInTest : IAsyncLifetime
{
    protected static readonly string BaseUrl;

    private WebApplication? _app;

    static StandInTest()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Environment.SetEnvironmentVariable("API_BASE_URL", BaseUrl);
    }

    protected static ApiClient Api => ApiClient.Instance;

    public async Task InitializeAsync()
    {
        _app = StubServer.Create(new[] { "--urls", BaseUrl });
        await _app.StartAsync();
        Api.ForgetSession();
        AppState.Me = new WhoAmI();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
