/*
 * Supplies the current request's client IP to code without its own HttpContext, by reading the
 * ambient context from the accessor and delegating to IpHelper.
 */
using SyleZo.Core.Http;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Web.Utils;

/// <summary>
/// 基于 HttpContext 的客户端IP提供器
/// </summary>
public class HttpContextClientIpProvider : IClientIpProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextClientIpProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <inheritdoc/>
    public string? GetClientIp()
    {
        var context = _httpContextAccessor.HttpContext;
        // Outside a request the accessor has no context, so null is returned rather than calling
        // IpHelper, which throws on null.
        return context == null ? null : IpHelper.GetClientIpAddress(context);
    }
}
