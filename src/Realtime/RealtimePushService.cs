/*
 * Wraps a SignalR hub context to send messages to users, groups or all clients of THub, and to add
 * or remove connections from groups. Tenant and role targets become group names through
 * RealtimeGroupNames. Connections must therefore have joined those same names, for example through
 * AddToGroupAsync, before messages reach them. Each method validates its string arguments and
 * returns SignalR's task without awaiting it. A null args array is sent as an empty argument list.
 */
using Microsoft.AspNetCore.SignalR;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR 推送抽象实现（封装 IHubContext）
/// </summary>
internal sealed class RealtimePushService<THub> : IRealtimePush<THub> where THub : Hub
{
    /// <summary>
    /// The hub context supplies both client proxies and group management for THub.
    /// </summary>
    private readonly IHubContext<THub> _hubContext;

    /// <summary>
    /// 构造注入 IHubContext
    /// </summary>
    public RealtimePushService(IHubContext<THub> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task SendToUserAsync(string userId, string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // userId is matched against the id produced by the registered IUserIdProvider, not against
        // a connection id.
        return _hubContext.Clients.User(userId).SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task SendToUsersAsync(IEnumerable<string> userIds, string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // Only method is validated here; the userIds sequence itself is passed through unchecked.
        return _hubContext.Clients.Users(userIds).SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task SendToTenantAsync(string tenantId, string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // Example: tenantId "t1" targets the group "tenant:t1".
        var groupName = RealtimeGroupNames.Tenant(tenantId);
        return _hubContext.Clients.Group(groupName).SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task SendToRoleAsync(string role, string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // Example: role "admin" targets the group "role:admin".
        var groupName = RealtimeGroupNames.Role(role);
        return _hubContext.Clients.Group(groupName).SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task SendToGroupAsync(string groupName, string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // The group name is used verbatim, with no prefix added.
        return _hubContext.Clients.Group(groupName).SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task SendToAllAsync(string method, object?[]? args = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        return _hubContext.Clients.All.SendCoreAsync(method, args ?? Array.Empty<object?>(), cancellationToken);
    }

    public Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        // Group membership is tracked per connection, so this needs a connection id rather than a
        // user id.
        return _hubContext.Groups.AddToGroupAsync(connectionId, groupName, cancellationToken);
    }

    public Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        return _hubContext.Groups.RemoveFromGroupAsync(connectionId, groupName, cancellationToken);
    }
}
