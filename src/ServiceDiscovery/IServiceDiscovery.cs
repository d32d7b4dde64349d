namespace SyleZo.Core.ServiceDiscovery;

/// <summary>
/// 服务发现（由应用提供实现）
/// </summary>
public interface IServiceDiscovery
{
    /// <summary>
    /// 解析服务名为基础地址（如 http://10.0.0.1:5000），无法解析时返回 null
    /// </summary>
    Task<string?> ResolveServiceAsync(string serviceName, CancellationToken cancellationToken = default);
}
