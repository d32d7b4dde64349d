/*
 * Writes one log entry per HTTP request with method, path, status and elapsed time, plus optional
 * details switched on by RequestLoggingOptions. InvokeAsync skips excluded paths and can read the
 * request body through buffering. It captures the response body by swapping Response.Body for a
 * memory buffer that is later copied to the real stream. The finally block restores that stream
 * and calls LogRequest, so an entry is written even when downstream code throws. Bodies, query
 * strings and headers pass through truncation and pattern-based masking of configured sensitive
 * names before they are logged.
 */
using System.Text;
using System.Text.RegularExpressions;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.Web.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Middleware;

/// <summary>
/// 请求日志记录中间件
/// </summary>
/// <param name="next">下一个中间件</param>
/// <param name="options">请求日志配置选项</param>
public class RequestLoggingMiddleware(RequestDelegate next, IOptions<RequestLoggingOptions>? options = null)
{
    private readonly RequestDelegate _next = Ensure.NotNull(next, nameof(next));
    /// <summary>
    /// When no options are registered, the defaults of a new RequestLoggingOptions apply.
    /// </summary>
    private readonly RequestLoggingOptions _options = options?.Value ?? new RequestLoggingOptions();

    /// <summary>
    /// 处理 HTTP 请求
    /// </summary>
    /// <param name="context">HTTP上下文</param>
    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // 检查是否应该排除此路径
        if (ShouldExclude(context.Request.Path))
        {
            // Excluded paths pass straight through with no timing, body capture or log entry.
            await _next(context);
            return;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var timestamp = DateTime.UtcNow;
        string? requestBody = null;
        string? responseBody = null;

        // 保存原始的响应流
        var originalBodyStream = context.Response.Body;

        try
        {
            // 记录请求体
            if (_options.LogRequestBody && ShouldLogBody(context.Request.ContentType))
            {
                requestBody = await ReadRequestBodyAsync(context.Request);
            }

            if (_options.LogResponseBody)
            {
                // 替换响应流以捕获响应体
                using var responseBuffer = new MemoryStream();
                // Downstream writes land in this buffer and only reach the client through the copy
                // after _next returns. If _next throws, the copy is skipped, the buffer is
                // disposed on leaving this block, and the finally block restores the original
                // stream.
                context.Response.Body = responseBuffer;

                // 调用下一个中间件
                await _next(context);

                // 记录响应体
                responseBuffer.Position = 0;
                if (ShouldLogBody(context.Response.ContentType))
                {
                    responseBody = await ReadResponseBodyAsync(responseBuffer);
                }
                // The buffer is rewound again because the body may not have been read (excluded
                // content type) or the read may have failed, and CopyToAsync must start from the
                // first byte.
                responseBuffer.Position = 0;
                await responseBuffer.CopyToAsync(originalBodyStream);
            }
            else
            {
                await _next(context);
            }
        }
        catch when (!context.Response.HasStarted)
        {
            // 未处理的异常最终以 500 应答，按 500 记录而非默认的 200
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            // Status 500 is set only while headers are unsent, so the finally block logs the
            // failure as 500 rather than the default 200. The exception is rethrown unchanged to
            // outer handlers.
            throw;
        }
        finally
        {
            stopwatch.Stop();
            // Restoring the original stream means later writes, such as an outer error handler's,
            // reach the client instead of the disposed buffer.
            context.Response.Body = originalBodyStream;

            // 记录请求日志
            LogRequest(context, stopwatch.ElapsedMilliseconds, timestamp, requestBody, responseBody);
        }
    }

    /// <summary>
    /// 检查是否应该排除此路径
    /// </summary>
    private bool ShouldExclude(PathString path)
    {
        if (_options.ExcludedPaths == null || _options.ExcludedPaths.Length == 0)
            return false;

        var pathString = path.Value ?? string.Empty;

        // Matching is case-insensitive on whole path segments. For example, the entry "/health"
        // excludes "/health" and "/health/live" but not "/healthz".
        return _options.ExcludedPaths.Any(excluded =>
            pathString.Equals(excluded, StringComparison.OrdinalIgnoreCase) ||
            pathString.StartsWith(excluded + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 检查是否应该记录请求/响应体
    /// </summary>
    private bool ShouldLogBody(string? contentType)
    {
        // A missing content type counts as loggable. Otherwise any excluded entry found as a
        // substring blocks logging, so "multipart/form-data; boundary=x" is matched by
        // "multipart/form-data".
        if (string.IsNullOrEmpty(contentType))
            return true;

        return !_options.ExcludedContentTypes.Any(t =>
            contentType.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 读取请求体
    /// </summary>
    private async Task<string?> ReadRequestBodyAsync(HttpRequest request)
    {
        try
        {
            // EnableBuffering makes the body seekable, so it can be read here and rewound for the
            // endpoint. leaveOpen true stops the reader from disposing the request stream.
            request.EnableBuffering();
            using var reader = new StreamReader(request.Body, Encoding.UTF8, true, 1024, true);
            var body = await reader.ReadToEndAsync();
            request.Body.Position = 0;

            return TruncateAndMask(body);
        }
        catch
        {
            // Any read failure yields a placeholder text instead of failing the request.
            return "[无法读取请求体]";
        }
    }

    /// <summary>
    /// 读取响应体
    /// </summary>
    private async Task<string?> ReadResponseBodyAsync(Stream bodyStream)
    {
        try
        {
            // The stream is left open because InvokeAsync still copies this buffer to the client
            // afterwards.
            using var reader = new StreamReader(bodyStream, Encoding.UTF8, true, 1024, true);
            var body = await reader.ReadToEndAsync();
            bodyStream.Position = 0;

            return TruncateAndMask(body);
        }
        catch
        {
            return "[无法读取响应体]";
        }
    }

    /// <summary>
    /// 截断并掩码敏感数据
    /// </summary>
    private string? TruncateAndMask(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return content;

        // 截断
        if (content.Length > _options.MaxBodyLength)
        {
            // Length counts UTF-16 chars. With MaxBodyLength 10, a 25-char body keeps its first 10
            // chars plus the marker. Masking then runs on the shortened text.
            content = content[.._options.MaxBodyLength] + "...[截断]";
        }

        // 掩码敏感数据
        if (_options.EnableSensitiveDataFiltering)
        {
            content = MaskSensitiveData(content);
        }

        return content;
    }

    /// <summary>
    /// 掩码敏感数据
    /// </summary>
    private string? MaskSensitiveData(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return content;

        var result = content;

        // Each configured name is masked first in JSON style and then in form style, so one body
        // can contain either.
        foreach (var field in _options.SensitiveFields)
        {
            // 匹配 JSON 格式: "field": "value" 或 "field": value
            result = MaskJsonField(result, field);

            // 匹配表单格式: field=value
            result = MaskFormField(result, field);
        }

        return result;
    }

    /// <summary>
    /// 掩码 JSON 字段值
    /// </summary>
    private string MaskJsonField(string content, string fieldName)
    {
        // A pattern error stops the replacements at that point, and the content is returned with
        // whatever was already replaced.
        try
        {
            // JSON 字符串值: "password": "secret123"
            var stringPattern = @"""" + fieldName + @"""\s*:\s*""([^""]*)""";
            content = Regex.Replace(content, stringPattern,
                $"\"{fieldName}\":\"{_options.SensitiveDataMask}\"",
                RegexOptions.IgnoreCase);

            // JSON 数字值: "password": 123456
            var numberPattern = @"""" + fieldName + @"""\s*:\s*([^,\[\]{}]+)";
            content = Regex.Replace(content, numberPattern,
                $"\"{fieldName}\":\"{_options.SensitiveDataMask}\"",
                RegexOptions.IgnoreCase);
        }
        catch
        {
            // 忽略解析错误
        }

        return content;
    }

    /// <summary>
    /// 掩码表单字段值
    /// </summary>
    private string MaskFormField(string content, string fieldName)
    {
        try
        {
            // 表单格式: password=secret123
            var pattern = fieldName + @"=([^&]*)";
            content = Regex.Replace(content, pattern,
                $"{fieldName}={_options.SensitiveDataMask}",
                RegexOptions.IgnoreCase);
        }
        catch
        {
            // 忽略解析错误
        }

        return content;
    }

    /// <summary>
    /// 掩码敏感 Header
    /// </summary>
    private string? MaskHeader(string? value, string headerName)
    {
        if (string.IsNullOrEmpty(value) || !_options.EnableSensitiveDataFiltering)
            return value;

        // Header names compare case-insensitively, and a sensitive header's whole value is
        // replaced by the mask.
        var isSensitive = _options.SensitiveHeaders.Any(h =>
            string.Equals(h, headerName, StringComparison.OrdinalIgnoreCase));

        return isSensitive ? _options.SensitiveDataMask : value;
    }

    /// <summary>
    /// 记录请求日志
    /// </summary>
    private void LogRequest(HttpContext context, long elapsedMs, DateTime timestamp, string? requestBody, string? responseBody)
    {
        var request = context.Request;
        var response = context.Response;
        var statusCode = response.StatusCode;
        var method = request.Method;
        var path = context.Request.Path.Value ?? "/";
        // QueryString.Value includes the leading ?, which is why the message below appends it
        // directly after the path.
        var queryString = _options.LogQueryParameters ? context.Request.QueryString.Value ?? string.Empty : string.Empty;
        // 查询参数同样掩码敏感字段，如 ?token=xxx
        if (_options.EnableSensitiveDataFiltering)
        {
            queryString = MaskSensitiveData(queryString) ?? string.Empty;
        }

        // 构建日志对象
        var logData = new Dictionary<string, object?>
        {
            ["method"] = method,
            ["path"] = path,
            ["statusCode"] = statusCode,
            ["elapsedMs"] = elapsedMs
        };

        if (_options.LogTimestamp)
        {
            logData["timestamp"] = timestamp.ToString("O");
            logData["duration"] = elapsedMs;
        }

        if (_options.LogRequestId)
        {
            logData["requestId"] = context.TraceIdentifier;
        }

        if (_options.LogClientIp)
        {
            logData["clientIp"] = GetClientIp(context);
        }

        if (_options.LogUserAgent)
        {
            logData["userAgent"] = request.Headers.UserAgent.ToString();
        }

        if (_options.LogQueryParameters && !string.IsNullOrEmpty(queryString))
        {
            logData["query"] = queryString;
        }

        if (_options.LogHeaders)
        {
            var headers = new Dictionary<string, string?>();
            foreach (var header in request.Headers)
            {
                // The StringValues converts to one string, with multiple values for a key joined
                // by commas before masking.
                headers[header.Key] = MaskHeader(header.Value, header.Key);
            }
            logData["headers"] = headers;
        }

        if (!string.IsNullOrEmpty(requestBody))
        {
            logData["requestBody"] = requestBody;
        }

        if (!string.IsNullOrEmpty(responseBody))
        {
            logData["responseBody"] = responseBody;
        }

        // 添加异常信息
        var exceptionFeature = context.Features.Get<IExceptionHandlerFeature>();
        // IExceptionHandlerFeature is only set when ASP.NET Core's exception handler middleware
        // handled the request, so exceptions handled elsewhere add no fields here.
        if (exceptionFeature?.Error != null && _options.LogExceptionDetails)
        {
            logData["exceptionType"] = exceptionFeature.Error.GetType().Name;
            logData["exceptionMessage"] = exceptionFeature.Error.Message;
        }

        // 构建日志消息
        var message = string.IsNullOrEmpty(queryString)
            ? $"{method} {path} -> {statusCode} ({elapsedMs}ms)"
            : $"{method} {path}{queryString} -> {statusCode} ({elapsedMs}ms)";

        // 根据耗时和状态码选择日志级别
        if (_options.SlowRequestThreshold > 0 && elapsedMs >= _options.SlowRequestThreshold)
        {
            // The slow check comes first, so a slow request logs as a SLOW warning even with a 5xx
            // status, and a threshold of 0 or less turns the check off. With threshold 1000, a
            // 1200 ms 200 response logs as a SLOW warning and a 300 ms 503 response logs as an
            // error.
            Log.Warning("[RequestLogging] SLOW: {Message} | {@Data}", message, logData);
        }
        else if (statusCode >= 500)
        {
            Log.Error("[RequestLogging] {Message} | {@Data}", message, logData);
        }
        else if (statusCode >= 400)
        {
            Log.Warning("[RequestLogging] {Message} | {@Data}", message, logData);
        }
        else
        {
            Log.Information("[RequestLogging] {Message} | {@Data}", message, logData);
        }
    }

    /// <summary>
    /// 获取客户端真实 IP
    /// </summary>
    private static string GetClientIp(HttpContext context)
    {
        // 优先从代理头获取
        var xff = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
        if (!string.IsNullOrEmpty(xff))
        {
            // Only the first entry of the comma-separated list is used, trimmed, so "a, b" gives
            // "a".
            var ips = xff.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (ips.Length > 0) return ips[0].Trim();
        }

        var realIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
        if (!string.IsNullOrEmpty(realIp))
            return realIp;

        return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }
}
