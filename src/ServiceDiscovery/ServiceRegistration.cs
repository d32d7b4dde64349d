/*
 * Holds the settings a service registers with and turns them into a ServiceInstance. Validate
 * gathers every rule violation and throws once with all of them. ToServiceInstance folds the
 * optional typed fields into metadata keys, which ServiceInstance's accessors then read back, and
 * maps Enabled onto IsHealthy.
 */
namespace SyleZo.Core.ServiceDiscovery;

/// <summary>
/// 服务注册配置。
/// </summary>
public record ServiceRegistration
{
    /// <summary>
    /// 服务实例唯一标识符（通常为服务名-实例ID的组合）。
    /// </summary>
    public required string ServiceId { get; init; }

    /// <summary>
    /// 服务名称（逻辑名称，用于服务发现）。
    /// </summary>
    public required string ServiceName { get; init; }

    /// <summary>
    /// 实例 IP 地址或主机名（可达的客户端访问地址）。
    /// </summary>
    public required string Address { get; init; }

    /// <summary>
    /// 服务监听端口。
    /// </summary>
    public required int Port { get; init; }

    /// <summary>
    /// gRPC 服务端口（可选，用于 gRPC 调用）。
    /// </summary>
    public int? GrpcPort { get; init; }

    /// <summary>
    /// 健康检查 URL（可选）。
    /// </summary>
    public string? HealthCheckUrl { get; init; }

    /// <summary>
    /// 服务标签（用于分类、过滤和路由）。
    /// </summary>
    public string[] Tags { get; init; } = [];

    /// <summary>
    /// 自定义元数据（键值对）。
    /// </summary>
    /// <remarks>
    /// 可用于存储版本、区域、权重等自定义属性。
    /// </remarks>
    public Dictionary<string, string> Metadata { get; init; } = new();

    /// <summary>
    /// 服务区域/数据中心。
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// 服务可用区。
    /// </summary>
    public string? Zone { get; init; }

    /// <summary>
    /// 服务权重（用于负载均衡，必须大于 0）。
    /// </summary>
    /// <remarks>
    /// 权重越高，分配到的流量越多。默认为 1。
    /// </remarks>
    public int? Weight { get; init; }

    /// <summary>
    /// 服务版本号。
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// 是否启用服务（false 时不会接收流量）。
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// 验证注册配置的完整性。
    /// </summary>
    public void Validate()
    {
        // Errors are collected instead of thrown one at a time, so a single exception reports
        // every invalid field.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(ServiceId))
            errors.Add("ServiceId 不能为空");

        if (string.IsNullOrWhiteSpace(ServiceName))
            errors.Add("ServiceName 不能为空");

        if (string.IsNullOrWhiteSpace(Address))
            errors.Add("Address 不能为空");

        // Accepts only valid TCP ports, so 0 or 70000 is rejected.
        if (Port <= 0 || Port > 65535)
            errors.Add($"Port 必须在 1-65535 范围内，当前值: {Port}");

        if (GrpcPort.HasValue && (GrpcPort.Value <= 0 || GrpcPort.Value > 65535))
            errors.Add($"GrpcPort 必须在 1-65535 范围内，当前值: {GrpcPort}");

        // An init assignment can set null over the default empty array, so this check is still
        // needed.
        if (Tags is null)
            errors.Add("Tags 不能为 null");

        if (Metadata is null)
            errors.Add("Metadata 不能为 null");

        if (Weight.HasValue && Weight.Value <= 0)
            errors.Add($"Weight 必须大于 0，当前值: {Weight}");

        if (errors.Count > 0)
        {
            // Messages are joined with "; ", for example "ServiceId 不能为空; Port 必须在 1-65535
            // 范围内，当前值: 0".
            throw Exceptions.Throw.Validation(string.Join("; ", errors));
        }
    }

    /// <summary>
    /// 转换为服务实例对象（用于转化为发现服务时的标准格式）。
    /// </summary>
    public ServiceInstance ToServiceInstance()
    {
        // Copies the metadata so the registration's own dictionary is left unchanged. Typed fields
        // set below overwrite keys of the same name: with Metadata {"weight":"5"} and Weight 3,
        // the result holds "3".
        var metadata = new Dictionary<string, string>(Metadata);

        // ServiceInstance.GetGrpcAddress looks for "grpc_port" and returns null when it is
        // missing.
        if (GrpcPort.HasValue)
            metadata["grpc_port"] = GrpcPort.Value.ToString();

        if (Weight.HasValue)
            metadata["weight"] = Weight.Value.ToString();

        if (!string.IsNullOrEmpty(Version))
            metadata["version"] = Version;

        if (!string.IsNullOrEmpty(Region))
            metadata["region"] = Region;

        if (!string.IsNullOrEmpty(Zone))
            metadata["zone"] = Zone;

        // The Tags array is passed as is, not copied. LastUpdated takes the current UTC time at
        // the moment of conversion.
        return new ServiceInstance
        {
            ServiceId = ServiceId,
            ServiceName = ServiceName,
            Address = Address,
            Port = Port,
            Tags = Tags,
            Metadata = metadata,
            IsHealthy = Enabled,
        };
    }
}
