namespace SyleZo.Core.Http;

/// <summary>
/// 跨服务透传的请求上下文
/// </summary>
public class RequestContext
{
    /// <summary>Authorization 头（含 Bearer 前缀）</summary>
    public string? Authorization { get; set; }

    /// <summary>服务间认证Token</summary>
    public string? AppToken { get; set; }

    /// <summary>追踪ID</summary>
    public string? TraceId { get; set; }

    /// <summary>请求ID</summary>
    public string? RequestId { get; set; }

    /// <summary>关联ID</summary>
    public string? CorrelationId { get; set; }

    /// <summary>租户ID</summary>
    public Guid? TenantId { get; set; }

    /// <summary>用户ID</summary>
    public Guid? UserId { get; set; }

    /// <summary>调用方服务标识</summary>
    public string? CallerService { get; set; }

    /// <summary>客户端IP</summary>
    public string? ClientIp { get; set; }

    /// <summary>真实IP（ClientIp 缺失时使用）</summary>
    public string? RealIp { get; set; }

    /// <summary>Accept-Language</summary>
    public string? AcceptLanguage { get; set; }

    /// <summary>设备ID</summary>
    public string? DeviceId { get; set; }

    /// <summary>平台类型</summary>
    public string? Platform { get; set; }

    /// <summary>客户端版本</summary>
    public string? ClientVersion { get; set; }

    /// <summary>自定义头</summary>
    public Dictionary<string, string> CustomHeaders { get; set; } = new();
}
