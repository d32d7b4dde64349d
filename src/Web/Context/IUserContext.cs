namespace SyleZo.Core.Web.Context;

/// <summary>
/// 用户上下文
/// </summary>
public interface IUserContext
{
    /// <summary>用户 ID</summary>
    string? UserId { get; }

    /// <summary>用户名</summary>
    string? UserName { get; }

    /// <summary>电子邮件</summary>
    string? Email { get; }

    /// <summary>角色列表</summary>
    string[] Roles { get; }

    /// <summary>权限列表</summary>
    string[] Permissions { get; }

    /// <summary>是否已认证</summary>
    bool IsAuthenticated { get; }

    /// <summary>认证类型</summary>
    string? AuthenticationType { get; }

    /// <summary>获取 Claim 值</summary>
    string? GetClaimValue(string claimType);

    /// <summary>尝试获取 Claim 值</summary>
    bool TryGetClaimValue(string claimType, out string? value);

    /// <summary>获取指定类型的 Claim 值</summary>
    T? GetClaimValue<T>(string claimType);

    /// <summary>判断是否属于某角色</summary>
    bool IsInRole(string role);

    /// <summary>是否拥有权限</summary>
    bool HasPermission(string permission);
}
