/*
 * Turns exceptions thrown later in the pipeline into a JSON ApiResult error response. InvokeAsync
 * lets cancellations caused by the client aborting pass with only a debug log, unwraps an
 * AggregateException to its inner exception, and hands everything else to HandleExceptionAsync.
 * That method takes the status code from UnifyContext, fills missing request details onto an
 * AppFriendlyException, and builds and logs either a business result or a system result. It then
 * writes the JSON, or plain text if that write fails. Only the development environment adds
 * diagnostic extras, and elsewhere system error text is replaced by a generic message.
 */
using System.Collections.Generic;
using System.Text.Json;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Results;
using SyleZo.Core.Serialization;
using SyleZo.Core.Web.Context;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// 全局异常处理中间件
/// </summary>
/// <param name="next">下一个中间件</param>
/// <param name="environment">环境信息</param>
public class ExceptionMiddleware(RequestDelegate next, IHostEnvironment environment)
{
    private readonly RequestDelegate _next = Ensure.NotNull(next, nameof(next));
    private readonly IHostEnvironment _environment = Ensure.NotNull(environment, nameof(environment));
    /// <summary>
    /// 处理 HTTP 请求
    /// </summary>
    /// <param name="context">HTTP上下文</param>
    /// <param name="requestContext">请求上下文</param>
    public async Task InvokeAsync(HttpContext context, IRequestContext requestContext)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(requestContext);

        try
        {
            // Any exception from later middleware or the endpoint surfaces here. The catch clauses
            // are tested in order, so a cancellation caused by the client aborting is filtered out
            // before the general handler; other OperationCanceledExceptions still reach it.
            await _next(context);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // 客户端主动断开（停止加载、关闭页面、超时等），这是正常行为，仅记录 debug 日志
            Log.Debug("[Exception] 客户端已断开连接，请求取消 (TraceId: {TraceId})", requestContext.TraceId);
        }
        catch (Exception ex)
        {
            // Only the first inner exception of an AggregateException is used. An
            // AggregateException with no inner exception is handled as itself.
            var exception = ex is AggregateException { InnerException: not null } aggEx
                ? aggEx.InnerException
                : ex;
            await HandleExceptionAsync(context, exception, requestContext);
        }
    }

    /// <summary>
    /// 异常处理入口
    /// </summary>
    private async Task HandleExceptionAsync(HttpContext context, Exception exception, IRequestContext requestContext)
    {
        // The status code is computed once, before any response work, so the JSON path and the
        // plain-text fallback both send the same code.
        var statusCode = UnifyContext.GetStatusCode(exception);
        var traceId = requestContext.TraceId;

        // 1. 丰富异常的请求上下文
        EnrichExceptionContext(exception, requestContext);

        // 2. 构建响应结果
        ApiResult result;
        // Enrichment has to come before this branch. The development extras of the friendly result
        // read UserId, TenantId and ClientIp from the exception, and those may only have been
        // filled in from the request context just above.
        if (exception is AppFriendlyException friendlyEx)
        {
            result = BuildFriendlyExceptionResult(friendlyEx, traceId);
            LogFriendlyException(friendlyEx, requestContext);
        }
        else
        {
            result = BuildSystemExceptionResult(exception, traceId);
            LogSystemException(exception, requestContext);
        }

        // 3. 写入响应
        if (context.Response.HasStarted)
        {
            // Logging has already happened by this point, so the error is still recorded when
            // headers have gone out and the status can no longer change. Nothing is written in
            // that case.
            Log.Warning(
                "[Exception] 响应已开始写入，无法写入错误响应 (TraceId: {TraceId})",
                traceId);
            return;
        }

        try
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var json = JsonSerializer.Serialize(result, JsonDefaults.Default);
            await context.Response.WriteAsync(json);
        }
        catch (Exception writeEx) when (writeEx is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and propagates out of the middleware. Any
            // other write failure falls back to the bare message, or to a fixed text when Message
            // is null.
            Log.Error(writeEx, "[Exception] 写入错误响应失败，降级为纯文本 (TraceId: {TraceId})", traceId);
            try
            {
                // A failed JSON write may already have flushed part of the response, and in that
                // case nothing more is written.
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = statusCode;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync(result.Message ?? "Internal Server Error");
                }
            }
            catch
            {
                // 响应写入完全失败，静默处理，防止异常逃逸中间件
            }
        }
    }

    /// <summary>
    /// 用请求上下文补充异常信息
    /// </summary>
    private static void EnrichExceptionContext(Exception exception, IRequestContext requestContext)
    {
        if (exception is AppFriendlyException friendlyEx)
        {
            // ??= keeps any values the thrower set itself and only fills the ones still null from
            // the current request.
            friendlyEx.TraceId ??= requestContext.TraceId;
            friendlyEx.UserId ??= requestContext.UserId;
            friendlyEx.TenantId ??= requestContext.TenantId;
            friendlyEx.ClientIp ??= requestContext.ClientIp;
        }
    }

    /// <summary>
    /// 构建业务异常响应
    /// </summary>
    private ApiResult BuildFriendlyExceptionResult(AppFriendlyException exception, string traceId)
    {
        var result = ApiResult.Fail(exception.ErrorCode, exception.ErrorMessage, traceId);

        // 开发环境在响应体中附加诊断信息
        if (_environment.IsDevelopment())
        {
            // Null context values become empty strings, and the timestamp uses the round-trip "O"
            // format.
            var extras = new Dictionary<string, object?>
            {
                ["severity"] = exception.Severity.ToString(),
                ["category"] = exception.Category.ToString(),
                ["timestamp"] = exception.Timestamp.ToString("O"),
                ["userId"] = exception.UserId ?? "",
                ["tenantId"] = exception.TenantId ?? "",
                ["clientIp"] = exception.ClientIp ?? ""
            };
            result = result.WithExtras(extras);
        }

        return result;
    }

    /// <summary>
    /// 构建系统异常响应
    /// </summary>
    private ApiResult BuildSystemExceptionResult(Exception exception, string traceId)
    {
        // 生产环境隐藏内部错误细节
        var message = _environment.IsDevelopment()
            ? exception.Message
            : "系统繁忙，请稍后重试";

        // Every non-friendly exception shares the fixed SYSTEM_ERROR code. Outside development no
        // type or stack trace is attached either.
        var result = ApiResult.Fail("SYSTEM_ERROR", message, traceId);

        if (_environment.IsDevelopment())
        {
            var extras = new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName,
                ["stackTrace"] = exception.StackTrace ?? ""
            };
            result = result.WithExtras(extras);
        }

        return result;
    }

    /// <summary>
    /// 记录业务异常日志
    /// </summary>
    private static void LogFriendlyException(AppFriendlyException exception, IRequestContext requestContext)
    {
        // The values are interpolated into the text rather than passed as template arguments, so
        // they appear inline but not as separate structured properties.
        var logMessage = $"业务异常: {exception.ErrorCode} - {exception.ErrorMessage} | " +
                         $"TraceId={requestContext.TraceId} | " +
                         $"UserId={requestContext.UserId ?? "N/A"} | " +
                         $"TenantId={requestContext.TenantId ?? "N/A"} | " +
                         $"ClientIp={requestContext.ClientIp ?? "N/A"} | " +
                         $"Path={requestContext.Path} {requestContext.Method}";

        // Severity only chooses the log level. Info and any unlisted value fall through to
        // Information.
        switch (exception.Severity)
        {
            case ExceptionSeverity.Critical:
                Log.Critical(logMessage);
                break;

            case ExceptionSeverity.Error:
                Log.Error(logMessage);
                break;

            case ExceptionSeverity.Warning:
                Log.Warning(logMessage);
                break;

            case ExceptionSeverity.Info:
            default:
                Log.Information(logMessage);
                break;
        }
    }

    /// <summary>
    /// 记录系统异常日志
    /// </summary>
    private static void LogSystemException(Exception exception, IRequestContext requestContext)
    {
        // Passing the exception first attaches it, with its stack trace, to the entry, while the
        // template fields, including the query string, become structured properties.
        Log.Error(
            "系统异常: {Message} | TraceId={TraceId} | UserId={UserId} | TenantId={TenantId} | " +
            "ClientIp={ClientIp} | Path={Path} {Method} | Query={Query}",
            exception,
            exception.Message,
            requestContext.TraceId,
            requestContext.UserId ?? "N/A",
            requestContext.TenantId ?? "N/A",
            requestContext.ClientIp ?? "N/A",
            requestContext.Path,
            requestContext.Method,
            requestContext.Query);
    }
}
