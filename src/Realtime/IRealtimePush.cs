using Microsoft.AspNetCore.SignalR;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR 推送抽象
/// </summary>
/// <typeparam name="THub">Hub 类型</typeparam>
public interface IRealtimePush<THub> where THub : Hub
{
    /// <summary>推送给指定用户</summary>
    Task SendToUserAsync(string userId, string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>推送给多个用户</summary>
    Task SendToUsersAsync(IEnumerable<string> userIds, string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>推送给租户组</summary>
    Task SendToTenantAsync(string tenantId, string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>推送给角色组</summary>
    Task SendToRoleAsync(string role, string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>推送给指定组（组名原样使用）</summary>
    Task SendToGroupAsync(string groupName, string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>推送给所有连接</summary>
    Task SendToAllAsync(string method, object?[]? args = null, CancellationToken cancellationToken = default);

    /// <summary>将连接加入组</summary>
    Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default);

    /// <summary>将连接移出组</summary>
    Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default);
}
