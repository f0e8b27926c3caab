using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using NorleTro.Stub;

namespace NorleTro.Tests;

/// <summary>
/// Starts the server stand-in on 127.0.0.1 at a free port and points API_BASE_URL at it before
/// ApiClient.Instance is first read. Every test class shares it and runs one at a time, since the
/// client holds one session.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("API_BASE_URL", BaseUrl);
        _app = StubServer.Create(new[] { "--urls", BaseUrl });
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>
{
}
