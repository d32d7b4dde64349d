/*
 * Tests the gRPC pieces: the server interceptor that exposes caller metadata and the call for the
 * duration of a handler, the round trip of RequestContext through gRPC metadata, the severity and
 * retry classification of GrpcClientException with its HTTP error body, and the gRPC entry of the
 * health endpoint. TestCallContext is a fixed ServerCallContext whose only input is the request
 * metadata, so the interceptor can be driven without a server. GrpcFailureController gives the
 * exception middleware a gRPC failure to translate.
 */
using System.Net;
using System.Text.Json;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Grpc;
using SyleZo.Core.Grpc.Context;
using SyleZo.Core.Grpc.Exceptions;
using SyleZo.Core.Grpc.Health;
using SyleZo.Core.HealthChecks;
using SyleZo.Core.HealthChecks.Models;
using SyleZo.Core.Http;

namespace SyleZo.Core.Tests;

/// <summary>A ServerCallContext carrying the given request metadata.</summary>
public sealed class TestCallContext(Metadata headers) : ServerCallContext
{
    protected override string MethodCore => "/orders.Orders/Get";
    protected override string HostCore => "localhost";
    protected override string PeerCore => "ipv4:127.0.0.1:5000";
    /// <summary>
    /// A MaxValue deadline means the call never times out.
    /// </summary>
    protected override DateTime DeadlineCore => DateTime.MaxValue;
    protected override Metadata RequestHeadersCore => headers;
    protected override CancellationToken CancellationTokenCore => CancellationToken.None;
    /// <summary>
    /// Getter-only with an initialiser, so trailers written during a call stay on this instance.
    /// </summary>
    protected override Metadata ResponseTrailersCore { get; } = new();
    protected override Status StatusCore { get; set; }
    protected override WriteOptions? WriteOptionsCore { get; set; }
    /// <summary>
    /// An unauthenticated auth context, with no peer identity property and no properties.
    /// </summary>
    protected override AuthContext AuthContextCore => new(null, new Dictionary<string, List<AuthProperty>>());
    protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) => throw new NotSupportedException();
    protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
}

[Route("t/grpc")]
public class GrpcFailureController : ControllerBase
{
    /// <summary>
    /// Wraps an Unavailable status with the service and method names. The test below expects it as
    /// a 400 with errorCode GRPC_UNAVAILABLE and the status detail as the message.
    /// </summary>
    [HttpGet("unavailable")]
    public object Unavailable() => throw GrpcClientException.FromRpcException(new RpcException(new Status(global::Grpc.Core.StatusCode.Unavailable, "inventory down")), "inventory", "Reserve");
}

public class GrpcTests
{
    [Fact]
    public async Task Interceptor_exposes_the_callers_metadata_and_call_during_the_call_and_clears_them_after()
    {
        using var provider = new ServiceCollection().AddSyleZoGrpc().BuildServiceProvider();
        using var scope = provider.CreateScope();
        var interceptor = scope.ServiceProvider.GetRequiredService<GrpcContextServerInterceptor>();
        var accessor = scope.ServiceProvider.GetRequiredService<IGrpcContextAccessor>();
        var callAccessor = scope.ServiceProvider.GetRequiredService<IServerCallContextAccessor>();
        var userId = Guid.NewGuid();

        // The tenant value is not a Guid and must yield a null TenantId rather than an error; the
        // x-deadline value must parse to the UTC DateTime asserted below.
        var headers = new Metadata
        {
            { "x-user-id", userId.ToString() },
            { "x-tenant-id", "not-a-guid" },
            { "x-trace-id", "trace-5" },
            { "x-deadline", "1700000000000" },
            { "x-client-ip", "203.0.113.7" },
        };
        GrpcContext? seen = null;
        ServerCallContext? seenCall = null;
        var call = new TestCallContext(headers);
        // The handler reads both accessors while the interceptor is still inside the call.
        var reply = await interceptor.UnaryServerHandler<string, string>("request", call, (request, _) =>
        {
            seen = accessor.FullContext;
            seenCall = callAccessor.ServerCallContext;
            return Task.FromResult(request + " handled");
        });

        Assert.Equal("request handled", reply);
        Assert.NotNull(seen);
        Assert.Equal(userId, seen.UserId);
        Assert.Null(seen.TenantId);
        Assert.Equal("trace-5", seen.TraceId);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), seen.Deadline);
        Assert.Equal("203.0.113.7", seen.ClientIp);
        // After the handler returns, both accessors are empty again, so a later call in the same
        // scope cannot see this caller's data.
        Assert.Null(accessor.FullContext);
        Assert.Same(call, seenCall);
        Assert.Null(callAccessor.ServerCallContext);
    }

    [Fact]
    public void RequestContext_round_trips_through_metadata_without_custom_headers_overriding_system_ones()
    {
        // The custom X-Trace-Id tries to shadow the system header, and only RealIp is set, with
        // ClientIp left empty.
        var source = new RequestContext
        {
            Authorization = "Bearer t", AppToken = "app", TraceId = "trace", RequestId = "req", CorrelationId = "corr",
            TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), CallerService = "gateway", RealIp = "198.51.100.2",
            AcceptLanguage = "zh-CN", DeviceId = "dev", Platform = "iOS", ClientVersion = "3.1",
            CustomHeaders = new() { ["X-Trace-Id"] = "forged", ["X-Feature"] = "on" },
        };

        var metadata = source.ToGrpcMetadata();
        var read = GrpcContext.FromServerCallContext(new TestCallContext(metadata));

        // gRPC metadata keys are lower-case, so the forged X-Trace-Id would collide; a single
        // entry holding the source TraceId shows that custom headers never replace system ones.
        Assert.Equal("trace", Assert.Single(metadata, m => m.Key == "x-trace-id").Value);
        Assert.Equal("on", read.GetHeader("X-Feature"));
        // With ClientIp empty, the RealIp value is what arrives as ClientIp.
        Assert.Equal("198.51.100.2", read.ClientIp);
        // Comparing tuples checks every propagated field in one assertion and prints all of them
        // on a mismatch.
        Assert.Equal(
            (source.Authorization, source.AppToken, source.TraceId, source.RequestId, source.CorrelationId, source.TenantId, source.UserId,
             source.CallerService, source.AcceptLanguage, source.DeviceId, source.Platform, source.ClientVersion),
            (read.Authorization, read.AppToken, read.TraceId, read.RequestId, read.CorrelationId, read.TenantId, read.UserId,
             read.CallerService, read.AcceptLanguage, read.DeviceId, read.Platform, read.ClientVersion));
    }

    [Fact]
    public async Task Client_errors_are_classified_and_reach_the_exception_middleware_as_business_errors()
    {
        static GrpcClientException From(StatusCode code) => GrpcClientException.FromRpcException(new RpcException(new Status(code, "detail")));

        // DeadlineExceeded is a medium, retryable error that does not block. DataLoss is critical
        // on both severity scales and blocks. NotFound is low, in the Grpc category, and is
        // neither retried nor blocking.
        var retryable = From(StatusCode.DeadlineExceeded);
        Assert.Equal((GrpcErrorSeverity.Medium, "GRPC_DEADLINE_EXCEEDED", true, false),
            (retryable.GrpcSeverity, retryable.ErrorCode, retryable.IsRetryable(), retryable.ShouldBlock()));
        var blocking = From(StatusCode.DataLoss);
        Assert.Equal((GrpcErrorSeverity.Critical, ExceptionSeverity.Critical, false, true),
            (blocking.GrpcSeverity, blocking.Severity, blocking.IsRetryable(), blocking.ShouldBlock()));
        var low = From(StatusCode.NotFound);
        Assert.Equal((GrpcErrorSeverity.Low, ExceptionCategory.Grpc, false, false),
            (low.GrpcSeverity, low.Category, low.IsRetryable(), low.ShouldBlock()));

        // From here on, the exception must pass through the web stack's exception middleware over
        // the in-memory test client.
        await using var app = await TestHost.StartWebAsync();
        var response = await app.GetTestClient().GetAsync("/t/grpc/unavailable");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("GRPC_UNAVAILABLE", body.GetProperty("errorCode").GetString());
        Assert.Equal("inventory down", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Health_endpoint_reports_the_grpc_status()
    {
        // A loopback host with a real listener, reached by an ordinary HttpClient on its first
        // URL.
        await using var app = await TestHost.StartLoopbackAsync(
            b => b.Services.AddSyleZoGrpc().AddSyleZoHealthChecks(),
            a => a.MapSyleZoHealthChecks());
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var healthy = await http.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, healthy.StatusCode);
        var body = JsonDocument.Parse(await healthy.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Healthy", body.GetProperty("status").GetString());
        Assert.Equal("Healthy", body.GetProperty("entries").GetProperty("grpc").GetProperty("status").GetString());

        // Flipping the shared status singleton turns both the grpc entry and the overall report
        // Unhealthy, which the endpoint answers with 503.
        app.Services.GetRequiredService<GrpcServerHealthStatus>().MarkUnhealthy("down");
        var unhealthy = await http.GetAsync("/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unhealthy.StatusCode);
        body = JsonDocument.Parse(await unhealthy.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Unhealthy", body.GetProperty("status").GetString());
        Assert.Equal("down", body.GetProperty("entries").GetProperty("grpc").GetProperty("data").GetProperty("last_error").GetString());
        // Each new response owns its Entries dictionary, so adding to one instance leaves a fresh
        // one empty.
        new HealthCheckResponse().Entries["grpc"] = new HealthCheckEntryResponse();
        Assert.Empty(new HealthCheckResponse().Entries);
    }
}
