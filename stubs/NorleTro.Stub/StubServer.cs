// Stand-in for the real NorleTro server, which can't be had here. It serves ../../../shared/API.md
// from memory: sign-in, the catalog and the admin check live here, the rest in the Map*.cs files.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorleTro.Stub;

public static class StubServer
{
    /// <summary>Builds the stand-in; tests start it in their own process on a free port.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) app.Urls.Add("http://localhost:5080");

        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        foreach (var plan in store.Plans.Where(p => p.Members.Count == 0))
        {
            plan.Members = Scope(store, plan.Apps, plan.Priorities, plan.Platforms).Select(c => c.Id).ToList();
        }

        // One request at a time keeps the in-memory store consistent without locks in every handler.
        var one = new SemaphoreSlim(1, 1);
        app.Use(async (ctx, next) =>
        {
            await one.WaitAsync();
            try { await next(); }
            finally { one.Release(); }
        });
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/") && path is not ("/api/auth/login" or "/api/auth/mfa"))
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ") ? header[7..] : "";
                if (!store.Sessions.TryGetValue(token, out var email) || store.UserBy(email) is not { } user)
                {
                    await Refuse(401, "Sign in first: this session is not valid.").ExecuteAsync(ctx);
                    return;
                }
                ctx.Items["user"] = user;
            }
            await next();
        });

        MapAuth(app, store);
        MapCases.Map(app, store);
        MapPlans.Map(app, store);
        MapAdmin.Map(app, store);
        return app;
    }

    public static User Me(HttpContext ctx) => (User)ctx.Items["user"]!;

    public static IResult Refuse(int status, string detail) => Results.Json(new { detail }, Store.Json, statusCode: status);

    /// <summary>Null for an admin; otherwise the 403 to answer with.</summary>
    public static IResult? AdminOnly(HttpContext ctx) =>
        Me(ctx).Role == "admin" ? null : Refuse(403, "This needs an admin account.");

    /// <summary>A blank filter matches every value.</summary>
    public static bool Matches(string? wanted, string value) => string.IsNullOrWhiteSpace(wanted) || wanted == value;

    /// <summary>The cases a plan with this scope holds; an empty list means any value.</summary>
    public static List<Case> Scope(Store store, List<string> apps, List<string> priorities, List<string> platforms) =>
        store.Cases.Where(c => (apps.Count == 0 || apps.Contains(c.App))
                               && (priorities.Count == 0 || priorities.Contains(c.Priority))
                               && (platforms.Count == 0 || platforms.Contains(c.Platform))).ToList();

    private record LoginBody(string? Email, string? Password);

    private record MfaBody(string? Ticket, string? Code);

    private static void MapAuth(WebApplication app, Store store)
    {
        app.MapPost("/api/auth/login", (LoginBody body) =>
        {
            var user = store.UserBy(body.Email?.Trim() ?? "");
            if (user is null || user.Password != body.Password)
            {
                return Results.Ok(new { ok = false, detail = "Wrong email or password." });
            }
            if (user.MfaSetupRequired) return Results.Ok(new { ok = false, setup_required = true });
            if (user.MfaSecret.Length > 0)
            {
                var ticket = NewSecret();
                store.Tickets[ticket] = user.Email;
                return Results.Ok(new { ok = false, mfa_required = true, ticket });
            }
            return Results.Ok(new { ok = true, token = NewSession(store, user) });
        });

        app.MapPost("/api/auth/mfa", (MfaBody body) =>
        {
            if (!store.Tickets.TryGetValue(body.Ticket ?? "", out var email) || store.UserBy(email) is not { } user)
            {
                return Results.Ok(new { ok = false, detail = "This sign-in has expired. Go back and enter your password again." });
            }
            if (!Totp.Check(user.MfaSecret, body.Code ?? "", DateTimeOffset.UtcNow))
            {
                return Results.Ok(new { ok = false, detail = "That code was not accepted. Try the next one your app shows." });
            }
            store.Tickets.Remove(body.Ticket!);
            return Results.Ok(new { ok = true, token = NewSession(store, user) });
        });

        app.MapGet("/api/auth/whoami", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            return Results.Ok(new { is_signed_in = true, me.Email, me.Name, me.Role, me.Designation, me.Org });
        });

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            store.Sessions.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/catalog", () => Results.Ok(new { groups = store.Groups }));
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private static string NewSession(Store store, User user)
    {
        var token = NewSecret();
        store.Sessions[token] = user.Email;
        return token;
    }
}
