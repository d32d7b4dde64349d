namespace SyleZo.Core.Http;

/// <summary>
/// 请求上下文信息（供领域层读取身份与请求头）
/// </summary>
public interface IRequestContextInfo
{
    /// <summary>
    /// 用户ID
    /// </summary>
    string? UserId { get; }

    /// <summary>
    /// 租户ID
    /// </summary>
    string? TenantId { get; }

    /// <summary>
    /// 获取请求头值
    /// </summary>
    string? GetHeader(string key);
}
