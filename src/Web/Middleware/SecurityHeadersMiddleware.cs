/*
 * Adds security response headers before calling the next middleware, following
 * SecurityHeadersOptions. Each header has its own switch, and assigning through the indexer
 * overwrites any value set earlier. HSTS is only sent on HTTPS requests. Options are read once, in
 * the constructor, and defaults are used when none are registered.
 */
using SyleZo.Core.Web.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// 安全响应头中间件
/// </summary>
/// <remarks>
/// 基于 ASP.NET Core 中间件模式实现安全响应头设置。
/// 根据配置自动添加安全相关的 HTTP 响应头。
/// </remarks>
public partial class SecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;
    private readonly SyleZo.Core.Web.Configuration.SecurityHeadersOptions _options;

    public SecurityHeadersMiddleware(RequestDelegate next, IOptions<SyleZo.Core.Web.Configuration.SecurityHeadersOptions>? options = null)
    {
        _next = Ensure.NotNull(next);
        // Middleware is built once per application, so option changes after startup are not seen
        // here.
        _options = options?.Value ?? new SyleZo.Core.Web.Configuration.SecurityHeadersOptions();
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // X-Content-Type-Options
        if (_options.EnableContentTypeOptions)
        {
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        }

        // X-Frame-Options
        if (_options.EnableFrameOptions)
        {
            // FrameOption and ReferrerPolicy are written as configured, with no empty check,
            // unlike CSP and Permissions-Policy below.
            context.Response.Headers["X-Frame-Options"] = _options.FrameOption;
        }

        // X-XSS-Protection
        if (_options.EnableXssProtection)
        {
            context.Response.Headers["X-XSS-Protection"] = "1; mode=block";
        }

        // Referrer-Policy
        if (_options.EnableReferrerPolicy)
        {
            context.Response.Headers["Referrer-Policy"] = _options.ReferrerPolicy;
        }

        // Content-Security-Policy
        if (_options.EnableContentSecurityPolicy && !string.IsNullOrEmpty(_options.ContentSecurityPolicy))
        {
            // An empty policy string skips the header even when it is enabled.
            context.Response.Headers["Content-Security-Policy"] = _options.ContentSecurityPolicy;
        }

        // Permissions-Policy
        if (_options.EnablePermissionsPolicy && !string.IsNullOrEmpty(_options.PermissionsPolicy))
        {
            context.Response.Headers["Permissions-Policy"] = _options.PermissionsPolicy;
        }

        // Strict-Transport-Security (仅 HTTPS)
        if (_options.EnableHsts && context.Request.IsHttps)
        {
            // Example: HstsMaxAge 31536000 with both flags on gives "max-age=31536000;
            // includeSubDomains; preload".
            var hstsValue = $"max-age={_options.HstsMaxAge}";
            if (_options.HstsIncludeSubDomains)
            {
                hstsValue += "; includeSubDomains";
            }
            if (_options.HstsPreload)
            {
                hstsValue += "; preload";
            }
            context.Response.Headers["Strict-Transport-Security"] = hstsValue;
        }

        // The headers are set before _next because headers become read-only once downstream code
        // starts the response.
        await _next(context);
    }
}
