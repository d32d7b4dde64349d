/*
 * Registers one named HttpClient for remote-service calls, plus the delegating handler and client
 * that use it. Options are bound first, from the given configuration or the default source, and
 * the optional delegate is applied after that. The resilience callback therefore reads the final
 * RemoteServiceOptions when the pipeline is built. Each outgoing request passes through the
 * delegating handler first, which rewrites the host and adds headers. It then passes through the
 * standard resilience handler, which owns timeouts and retries.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Http;
using System.Net;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;

/// <summary>
/// HttpClient 正确使用配置扩展
/// </summary>
public static class HttpClientExtensions
{
    /// <summary>远程服务 HttpClient 命名标识</summary>
    public const string HttpClientName = "SyleZo.RemoteService";

    /// <summary>
    /// 注册 SyleZo 远程服务 HttpClient
    /// </summary>
    /// <remarks>
    /// <para>提供以下能力：</para>
    /// <list type="bullet">
    /// <item><description>HttpClientFactory 管理 HttpMessageHandler 生命周期（避免端口耗尽）</description></item>
    /// <item><description>Microsoft Resilience 标准弹性管道（超时 + 重试 + 熔断 + 速率限制）</description></item>
    /// <item><description>自动透传 TraceId / TenantId / Authorization / UserId</description></item>
    /// <item><description>集成服务发现（通过 IServiceDiscovery 替换 URL host）</description></item>
    /// </list>
    /// </remarks>
    public static IServiceCollection AddSyleZoHttpClient(this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<RemoteServiceOptions>? configure = null)
    {
        if (configuration != null)
            services.AddConfigurableOptions<RemoteServiceOptions>(configuration);
        else
            services.AddConfigurableOptions<RemoteServiceOptions>();

        // Applied after the configuration binding, so values set by the delegate win over bound
        // ones.
        if (configure != null)
            services.Configure(configure);

        // The delegating handler reads the inbound request through IHttpContextAccessor to copy
        // its headers.
        services.AddHttpContextAccessor();

        // 注册带基础标头传播的 HttpClient
        // 配置 Timeout = Infinite，超时交给 Resilience 管道管理
        services.AddHttpClient(HttpClientName, client =>
            {
                // With an infinite client timeout, only the pipeline's total timeout ends a call;
                // otherwise HttpClient's 100-second default could cut in first.
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            })
            .AddHttpMessageHandler<RemoteServiceDelegatingHandler>()
            .AddStandardResilienceHandler()
            .Configure((resilience, serviceProvider) =>
            {
                // 超时与重试次数取自绑定的 RemoteServiceOptions；单次尝试超时不得超过总超时
                var remote = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<RemoteServiceOptions>>().Value;
                // Example: DefaultTimeoutSeconds = 5 gives a 5-second total budget, and any larger
                // per-attempt timeout is lowered to 5 seconds so one attempt fits inside it.
                resilience.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(remote.DefaultTimeoutSeconds);
                if (resilience.AttemptTimeout.Timeout > resilience.TotalRequestTimeout.Timeout)
                    resilience.AttemptTimeout.Timeout = resilience.TotalRequestTimeout.Timeout;
                // RetryCount = 3 allows up to four attempts in all: the first try plus three
                // retries.
                resilience.Retry.MaxRetryAttempts = remote.RetryCount;
                Log.Information("[HttpClient] 远程服务客户端已注册: Timeout={Timeout}s, Retry={Retry}",
                    remote.DefaultTimeoutSeconds,
                    remote.RetryCount);
            });

        // TryAdd keeps any handler or client implementation the application registered earlier.
        services.TryAddTransient<RemoteServiceDelegatingHandler>();
        services.TryAddTransient<IRemoteServiceClient, RemoteServiceClient>();

        return services;
    }
}
