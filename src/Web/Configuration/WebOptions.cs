using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// Web 配置
/// </summary>
public class WebOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "Web";

    /// <summary>是否启用统一返回结果</summary>
    public bool EnableUnifyResult { get; set; } = true;

    /// <summary>是否启用模型验证</summary>
    public bool EnableModelValidation { get; set; } = true;

    /// <summary>是否启用安全响应头</summary>
    public bool EnableSecurityHeaders { get; set; } = true;

    /// <summary>是否启用全局异常处理</summary>
    public bool EnableExceptionHandler { get; set; } = true;

    /// <summary>是否启用请求日志</summary>
    public bool EnableRequestLogging { get; set; } = true;

    /// <summary>是否启用 CSRF 防护（需调用 AddSyleZoCsrf）</summary>
    public bool EnableCsrf { get; set; }

    /// <summary>是否启用 CORS（需调用 AddCorsAccessor）</summary>
    public bool EnableCors { get; set; }

    /// <summary>是否启用 OpenAPI（需调用 AddSyleZoOpenApi）</summary>
    public bool EnableOpenApi { get; set; }
}
