namespace SyleZo.Core.Exceptions;

/// <summary>
/// 友好异常基类（错误码与消息直接返回给客户端）
/// </summary>
public class AppFriendlyException(string errorCode, string message, Exception? innerException = null) : Exception(message, innerException)
{
    #region 公共属性

    /// <summary>
    /// 错误码
    /// </summary>
    public string ErrorCode { get; } = errorCode;

    /// <summary>
    /// 错误消息
    /// </summary>
    public string ErrorMessage { get; } = message;

    /// <summary>
    /// 严重程度
    /// </summary>
    public ExceptionSeverity Severity { get; set; }

    /// <summary>
    /// 异常分类
    /// </summary>
    public ExceptionCategory Category { get; set; }

    /// <summary>
    /// 发生时间（UTC）
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    /// <summary>
    /// 追踪ID
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// 租户ID
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// 客户端IP
    /// </summary>
    public string? ClientIp { get; set; }

    #endregion
}

/// <summary>
/// 业务异常
/// </summary>
public class BusinessException(string errorCode, string message, Exception? innerException = null) : AppFriendlyException(errorCode, message, innerException);

/// <summary>
/// 异常严重程度
/// </summary>
public enum ExceptionSeverity
{
    Info,
    Warning,
    Error,
    Critical,
    Low,
    Medium,
    High
}

/// <summary>
/// 异常分类
/// </summary>
public enum ExceptionCategory
{
    Business,
    Validation,
    Grpc
}
