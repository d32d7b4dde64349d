/*
 * Provides two options hooks for SignalR. The first copies the detailed-error, client-timeout and
 * keep-alive settings from SignalROptions into HubOptions when HubOptions is first built. The
 * second runs after all other SignalROptions configuration and fills an empty Redis connection
 * string from the cache settings. Because the first reads SignalROptions.Value, the post-configure
 * step has already run by that time.
 */
using SyleZo.Core.Caching.Configuration;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.StackExchangeRedis;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace SyleZo.Core.Realtime;

using global::SyleZo.Core.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// SignalR HubOptions 延迟配置器
/// </summary>
/// <remarks>
/// 在请求时读取 SignalROptions，确保 UserSecrets/环境变量中的配置不被缓存。
/// </remarks>
internal sealed class SignalRHubOptionsConfigure : IConfigureOptions<HubOptions>
{
    private readonly IOptions<SignalROptions> _signalrOptions;

    public SignalRHubOptionsConfigure(IOptions<SignalROptions> signalrOptions)
    {
        _signalrOptions = signalrOptions;
    }

    public void Configure(HubOptions options)
    {
        var snapshot = _signalrOptions.Value;
        options.EnableDetailedErrors = snapshot.EnableDetailedErrors;
        // Seconds convert directly; for example, the defaults of 30 and 15 give a 30-second client
        // timeout and a 15-second keep-alive.
        options.ClientTimeoutInterval = TimeSpan.FromSeconds(snapshot.ClientTimeoutSeconds);
        options.KeepAliveInterval = TimeSpan.FromSeconds(snapshot.KeepAliveSeconds);
    }
}

/// <summary>
/// SignalR Redis PostConfigure：从 CacheOptions 自动复用 Redis 连接
/// </summary>
internal sealed class SignalROptionsRedisPostConfigure : IPostConfigureOptions<SignalROptions>
{
    private readonly IServiceProvider _serviceProvider;

    public SignalROptionsRedisPostConfigure(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void PostConfigure(string? name, SignalROptions options)
    {
        // An explicitly configured connection string is kept; only an empty one gets filled.
        if (string.IsNullOrEmpty(options.RedisConnectionString))
        {
            try
            {
                // GetService returns null when CacheOptions is not registered, and any exception
                // while building it is swallowed below.
                var cacheOptions = _serviceProvider.GetService<IOptions<CacheOptions>>()?.Value;
                // The value is copied only when the cache is Redis-backed and has a non-empty
                // connection string.
                if (cacheOptions is { IsRedis: true, ConnectionString: { } cacheConnStr } && !string.IsNullOrEmpty(cacheConnStr))
                {
                    options.RedisConnectionString = cacheConnStr;
                    Log.Information("[SignalR] 从 CacheOptions 复用 Redis 连接串用于 Backplane");
                }
            }
            catch { /* CacheOptions 不可用，忽略 */ }
        }
    }
}
