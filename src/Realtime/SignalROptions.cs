using SyleZo.Core.Configuration;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR 配置项
/// </summary>
public class SignalROptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "SignalR";

    /// <summary>是否启用 Redis Backplane（多实例模式）</summary>
    public bool EnableRedisBackplane { get; set; }

    /// <summary>Redis 连接字符串（SignalR 专用）</summary>
    public string? RedisConnectionString { get; set; }

    /// <summary>Redis Channel 前缀，默认 "sylezo-signalr"</summary>
    public string RedisChannelPrefix { get; set; } = "sylezo-signalr";

    /// <summary>Hub 路由前缀，默认 "/hubs"</summary>
    public string HubRoutePrefix { get; set; } = "/hubs";

    /// <summary>客户端超时时间（秒），默认 30</summary>
    public int ClientTimeoutSeconds { get; set; } = 30;

    /// <summary>心跳保活间隔（秒），默认 15</summary>
    public int KeepAliveSeconds { get; set; } = 15;

    /// <summary>是否启用明细错误（生产关闭），默认 false</summary>
    public bool EnableDetailedErrors { get; set; }
}
