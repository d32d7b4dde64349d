/*
 * Stores and reads four per-request values (tenant ID, user ID, request source, client IP) in
 * HttpContext.Items, so they live for one request only. Each getter and its setter share a fixed
 * string key, and renaming the key on one side breaks the pair. Getters return null when the key
 * is absent or holds null, and otherwise return the stored value's ToString.
 */
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Web.Extensions;

/// <summary>
/// HttpContext 扩展方法
/// </summary>
public static class HttpContextExtensions
{
    /// <summary>
    /// 获取租户ID
    /// </summary>
    public static string? GetTenantId(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A key set to null and a key never set both give null, so callers cannot tell the two
        // apart. A non-string value stored under this key elsewhere comes back through ToString.
        return context.Items.TryGetValue("TenantId", out var value) 
            ? value?.ToString() 
            : null;
    }

    /// <summary>
    /// 获取用户ID
    /// </summary>
    public static string? GetUserId(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Items.TryGetValue("UserId", out var value) 
            ? value?.ToString() 
            : null;
    }

    /// <summary>
    /// 获取请求来源标识
    /// </summary>
    public static string? GetRequestSource(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Items.TryGetValue("RequestSource", out var value)
            ? value?.ToString()
            : null;
    }

    /// <summary>
    /// 获取客户端IP地址
    /// </summary>
    public static string? GetClientIp(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Items.TryGetValue("ClientIp", out var value)
            ? value?.ToString()
            : null;
    }

    /// <summary>
    /// 设置租户ID
    /// </summary>
    public static void SetTenantId(this HttpContext context, string? tenantId)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The indexer replaces any earlier value. Storing null keeps the key present, but
        // GetTenantId still returns null.
        context.Items["TenantId"] = tenantId;
    }

    /// <summary>
    /// 设置用户ID
    /// </summary>
    public static void SetUserId(this HttpContext context, string? userId)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Items["UserId"] = userId;
    }

    /// <summary>
    /// 设置请求来源标识
    /// </summary>
    public static void SetRequestSource(this HttpContext context, string source)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Unlike the other setters, the parameter is not nullable, but nothing checks it here.
        context.Items["RequestSource"] = source;
    }

    /// <summary>
    /// 设置客户端IP地址
    /// </summary>
    public static void SetClientIp(this HttpContext context, string? clientIp)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.Items["ClientIp"] = clientIp;
    }
}
