namespace SyleZo.Core.ServiceDiscovery;

/// <summary>
/// 表示已注册到服务注册中心的服务实例。
/// </summary>
public record ServiceInstance
{
    /// <summary>
    /// 服务实例唯一标识符。
    /// </summary>
    public required string ServiceId { get; init; }

    /// <summary>
    /// 服务名称（逻辑名称）。
    /// </summary>
    public required string ServiceName { get; init; }

    /// <summary>
    /// 实例 IP 地址或主机名。
    /// </summary>
    public required string Address { get; init; }

    /// <summary>
    /// 服务监听端口。
    /// </summary>
    public required int Port { get; init; }

    /// <summary>
    /// 自定义标签（用于过滤和路由）。
    /// </summary>
    public string[] Tags { get => _tags; init => _tags = value ?? []; }
    /// <summary>
    /// Init maps a null assignment to an empty array, so HasTag never sees a null array.
    /// </summary>
    private string[] _tags = [];

    /// <summary>
    /// 自定义元数据（键值对）。
    /// </summary>
    /// <remarks>
    /// 可用于存储版本信息、区域、权重等自定义属性。
    /// </remarks>
    public Dictionary<string, string> Metadata { get => _metadata; init => _metadata = value ?? []; }
    /// <summary>
    /// Null metadata becomes an empty dictionary; every Get/IsIn lookup below depends on this.
    /// </summary>
    private Dictionary<string, string> _metadata = [];

    /// <summary>
    /// 实例是否健康（是否可以接收流量）。
    /// </summary>
    public bool IsHealthy { init; get; } = true;

    /// <summary>
    /// 最后一次更新的时间戳（UTC）。
    /// </summary>
    public DateTime LastUpdated { init; get; } = DateTime.UtcNow;

    /// <summary>
    /// Consul 的索引值（用于长轮询变更检测）。
    /// </summary>
    internal ulong? ConsulIndex { init; get; }

    /// <summary>
    /// 获取 HTTP 服务端点完整 URL（协议 + 地址 + 端口）。
    /// </summary>
    /// <param name="scheme">协议（默认为 "http"）。</param>
    public string GetHttpAddress(string scheme = "http")
    {
        return $"{scheme}://{Address}:{Port}";
    }

    /// <summary>
    /// 获取 gRPC 服务端点完整 URL（如果配置了 gRPC 端口）。
    /// </summary>
    /// <param name="scheme">协议（默认为 "http"，可用于 gRPC over HTTP/2）。</param>
    public string? GetGrpcAddress(string scheme = "http")
    {
        // Returns null both when the key is missing and when its value is not an integer; an
        // unparsable port is treated as absent.
        if (_metadata.TryGetValue("grpc_port", out var grpcPortStr) && int.TryParse(grpcPortStr, out var grpcPort))
        {
            return $"{scheme}://{Address}:{grpcPort}";
        }
        return null;
    }

    /// <summary>
    /// 获取权重（用于负载均衡，值越大分配流量越多）。
    /// </summary>
    public int GetWeight()
    {
        if (_metadata.TryGetValue("weight", out var weightStr) && int.TryParse(weightStr, out var weight))
        {
            // Zero, negative or unparsable weights fall back to 1, so no instance drops out of
            // weighted selection; e.g. "0" or "-5" yields 1, "3" yields 3.
            return weight > 0 ? weight : 1;
        }
        return 1;
    }

    /// <summary>
    /// 获取版本号（从元数据中读取 "version" 键）。
    /// </summary>
    public string? GetVersion()
    {
        return _metadata.TryGetValue("version", out var version) ? version : null;
    }

    /// <summary>
    /// 检查是否包含指定的标签（不区分大小写）。
    /// </summary>
    public bool HasTag(string tag)
    {
        return _tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 获取区域/数据中心（用于亲和性路由）。
    /// </summary>
    public string? GetRegion()
    {
        return _metadata.TryGetValue("region", out var region) ? region : null;
    }

    /// <summary>
    /// 获取可用区（用于亲和性路由）。
    /// </summary>
    public string? GetZone()
    {
        return _metadata.TryGetValue("zone", out var zone) ? zone : null;
    }

    /// <summary>
    /// 检查是否与指定的区域匹配（不区分大小写）。
    /// </summary>
    public bool IsInRegion(string region)
    {
        // A missing region key never matches, even when the argument is empty.
        return _metadata.TryGetValue("region", out var r) && string.Equals(r, region, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否与指定的可用区匹配（不区分大小写）。
    /// </summary>
    public bool IsInZone(string zone)
    {
        return _metadata.TryGetValue("zone", out var z) && string.Equals(z, zone, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查是否与指定的区域和可用区都匹配。
    /// </summary>
    public bool IsInLocation(string region, string? zone = null)
    {
        var regionMatch = IsInRegion(region);
        
        // An empty or null zone means only the region is checked; e.g. region "eu" with zone null
        // matches any zone in "eu".
        if (string.IsNullOrEmpty(zone))
            return regionMatch;
        
        return regionMatch && IsInZone(zone);
    }
}
