using Microsoft.AspNetCore.SignalR;

namespace SyleZo.Core.Realtime;

/// <summary>
/// SignalR 用户标识提供器（从 JWT Claims 提取 UserId）
/// </summary>
/// <remarks>
/// 默认实现，从 <see cref="System.Security.Claims.ClaimTypes.NameIdentifier"/> 提取用户标识。
/// </remarks>
public sealed class SyleZoUserIdProvider : IUserIdProvider
{
    /// <summary>
    /// 从 HubConnectionContext 中提取用户 ID
    /// </summary>
    /// <remarks>
    /// 从 NameIdentifier Claim 提取（JWT 标准 sub 映射），
    /// 防止前端伪造 X-User-Id Header 冒充他人接收推送。
    /// </remarks>
    public string? GetUserId(HubConnectionContext connection)
        => connection.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
}
