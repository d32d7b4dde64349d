/*
 * AddSyleZoGrpc registers everything the server side needs: the two AsyncLocal accessors and the
 * interceptor as scoped services, the health status as a singleton, and a health check named
 * "grpc" that reads that status. TryAdd registrations leave any earlier registration of the same
 * service in place.
 */
using SyleZo.Core.Grpc.Context;
using SyleZo.Core.Grpc.Health;
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Grpc;

/// <summary>
/// gRPC 服务端基础设施扩展方法
/// </summary>
public static class GrpcExtensions
{
    /// <summary>
    /// 注册 gRPC 服务端基础设施
    /// <para>
    /// 自动注册上下文 AsyncLocal 访问器与服务端身份上下文拦截器，
    /// 确保跨服务调用时 TenantId、UserId、TraceId 等身份信息能够自动透明传递。
    /// </para>
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoGrpc(this IServiceCollection services)
    {
        // 注册上下文访问器（AsyncLocal，异步作用域安全）
        services.TryAddScoped<IGrpcContextAccessor, GrpcContextAccessor>();
        // Both accessors are scoped, matching the interceptor that receives them.
        services.TryAddScoped<IServerCallContextAccessor, ServerCallContextAccessor>();

        // 注册服务端拦截器（依赖 IGrpcContextAccessor，必须 Scoped）
        services.TryAddScoped<GrpcContextServerInterceptor>();

        // 注册 gRPC 服务健康状态与健康检查
        services.TryAddSingleton<GrpcServerHealthStatus>();
        // The check is constructed with the singleton GrpcServerHealthStatus, so it reports
        // whatever MarkHealthy or MarkUnhealthy last recorded.
        services.AddHealthChecks().AddCheck<GrpcServerHealthCheck>("grpc");

        Log.Information("[Grpc] gRPC 服务端基础设施已注册（上下文访问器 + 拦截器）");
        // Returns the same collection, so registrations can be chained.
        return services;
    }
}
