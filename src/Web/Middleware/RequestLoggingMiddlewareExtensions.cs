/*
 * Registers RequestLoggingMiddleware through an IApplicationBuilder extension, so it only times
 * and logs what runs after it in the pipeline.
 */
using Microsoft.AspNetCore.Builder;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// 请求日志记录中间件扩展
/// </summary>
public static class RequestLoggingMiddlewareExtensions
{
    /// <summary>
    /// 使用 SyleZo 框架的请求日志记录中间件
    /// </summary>
    public static IApplicationBuilder UseSyleZoRequestLogging(this IApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder.UseMiddleware<RequestLoggingMiddleware>();
    }
}
