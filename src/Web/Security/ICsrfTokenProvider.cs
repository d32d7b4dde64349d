using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Web.Security;

/// <summary>
/// CSRF令牌提供者
/// </summary>
public interface ICsrfTokenProvider
{
    /// <summary>生成新的CSRF令牌</summary>
    string GenerateToken(HttpContext httpContext);

    /// <summary>获取或生成CSRF令牌</summary>
    string GetOrGenerateToken(HttpContext httpContext);

    /// <summary>验证请求中的CSRF令牌</summary>
    Task<bool> ValidateTokenAsync(HttpContext httpContext);

    /// <summary>设置CSRF令牌到响应Cookie</summary>
    void SetTokenCookie(HttpContext httpContext, string token);

    /// <summary>从请求中获取CSRF令牌</summary>
    string? GetTokenFromRequest(HttpContext httpContext);
}
