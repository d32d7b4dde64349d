using Microsoft.AspNetCore.Http;
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// CSRF 配置
/// </summary>
public class CsrfOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "Csrf";

    /// <summary>是否启用</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>排除的路径（末尾 * 表示前缀匹配）</summary>
    public List<string> ExcludedPaths { get; set; } = [];

    /// <summary>排除的 HTTP 方法</summary>
    public string[] ExcludedHttpMethods { get; set; } = ["GET", "HEAD", "OPTIONS", "TRACE"];

    /// <summary>令牌请求头名称</summary>
    public string TokenHeaderName { get; set; } = "X-CSRF-TOKEN";

    /// <summary>表单字段名称</summary>
    public string FormFieldName { get; set; } = "__RequestVerificationToken";

    /// <summary>令牌 Cookie 名称</summary>
    public string TokenCookieName { get; set; } = "XSRF-TOKEN";

    /// <summary>Cookie 是否 HttpOnly</summary>
    public bool CookieHttpOnly { get; set; } = true;

    /// <summary>是否要求 HTTPS</summary>
    public bool RequireSsl { get; set; }

    /// <summary>Cookie SameSite 模式</summary>
    public SameSiteMode CookieSameSite { get; set; } = SameSiteMode.Strict;

    /// <summary>令牌过期时间（分钟）</summary>
    public int TokenExpirationMinutes { get; set; } = 60;
}
