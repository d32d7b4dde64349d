/*
 * Guards state-changing requests against cross-site request forgery. InvokeAsync first checks the
 * global Enabled switch. It then applies ShouldSkipValidation's exemptions (HTTP method, path
 * pattern, endpoint attribute), and only after those asks the injected token provider to validate.
 * A valid token or any exemption passes the request to the next middleware; a failed check ends
 * the pipeline with a 403 JSON body from HandleCsrfFailureAsync. SkipCsrfValidationAttribute marks
 * endpoints for the attribute exemption, and UseSyleZoCsrf adds the middleware to the pipeline.
 */
using System.Text.Json;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// CSRF防护中间件。
/// 对非安全HTTP方法（POST/PUT/DELETE/PATCH）进行Token验证，
/// 防止跨站请求伪造攻击。
/// </summary>
public class CsrfMiddleware
{
    private readonly RequestDelegate _next;
    private readonly CsrfOptions _options;
    private readonly ICsrfTokenProvider _tokenProvider;

    /// <summary>
    /// 初始化CSRF中间件实例。
    /// </summary>
    /// <param name="next">下一个中间件委托。</param>
    /// <param name="tokenProvider">CSRF Token提供者。</param>
    /// <param name="options">CSRF配置选项。</param>
    public CsrfMiddleware(
        RequestDelegate next,
        ICsrfTokenProvider tokenProvider,
        IOptions<CsrfOptions>? options = null)
    {
        _next = Ensure.NotNull(next);
        _tokenProvider = Ensure.NotNull(tokenProvider);
        // Without an options registration a default CsrfOptions instance is used, so the
        // middleware still runs on those defaults.
        _options = options?.Value ?? new CsrfOptions();
    }

    /// <summary>
    /// 执行中间件逻辑。
    /// </summary>
    /// <param name="context">HTTP上下文。</param>
    /// <returns>表示异步操作的任务。</returns>
    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!_options.Enabled)
        {
            await _next(context);
            return;
        }

        // Exemptions are checked before the token provider, so exempt requests are never passed to
        // token validation and cannot fail it.
        if (ShouldSkipValidation(context))
        {
            await _next(context);
            return;
        }

        var isValid = await _tokenProvider.ValidateTokenAsync(context);
        if (isValid)
        {
            await _next(context);
            return;
        }

        // On failure _next is not called, so no later middleware or endpoint sees the request.
        await HandleCsrfFailureAsync(context);
    }

    /// <summary>
    /// 判断是否应跳过CSRF验证。
    /// </summary>
    /// <param name="context">HTTP上下文。</param>
    /// <returns>true表示跳过验证；false表示执行验证。</returns>
    private bool ShouldSkipValidation(HttpContext context)
    {
        var request = context.Request;

        // 1. 配置的HTTP方法（如GET/HEAD/OPTIONS/TRACE等安全方法）豁免
        if (_options.ExcludedHttpMethods.Contains(request.Method, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // 2. 路径白名单匹配
        var requestPath = request.Path.Value ?? string.Empty;
        // Any single matching pattern exempts the request; with no patterns configured this step
        // never skips.
        foreach (var excludedPath in _options.ExcludedPaths)
        {
            if (IsPathMatch(requestPath, excludedPath))
            {
                return true;
            }
        }

        // 3. Controller/Action级别通过[SkipCsrfValidation]标记
        var endpoint = context.GetEndpoint();
        // The endpoint is only set once routing middleware has run. If this middleware sits before
        // routing, the lookup yields null and the attribute is never seen.
        if (endpoint?.Metadata.GetMetadata<SkipCsrfValidationAttribute>() is not null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 检查请求路径是否匹配排除模式。
    /// 支持精确匹配和前缀匹配（末尾带*表示前缀匹配）。
    /// </summary>
    /// <param name="requestPath">请求路径。</param>
    /// <param name="pattern">排除模式。</param>
    /// <returns>true表示匹配；false表示不匹配。</returns>
    private static bool IsPathMatch(string requestPath, string pattern)
    {
        // 末尾带*表示前缀匹配
        if (pattern.EndsWith('*'))
        {
            // Strips the trailing star, so "/hooks*" becomes "/hooks" and matches "/hooks",
            // "/hooksx" and "/HOOKS/a". A bare "*" becomes an empty prefix that matches every
            // path. Without a star, "/api" matches "/api" and "/api/users" but not "/apix".
            var prefix = pattern[..^1];
            return requestPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // 精确匹配（忽略大小写）或路径前缀匹配（如/api匹配/api/users）
        return requestPath.Equals(pattern, StringComparison.OrdinalIgnoreCase)
               || requestPath.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 处理CSRF验证失败。
    /// 返回403 Forbidden和标准JSON错误响应。
    /// </summary>
    /// <param name="context">HTTP上下文。</param>
    /// <returns>表示异步操作的任务。</returns>
    private static async Task HandleCsrfFailureAsync(HttpContext context)
    {
        var response = context.Response;
        // Status and content type are set before writing, because writing the body starts the
        // response and headers cannot change after that.
        response.StatusCode = StatusCodes.Status403Forbidden;
        response.ContentType = "application/json; charset=utf-8";

        // The body carries a fixed error code that clients can branch on, plus the request's trace
        // identifier for matching server logs.
        var errorResponse = new
        {
            success = false,
            code = "CSRF_TOKEN_INVALID",
            message = "CSRF Token验证失败，请刷新页面重试",
            traceId = context.TraceIdentifier,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await response.WriteAsJsonAsync(errorResponse);
    }
}

/// <summary>
/// [SkipCsrfValidation]特性。
/// 标记Controller或Action以跳过CSRF验证。
/// 适用于无需CSRF保护的端点（如Webhook回调）。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class SkipCsrfValidationAttribute : Attribute
{
}

/// <summary>
/// CSRF中间件扩展方法。
/// 提供便捷的中间件注册方法。
/// </summary>
public static class CsrfMiddlewareExtensions
{
    /// <summary>
    /// 使用ETure CSRF防护中间件。
    /// 对非安全HTTP方法进行CSRF Token验证。
    /// </summary>
    /// <param name="builder">应用程序构建器。</param>
    /// <returns>应用程序构建器。</returns>
    public static IApplicationBuilder UseSyleZoCsrf(this IApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // UseMiddleware builds the middleware from DI, so ICsrfTokenProvider must be registered or
        // creation fails. IOptions<CsrfOptions> may be absent because the constructor gives it a
        // default.
        return builder.UseMiddleware<CsrfMiddleware>();
    }
}
