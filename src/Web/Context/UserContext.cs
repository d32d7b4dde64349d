/*
 * Reads the current user's identity from the request's ClaimsPrincipal, captured once in the
 * constructor. It answers id, name, email, role, permission and authentication questions from the
 * claims. Unlike RequestContext it tolerates a missing HttpContext: every property then yields
 * null, an empty array or false. Named properties fall back across standard and short claim names
 * through GetClaimValue, and HasPermission checks the permission claims gathered by Permissions.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace SyleZo.Core.Web.Context;

/// <summary>
/// 用户上下文实现类
/// </summary>
public class UserContext : IUserContext
{
    private readonly HttpContext? _httpContext;
    private readonly ClaimsPrincipal? _user;

    /// <summary>
    /// 初始化用户上下文
    /// </summary>
    /// <param name="httpContextAccessor">HTTP 上下文访问器</param>
    public UserContext(IHttpContextAccessor httpContextAccessor)
    {
        ArgumentNullException.ThrowIfNull(httpContextAccessor);
        _httpContext = httpContextAccessor.HttpContext;
        // The principal is captured now, so a user assigned to the HttpContext later in the
        // pipeline is not seen by this instance.
        _user = _httpContext?.User;
    }

    /// <summary>
    /// 用户 ID
    /// </summary>
    public string? UserId => GetClaimValue(ClaimTypes.NameIdentifier) ??
                             GetClaimValue("sub") ??
                             GetClaimValue("uid");
    /// <summary>
    /// 用户名
    /// </summary>
    public string? UserName => GetClaimValue(ClaimTypes.Name) ??
                               GetClaimValue("name") ??
                               GetClaimValue("username");
    /// <summary>
    /// 电子邮件
    /// </summary>
    public string? Email => GetClaimValue(ClaimTypes.Email) ?? GetClaimValue("email");
    /// <summary>
    /// 角色列表
    /// </summary>
    public string[] Roles => _user?.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray() ?? Array.Empty<string>();
    /// <summary>
    /// 权限列表
    /// </summary>
    public string[] Permissions => _user?.FindAll("permission").Select(c => c.Value).ToArray() ?? Array.Empty<string>();
    /// <summary>
    /// 是否已认证
    /// </summary>
    public bool IsAuthenticated => _user?.Identity?.IsAuthenticated == true;
    /// <summary>
    /// 认证类型
    /// </summary>
    public string? AuthenticationType => _user?.Identity?.AuthenticationType;
    /// <summary>
    /// 获取 Claim 值
    /// </summary>
    /// <param name="claimType">Claim 类型</param>
    /// <returns>Claim 值</returns>
    public string? GetClaimValue(string claimType)
    {
        // A null or whitespace claim type throws rather than returning null; a missing user or
        // claim returns null, and only the first matching claim is used.
        ArgumentException.ThrowIfNullOrWhiteSpace(claimType);
        return _user?.FindFirst(claimType)?.Value;
    }
    /// <summary>
    /// 尝试获取 Claim 值
    /// </summary>
    /// <param name="claimType">Claim 类型</param>
    /// <param name="value">输出值</param>
    /// <returns>是否成功</returns>
    public bool TryGetClaimValue(string claimType, out string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimType);
        value = _user?.FindFirst(claimType)?.Value;
        // A claim present with an empty value still counts as found, since only null means absent.
        return value != null;
    }

    /// <summary>
    /// 获取指定类型的 Claim 值
    /// </summary>
    /// <typeparam name="T">目标类型</typeparam>
    /// <param name="claimType">Claim 类型</param>
    /// <returns>转换后的值（转换失败返回 default）</returns>
    public T? GetClaimValue<T>(string claimType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimType);
        var value = GetClaimValue(claimType);
        if (value == null) return default;

        try
        {
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            // Types without a string converter skip conversion and return default without any log
            // entry.
            if (converter != null && converter.CanConvertFrom(typeof(string)))
            {
                // Conversion uses invariant culture, so a claim "42" with T int gives 42, while
                // "abc" throws inside ConvertFromString, is logged as a warning and ends as
                // default(int), 0.
                return (T?)converter.ConvertFromString(null, System.Globalization.CultureInfo.InvariantCulture, value);
            }
        }
        catch (Exception ex)
        {
            Logging.Log.Warning("[UserContext] Claim 类型转换失败: ClaimType={ClaimType}, TargetType={TargetType}, Value={Value}, Error={Error}",
                claimType, typeof(T).Name, value, ex.Message);
        }

        return default;
    }

    /// <summary>
    /// 判断是否属于某角色
    /// </summary>
    /// <param name="role">角色名称</param>
    /// <returns>是否属于该角色</returns>
    public bool IsInRole(string role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        // Delegates to ClaimsPrincipal.IsInRole, which checks each identity's own role claim type;
        // false when there is no user.
        return _user?.IsInRole(role) ?? false;
    }
    /// <summary>
    /// 是否拥有权限
    /// </summary>
    /// <param name="permission">权限代码</param>
    /// <returns>是否拥有权限</returns>
    public bool HasPermission(string permission)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(permission);
        // Matching uses the default string comparison and is case-sensitive, so a claim read:users
        // does not satisfy Read:Users.
        return Permissions.Contains(permission);
    }
}
