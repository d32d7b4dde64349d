namespace SyleZo.Core.Web.Context;

/// <summary>
/// 请求上下文
/// </summary>
public interface IRequestContext
{
    /// <summary>请求追踪 ID</summary>
    string? TraceId { get; }

    /// <summary>当前用户 ID</summary>
    string? UserId { get; }

    /// <summary>多租户标识</summary>
    string? TenantId { get; }

    /// <summary>客户端 IP 地址</summary>
    string? ClientIp { get; }

    /// <summary>请求来源</summary>
    string? RequestSource { get; }

    /// <summary>请求路径</summary>
    string Path { get; }

    /// <summary>请求方法</summary>
    string Method { get; }

    /// <summary>查询参数</summary>
    string Query { get; }

    /// <summary>用户代理</summary>
    string? UserAgent { get; }

    /// <summary>来源 URL</summary>
    string? Referer { get; }
}
