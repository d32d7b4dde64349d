/*
 * Registers ExceptionMiddleware through an IApplicationBuilder extension, so it only catches
 * exceptions from middleware added after this call.
 */
using Microsoft.AspNetCore.Builder;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// 异常处理中间件扩展
/// </summary>
public static class ExceptionMiddlewareExtensions
{
    /// <summary>
    /// 使用 SyleZo 框架的全局异常处理中间件
    /// </summary>
    public static IApplicationBuilder UseSyleZoExceptionHandler(this IApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder.UseMiddleware<ExceptionMiddleware>();
    }
}
