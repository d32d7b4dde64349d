namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR 分组名称约定（静态类，统一命名规范）
/// </summary>
/// <remarks>
/// 约定：
/// <list type="bullet">
///   <item><term>tenant:{tenantId}</term><description>租户级广播（按 TenantId 分组）</description></item>
///   <item><term>role:{role}</term><description>角色级广播（按角色分组）</description></item>
///   <item><term>user:{userId}</term><description>个人分组</description></item>
/// </list>
/// </remarks>
public static class RealtimeGroupNames
{
    /// <summary>租户组名称</summary>
    public static string Tenant(string tenantId) => $"tenant:{tenantId}";

    /// <summary>角色组名称</summary>
    public static string Role(string role) => $"role:{role}";

    /// <summary>个人组名称（一般推送直接使用默认的 User(userId)，此方法备用）</summary>
    public static string User(string userId) => $"user:{userId}";
}
