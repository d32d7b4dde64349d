/*
 * Shared plumbing for the pipeline tests. A module initializer points the static Serilog logger at
 * an in-memory queue, so tests can search rendered log messages. A header-driven authentication
 * handler turns X-Test-* headers into a signed-in principal under the Bearer scheme. TestHost
 * builds either an in-memory TestServer app wired through AddSyleZoWeb and UseSyleZoWeb, with
 * hooks on each side of the pipeline, or a real Kestrel app on loopback. The captured events are
 * never cleared, so they pile up over the whole test run and each test must search for text only
 * it produces.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Extensions;

namespace SyleZo.Core.Tests;

/// <summary>Collects every Serilog event the library writes through the static logger.</summary>
public sealed class LogCapture : ILogEventSink
{
    /// <summary>
    /// Static and concurrent because every host in every test writes here, possibly from parallel
    /// request threads. Nothing ever dequeues, so the queue only grows.
    /// </summary>
    public static readonly ConcurrentQueue<LogEvent> Events = new();

    /// <summary>
    /// A module initializer runs before any other code in this assembly, so the logger is already
    /// replaced when the first host starts. The Debug minimum level lets debug events reach the
    /// sink too.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() =>
        Serilog.Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new LogCapture()).CreateLogger();

    /// <summary>
    /// Sink callback for the logger built in Install. It only enqueues, so capture order follows
    /// emit order.
    /// </summary>
    public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);

    /// <summary>
    /// Renders each captured message and does an ordinal substring match, returning a snapshot
    /// list. Since events from all tests share the queue, callers pass a marker unique to their own
    /// requests, such as a query string, so Single and Empty assertions stay exact.
    /// </summary>
    public static List<LogEvent> Matching(string text) =>
        Events.Where(e => e.RenderMessage().Contains(text, StringComparison.Ordinal)).ToList();
}

/// <summary>Authenticates a request from the X-Test-User, X-Test-Tenant, X-Test-Roles and X-Test-Permissions headers.</summary>
public sealed class TestAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// Used both as the registered scheme name and as the identity's authentication type.
    /// </summary>
    public const string Scheme = "Bearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header reads as an empty string here, which is what the length check relies
        // on.
        var user = Request.Headers["X-Test-User"].ToString();
        // Without X-Test-User the handler returns NoResult, so the request stays anonymous instead
        // of failing authentication.
        if (user.Length == 0) return Task.FromResult(AuthenticateResult.NoResult());

        // The same header value serves as both the name identifier and the name claim.
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user), new(ClaimTypes.Name, user) };
        var tenant = Request.Headers["X-Test-Tenant"].ToString();
        if (tenant.Length > 0) claims.Add(new Claim("etur:tenant_id", tenant));
        // RemoveEmptyEntries means an absent header or a value like "a,,b" adds no empty role.
        // Entries are not trimmed, so "admin, ops" would yield a role with a leading space.
        claims.AddRange(Request.Headers["X-Test-Roles"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => new Claim(ClaimTypes.Role, r)));
        claims.AddRange(Request.Headers["X-Test-Permissions"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => new Claim("permission", p)));
        // Giving the identity an authentication type is what makes IsAuthenticated true for this
        // principal.
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme)));
    }

    /// <summary>
    /// AddAuthentication(Scheme) also makes this scheme the default, so requests are authenticated
    /// without naming it. The handler takes no option setup.
    /// </summary>
    public static void Register(IServiceCollection services) =>
        services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, TestAuthHandler>(Scheme, null);
}

/// <summary>Starts a TestServer host built the way an application wires SyleZo.Core's web pipeline.</summary>
public static class TestHost
{
    /// <summary>
    /// Order matters: test services are added after AddSyleZoWeb so they can add to or replace its
    /// registrations. The before hook runs ahead of UseSyleZoWeb, so middleware added there sees
    /// each request first. The after hook maps endpoints behind the pipeline. The caller owns the
    /// started app and must dispose it.
    /// </summary>
    public static async Task<WebApplication> StartWebAsync(
        Action<IServiceCollection>? services = null,
        Action<WebOptions>? web = null,
        Action<WebApplication>? before = null,
        Action<WebApplication>? after = null,
        string environment = "Development")
    {
        // Naming the test assembly as the application lets MVC's application-part discovery find
        // the controllers defined in these tests.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            EnvironmentName = environment,
            ApplicationName = typeof(TestHost).Assembly.GetName().Name,
        });
        // Swaps Kestrel for the in-memory TestServer, so GetTestClient works and no port is
        // opened.
        builder.WebHost.UseTestServer();
        builder.Services.AddSyleZoWeb(web);
        services?.Invoke(builder.Services);

        var app = builder.Build();
        before?.Invoke(app);
        app.UseSyleZoWeb();
        after?.Invoke(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>Starts a Kestrel host on 127.0.0.1 with a free port; its address is app.Urls.First().</summary>
    public static async Task<WebApplication> StartLoopbackAsync(Action<WebApplicationBuilder>? services, Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Development" });
        // Port 0 lets the operating system choose a free port. The bound address becomes visible
        // in app.Urls only after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        services?.Invoke(builder);
        var app = builder.Build();
        // The map callback must register every route before the app starts.
        map(app);
        await app.StartAsync();
        return app;
    }
}
