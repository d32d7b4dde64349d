using Microsoft.AspNetCore.Builder;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// <see cref="SecurityHeadersMiddleware"/> 的构建器扩展。
/// </summary>
public static class SecurityHeadersMiddlewareExtensions
{
    /// <summary>
    /// 使用安全响应头中间件
    /// </summary>
    /// <param name="builder">应用程序构建器。</param>
    /// <returns>应用程序构建器。</returns>
    public static IApplicationBuilder UseSyleZoSecurityHeaders(this IApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Position in the pipeline matters: responses produced by components registered before
        // this call do not get these headers.
        return builder.UseMiddleware<SecurityHeadersMiddleware>();
    }
}
