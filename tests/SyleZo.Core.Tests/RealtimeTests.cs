/*
 * Integration tests for SignalR pushes through IRealtimePush on loopback hosts. They cover
 * targeting by user, tenant, role and all connections; SignalR options moving the hub route and
 * reaching HubOptions; a Redis backplane between two hosts; and the single-instance fallback with
 * a masked connection string in the log. Each host gets in-memory settings and test
 * authentication. Client collects every "notify" message so a test can compare what each
 * connection received up to a marker.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyleZo.Core.Realtime;

namespace SyleZo.Core.Tests;

/// <summary>
/// Echo gives ConnectAsync a hub call to await, which proves the connection is fully set up.
/// </summary>
public class NotificationHub(IRealtimePush<NotificationHub> push) : SyleZoHub<NotificationHub>(push)
{
    public string Echo(string text) => text;
}

public class RealtimeTests
{
    /// <summary>Local Redis for the backplane; REDIS_CONNECTION overrides it.</summary>
    private static readonly string Redis = Environment.GetEnvironmentVariable("REDIS_CONNECTION") ?? "127.0.0.1:6379";

    /// <summary>
    /// Settings are added before the SignalR registration reads the configuration, and withRedis
    /// picks the backplane registration.
    /// </summary>
    private static Task<WebApplication> StartHubHostAsync(Dictionary<string, string?> settings, bool withRedis = false) =>
        TestHost.StartLoopbackAsync(b =>
        {
            b.Configuration.AddInMemoryCollection(settings);
            TestAuthHandler.Register(b.Services);
            if (withRedis) b.Services.AddSyleZoSignalRWithRedis(b.Configuration);
            else b.Services.AddSyleZoSignalR(b.Configuration);
        }, app =>
        {
            // Authentication runs before the hubs so that a connection carries the user built from
            // the X-Test-* headers.
            app.UseAuthentication();
            app.MapSyleZoHubs();
        });

    private sealed class Client(HubConnection connection) : IAsyncDisposable
    {
        /// <summary>
        /// A concurrent queue, because the connection's handlers enqueue on their own threads while
        /// the test reads.
        /// </summary>
        public readonly ConcurrentQueue<string> Received = new();
        public HubConnection Connection => connection;

        /// <summary>Messages received before the marker, which SendToAll delivers last on every connection.</summary>
        public async Task<string[]> UntilAsync(string marker)
        {
            // Polls at most 200 times at 25 ms, about five seconds, before the assertion fails.
            for (var i = 0; i < 200 && !Received.Contains(marker); i++) await Task.Delay(25);
            Assert.Contains(marker, Received);
            // Only messages before the first marker count, in arrival order.
            return Received.TakeWhile(m => m != marker).ToArray();
        }

        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }

    private static async Task<Client> ConnectAsync(WebApplication host, string path = "/hubs/notification", string? user = null, string? tenant = null, string? roles = null)
    {
        var connection = new HubConnectionBuilder().WithUrl(host.Urls.First() + path, o =>
        {
            if (user != null) o.Headers["X-Test-User"] = user;
            if (tenant != null) o.Headers["X-Test-Tenant"] = tenant;
            if (roles != null) o.Headers["X-Test-Roles"] = roles;
        }).Build();
        var client = new Client(connection);
        // The handler is attached before StartAsync so that no early message is lost.
        connection.On<string>("notify", client.Received.Enqueue);
        await connection.StartAsync();
        // A hub call runs only after OnConnectedAsync, so the groups are joined once it returns.
        Assert.Equal("ready", await connection.InvokeAsync<string>("Echo", "ready"));
        return client;
    }

    [Fact]
    public async Task Pushes_reach_the_user_tenant_role_and_all_connections_they_target()
    {
        // Three connections: two with a user, tenant and role each, and one with no identity.
        await using var host = await StartHubHostAsync(new());
        await using var alice = await ConnectAsync(host, user: "u1", tenant: "t1", roles: "admin");
        await using var bob = await ConnectAsync(host, user: "u2", tenant: "t2", roles: "ops");
        await using var anonymous = await ConnectAsync(host);

        using var scope = host.Services.CreateScope();
        var push = scope.ServiceProvider.GetRequiredService<IRealtimePush<NotificationHub>>();
        await push.SendToUserAsync("u1", "notify", ["to-u1"]);
        await push.SendToTenantAsync("t1", "notify", ["to-t1"]);
        await push.SendToRoleAsync("ops", "notify", ["to-ops"]);
        // A tenant name that no connection has must reach nobody, including the connection without
        // a tenant.
        await push.SendToTenantAsync("(none)", "notify", ["to-no-tenant"]);
        await push.SendToAllAsync("notify", ["end"]);

        // The first connection gets its user and tenant messages but not the ops role push; the
        // second gets only its role push.
        Assert.Equal(["to-u1", "to-t1"], await alice.UntilAsync("end"));
        Assert.Equal(["to-ops"], await bob.UntilAsync("end"));
        Assert.Empty(await anonymous.UntilAsync("end"));

        // Blank user ids, empty method names and empty connection ids are rejected before sending.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => push.SendToUserAsync(" ", "notify"));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => push.SendToTenantAsync("t1", ""));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => push.AddToGroupAsync("", "group"));
    }

    [Fact]
    public async Task SignalR_options_move_the_hubs_and_reach_HubOptions()
    {
        // The prefix is given with slashes at both ends, and the hub is then found at
        // /rt/notification.
        await using var host = await StartHubHostAsync(new()
        {
            ["SignalR:HubRoutePrefix"] = "/rt/",
            ["SignalR:ClientTimeoutSeconds"] = "45",
            ["SignalR:KeepAliveSeconds"] = "5",
            ["SignalR:EnableDetailedErrors"] = "true",
        });
        await using var client = await ConnectAsync(host, "/rt/notification");

        using var http = new HttpClient();
        // The default path no longer answers the negotiate request.
        var old = await http.PostAsync(host.Urls.First() + "/hubs/notification/negotiate?negotiateVersion=1", null);
        Assert.Equal(HttpStatusCode.NotFound, old.StatusCode);

        var hubOptions = host.Services.GetRequiredService<IOptions<HubOptions>>().Value;
        Assert.Equal(TimeSpan.FromSeconds(45), hubOptions.ClientTimeoutInterval);
        Assert.Equal(TimeSpan.FromSeconds(5), hubOptions.KeepAliveInterval);
        Assert.True(hubOptions.EnableDetailedErrors);
    }

    [Fact]
    public async Task Redis_backplane_carries_a_push_from_one_host_to_a_client_of_another()
    {
        // A fresh channel prefix per run keeps other runs on the same Redis server out of this
        // test.
        var settings = new Dictionary<string, string?>
        {
            ["SignalR:RedisConnectionString"] = Redis,
            ["SignalR:RedisChannelPrefix"] = "test-" + Guid.NewGuid().ToString("N"),
        };
        await using var first = await StartHubHostAsync(settings, withRedis: true);
        // The client is on the first host and the push starts on the second, so delivery must go
        // through Redis.
        await using var second = await StartHubHostAsync(settings, withRedis: true);
        await using var client = await ConnectAsync(first, user: "u1");

        using var scope = second.Services.CreateScope();
        var push = scope.ServiceProvider.GetRequiredService<IRealtimePush<NotificationHub>>();
        await push.SendToUserAsync("u1", "notify", ["across"]);

        // Redis channels are not ordered against each other, so wait for the push itself.
        Assert.Empty(await client.UntilAsync("across"));
    }

    [Fact]
    public async Task Without_a_redis_connection_string_the_host_runs_single_instance_and_logs_no_password()
    {
        // withRedis is set but there is no connection string, so the host must still deliver
        // pushes as a single instance.
        await using var host = await StartHubHostAsync(new(), withRedis: true);
        await using var client = await ConnectAsync(host);
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IRealtimePush<NotificationHub>>().SendToAllAsync("notify", ["end"]);
        Assert.Empty(await client.UntilAsync("end"));

        var masked = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SignalR:RedisConnectionString"] = "redis.masking.test:6379,password=s3cret-pw",
        }).Build();
        // Registration alone writes the log line, so no provider is built; the password in that
        // line must be masked.
        new ServiceCollection().AddSyleZoSignalRWithRedis(masked);
        var logged = Assert.Single(LogCapture.Matching("redis.masking.test")).RenderMessage();
        Assert.Contains("password=***", logged);
        Assert.DoesNotContain("s3cret-pw", logged);
    }
}
