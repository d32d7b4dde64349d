/*
 * Exposes per-request facts such as trace id, user id, tenant, client IP and request-line data,
 * read live from the HttpContext captured at construction. Most values come straight from the
 * request or its claims. Tenant, source and client IP are taken from HttpContext.Items entries
 * when present. The constructor throws when no request is in progress.
 */
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Web.Context;

/// <summary>
/// 请求上下文实现类
/// </summary>
public class RequestContext : IRequestContext
{
    private readonly HttpContext _httpContext;

    /// <summary>
    /// 初始化请求上下文
    /// </summary>
    /// <param name="httpContextAccessor">HTTP 上下文访问器</param>
    public RequestContext(IHttpContextAccessor httpContextAccessor)
    {
        ArgumentNullException.ThrowIfNull(httpContextAccessor);
        // Resolving this service outside a request, such as on a background thread, fails here
        // instead of yielding a context full of null values.
        _httpContext = httpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is not available. Ensure this is called within a valid HTTP request scope.");
    }

    /// <summary>
    /// 请求追踪 ID
    /// </summary>
    public string? TraceId => _httpContext.TraceIdentifier;

    /// <summary>
    /// 当前用户 ID
    /// </summary>
    public string? UserId
    {
        get
        {
            // Claims are tried in the order NameIdentifier, sub, uid. The Items entry named UserId
            // is used only if that chain gives null or an empty string, so a token carrying sub=7
            // wins over Items[UserId]=9. An empty NameIdentifier value stops the chain and also
            // falls through to Items.
            var claimUserId = _httpContext.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                ?? _httpContext.User?.FindFirst("sub")?.Value
                ?? _httpContext.User?.FindFirst("uid")?.Value;
            if (string.IsNullOrEmpty(claimUserId) && _httpContext.Items.TryGetValue("UserId", out var userId))
            {
                claimUserId = userId?.ToString();
            }
            return claimUserId;
        }
    }

    /// <summary>
    /// 多租户标识
    /// </summary>
    public string? TenantId => _httpContext.Items.TryGetValue("TenantId", out var tenantId) ? tenantId?.ToString() : null;

    /// <summary>
    /// 客户端 IP 地址
    /// </summary>
    public string? ClientIp => _httpContext.Items.TryGetValue("ClientIp", out var ip) ? ip?.ToString() : Utils.IpHelper.GetClientIpAddress(_httpContext);

    /// <summary>
    /// 请求来源
    /// </summary>
    public string? RequestSource => _httpContext.Items.TryGetValue("RequestSource", out var source) ? source?.ToString() : null;

    /// <summary>
    /// 请求路径
    /// </summary>
    public string Path => _httpContext.Request.Path.Value ?? "/";

    /// <summary>
    /// 请求方法
    /// </summary>
    public string Method => _httpContext.Request.Method;

    /// <summary>
    /// 查询参数
    /// </summary>
    public string Query => _httpContext.Request.QueryString.Value ?? string.Empty;

    /// <summary>
    /// 用户代理
    /// </summary>
    public string? UserAgent => _httpContext.Request.Headers.UserAgent.FirstOrDefault();

    /// <summary>
    /// 来源 URL
    /// </summary>
    public string? Referer => _httpContext.Request.Headers.Referer.FirstOrDefault();
}
