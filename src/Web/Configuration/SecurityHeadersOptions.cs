using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// 安全响应头配置
/// </summary>
public class SecurityHeadersOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "SecurityHeaders";

    /// <summary>启用 X-Content-Type-Options</summary>
    public bool EnableContentTypeOptions { get; set; } = true;

    /// <summary>启用 X-Frame-Options</summary>
    public bool EnableFrameOptions { get; set; } = true;

    /// <summary>X-Frame-Options 值</summary>
    public string FrameOption { get; set; } = "DENY";

    /// <summary>启用 X-XSS-Protection</summary>
    public bool EnableXssProtection { get; set; } = true;

    /// <summary>启用 Referrer-Policy</summary>
    public bool EnableReferrerPolicy { get; set; } = true;

    /// <summary>Referrer-Policy 值</summary>
    public string ReferrerPolicy { get; set; } = "strict-origin-when-cross-origin";

    /// <summary>启用 Content-Security-Policy</summary>
    public bool EnableContentSecurityPolicy { get; set; }

    /// <summary>Content-Security-Policy 值</summary>
    public string? ContentSecurityPolicy { get; set; }

    /// <summary>启用 Permissions-Policy</summary>
    public bool EnablePermissionsPolicy { get; set; }

    /// <summary>Permissions-Policy 值</summary>
    public string? PermissionsPolicy { get; set; }

    /// <summary>启用 HSTS（仅 HTTPS）</summary>
    public bool EnableHsts { get; set; } = true;

    /// <summary>HSTS max-age（秒）</summary>
    public int HstsMaxAge { get; set; } = 31536000;

    /// <summary>HSTS 包含子域名</summary>
    public bool HstsIncludeSubDomains { get; set; } = true;

    /// <summary>HSTS preload</summary>
    public bool HstsPreload { get; set; }
}
