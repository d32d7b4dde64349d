/*
 * Integration tests that drive the SyleZo web pipeline through in-memory hosts and assert on
 * status codes, the JSON envelope, headers and captured logs. The types ahead of the tests are
 * fixtures: a validated model, one controller action per pipeline feature, a versioned controller
 * added through its own feature provider, a minimal-API endpoint, a dictionary-backed ICache for
 * idempotency keys and a feature manager that disables everything. Each test starts and disposes
 * its own host. The static run counter and the shared log queue outlive hosts, so tests compare
 * deltas or search for unique query markers.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Asp.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog.Events;
using SyleZo.Core.Caching;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Features;
using SyleZo.Core.Http;
using SyleZo.Core.Web;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Context;
using SyleZo.Core.Web.Extensions;
using SyleZo.Core.Web.Filters;
using SyleZo.Core.Web.Middleware;
using SyleZo.Core.Web.MinimalApi;
using SyleZo.Core.Web.OpenApi;
using SyleZo.Core.Web.Security;
using SyleZo.Core.Web.Utils;

namespace SyleZo.Core.Tests;

/// <summary>
/// Request body for the validation, logging, CSRF and idempotency tests.
/// </summary>
public class OrderModel
{
    /// <summary>
    /// This message is the one the 400 test expects to surface as the response message.
    /// </summary>
    [Required(ErrorMessage = "Name is required")]
    public string? Name { get; set; }

    /// <summary>
    /// Carries a secret value that the request-log test expects never to appear in a log line.
    /// </summary>
    public string? Password { get; set; }
}

/// <summary>
/// The CSRF provider defaults to null so the controller can still be built in hosts that don't
/// register it. Only Token dereferences it, so /t/csrf-token works only in hosts from
/// StartFullAsync.
/// </summary>
[Route("t")]
public class PipelineController(ICsrfTokenProvider? csrf = null) : ControllerBase
{
    /// <summary>
    /// Static, so it counts across every host in the run; the idempotency test reads it before and
    /// after instead of expecting an absolute value.
    /// </summary>
    public static int IdempotentRuns;

    [HttpGet("value")] public object Value() => new { id = 7, name = "seven" };

    /// <summary>
    /// NonUnify opts this action out of the envelope, so the test sees the bare object.
    /// </summary>
    [HttpGet("raw"), NonUnify] public object Raw() => new { id = 7 };

    /// <summary>
    /// A plain string result, which the test expects to be wrapped and returned as JSON like any
    /// object.
    /// </summary>
    [HttpGet("text")] public string Text() => "hello";

    /// <summary>
    /// The test expects the 404 status to survive wrapping, with errorCode "404" and this string as
    /// message.
    /// </summary>
    [HttpGet("missing")] public IActionResult Missing() => NotFound("order 7 is missing");

    [HttpPost("orders")] public object Create([FromBody] OrderModel model) => new { model.Name };

    /// <summary>
    /// Expected to become a 400 whose errorCode, message and extras.category come from the
    /// exception.
    /// </summary>
    [HttpGet("business")] public object Business() => throw new BusinessException("ORDER_CLOSED", "order is closed");

    /// <summary>
    /// The exception message stands in for internal detail that must not reach a Production
    /// response.
    /// </summary>
    [HttpGet("crash")] public object Crash() => throw new InvalidOperationException("secret internals");

    /// <summary>
    /// Returns the token inside the envelope while the provider also sets the XSRF-TOKEN cookie
    /// that the CSRF test replays.
    /// </summary>
    [HttpGet("csrf-token")] public object Token() => new { token = csrf!.GetOrGenerateToken(HttpContext) };

    /// <summary>
    /// Carries no CSRF attribute; it passes only because StartFullAsync adds this exact path to
    /// ExcludedPaths.
    /// </summary>
    [HttpPost("csrf/excluded")] public object Excluded() => "ok";

    [HttpPost("csrf/skipped"), SkipCsrfValidation] public object Skipped() => "ok";

    /// <summary>
    /// Exercises the CSRF filter on its own, in a host where the middleware is not enabled.
    /// </summary>
    [HttpPost("csrf/filtered"), EnableCsrfValidation] public object Filtered() => "ok";

    /// <summary>
    /// Counts the run before deciding. An id of 0 throws after counting, which lets the test show
    /// that a failed attempt releases its key so the next identical request runs again.
    /// </summary>
    [HttpPost("idempotent/{id}"), Idempotent(TtlSeconds = 30)]
    public object Idempotent(int id)
    {
        Interlocked.Increment(ref IdempotentRuns);
        return id == 0 ? throw new InvalidOperationException("boom") : new { id };
    }

    /// <summary>
    /// The CancellationToken parameter is bound by the framework rather than from the request, and
    /// the test expects it to be left out of the idempotency key.
    /// </summary>
    [HttpPost("idempotent-order"), Idempotent]
    public object IdempotentOrder([FromBody] OrderModel model, CancellationToken cancellationToken) => new { model.Name };

    [HttpGet("cors/off"), DisableCors] public object CorsOff() => "ok";

    /// <summary>
    /// With a feature manager the action runs only when "beta" is enabled; the test also covers a
    /// host with no manager.
    /// </summary>
    [HttpGet("feature"), RequireFeature("beta")] public object Feature() => "beta on";

    /// <summary>
    /// Returns claim-based values and raw HttpContext item values side by side, so the test can
    /// tell which source each context reads.
    /// </summary>
    [HttpGet("context")]
    public object Context([FromServices] IUserContext user, [FromServices] IRequestContext request, [FromServices] IClientIpProvider ip) => new
    {
        user.UserId,
        user.Roles,
        user.Permissions,
        canRead = user.HasPermission("orders.read"),
        request.TenantId,
        requestUserId = request.UserId,
        request.ClientIp,
        itemsTenant = HttpContext.GetTenantId(),
        itemsUser = HttpContext.GetUserId(),
        providerIp = ip.GetClientIp(),
    };
}

/// <summary>Added only to hosts with API versioning, whose route constraint it needs.</summary>
[NonController, ApiVersion(1.0), Route("api/v{version:apiVersion}/versioned")]
public class VersionedController : ControllerBase, IApplicationFeatureProvider<ControllerFeature>
{
    [HttpGet] public object Get() => "v1 answer";

    /// <summary>
    /// NonController keeps normal discovery from picking this class up. StartFullAsync registers an
    /// instance of it as a feature provider, which adds it back only in hosts that have the
    /// versioning route constraint.
    /// </summary>
    void IApplicationFeatureProvider<ControllerFeature>.PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature) =>
        feature.Controllers.Add(typeof(VersionedController).GetTypeInfo());
}

public class PingEndpoint : MinimalApiEndpoint
{
    /// <summary>
    /// Mapped only when MapSyleZoEndpoints scans this assembly, which is what that test checks.
    /// </summary>
    public override void Map(IEndpointRouteBuilder endpoints) => endpoints.MapGet("/minimal/ping", () => "pong");
}

/// <summary>
/// Implements just the two ICache calls the idempotency path uses. It stores only an expiry time
/// per key and drops the value. The lock serializes concurrent requests that race on the same key.
/// </summary>
public sealed class MemoryCache : ICache
{
    private readonly Dictionary<string, DateTime> _entries = new();

    public Task<bool> SetIfNotExistsAsync<T>(string key, T value, TimeSpan? expiry = null)
    {
        lock (_entries)
        {
            // A live entry refuses the set. An expired entry is overwritten, so a key is reusable
            // after its expiry even without RemoveAsync.
            if (_entries.TryGetValue(key, out var until) && until > DateTime.UtcNow) return Task.FromResult(false);
            // A null expiry defaults to one day. With expiry 30s, a set at time t blocks repeats
            // until t+30s.
            _entries[key] = DateTime.UtcNow + (expiry ?? TimeSpan.FromDays(1));
            return Task.FromResult(true);
        }
    }

    public Task RemoveAsync(string key)
    {
        // Removing a key that is absent is a no-op, so releasing twice is harmless.
        lock (_entries) _entries.Remove(key);
        return Task.CompletedTask;
    }
}

public sealed class FeatureOff : IFeatureManager
{
    /// <summary>
    /// Reports every feature as disabled, whatever its name.
    /// </summary>
    public bool IsEnabled(string featureName) => false;
}

public class WebPipelineTests
{
    /// <summary>
    /// Reads the whole body as text and parses it, so a non-JSON body throws here.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Serializes with default System.Text.Json settings, so anonymous-type property names go out
    /// exactly as written, in lower case here.
    /// </summary>
    private static StringContent Body(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    [Fact]
    public async Task Results_are_wrapped_unless_NonUnify_and_errors_keep_their_status()
    {
        // Default options: no CSRF, CORS or OpenAPI, only the core pipeline.
        await using var app = await TestHost.StartWebAsync();
        var client = app.GetTestClient();

        var wrapped = await Json(await client.GetAsync("/t/value"));
        Assert.True(wrapped.GetProperty("success").GetBoolean());
        Assert.Equal(7, wrapped.GetProperty("data").GetProperty("id").GetInt32());
        // The envelope carries a non-empty traceId along with success and data.
        Assert.False(string.IsNullOrEmpty(wrapped.GetProperty("traceId").GetString()));

        var text = await client.GetAsync("/t/text");
        Assert.Equal(HttpStatusCode.OK, text.StatusCode);
        Assert.Equal("hello", (await Json(text)).GetProperty("data").GetString());

        var raw = await Json(await client.GetAsync("/t/raw"));
        Assert.Equal(7, raw.GetProperty("id").GetInt32());
        Assert.False(raw.TryGetProperty("success", out _));

        // An error result keeps its own status code instead of being turned into 200 by the
        // wrapper.
        var missing = await client.GetAsync("/t/missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        var body = await Json(missing);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("404", body.GetProperty("errorCode").GetString());
        Assert.Equal("order 7 is missing", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Invalid_body_gives_400_with_the_first_error_message()
    {
        await using var app = await TestHost.StartWebAsync();
        // The body has a password but no name, so Required on Name is the failing rule.
        var response = await app.GetTestClient().PostAsync("/t/orders", Body(new { password = "x" }));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Name is required", (await Json(response)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Exceptions_become_ApiResults_and_hide_system_messages_outside_development()
    {
        // The Development host is disposed in its own block before the Production host starts, so
        // only one host is running at a time.
        await using (var dev = await TestHost.StartWebAsync())
        {
            var business = await dev.GetTestClient().GetAsync("/t/business");
            Assert.Equal(HttpStatusCode.BadRequest, business.StatusCode);
            var body = await Json(business);
            Assert.Equal("ORDER_CLOSED", body.GetProperty("errorCode").GetString());
            Assert.Equal("order is closed", body.GetProperty("message").GetString());
            Assert.Equal("Business", body.GetProperty("extras").GetProperty("category").GetString());
        }

        // Production is the case where system exception messages must be replaced by the generic
        // SYSTEM_ERROR code.
        await using var prod = await TestHost.StartWebAsync(environment: "Production");
        var crash = await prod.GetTestClient().GetAsync("/t/crash");
        Assert.Equal(HttpStatusCode.InternalServerError, crash.StatusCode);
        var text = await crash.Content.ReadAsStringAsync();
        Assert.Contains("SYSTEM_ERROR", text);
        Assert.DoesNotContain("secret internals", text);
    }

    [Fact]
    public async Task Request_log_masks_secrets_records_the_status_sent_and_skips_excluded_paths()
    {
        // The health route is mapped after the pipeline, and the test expects it to be excluded
        // from request logging.
        await using var app = await TestHost.StartWebAsync(after: a => a.MapGet("/health/live", () => "up"));
        var client = app.GetTestClient();

        // The probe values make these log lines unique in the shared capture queue. Both the token
        // query value and the password body field are expected to be masked.
        await client.PostAsync("/t/orders?probe=mask&token=t0k3n", Body(new { name = "n", password = "hunter2" }));
        await client.GetAsync("/t/crash?probe=status");
        await client.GetAsync("/health/live");

        // The query token must appear as *** and the path must be followed by the arrow and
        // status.
        var masked = Assert.Single(LogCapture.Matching("/t/orders?probe=mask&token=*** ->"));
        Assert.DoesNotContain("hunter2", masked.RenderMessage());
        Assert.DoesNotContain("t0k3n", masked.RenderMessage());

        // Even though the exception handler writes the response, the logged status must be the 500
        // actually sent, at Error level.
        var crashed = Assert.Single(LogCapture.Matching("/t/crash?probe=status -> 500"));
        Assert.Equal(LogEventLevel.Error, crashed.Level);

        Assert.Empty(LogCapture.Matching("/health/live"));

        // Without the exception handler the exception passes the logger, which must not log the default 200.
        await using var bare = await TestHost.StartWebAsync(web: o => o.EnableExceptionHandler = false);
        // With the handler off, the exception escapes to the test client, and
        // Record.ExceptionAsync swallows it so the log assertion can still run.
        await Record.ExceptionAsync(() => bare.GetTestClient().GetAsync("/t/crash?probe=unhandled"));
        Assert.Equal(LogEventLevel.Error, Assert.Single(LogCapture.Matching("/t/crash?probe=unhandled -> 500")).Level);
    }

    [Fact]
    public async Task Security_headers_are_set_and_HSTS_only_over_https()
    {
        await using var app = await TestHost.StartWebAsync();
        var http = await app.GetTestClient().GetAsync("/t/value");
        Assert.Equal("nosniff", http.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("strict-origin-when-cross-origin", http.Headers.GetValues("Referrer-Policy").Single());
        // HSTS must not appear over plain HTTP.
        Assert.False(http.Headers.Contains("Strict-Transport-Security"));

        var https = app.GetTestClient();
        // The TestServer client's base address sets the request scheme, so this request arrives as
        // HTTPS.
        https.BaseAddress = new Uri("https://localhost/");
        var secure = await https.GetAsync("/t/value");
        Assert.Equal("max-age=31536000; includeSubDomains", secure.Headers.GetValues("Strict-Transport-Security").Single());
    }

    /// <summary>
    /// Turns on CSRF, CORS and OpenAPI, adds the test authentication scheme and the versioned
    /// controller. The caller's services action runs last so it can add to all of that.
    /// </summary>
    private static Task<WebApplication> StartFullAsync(Action<IServiceCollection>? services = null) =>
        TestHost.StartWebAsync(
            s =>
            {
                // Excludes exactly the path of the unattributed Excluded action.
                s.AddSyleZoCsrf(o => o.ExcludedPaths.Add("/t/csrf/excluded"));
                s.AddCorsAccessor(o => o.WithOrigins = ["https://app.example"]);
                s.AddSyleZoOpenApi(o => o.Title = "Pipeline API");
                TestAuthHandler.Register(s);
                // The VersionedController instance acts only as a feature provider here, never as
                // a request-handling controller.
                s.AddControllers().ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new VersionedController()));
                services?.Invoke(s);
            },
            o => { o.EnableCsrf = true; o.EnableCors = true; o.EnableOpenApi = true; });

    [Fact]
    public async Task Csrf_token_round_trip_passes_for_its_own_user_and_a_post_without_it_is_refused()
    {
        await using var app = await StartFullAsync();
        var client = app.GetTestClient();

        // Fetches a token, optionally as a signed-in user. It returns the token from the envelope
        // plus the cookie's name=value part, cut before the first ';', ready to send back as a
        // Cookie header.
        async Task<(string? Token, string Cookie)> IssueAsync(string? user)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/t/csrf-token");
            if (user != null) request.Headers.Add("X-Test-User", user);
            var response = await client.SendAsync(request);
            return ((await Json(response)).GetProperty("data").GetProperty("token").GetString(),
                response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("XSRF-TOKEN=")).Split(';')[0]);
        }

        // Sends the token in the header and the cookie together, which is the pair the middleware
        // compares.
        async Task<HttpStatusCode> PostAsync((string? Token, string Cookie) csrf, string? user)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/t/orders") { Content = Body(new { name = "n" }) };
            request.Headers.Add("X-CSRF-TOKEN", csrf.Token);
            request.Headers.Add("Cookie", csrf.Cookie);
            if (user != null) request.Headers.Add("X-Test-User", user);
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await PostAsync(await IssueAsync(null), null));
        // A token is bound to the user it was issued to, so the middleware must see the signed-in user.
        Assert.Equal(HttpStatusCode.OK, await PostAsync(await IssueAsync("u1"), "u1"));
        // A token issued to an anonymous caller is refused when replayed by a signed-in user,
        // because the token is tied to the user it was issued to.
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(await IssueAsync(null), "u1"));

        // No header and no cookie at all must also be refused with the CSRF error code in the
        // body.
        var without = await client.PostAsync("/t/orders", Body(new { name = "n" }));
        Assert.Equal(HttpStatusCode.Forbidden, without.StatusCode);
        Assert.Contains("CSRF_TOKEN_INVALID", await without.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/t/csrf/excluded", null)).StatusCode);
        // SkipCsrfValidation lets a tokenless POST through even with the middleware on.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/t/csrf/skipped", null)).StatusCode);
    }

    [Fact]
    public async Task EnableCsrfValidation_filter_rejects_without_a_token_when_the_middleware_is_off()
    {
        // Registers the CSRF services but leaves the middleware off, so only the filter attribute
        // can reject the request.
        await using var app = await TestHost.StartWebAsync(s => s.AddSyleZoCsrf());
        var response = await app.GetTestClient().PostAsync("/t/csrf/filtered", null);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("CSRF_TOKEN_INVALID", (await Json(response)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Cors_preflight_allows_only_the_configured_origin()
    {
        await using var app = await StartFullAsync();
        var client = app.GetTestClient();

        // A preflight is an OPTIONS request carrying Origin and Access-Control-Request-Method.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/t/orders");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            return await client.SendAsync(request);
        }

        var allowed = await Preflight("https://app.example");
        Assert.Equal("https://app.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A disallowed origin gets no Access-Control-Allow-Origin header, rather than an error
        // status.
        Assert.False((await Preflight("https://evil.example")).Headers.Contains("Access-Control-Allow-Origin"));

        var disabled = new HttpRequestMessage(HttpMethod.Get, "/t/cors/off");
        disabled.Headers.Add("Origin", "https://app.example");
        // DisableCors on the action overrides the global policy, even for the configured origin.
        Assert.False((await client.SendAsync(disabled)).Headers.Contains("Access-Control-Allow-Origin"));

        // Builds the framework CORS policy from SyleZo's CorsOptions through CorsOptionsSetup
        // directly, without a host, and looks it up by PolicyName.
        static Microsoft.AspNetCore.Cors.Infrastructure.CorsPolicy Policy(Action<CorsOptions> configure)
        {
            var options = new CorsOptions();
            configure(options);
            var cors = new Microsoft.AspNetCore.Cors.Infrastructure.CorsOptions();
            new CorsOptionsSetup(Options.Create(options)).Configure(cors);
            return cors.GetPolicy(options.PolicyName)!;
        }

        // Turning on credentials must not open the policy to any origin.
        Assert.False(Policy(o => o.AllowCredentials = true).IsOriginAllowed("https://evil.example"));
        // SignalR support widens the allowed headers to any header.
        Assert.True(Policy(o => o.SignalRSupport = true).AllowAnyHeader);
        // Explicitly listed headers are still present in the policy when SignalR support is also
        // on.
        Assert.Contains("x-custom", Policy(o => { o.WithHeaders = ["x-custom"]; o.SignalRSupport = true; }).Headers);
    }

    [Fact]
    public async Task OpenApi_document_carries_title_and_Bearer_scheme_and_Scalar_and_versioned_routes_answer()
    {
        await using var app = await StartFullAsync();
        var client = app.GetTestClient();

        var document = await Json(await client.GetAsync("/openapi/v1/openapi.json"));
        Assert.Equal("Pipeline API", document.GetProperty("info").GetProperty("title").GetString());
        // The document must declare a security scheme named Bearer whose scheme value is "bearer".
        Assert.Equal("bearer", document.GetProperty("components").GetProperty("securitySchemes").GetProperty("Bearer").GetProperty("scheme").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/scalar/v1")).StatusCode);

        // The versioned route answers through the normal envelope, which shows that the version
        // constraint and the controller were both added.
        var versioned = await Json(await client.GetAsync("/api/v1/versioned"));
        Assert.Equal("v1 answer", versioned.GetProperty("data").GetString());
    }

    [Fact]
    public async Task Idempotent_refuses_a_repeat_with_409_and_frees_the_key_after_a_throw()
    {
        // Supplies the in-memory ICache that the Idempotent attribute stores keys in.
        await using var app = await TestHost.StartWebAsync(s => s.AddSingleton<ICache, MemoryCache>());
        var client = app.GetTestClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/t/idempotent/5", null)).StatusCode);
        // The same route and id within the 30s lifetime are refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/t/idempotent/5", null)).StatusCode);

        var before = PipelineController.IdempotentRuns;
        // Both calls with id 0 reach the action and count a run, so the delta of 2 proves the key
        // was freed after the first throw.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/t/idempotent/0", null)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/t/idempotent/0", null)).StatusCode);
        Assert.Equal(before + 2, PipelineController.IdempotentRuns);

        // The action's CancellationToken is no request argument: different bodies get different keys, a repeat the same.
        async Task<HttpStatusCode> OrderAsync(string name) => (await client.PostAsync("/t/idempotent-order", Body(new { name }))).StatusCode;
        // Different bodies give different keys, so "b" passes after "a", and a repeat of "a" is
        // refused.
        Assert.Equal(HttpStatusCode.OK, await OrderAsync("a"));
        Assert.Equal(HttpStatusCode.OK, await OrderAsync("b"));
        Assert.Equal(HttpStatusCode.Conflict, await OrderAsync("a"));
    }

    [Fact]
    public async Task RequireFeature_answers_404_when_off_and_runs_without_a_feature_manager()
    {
        await using (var off = await TestHost.StartWebAsync(s => s.AddSingleton<IFeatureManager, FeatureOff>()))
        {
            // The disabled feature answers 404, as if the route did not exist.
            Assert.Equal(HttpStatusCode.NotFound, (await off.GetTestClient().GetAsync("/t/feature")).StatusCode);
        }

        await using var none = await TestHost.StartWebAsync();
        // With no feature manager registered, the attribute lets the action run.
        Assert.Equal("beta on", (await Json(await none.GetTestClient().GetAsync("/t/feature"))).GetProperty("data").GetString());
    }

    [Fact]
    public async Task Contexts_read_claims_and_request_items()
    {
        // The before hook sets request items ahead of UseSyleZoWeb, and TestAuthHandler.Register
        // serves as the services action.
        await using var app = await TestHost.StartWebAsync(TestAuthHandler.Register, before: a => a.Use((ctx, next) =>
        {
            ctx.SetTenantId("tenant-9");
            ctx.SetUserId("item-user");
            ctx.SetClientIp("10.1.2.3");
            return next(ctx);
        }));
        var request = new HttpRequestMessage(HttpMethod.Get, "/t/context");
        request.Headers.Add("X-Test-User", "u-1");
        request.Headers.Add("X-Test-Roles", "admin,ops");
        request.Headers.Add("X-Test-Permissions", "orders.read");

        var data = (await Json(await app.GetTestClient().SendAsync(request))).GetProperty("data");
        Assert.Equal("u-1", data.GetProperty("userId").GetString());
        // Roles come back in header order.
        Assert.Equal(["admin", "ops"], data.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        Assert.True(data.GetProperty("canRead").GetBoolean());
        Assert.Equal("tenant-9", data.GetProperty("tenantId").GetString());
        // The request context's user id comes from the claim, while the raw item still holds its
        // own value.
        Assert.Equal("u-1", data.GetProperty("requestUserId").GetString());
        // The client IP set as an item ahead of the pipeline is the one the request context
        // reports.
        Assert.Equal("10.1.2.3", data.GetProperty("clientIp").GetString());
        Assert.Equal("tenant-9", data.GetProperty("itemsTenant").GetString());
        Assert.Equal("item-user", data.GetProperty("itemsUser").GetString());
    }

    [Fact]
    public void IpHelper_trusts_forwarded_headers_only_from_a_loopback_peer()
    {
        // Builds a bare context whose peer address is given and whose X-Forwarded-For lists two
        // hops.
        static HttpContext Request(string peer)
        {
            var context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Parse(peer);
            context.Request.Headers["X-Forwarded-For"] = "203.0.113.9, 198.51.100.4";
            return context;
        }

        // From a loopback peer the helper trusts the header and takes its last, rightmost entry.
        Assert.Equal("198.51.100.4", IpHelper.GetClientIpAddress(Request("127.0.0.1")));
        // From any other peer the header is ignored and the peer address is returned.
        Assert.Equal("192.0.2.50", IpHelper.GetClientIpAddress(Request("192.0.2.50")));
        // An IPv4-mapped IPv6 peer is reported in its plain IPv4 form.
        Assert.Equal("192.0.2.50", IpHelper.GetClientIpAddress(Request("::ffff:192.0.2.50")));

        // Covers the edges of a private range, an IPv6 link-local address, a public address and
        // text that does not parse, which yields false rather than an exception.
        Assert.True(IpHelper.IsPrivateIpAddress("172.16.0.1"));
        Assert.True(IpHelper.IsPrivateIpAddress("fe80::1"));
        Assert.False(IpHelper.IsPrivateIpAddress("172.32.0.1"));
        Assert.False(IpHelper.IsPrivateIpAddress("8.8.8.8"));
        Assert.False(IpHelper.IsPrivateIpAddress("not-an-ip"));
    }

    [Fact]
    public async Task MapSyleZoEndpoints_maps_public_endpoints_from_the_marker_assembly()
    {
        // The marker type selects which assembly is scanned for MinimalApiEndpoint types to map.
        await using var app = await TestHost.StartWebAsync(after: a => a.MapSyleZoEndpoints(typeof(PingEndpoint)));
        Assert.Equal("pong", await app.GetTestClient().GetStringAsync("/minimal/ping"));
    }
}
