using Microsoft.AspNetCore.Http;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Results;

/// <summary>
/// 统一 API 返回结果
/// </summary>
public class ApiResult
{
    #region 公共属性

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 错误码
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// 消息
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// 追踪ID
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 附加信息
    /// </summary>
    public IDictionary<string, object?>? Extras { get; set; }

    #endregion

    #region 公共方法

    /// <summary>
    /// 成功结果
    /// </summary>
    public static ApiResult Ok() => new() { Success = true };

    /// <summary>
    /// 失败结果（数字错误码以文本保存）
    /// </summary>
    public static ApiResult Fail(int code, string? message, string? traceId = null)
        => Fail(code.ToString(), message, traceId);

    /// <summary>
    /// 失败结果
    /// </summary>
    public static ApiResult Fail(string errorCode, string? message, string? traceId = null)
        => new() { Success = false, ErrorCode = errorCode, Message = message, TraceId = traceId };

    /// <summary>
    /// 设置追踪ID
    /// </summary>
    public ApiResult WithTraceId(string? traceId)
    {
        TraceId = traceId;
        return this;
    }

    /// <summary>
    /// 设置附加信息
    /// </summary>
    public ApiResult WithExtras(IDictionary<string, object?> extras)
    {
        Extras = extras;
        return this;
    }

    #endregion
}

/// <summary>
/// 带数据的统一 API 返回结果
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class ApiResult<T> : ApiResult
{
    /// <summary>
    /// 数据
    /// </summary>
    public T? Data { get; set; }

    /// <summary>
    /// 成功结果（UnifyResultFilter 通过反射以 (T, string) 参数查找此方法）
    /// </summary>
    public static ApiResult<T> Ok(T data, string? message)
        => new() { Success = true, Data = data, Message = message };
}

/// <summary>
/// 统一返回上下文
/// </summary>
public static class UnifyContext
{
    /// <summary>
    /// 根据异常获取 HTTP 状态码：友好异常 400，其他 500
    /// </summary>
    public static int GetStatusCode(Exception exception)
        => exception is AppFriendlyException ? StatusCodes.Status400BadRequest : StatusCodes.Status500InternalServerError;
}
