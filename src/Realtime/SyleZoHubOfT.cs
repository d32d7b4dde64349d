using SyleZo.Core.Logging;
using Microsoft.AspNetCore.SignalR;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR Hub 基类，提供自动 Group 管理、JWT 鉴权集成和连接生命周期日志。
/// <para>
/// 子类只需添加 Hub 方法，基类自动处理：
/// - 用户连接时自动加入 tenant:{id} 和 role:{role} 组
/// - 断开连接时自动清理组成员
/// - 预置 OnConnectedAsync / OnDisconnectedAsync 日志（含 UserId）
/// </para>
/// </summary>
/// <typeparam name="THub">Hub 类型。用于构造 IRealtimePush{THub} 以确保推送目标类型安全。</typeparam>
public abstract class SyleZoHub<THub> : Hub where THub : Hub
{
    /// <summary>
    /// Group membership goes through this push service rather than the hub's own Groups property.
    /// </summary>
    private readonly IRealtimePush<THub> _push;

    /// <summary>
    /// 构造器注入 IRealtimePush{THub}。
    /// </summary>
    protected SyleZoHub(IRealtimePush<THub> push)
    {
        _push = push;
    }

    /// <summary>
    /// 从 JWT 声明中提取的用户 ID（ClaimTypes.NameIdentifier）。
    /// </summary>
    protected string? UserId => Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

    /// <summary>
    /// 从 JWT 声明中提取的租户 ID。
    /// </summary>
    protected string? TenantId => Context.User?.FindFirst("etur:tenant_id")?.Value;

    /// <summary>
    /// 从 JWT 声明中提取的角色列表。
    /// </summary>
    protected string[] Roles => Context.User?.Claims
        .Where(c => c.Type == System.Security.Claims.ClaimTypes.Role || c.Type == "etur:role")
        .Select(c => c.Value)
        .ToArray() ?? [];

    /// <summary>
    /// 客户端连接时自动加入租户组和角色组。
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        // The placeholders are used only in the log; group handling below re-reads TenantId so
        // anonymous users and users without a tenant join no tenant group.
        var userId = UserId ?? "(anonymous)";
        var tenantId = TenantId ?? "(none)";

        Log.Information("[SignalR] 客户端连接: Hub={Hub}, ConnectionId={ConnId}, UserId={UserId}, TenantId={TenantId}",
            GetType().Name, Context.ConnectionId, userId, tenantId);

        if (!string.IsNullOrEmpty(TenantId))
        {
            await _push.AddToGroupAsync(Context.ConnectionId, GroupNameTenant(TenantId));
        }

        // Roles collects both the standard role claim and "etur:role". A role present under both
        // types is added twice, which does no harm because group membership is a set.
        foreach (var role in Roles)
        {
            await _push.AddToGroupAsync(Context.ConnectionId, GroupNameRole(role));
        }

        // The base hook runs only after the groups are joined, so a connection is never treated as
        // connected before it has joined them.
        await base.OnConnectedAsync();
    }

    /// <summary>
    /// 客户端断开时自动清理 Group 成员。
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var userId = UserId ?? "(anonymous)";

        if (exception != null)
        {
            // Only the exception message is logged; the stack trace is not.
            Log.Warning("[SignalR] 客户端异常断开: Hub={Hub}, ConnectionId={ConnId}, UserId={UserId}, Error={Error}",
                GetType().Name, Context.ConnectionId, userId, exception.Message);
        }
        else
        {
            Log.Information("[SignalR] 客户端断开: Hub={Hub}, ConnectionId={ConnId}, UserId={UserId}",
                GetType().Name, Context.ConnectionId, userId);
        }

        // Same claims as at connect, so it leaves exactly the groups it joined, provided the
        // connection's User stays the same.
        if (!string.IsNullOrEmpty(TenantId))
        {
            await _push.RemoveFromGroupAsync(Context.ConnectionId, GroupNameTenant(TenantId));
        }

        foreach (var role in Roles)
        {
            await _push.RemoveFromGroupAsync(Context.ConnectionId, GroupNameRole(role));
        }

        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// 按租户 ID 返回组名。
    /// </summary>
    public static string GroupNameTenant(string tenantId) => RealtimeGroupNames.Tenant(tenantId);

    /// <summary>
    /// 按角色返回组名。
    /// </summary>
    public static string GroupNameRole(string role) => RealtimeGroupNames.Role(role);
}
