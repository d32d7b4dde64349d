/*
 * Reports the state held in the shared GrpcServerHealthStatus. The result is Healthy with the
 * status details when IsHealthy is set; otherwise it is Unhealthy with LastError, or "Unknown"
 * when there is none. The check does no I/O and completes synchronously through Task.FromResult.
 * An exception while reading the status becomes an Unhealthy result carrying that exception.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace SyleZo.Core.Grpc.Health;

/// <summary>
/// gRPC服务器健康检查
/// </summary>
public class GrpcServerHealthCheck(GrpcServerHealthStatus healthStatus) : IHealthCheck
{
    #region 公共方法

    /// <summary>
    /// 检查 gRPC 服务健康状态
    /// </summary>
    /// <param name="context">健康检查上下文</param>
    /// <param name="cancellationToken">取消标记</param>
    /// <returns>健康检查结果</returns>
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // ✅ 如果 gRPC 服务已启动且未捕获异常，就认为是健康的
            if (healthStatus.IsHealthy)
            {
                // The status starts out healthy, so this branch is taken until MarkUnhealthy is
                // called.
                return Task.FromResult(HealthCheckResult.Healthy(
                    $"gRPC 服务正常运行: {healthStatus.ServiceName}",
                    healthStatus.GetDetails()
                ));
            }

            // A MarkUnhealthy call without an error text shows as "gRPC 服务不健康: Unknown".
            return Task.FromResult(HealthCheckResult.Unhealthy(
                $"gRPC 服务不健康: {healthStatus.LastError ?? "Unknown"}",
                data: healthStatus.GetDetails()
            ));
        }
        catch (Exception ex)
        {
            // Only the exception message is logged here; the full exception travels in the result.
            LogExtensions.Error<GrpcServerHealthCheck>("gRPC 健康检查异常: {Error}", ex.Message);
            return Task.FromResult(HealthCheckResult.Unhealthy("gRPC 健康检查异常", ex));
        }
    }
    #endregion
}
