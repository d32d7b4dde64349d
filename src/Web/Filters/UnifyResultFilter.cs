/*
 * Rewrites action results into ApiResult envelopes before they are written, unless
 * NonUnifyAttribute is on the action metadata or the controller class. ObjectResults already
 * holding an ApiResult pass through. Error ObjectResults become a failure envelope, and other
 * values are wrapped through ApiResult<T>.Ok found by reflection. Bare StatusCodeResults are
 * replaced, and other result kinds are left untouched. The reflection lookups are cached per value
 * type in static dictionaries shared by all requests.
 */
using SyleZo.Core.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Collections.Concurrent;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Web.Filters;

/// <summary>
/// 统一结果过滤器 - 自动封装 Controller 返回值
/// </summary>
public class UnifyResultFilter : IResultFilter
{
    /// <summary>
    /// These are concurrent dictionaries because requests run in parallel. GetOrAdd may run a
    /// factory twice under a race, but both runs yield the same type or method.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Type> _apiResultGenericTypes = new();
    private static readonly ConcurrentDictionary<Type, System.Reflection.MethodInfo> _okMethods = new();

    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (ShouldSkipUnify(context))
        {
            return;
        }

        var result = context.Result;

        // The pattern skips values that are already ApiResult, so envelopes are not wrapped twice.
        // A null Value still matches and is wrapped as a bare success.
        if (result is ObjectResult { Value: not ApiResult } objectResult)
        {
            // The writer serialises with DeclaredType, which must not stay the action's return type.
            objectResult.DeclaredType = null;
            var traceId = context.HttpContext.TraceIdentifier;

            var statusCode = objectResult.StatusCode;
            // A null StatusCode counts as success. Example: a 404 with value "x" becomes Fail(404,
            // "x"), while a 404 with a non-string body becomes "HTTP 404" and the body is dropped.
            if (statusCode.HasValue && statusCode.Value >= 400)
            {
                var errorMessage = objectResult.Value is string s ? s : $"HTTP {statusCode.Value}";
                objectResult.Value = ApiResult.Fail(statusCode.Value, errorMessage, traceId);
                return;
            }

            objectResult.Value = WrapResult(objectResult.Value, traceId);
            return;
        }

        if (result is StatusCodeResult statusCodeResult)
        {
            // A bare error status code becomes an ObjectResult with the same status code; a success
            // code becomes a wrapped 200, since codes such as 204 may carry no body.
            var apiResult = statusCodeResult.StatusCode >= 400
                ? ApiResult.Fail(statusCodeResult.StatusCode, $"HTTP {statusCodeResult.StatusCode}")
                : ApiResult.Ok();

            context.Result = new ObjectResult(apiResult) { StatusCode = apiResult.Success ? null : statusCodeResult.StatusCode };
        }
    }

    /// <summary>
    /// There is no work after the result is written.
    /// </summary>
    public void OnResultExecuted(ResultExecutedContext context)
    {
    }

    private static ApiResult WrapResult(object? value, string traceId)
    {
        if (value == null)
        {
            return new ApiResult { Success = true, Message = "Success", TraceId = traceId };
        }

        var valueType = value.GetType();

        try
        {
            var resultType = _apiResultGenericTypes.GetOrAdd(valueType, t =>
                typeof(ApiResult<>).MakeGenericType(t));

            var okMethod = _okMethods.GetOrAdd(valueType, t =>
                resultType.GetMethod("Ok", [t, typeof(string)])
                ?? throw new InvalidOperationException($"未找到 ApiResult<{t.Name}>.Ok 方法"));

            // Ok is looked up by the exact runtime type and a string, and is called with a null
            // message.
            var result = okMethod.Invoke(null, [value, null]) as ApiResult;

            return result?.WithTraceId(traceId)!;
        }
        catch (Exception ex)
        {
            // On any reflection failure the data is logged and replaced by a plain success
            // envelope.
            Log.Error("[UnifyResultFilter] 包装返回结果失败: {ValueType}", ex, valueType.Name);
            return new ApiResult { Success = true, Message = "Success", TraceId = traceId };
        }
    }

    private static bool ShouldSkipUnify(ResultExecutingContext context)
    {
        var metadata = context.ActionDescriptor?.EndpointMetadata;
        if (metadata != null)
        {
            foreach (var item in metadata)
            {
                if (item is NonUnifyAttribute)
                {
                    return true;
                }
            }
        }

        // With inherit set to true, NonUnify on a base controller class also skips its derived
        // controllers.
        var controllerType = context.Controller?.GetType();
        if (controllerType != null && controllerType.GetCustomAttributes(typeof(NonUnifyAttribute), true).Any())
        {
            return true;
        }

        return false;
    }
}
