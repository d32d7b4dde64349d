/*
 * An action filter that rejects a repeat of the same request within TtlSeconds with a 409. It
 * builds a key from the prefix, the "sub" claim or "anon", the method, the path and a hash of the
 * bound arguments. It then claims that key in ICache with one conditional write. The key is
 * released if the action throws or leaves an unhandled exception, so the client can retry. With no
 * ICache registered, the filter does nothing.
 */
using SyleZo.Core.Caching;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyleZo.Core.Web.Filters;

/// <summary>
/// 接口幂等性特性
/// </summary>
/// <remarks>
/// 通过缓存实现请求幂等性，防止重复请求。
/// 基于"用户标识+请求方法+URL+请求参数"生成幂等键。
/// </remarks>
[AttributeUsage(AttributeTargets.Method)]
public class IdempotentAttribute : Attribute, IAsyncActionFilter
{
    /// <summary>
    /// 幂等键的前缀，未设置时使用 "idempotent"
    /// </summary>
    public string? KeyPrefix { get; set; }

    /// <summary>
    /// 幂等性缓存过期时间（秒），默认为10秒
    /// </summary>
    public int TtlSeconds { get; set; } = 10;

    public async Task OnActionExecutionAsync(
        ActionExecutingContext context,
        ActionExecutionDelegate next)
    {
        // GetService returns null when ICache is not registered, which makes the check optional
        // rather than a startup requirement.
        var cache = context.HttpContext.RequestServices.GetService<ICache>();

        if (cache == null)
        {
            await next();
            return;
        }

        var key = BuildKey(context);

        // 原子操作，消除高并发下的竞态条件
        var isFirstRequest = await cache.SetIfNotExistsAsync(
            key,
            true,
            TimeSpan.FromSeconds(TtlSeconds)
        );

        if (!isFirstRequest)
        {
            Log.Debug("[Idempotent] 重复请求已忽略: {Key}", key);
            // A 409 with no body is returned, and the action does not run.
            context.Result = new StatusCodeResult(StatusCodes.Status409Conflict);
            return;
        }

        try
        {
            // After success, or after an exception some other filter handled, the key stays until
            // TtlSeconds pass. So even a completed request cannot be repeated in that window.
            var executedContext = await next();
            // MVC 将 Action 抛出的异常放在执行后的上下文中交回，未被处理时释放幂等键以允许重试
            if (executedContext.Exception != null && !executedContext.ExceptionHandled)
            {
                await cache.RemoveAsync(key);
            }
        }
        catch
        {
            await cache.RemoveAsync(key);
            throw;
        }
    }

    /// <summary>
    /// 构建幂等键
    /// </summary>
    /// <param name="context">Action执行上下文</param>
    /// <returns>幂等键字符串</returns>
    private string BuildKey(ActionExecutingContext context)
    {
        var prefix = KeyPrefix ?? "idempotent";

        var userId = context.HttpContext.User?.FindFirst("sub")?.Value ?? "anon";
        var httpMethod = context.HttpContext.Request.Method;
        // The path excludes the query string, so query values only affect the key when they are
        // bound into action arguments.
        var url = context.HttpContext.Request.Path.ToString();
        var paramsHash = ComputeParamsHash(context.ActionArguments);

        return $"{prefix}:{userId}:{httpMethod}:{url}:{paramsHash}";
    }

    private static string ComputeParamsHash(IDictionary<string, object?> arguments)
    {
        // All argument-less calls by one user to one path share the hash "none", so such calls
        // collide within the window.
        if (arguments == null || arguments.Count == 0)
        {
            return "none";
        }

        try
        {
            // Arguments are sorted by name so the hash does not depend on dictionary order. The
            // CancellationToken is not part of the request and cannot be serialized.
            var orderedArgs = arguments.Where(kv => kv.Value is not CancellationToken).OrderBy(kv => kv.Key, StringComparer.Ordinal);
            var json = JsonSerializer.Serialize(orderedArgs, JsonDefaults.Default);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
            // The key ends in the first 16 lowercase hex characters of the SHA-256, e.g.
            // "idempotent:anon:POST:/orders:" followed by those 16 characters.
            return Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }
        catch (Exception ex)
        {
            // 参数无法序列化时无法区分请求，本次请求使用唯一键，不做重复校验
            Log.Warning("[Idempotent] 请求参数无法序列化，跳过幂等校验: {Error}", ex.Message);
            return Guid.NewGuid().ToString("N");
        }
    }
}
