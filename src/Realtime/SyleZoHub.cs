using SyleZo.Core.Logging;
using Microsoft.AspNetCore.SignalR;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR Hub 基类
/// </summary>
/// <remarks>
/// <para>所有 SignalR Hub 应继承自此类，以获得 SyleZo 框架的统一约定。</para>
/// <para>用法：</para>
/// <code>
/// public class NotificationHub : SyleZoHub
/// {
///     [HubMethodName("NotifyNewOrder")]
///     public Task BroadcastNewOrder(string orderId) => ...
/// }
/// </code>
/// </remarks>
public abstract class SyleZoHub : Hub
{
    /// <summary>
    /// 连接时的用户 ID（从 ClaimTypes.NameIdentifier 提取）
    /// </summary>
    protected string? UserId => Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

    /// <summary>
    /// 连接时的租户 ID（从 etur:tenant_id claim 提取）
    /// </summary>
    protected string? TenantId => Context.User?.FindFirst("etur:tenant_id")?.Value;

    /// <summary>
    /// 连接建立时的日志记录
    /// </summary>
    public override Task OnConnectedAsync()
    {
        // Anonymous connections are still accepted; the user id is only substituted in the log so
        // a missing NameIdentifier claim never produces a null log value.
        Log.Information("[SignalR] 客户端连接: Hub={Hub}, ConnectionId={ConnId}, UserId={UserId}",
            GetType().Name, Context.ConnectionId, UserId ?? "(anonymous)");
        return base.OnConnectedAsync();
    }

    /// <summary>
    /// 连接断开时的日志记录
    /// </summary>
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // A non-null exception means the connection dropped abnormally; only its message is
        // logged, so stack traces stay out of the warning.
        if (exception != null)
        {
            Log.Warning("[SignalR] 客户端异常断开: Hub={Hub}, ConnectionId={ConnId}, Error={Error}",
                GetType().Name, Context.ConnectionId, exception.Message);
        }
        else
        {
            Log.Information("[SignalR] 客户端断开: Hub={Hub}, ConnectionId={ConnId}",
                GetType().Name, Context.ConnectionId);
        }

        // Base implementation is still called so SignalR's own disconnect handling runs after
        // logging.
        return base.OnDisconnectedAsync(exception);
    }
}
