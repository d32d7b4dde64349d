/*
 * Adds ASP.NET Core health checks with SyleZo options and maps an endpoint whose body is a SyleZo
 * JSON model. Registration binds HealthCheckOptions, adds the core health check service and adds a
 * post-configure step for HealthCheckServiceOptions. Mapping plugs in WriteResponseAsync as the
 * response writer, which flattens the HealthReport into a HealthCheckResponse.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.HealthChecks.Models;
using SyleZo.Core.Serialization;

namespace SyleZo.Core.HealthChecks;

/// <summary>
/// 健康检查注册与端点映射扩展
/// </summary>
public static class HealthCheckExtensions
{
    #region 公共方法

    /// <summary>
    /// 注册 SyleZo 健康检查（绑定 HealthChecks 配置节）
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configuration">配置，为空时使用 DI 中的应用配置</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoHealthChecks(this IServiceCollection services, IConfiguration? configuration = null)
    {
        // Without a configuration argument, the options bind lazily to the IConfiguration found in
        // DI.
        if (configuration != null)
            services.AddConfigurableOptions<HealthCheckOptions>(configuration);
        else
            services.AddConfigurableOptions<HealthCheckOptions>();

        services.AddHealthChecks();
        // As an IPostConfigureOptions, it runs after every Configure action on
        // HealthCheckServiceOptions.
        services.AddSingleton<IPostConfigureOptions<HealthCheckServiceOptions>, HealthCheckServiceOptionsConfigurator>();
        return services;
    }

    /// <summary>
    /// 映射健康检查端点，以 <see cref="HealthCheckResponse"/> JSON 输出结果
    /// </summary>
    /// <param name="endpoints">路由构建器</param>
    /// <param name="pattern">端点路径，默认 /health</param>
    /// <returns>端点约定构建器</returns>
    public static IEndpointConventionBuilder MapSyleZoHealthChecks(this IEndpointRouteBuilder endpoints, string pattern = "/health")
    {
        // Fully qualified because the SyleZo HealthCheckOptions type shares the name; only the
        // writer is replaced, so the framework's status codes stay in effect, with Unhealthy
        // answered as 503.
        return endpoints.MapHealthChecks(pattern, new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
        {
            ResponseWriter = WriteResponseAsync
        });
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 将健康报告写为 HealthCheckResponse JSON
    /// </summary>
    private static Task WriteResponseAsync(HttpContext context, HealthReport report)
    {
        // Statuses become enum names, durations become milliseconds and exceptions keep only their
        // message. A check with data last_error = "down" appears as
        // entries.<name>.data.last_error.
        var response = new HealthCheckResponse
        {
            Status = report.Status.ToString(),
            TotalDurationMs = report.TotalDuration.TotalMilliseconds,
            Entries = report.Entries.ToDictionary(entry => entry.Key, entry => new HealthCheckEntryResponse
            {
                Status = entry.Value.Status.ToString(),
                Description = entry.Value.Description,
                DurationMs = entry.Value.Duration.TotalMilliseconds,
                Data = entry.Value.Data.ToDictionary(item => item.Key, item => (object?)item.Value),
                Tags = entry.Value.Tags.ToList(),
                Exception = entry.Value.Exception?.Message
            })
        };

        // The header must be set before the body write starts the response.
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(JsonSerializer.Serialize(response, JsonDefaults.Default));
    }

    #endregion
}
