using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// 请求日志配置
/// </summary>
public class RequestLoggingOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "RequestLogging";

    /// <summary>排除的路径（含其子路径）</summary>
    public string[] ExcludedPaths { get; set; } = ["/health"];

    /// <summary>不记录请求/响应体的内容类型</summary>
    public string[] ExcludedContentTypes { get; set; } = ["multipart/form-data", "application/octet-stream"];

    /// <summary>记录请求体</summary>
    public bool LogRequestBody { get; set; } = true;

    /// <summary>记录响应体</summary>
    public bool LogResponseBody { get; set; }

    /// <summary>请求/响应体最大记录长度</summary>
    public int MaxBodyLength { get; set; } = 4096;

    /// <summary>启用敏感数据掩码</summary>
    public bool EnableSensitiveDataFiltering { get; set; } = true;

    /// <summary>敏感字段</summary>
    public string[] SensitiveFields { get; set; } = ["password", "token", "secret"];

    /// <summary>掩码文本</summary>
    public string SensitiveDataMask { get; set; } = "***";

    /// <summary>敏感请求头</summary>
    public string[] SensitiveHeaders { get; set; } = ["Authorization", "Cookie"];

    /// <summary>记录查询参数</summary>
    public bool LogQueryParameters { get; set; } = true;

    /// <summary>记录时间戳</summary>
    public bool LogTimestamp { get; set; } = true;

    /// <summary>记录请求ID</summary>
    public bool LogRequestId { get; set; } = true;

    /// <summary>记录客户端IP</summary>
    public bool LogClientIp { get; set; } = true;

    /// <summary>记录 User-Agent</summary>
    public bool LogUserAgent { get; set; } = true;

    /// <summary>记录请求头</summary>
    public bool LogHeaders { get; set; }

    /// <summary>记录异常详情</summary>
    public bool LogExceptionDetails { get; set; } = true;

    /// <summary>慢请求阈值（毫秒），0 表示不判断</summary>
    public int SlowRequestThreshold { get; set; } = 3000;
}
