using System.Reflection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace SyleZo.Core.Realtime;

using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

/// <summary>
/// SignalR 扩展方法：服务注册 + 端点映射
/// </summary>
public static class SignalRExtensions
{
    /// <summary>
    /// 添加 SyleZo SignalR 服务（默认单实例模式，HubOptions 延迟到请求时读取配置）
    /// </summary>
    public static IServiceCollection AddSyleZoSignalR(this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<SignalROptions>? configure = null)
    {
        if (configuration != null)
            services.AddConfigurableOptions<SignalROptions>(configuration);
        else
            services.AddConfigurableOptions<SignalROptions>();

        if (configure != null)
            services.Configure(configure);

        // AddSignalR must run before the HubOptions configurator below so the SignalR defaults are
        // already registered.
        services.AddSignalR();

        // 注册 HubOptionsConfigure（延迟读取 SignalROptions）
        // 必须使用 AddSingleton 直接注册，不能通过 ConfigureOptions(...) 扩展
        // ConfigureOptions 使用 AddOptions() + TryAdd(descriptor)，AddSignalR() 先注册的会被优先
        services.AddSingleton<IConfigureOptions<HubOptions>, SignalRHubOptionsConfigure>();

        // 注册 PostConfigure（在所有配置源加载完毕后自动从 CacheOptions 复用 Redis 连接）
        services.AddSingleton<IPostConfigureOptions<SignalROptions>,
            SignalROptionsRedisPostConfigure>();

        // 注册推送服务（泛型接口）
        services.TryAddScoped(typeof(IRealtimePush<>), typeof(RealtimePushService<>));

        // 注册用户标识提供器
        services.AddSingleton<IUserIdProvider, SyleZoUserIdProvider>();

        Log.Information("[SignalR] 服务已注册（单实例模式，HubOptions 延迟配置）");
        return services;
    }

    /// <summary>
    /// 添加带 Redis Backplane 的 SignalR 服务（多实例模式）
    /// </summary>
    public static IServiceCollection AddSyleZoSignalRWithRedis(this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<SignalROptions>? configure = null)
    {
        // Base registration runs first so options, push service and user id provider exist whether
        // or not a Redis connection is found.
        AddSyleZoSignalR(services, configuration, configure);

        // SignalR:RedisConnectionString wins; Cache:ConnectionString is only used when it is null
        // or empty.
        var signalrConnStr = configuration?.GetSection(SignalROptions.SectionName)?["RedisConnectionString"];
        if (string.IsNullOrEmpty(signalrConnStr))
            signalrConnStr = configuration?.GetSection(CacheOptions.SectionName)?["ConnectionString"];

        // Without a configured prefix every instance shares "sylezo-signalr"; instances must use
        // the same prefix to see each other's messages.
        var channelPrefix = configuration?.GetSection(SignalROptions.SectionName)?["RedisChannelPrefix"] ?? "sylezo-signalr";

        if (!string.IsNullOrEmpty(signalrConnStr))
        {
            // 先 Parse 出完整的 ConfigurationOptions（含 Password 等），再替换 ChannelPrefix
            services.AddSignalR().AddStackExchangeRedis(redisOptions =>
            {
                // Parsing the full string keeps password and other settings; only ChannelPrefix is
                // overwritten afterwards.
                redisOptions.Configuration = ConfigurationOptions.Parse(signalrConnStr);
                redisOptions.Configuration.ChannelPrefix = RedisChannel.Literal(channelPrefix);
            });
            Log.Information("[SignalR] 已注册 Redis Backplane（多实例模式）: {Connection}",
                MaskConnectionString(signalrConnStr));
        }
        else
        {
            // With no connection string the hub keeps working in single-instance mode, so messages
            // are not delivered to clients connected to other servers.
            Log.Warning("[SignalR] AddSyleZoSignalRWithRedis 调用但未找到 Redis 连接串（SignalR:RedisConnectionString 或 Cache:ConnectionString），降级为单实例模式");
        }

        return services;
    }

    /// <summary>
    /// 映射所有 Hub 端点（自动扫描所有 Hub 派生类型）
    /// </summary>
    /// <param name="app">端点路由构建器</param>
    /// <param name="hubRoutePrefix">Hub 路由前缀，默认取 SignalROptions.HubRoutePrefix（/hubs）</param>
    public static IEndpointRouteBuilder MapSyleZoHubs(this IEndpointRouteBuilder app,
        string? hubRoutePrefix = null)
    {
        // Trailing slashes are trimmed so "/hubs/" and "/hubs" both yield "/hubs/notification"
        // rather than a double slash.
        var routePrefix = (hubRoutePrefix ?? app.ServiceProvider.GetRequiredService<IOptions<SignalROptions>>().Value.HubRoutePrefix).TrimEnd('/');

        // 通过反射找到 MapHub<T> 泛型方法
        var mapHubMethod = typeof(HubEndpointRouteBuilderExtensions)
            .GetMethods()
            .Single(m => m.Name == "MapHub" && m.GetGenericArguments().Length == 1
                && m.GetParameters() is { } p && p.Length == 2
                && p[0].ParameterType == typeof(IEndpointRouteBuilder)
                && p[1].ParameterType == typeof(string));

        // 扫描所有 Hub 派生类型并映射
        var hubTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(SafeGetTypes)
            .Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
            .ToList();

        // Every concrete Hub in any loaded assembly is mapped, including ones not derived from
        // SyleZoHub; only assemblies already loaded at this point are scanned.
        foreach (var hubType in hubTypes)
        {
            var routeName = GetHubRouteName(hubType);
            var route = $"{routePrefix}/{routeName}";

            // 调用 MapHub<T>(route)
            var genericMethod = mapHubMethod.MakeGenericMethod(hubType);
            // Static extension method, so the target is null and the builder is passed as the
            // first argument.
            genericMethod.Invoke(null, new object[] { app, route });

            Log.Information("[SignalR] Hub 已映射: {HubType} → {Route}", hubType.Name, route);
        }

        Log.Information("[SignalR] 共映射 {Count} 个 Hub", hubTypes.Count);
        return app;
    }

    /// <summary>
    /// 根据 Hub 类型名生成路由名（去掉 Hub 后缀 + 小写）
    /// </summary>
    private static string GetHubRouteName(Type hubType)
    {
        // Example: "NotificationHub" becomes "notification"; a class named exactly "Hub" keeps its
        // name because the length must exceed 3.
        var name = hubType.Name;
        // NotificationHub → notification, ChatHub → chat
        if (name.Length > 3 && name.EndsWith("Hub", StringComparison.OrdinalIgnoreCase))
            name = name[..^3];
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// 脱敏连接串（日志不输出密码）
    /// </summary>
    internal static string MaskConnectionString(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
            return "(empty)";

        // Any parse failure yields "(invalid)" so logging never throws and never echoes the raw
        // string.
        try
        {
            var options = ConfigurationOptions.Parse(connectionString);
            if (!string.IsNullOrEmpty(options.Password))
                return connectionString.Replace(options.Password, "***");
            return connectionString;
        }
        catch
        {
            return "(invalid)";
        }
    }

    /// <summary>
    /// 安全获取程序集中的所有类型（跳过加载失败的程序集）
    /// </summary>
    private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        // Assemblies whose types cannot be loaded contribute nothing instead of aborting hub
        // mapping.
        try
        {
            return assembly.GetTypes();
        }
        catch
        {
            return Array.Empty<Type>();
        }
    }
}
