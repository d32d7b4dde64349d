/*
 * Copies the library's CsrfOptions onto ASP.NET Core's antiforgery options when those are first
 * resolved. It sets the header and form field names that carry the token, plus the name and flags
 * of the token cookie.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// CSRF 防伪配置设置
/// </summary>
public partial class CsrfAntiforgeryOptionsSetup : IConfigureOptions<AntiforgeryOptions>
{
    private readonly IOptions<CsrfOptions> _csrfOptions;

    /// <summary>
    /// 初始化 CSRF 防伪配置设置
    /// </summary>
    /// <param name="csrfOptions">CSRF 配置选项</param>
    public CsrfAntiforgeryOptionsSetup(IOptions<CsrfOptions> csrfOptions)
    {
        _csrfOptions = csrfOptions ?? throw new ArgumentNullException(nameof(csrfOptions));
    }

    /// <summary>
    /// 配置防伪选项
    /// </summary>
    /// <param name="options">防伪选项</param>
    public void Configure(AntiforgeryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var csrfOptions = _csrfOptions.Value;

        options.HeaderName = csrfOptions.TokenHeaderName;
        options.FormFieldName = csrfOptions.FormFieldName;
        options.Cookie.Name = csrfOptions.TokenCookieName;
        options.Cookie.HttpOnly = csrfOptions.CookieHttpOnly;
        // RequireSsl true marks the cookie Secure on every response; false marks it Secure only
        // when the request itself came over HTTPS.
        options.Cookie.SecurePolicy = csrfOptions.RequireSsl ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;
        options.Cookie.SameSite = csrfOptions.CookieSameSite;
    }
}
