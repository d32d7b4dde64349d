using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Http;

/// <summary>
/// HTTP 客户端远程服务配置
/// </summary>
public class RemoteServiceOptions : IConfigurableOptions, IConfigurableOptions<RemoteServiceOptions>
{
    /// <summary>
    /// No validator type is supplied for these options.
    /// </summary>
    Type? IConfigurableOptions<RemoteServiceOptions>.ValidatorType => null;

    /// <summary>配置节名称</summary>
    public const string SectionName = "RemoteService";

    /// <summary>默认请求超时时间（秒）</summary>
    public int DefaultTimeoutSeconds { get; set; } = 30;

    /// <summary>重试次数</summary>
    public int RetryCount { get; set; } = 3;

    /// <summary>是否启用服务发现（替换 URL host 为实际服务地址）</summary>
    public bool EnableServiceDiscovery { get; set; } = true;

    /// <summary>是否透传追踪头（TraceId / TenantId / Authorization）</summary>
    public bool PropagateContext { get; set; } = true;

    /// <summary>应用间调用令牌（用于 X-App-Token 头）</summary>
    public string? AppToken { get; set; }
}
