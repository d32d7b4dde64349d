/*
 * Represents a failed gRPC client call as a BusinessException that carries the service, the
 * method, the status code and a GrpcErrorSeverity. The status code decides two things: the base
 * error code, such as "GRPC_NOT_FOUND", and the default severity, through GetSeverity. The
 * severity is translated onto the base ExceptionSeverity, and Category is always Grpc. Callers
 * then ask ShouldBlock, which depends on severity, and IsRetryable, which depends on the status
 * code. FromRpcException and the short constructor fill in "Unknown" for names that are not
 * supplied.
 */
using Grpc.Core;

namespace SyleZo.Core.Grpc.Exceptions;

using SyleZo.Core.Exceptions;

/// <summary>
/// Grpc客户端异常
/// </summary>
public class GrpcClientException : BusinessException
{
    /// <summary>
    /// ServiceName
    /// </summary>
    public string ServiceName { get; }

    /// <summary>
    /// MethodName
    /// </summary>
    public string MethodName { get; }

    /// <summary>
    /// StatusCode
    /// </summary>
    public StatusCode StatusCode { get; }

    /// <summary>
    /// Severity
    /// </summary>
    public GrpcErrorSeverity GrpcSeverity { get; }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="serviceName">serviceName</param>
    /// <param name="methodName">methodName</param>
    /// <param name="statusCode">StatusCode</param>
    /// <param name="severity">Severity</param>
    /// <param name="message">Message</param>
    /// <param name="inner">Inner</param>
    public GrpcClientException(
        string serviceName,
        string methodName,
        StatusCode statusCode,
        GrpcErrorSeverity severity,
        string message,
        Exception? inner = null)
        : base(MapStatusCodeToErrorCode(statusCode), message, inner)
    {
        // At this point the base constructor already holds the code from MapStatusCodeToErrorCode.
        // That mapping has no case for OK, so OK, like any unlisted code, becomes "GRPC_INTERNAL".
        ServiceName = serviceName;
        MethodName = methodName;
        StatusCode = statusCode;
        GrpcSeverity = severity;

        // 根据严重程度映射到 Severity/Category
        Severity = severity switch
        {
            GrpcErrorSeverity.Low => ExceptionSeverity.Low,
            GrpcErrorSeverity.Medium => ExceptionSeverity.Medium,
            GrpcErrorSeverity.High => ExceptionSeverity.High,
            GrpcErrorSeverity.Critical => ExceptionSeverity.Critical,
            _ => ExceptionSeverity.Medium
        };
        // Fixed for this type, whatever the status code.
        Category = ExceptionCategory.Grpc;
    }

    /// <summary>
    /// 从 gRPC 状态码创建异常（简化版）
    /// </summary>
    /// <param name="statusCode">StatusCode</param>
    /// <param name="message">Message</param>
    public GrpcClientException(
        StatusCode statusCode,
        string message)
        : this("Unknown", "Unknown", statusCode, DetermineSeverity(statusCode), message)
    {
    }

    /// <summary>
    /// 从 RpcException 创建异常
    /// </summary>
    public static GrpcClientException FromRpcException(
        RpcException rpcEx,
        string? serviceName = null,
        string? methodName = null)
    {
        // Severity always comes from the status code here. For example, Unavailable gives High, so
        // ShouldBlock and IsRetryable both return true.
        var severity = DetermineSeverity(rpcEx.StatusCode);
        // The RpcException is kept as the inner exception. A null Status.Detail becomes "gRPC
        // error", while an empty detail passes through unchanged.
        return new GrpcClientException(
            serviceName ?? "Unknown",
            methodName ?? "Unknown",
            rpcEx.StatusCode,
            severity,
            rpcEx.Status.Detail ?? "gRPC error",
            rpcEx);
    }

    /// <summary>
    /// 判断是否应该阻断当前请求（根据严重程度）
    /// </summary>
    public bool ShouldBlock()
    {
        // Compares the underlying values of GrpcErrorSeverity against High.
        return GrpcSeverity >= GrpcErrorSeverity.High;
    }

    /// <summary>
    /// 判断是否可以重试
    /// </summary>
    public bool IsRetryable()
    {
        // Repeats the table in IsRetryableFor, so a change to one list has to be made in the
        // other. For example, DeadlineExceeded returns true and Internal returns false.
        return StatusCode switch
        {
            StatusCode.Unavailable => true,      // 服务不可用 - 可重试
            StatusCode.DeadlineExceeded => true, // 超时 - 可重试
            StatusCode.ResourceExhausted => true, // 资源耗尽 - 可重试
            StatusCode.Aborted => true,          // 被中止（并发冲突）- 可重试
            _ => false                           // 其他错误 - 不可重试
        };
    }

    /// <summary>
    /// 获取格式化的错误信息
    /// </summary>
    public string GetFormattedError()
    {
        // An exception built with the short constructor for Unavailable formats as
        // "[Unknown.Unknown] Unavailable: " followed by Message.
        return $"[{ServiceName}.{MethodName}] {StatusCode}: {Message}";
    }

    /// <summary>
    /// 静态可重试判断
    /// </summary>
    public static bool IsRetryableFor(StatusCode statusCode)
    {
        // Lets callers decide on a retry from a bare status code before any exception exists.
        return statusCode switch
        {
            StatusCode.Unavailable => true,
            StatusCode.DeadlineExceeded => true,
            StatusCode.ResourceExhausted => true,
            StatusCode.Aborted => true,
            _ => false
        };
    }

    /// <summary>
    /// 获取严重程度
    /// </summary>
    public static GrpcErrorSeverity GetSeverity(StatusCode statusCode)
    {
        // Codes not listed fall to Medium. ResourceExhausted, Aborted and DeadlineExceeded are
        // retryable but below High, while Unavailable is both retryable and High.
        return statusCode switch
        {
            // 🟢 低
            StatusCode.OK => GrpcErrorSeverity.Low,
            StatusCode.Cancelled => GrpcErrorSeverity.Low,
            StatusCode.InvalidArgument => GrpcErrorSeverity.Low,
            StatusCode.NotFound => GrpcErrorSeverity.Low,
            StatusCode.AlreadyExists => GrpcErrorSeverity.Low,

            // 🟡 中
            StatusCode.PermissionDenied => GrpcErrorSeverity.Medium,
            StatusCode.Unauthenticated => GrpcErrorSeverity.Medium,
            StatusCode.ResourceExhausted => GrpcErrorSeverity.Medium,
            StatusCode.FailedPrecondition => GrpcErrorSeverity.Medium,
            StatusCode.Aborted => GrpcErrorSeverity.Medium,
            StatusCode.OutOfRange => GrpcErrorSeverity.Medium,
            StatusCode.DeadlineExceeded => GrpcErrorSeverity.Medium,

            // 🔴 高
            StatusCode.Unimplemented => GrpcErrorSeverity.High,
            StatusCode.Internal => GrpcErrorSeverity.High,
            StatusCode.Unavailable => GrpcErrorSeverity.High,
            StatusCode.Unknown => GrpcErrorSeverity.High,

            // 🚨 极高 - 数据异常
            StatusCode.DataLoss => GrpcErrorSeverity.Critical,

            // 默认
            _ => GrpcErrorSeverity.Medium
        };
    }

    /// <summary>
    /// 根据 gRPC 状态码判断 GrpcErrorSeverity 严重程度
    /// </summary>
    private static GrpcErrorSeverity DetermineSeverity(StatusCode statusCode)
    {
        // Used by the constructors and FromRpcException. It returns exactly what GetSeverity does.
        return GetSeverity(statusCode);
    }

    /// <summary>
    /// 统一映射 gRPC 状态码到错误码
    /// </summary>
    /// <param name="statusCode">StatusCode</param>
    private static string MapStatusCodeToErrorCode(StatusCode statusCode) => statusCode switch
    {
        StatusCode.Cancelled => "GRPC_CANCELLED",
        StatusCode.Unknown => "GRPC_UNKNOWN",
        StatusCode.InvalidArgument => "GRPC_INVALID_ARGUMENT",
        StatusCode.NotFound => "GRPC_NOT_FOUND",
        StatusCode.AlreadyExists => "GRPC_ALREADY_EXISTS",
        StatusCode.PermissionDenied => "GRPC_PERMISSION_DENIED",
        StatusCode.Unauthenticated => "GRPC_UNAUTHENTICATED",
        StatusCode.FailedPrecondition => "GRPC_FAILED_PRECONDITION",
        StatusCode.OutOfRange => "GRPC_OUT_OF_RANGE",
        StatusCode.DataLoss => "GRPC_DATA_LOSS",
        StatusCode.Internal => "GRPC_INTERNAL",
        StatusCode.DeadlineExceeded => "GRPC_DEADLINE_EXCEEDED",
        StatusCode.ResourceExhausted => "GRPC_RESOURCE_EXHAUSTED",
        StatusCode.Aborted => "GRPC_ABORTED",
        StatusCode.Unimplemented => "GRPC_UNIMPLEMENTED",
        StatusCode.Unavailable => "GRPC_UNAVAILABLE",
        _ => "GRPC_INTERNAL"
    };
}
