using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// CORS 配置
/// </summary>
public class CorsOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "Cors";

    /// <summary>策略名称</summary>
    public string PolicyName { get; set; } = "SyleZo.Cors";

    /// <summary>允许的来源（为空时允许所有来源，但启用凭证时不允许任何来源）</summary>
    public string[] WithOrigins { get; set; } = [];

    /// <summary>允许的请求头（为空时允许所有）</summary>
    public string[] WithHeaders { get; set; } = [];

    /// <summary>允许的请求方法（为空时允许所有）</summary>
    public string[] WithMethods { get; set; } = [];

    /// <summary>暴露的响应头</summary>
    public string[] WithExposedHeaders { get; set; } = [];

    /// <summary>是否暴露固定客户端令牌相关头</summary>
    public bool FixedClientToken { get; set; }

    /// <summary>是否允许凭证</summary>
    public bool AllowCredentials { get; set; }

    /// <summary>是否支持 SignalR 请求头</summary>
    public bool SignalRSupport { get; set; }

    /// <summary>预检请求缓存时间（秒），0 表示不设置</summary>
    public int PreflightMaxAge { get; set; }
}
