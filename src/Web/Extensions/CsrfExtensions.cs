using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Filters;
using SyleZo.Core.Web.Security;

namespace SyleZo.Core.Web.Extensions;

/// <summary>
/// CSRF 验证服务注册扩展方法
/// </summary>
public static class CsrfExtensions
{
    /// <summary>
    /// 添加 SyleZo CSRF 验证服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置委托</param>
    /// <returns>服务集合</returns>
    /// <remarks>
    /// 使用方式：
    /// <code>
    /// builder.Services.AddSyleZoCsrf(options =>
    /// {
    ///     options.Enabled = true;
    ///     options.ExcludedPaths.Add("/api/health");
    /// });
    /// </code>
    /// </remarks>
    public static IServiceCollection AddSyleZoCsrf(
        this IServiceCollection services,
        Action<CsrfOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // 注册配置
        services.AddConfigurableOptions<CsrfOptions>();

        // 配置委托（如果提供）
        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册 CSRF 验证服务配置（需要在 AddAntiforgery 之前）
        services.AddTransient<IConfigureOptions<AntiforgeryOptions>, CsrfAntiforgeryOptionsSetup>();

        // 注册 ASP.NET Core Antiforgery 服务
        services.AddAntiforgery();

        // 注册 CSRF 服务
        services.TryAddSingleton<ICsrfTokenProvider, CsrfTokenProvider>();

        return services;
    }

    /// <summary>
    /// 添加 SyleZo CSRF 验证服务和过滤器（可选使用）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">配置委托</param>
    /// <returns>服务集合</returns>
    /// <remarks>
    /// 如果希望全局启用CSRF验证，可以注册全局过滤器：
    /// <code>
    /// builder.Services.AddSyleZoCsrfWithFilter();
    /// 
    /// builder.Services.AddControllers(options =>
    /// {
    ///     options.Filters.AddService&lt;CsrfValidationFilter&gt;();
    /// });
    /// </code>
    /// </remarks>
    public static IServiceCollection AddSyleZoCsrfWithFilter(
        this IServiceCollection services,
        Action<CsrfOptions>? configure = null)
    {
        // Also registers the filter in DI so it can be added globally with Filters.AddService; it
        // is not applied on its own.
        AddSyleZoCsrf(services, configure);

        // 注册CSRF验证过滤器
        services.AddTransient<CsrfValidationFilter>();

        return services;
    }
}
