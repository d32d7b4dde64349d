/*
 * Registers CORS services and turns on the CORS middleware. The first AddCorsAccessor binds the
 * app's own CorsOptions and registers CorsOptionsSetup as a configurer of the framework's
 * CorsOptions. The second adds one named policy directly. UseCorsAccessor runs when the pipeline
 * is built, after either registration.
 */
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Web.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using CorsOptions = SyleZo.Core.Web.Configuration.CorsOptions;

namespace SyleZo.Core.Web;

/// <summary>
/// CORS 处理扩展
/// </summary>
public static class CorsExtensions
{
    /// <summary>
    /// 添加 CORS 处理服务
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configure">配置 CorsOptions 选项参数</param>
    /// <returns></returns>
    public static IServiceCollection AddCorsAccessor(this IServiceCollection services, Action<CorsOptions>? configure = null)
    {
        // This makes repeated calls do nothing. services.Configure adds an IConfigureOptions for
        // the app CorsOptions, so once such a registration exists the rest of this method is
        // skipped, including any configure delegate passed on the later call.
        if (services.Any(s => s.ServiceType == typeof(Microsoft.Extensions.Options.IConfigureOptions<CorsOptions>)))
        {
            return services;
        }

        // 绑定应用程序 CorsOptions 配置节点
        services.AddConfigurableOptions<CorsOptions>();

        // 手动参数方式配置 CorsOptions 选项参数
        if (configure != null)
        {
            services.Configure(configure);
        }

        services.AddTransient<Microsoft.Extensions.Options.IConfigureOptions<Microsoft.AspNetCore.Cors.Infrastructure.CorsOptions>, Configuration.CorsOptionsSetup>();
        // CORS 跨域策略配置：https://learn.microsoft.com/zh-cn/aspnet/core/security/cors?view=aspnetcore-8.0
        services.AddCors();
        return services;
    }

    /// <summary>
    /// 注册应用程序跨域处理服务
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="policyName">跨域策略名称</param>
    /// <param name="configurePolicy">策略配置委托</param>
    public static IServiceCollection AddCorsAccessor(this IServiceCollection services, string policyName, Action<CorsPolicyBuilder> configurePolicy)
    {
        services.AddConfigurableOptions<CorsOptions>();
        // Unlike the other overload, this one does not check for an earlier registration and does
        // not register CorsOptionsSetup, so the policy comes only from configurePolicy.
        services.AddCors(options => options.AddPolicy(policyName, configurePolicy));
        return services;
    }

    /// <summary>
    /// 启用 CORS 中间件
    /// </summary>
    /// <param name="app">应用程序构建器</param>
    /// <param name="policyName">跨域策略名称</param>
    public static IApplicationBuilder UseCorsAccessor(this IApplicationBuilder app, string? policyName = null)
    {
        var corsOptions = app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<CorsOptions>>().Value;
        // An explicit name wins; only a null argument falls back to the configured PolicyName.
        return app.UseCors(policyName ?? corsOptions.PolicyName);
    }
}
