/*
 * Tests IRemoteServiceClient against a loopback server with echo, error, busy and slow endpoints.
 * Each test builds its own client provider from in-memory RemoteService settings and an optional
 * IServiceDiscovery. It then checks name resolution and its fallback, JSON casing and the app
 * token header, status and retry handling, the timeout, header and claim propagation from the
 * current HttpContext, and ServiceRegistration validation with its conversion to ServiceInstance.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Http;
using SyleZo.Core.ServiceDiscovery;

namespace SyleZo.Core.Tests;

/// <summary>Maps service names to base addresses; any other name fails to resolve.</summary>
public sealed class MapDiscovery(Dictionary<string, string> map) : IServiceDiscovery
{
    /// <summary>
    /// Throwing, rather than returning null, for an unknown name drives the client's
    /// discovery-failure path.
    /// </summary>
    public Task<string?> ResolveServiceAsync(string serviceName, CancellationToken cancellationToken = default) =>
        map.TryGetValue(serviceName, out var address)
            ? Task.FromResult<string?>(address)
            : throw new InvalidOperationException($"unknown service {serviceName}");
}

public record OrderDto(string OrderName, int Quantity);

public class RemoteServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates the class once per test, so InitializeAsync starts a new server for each test
    /// and DisposeAsync stops it.
    /// </summary>
    private WebApplication _server = null!;
    private string _address = null!;
    /// <summary>
    /// Counts hits on /busy, to see how often the client retried.
    /// </summary>
    private int _busyAttempts;

    public async Task InitializeAsync()
    {
        _server = await TestHost.StartLoopbackAsync(null, app =>
        {
            // Echoes the id, the raw query and the headers with lower-cased names, so assertions
            // need not care about header casing.
            app.MapGet("/orders/{id}", (HttpRequest r, string id) => new
            {
                id,
                query = r.QueryString.Value,
                headers = r.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()),
            });
            // Returns the request body unparsed so that the sent JSON can be compared as text.
            app.MapPost("/orders", async (HttpRequest r) => new { raw = await new StreamReader(r.Body).ReadToEndAsync() });
            app.MapGet("/missing", () => Microsoft.AspNetCore.Http.Results.NotFound());
            app.MapGet("/fail", () => Microsoft.AspNetCore.Http.Results.StatusCode(500));
            // Interlocked, because the handler runs on server threads while the test reads the
            // count.
            app.MapGet("/busy", () => { Interlocked.Increment(ref _busyAttempts); return Microsoft.AspNetCore.Http.Results.StatusCode(503); });
            app.MapGet("/slow", async () => { await Task.Delay(10_000); return "late"; });
        });
        _address = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private ServiceProvider Client(Dictionary<string, string?> settings, IServiceDiscovery? discovery = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection();
        services.AddSyleZoHttpClient(configuration);
        // Added after AddSyleZoHttpClient; the tests without a discovery show that service names
        // are then used as they are.
        if (discovery != null) services.AddSingleton(discovery);
        return services.BuildServiceProvider();
    }

    private string Port => new Uri(_address).Port.ToString();

    [Fact]
    public async Task Calls_by_service_name_reach_the_discovered_server_with_camelCase_json_and_app_token()
    {
        // Discovery maps orders to the server with an extra path; the id 42 reaching /orders/{id}
        // shows that only the scheme, host and port of the discovered address are used.
        using var provider = Client(new() { ["RemoteService:AppToken"] = "app-secret" },
            new MapDiscovery(new() { ["orders"] = _address + "/ignored-base-path" }));
        var client = provider.GetRequiredService<IRemoteServiceClient>();

        var got = await client.GetAsync<JsonElement>("orders", "orders/42?expand=lines");
        Assert.Equal("42", got.GetProperty("id").GetString());
        Assert.Equal("?expand=lines", got.GetProperty("query").GetString());
        // RemoteService:AppToken is sent as the x-app-token header.
        Assert.Equal("app-secret", got.GetProperty("headers").GetProperty("x-app-token").GetString());

        // The path may start with a slash or not, and the body goes out in camelCase.
        var posted = await client.PostAsync<OrderDto, JsonElement>("orders", "/orders", new OrderDto("book", 2));
        Assert.Equal("""{"orderName":"book","quantity":2}""", posted.GetProperty("raw").GetString());
    }

    [Fact]
    public async Task Failed_or_missing_discovery_leaves_the_uri_as_it_was()
    {
        // A host:port literal without a scheme is passed where a service name goes.
        var literal = $"127.0.0.1:{Port}";
        // Discovery throws here, and the literal is still called as given.
        using var failing = Client(new(), new MapDiscovery(new()));
        Assert.Equal("1", (await failing.GetRequiredService<IRemoteServiceClient>().GetAsync<JsonElement>(literal, "/orders/1")).GetProperty("id").GetString());

        using var none = Client(new());
        Assert.Equal("2", (await none.GetRequiredService<IRemoteServiceClient>().GetAsync<JsonElement>(literal, "/orders/2")).GetProperty("id").GetString());

        // The unknown name stays the literal host, which does not resolve (or times out where DNS is unreachable).
        using var unresolved = Client(new() { ["RemoteService:RetryCount"] = "1", ["RemoteService:DefaultTimeoutSeconds"] = "5" }, new MapDiscovery(new()));
        // Any exception is accepted, since the failure is either DNS resolution or the timeout.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            unresolved.GetRequiredService<IRemoteServiceClient>().GetAsync<JsonElement>("no-such-service.invalid", "/orders/3"));
    }

    [Fact]
    public async Task Status_handling_follows_the_bound_retry_count()
    {
        var literal = $"127.0.0.1:{Port}";
        using var provider = Client(new() { ["RemoteService:RetryCount"] = "1" });
        var client = provider.GetRequiredService<IRemoteServiceClient>();

        // A 404 yields the type's default, null, rather than an exception, while a 500 throws.
        Assert.Null(await client.GetAsync<OrderDto>(literal, "/missing"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync<OrderDto>(literal, "/fail"));

        _busyAttempts = 0;
        // SendAsync hands back the final response instead of throwing on 503.
        using var busy = await client.SendAsync(literal, HttpMethod.Get, "/busy");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, busy.StatusCode);
        // Two hits: the first attempt plus the one retry that RetryCount 1 allows.
        Assert.Equal(2, _busyAttempts);
    }

    [Fact]
    public async Task Bound_timeout_ends_a_slow_call()
    {
        using var provider = Client(new() { ["RemoteService:DefaultTimeoutSeconds"] = "1" });
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<Exception>(() =>
            provider.GetRequiredService<IRemoteServiceClient>().GetAsync<string>($"127.0.0.1:{Port}", "/slow"));
        // Five seconds leaves room for scheduling while staying far below the server's ten-second
        // delay.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
    }

    [Fact]
    public async Task Incoming_request_headers_and_claims_are_propagated()
    {
        var literal = $"127.0.0.1:{Port}";
        using var provider = Client(new());
        var client = provider.GetRequiredService<IRemoteServiceClient>();
        var accessor = provider.GetRequiredService<IHttpContextAccessor>();

        // A fake incoming request placed in the accessor stands for the current HTTP call.
        var incoming = new DefaultHttpContext();
        incoming.Request.Headers["authorization"] = "Bearer abc";
        incoming.Request.Headers["x-trace-id"] = "trace-1";
        // NameIdentifier becomes x-user-id, the etur:tenant_id claim becomes x-tenant-id and Name
        // becomes x-user-name, which arrives URL-escaped so that non-ASCII text fits in a header.
        incoming.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, "user-7"), new Claim(ClaimTypes.Name, "张三"), new Claim("etur:tenant_id", "tenant-3")], "test"));
        accessor.HttpContext = incoming;

        var headers = (await client.GetAsync<JsonElement>(literal, "/orders/1")).GetProperty("headers");
        Assert.Equal("Bearer abc", headers.GetProperty("authorization").GetString());
        Assert.Equal("trace-1", headers.GetProperty("x-trace-id").GetString());
        Assert.Equal("user-7", headers.GetProperty("x-user-id").GetString());
        Assert.Equal("tenant-3", headers.GetProperty("x-tenant-id").GetString());
        Assert.Equal("张三", Uri.UnescapeDataString(headers.GetProperty("x-user-name").GetString()!));

        // Without an x-trace-id header, the request's TraceIdentifier is sent; without a user, no
        // x-user-id header goes out.
        accessor.HttpContext = new DefaultHttpContext { TraceIdentifier = "request-9" };
        headers = (await client.GetAsync<JsonElement>(literal, "/orders/1")).GetProperty("headers");
        Assert.Equal("request-9", headers.GetProperty("x-trace-id").GetString());
        Assert.False(headers.TryGetProperty("x-user-id", out _));
    }

    [Fact]
    public void ServiceRegistration_reports_all_faults_and_round_trips_metadata_to_ServiceInstance()
    {
        // Five faults: a blank id, an empty address, port 0, a gRPC port above 65535 and weight 0;
        // the message joins them with "; ".
        var bad = new ServiceRegistration { ServiceId = " ", ServiceName = "orders", Address = "", Port = 0, GrpcPort = 70000, Weight = 0 };
        var error = Assert.Throws<BusinessException>(bad.Validate);
        Assert.Equal("VALIDATION_ERROR", error.ErrorCode);
        Assert.Equal(5, error.ErrorMessage.Split("; ").Length);

        var instance = new ServiceRegistration
        {
            ServiceId = "orders-1", ServiceName = "orders", Address = "10.0.0.5", Port = 8080, GrpcPort = 9090,
            Weight = 3, Version = "2.1", Region = "eu", Zone = "eu-1a", Tags = ["api", "Primary"],
        }.ToServiceInstance();
        // The gRPC address uses http with GrpcPort, not Port.
        Assert.Equal("http://10.0.0.5:9090", instance.GetGrpcAddress());
        Assert.Equal(3, instance.GetWeight());
        Assert.Equal("2.1", instance.GetVersion());
        // Region compares without case and the zone must match as well; tags also compare without
        // case.
        Assert.True(instance.IsInLocation("EU", "eu-1a"));
        Assert.False(instance.IsInLocation("eu", "eu-1b"));
        Assert.True(instance.HasTag("primary"));

        // A negative weight reads back as 1, and no GrpcPort means no gRPC address.
        var unweighted = new ServiceRegistration { ServiceId = "o", ServiceName = "o", Address = "h", Port = 1, Weight = -5 }.ToServiceInstance();
        Assert.Equal(1, unweighted.GetWeight());
        Assert.Null(unweighted.GetGrpcAddress());
    }
}
