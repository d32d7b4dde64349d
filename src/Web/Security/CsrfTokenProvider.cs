/*
 * Wraps ASP.NET Core's IAntiforgery to issue, read and validate CSRF tokens, taking cookie, header
 * and form names from CsrfOptions. Both generate methods create and store the token pair on the
 * current context. ValidateTokenAsync turns a failed check into false. SetTokenCookie and
 * GetTokenFromRequest move a request token between its own cookie and the incoming request.
 */
using SyleZo.Core.Web.Configuration;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Security;

/// <summary>
/// CSRF令牌提供者实现（基于 ASP.NET Core Antiforgery）
/// </summary>
public partial class CsrfTokenProvider : ICsrfTokenProvider
{
    private readonly IAntiforgery _antiforgery;
    private readonly CsrfOptions _options;

    public CsrfTokenProvider(
        IAntiforgery antiforgery,
        IOptions<CsrfOptions> options)
    {
        _antiforgery = antiforgery ?? throw new ArgumentNullException(nameof(antiforgery));
        // Options are read once here, so later changes to CsrfOptions are not seen by this
        // instance.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 生成新的CSRF令牌
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public string GenerateToken(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // GetAndStoreTokens also writes the antiforgery cookie to the response, so this must run
        // before the response starts; a null request token becomes an empty string.
        var tokens = _antiforgery.GetAndStoreTokens(httpContext);
        return tokens.RequestToken ?? string.Empty;
    }

    /// <summary>
    /// 获取或生成CSRF令牌
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public string GetOrGenerateToken(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        var tokens = _antiforgery.GetAndStoreTokens(httpContext);
        // If the request token is null, GenerateToken calls GetAndStoreTokens a second time and
        // returns an empty string if that is null too, so the result is never null.
        return tokens.RequestToken ?? GenerateToken(httpContext);
    }

    /// <summary>
    /// 验证请求中的CSRF令牌
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public async Task<bool> ValidateTokenAsync(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        try
        {
            await _antiforgery.ValidateRequestAsync(httpContext);
            return true;
        }
        catch (AntiforgeryValidationException)
        {
            // Only validation failures map to false; other exceptions from ValidateRequestAsync
            // still propagate.
            return false;
        }
    }

    /// <summary>
    /// 设置CSRF令牌到响应Cookie
    /// </summary>
    /// <param name="httpContext"></param>
    /// <param name="token"></param>
    public void SetTokenCookie(HttpContext httpContext, string token)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        if (string.IsNullOrEmpty(token))
        {
            return;
        }

        // Secure is set by RequireSsl or by an HTTPS request. Expires is absolute: a
        // TokenExpirationMinutes of 30 sets it 30 minutes from now in UTC. Path "/" sends the
        // cookie with every path.
        var cookieOptions = new Microsoft.AspNetCore.Http.CookieOptions
        {
            HttpOnly = _options.CookieHttpOnly,
            Secure = _options.RequireSsl || httpContext.Request.IsHttps,
            SameSite = _options.CookieSameSite,
            Expires = DateTimeOffset.UtcNow.AddMinutes(_options.TokenExpirationMinutes),
            Path = "/"
        };

        httpContext.Response.Cookies.Append(_options.TokenCookieName, token, cookieOptions);
    }

    /// <summary>
    /// 从请求中获取CSRF令牌
    /// </summary>
    /// <param name="httpContext"></param>
    /// <returns></returns>
    public string? GetTokenFromRequest(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        var request = httpContext.Request;

        // 1. 优先从请求头获取
        var tokenFromHeader = request.Headers[_options.TokenHeaderName].FirstOrDefault();
        if (string.IsNullOrEmpty(tokenFromHeader) == false)
        {
            return tokenFromHeader;
        }

        // 2. 从Cookie获取
        var tokenFromCookie = request.Cookies[_options.TokenCookieName];
        if (string.IsNullOrEmpty(tokenFromCookie) == false)
        {
            return tokenFromCookie;
        }

        // 3. 从表单获取
        if (request.HasFormContentType)
        {
            // Form is read only for form content types, because reading Form on other bodies
            // throws.
            var tokenFromForm = request.Form[_options.FormFieldName].FirstOrDefault();
            if (string.IsNullOrEmpty(tokenFromForm) == false)
            {
                return tokenFromForm;
            }
        }

        return null;
    }
}
