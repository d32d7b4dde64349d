/*
 * Extension methods for ServerCallContext. They parse the request headers into a GrpcContext only
 * once per call and cache it in the call's UserState, so the interceptor and every getter share
 * one instance. Each getter forwards to GetGrpcContext and returns one field. The generic
 * GetTraceId on a message does not touch the call; it reads the ambient Activity.
 */
using System.Diagnostics.CodeAnalysis;
using SyleZo.Core.Exceptions;
using Grpc.Core;

namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// gRPC ServerCallContext 扩展方法
/// </summary>
public static class GrpcContextExtensions
{
    #region 字段

    /// <summary>
    /// ServerCallContext.UserState 字典中缓存 GrpcContext 的键
    /// </summary>
    private const string GrpcContextKey = "__SyleZo_GrpcContext__";

    #endregion

    #region 公共方法

    /// <summary>
    /// 获取gRPC上下文（优先从用户状态缓存获取，否则创建）
    /// </summary>
    /// <param name="context">服务端调用上下文</param>
    /// <returns>gRPC 请求上下文</returns>
    public static GrpcContext GetGrpcContext(this ServerCallContext context)
    {
        Ensure.NotNull(context);

        // 优先从用户状态缓存获取（避免重复解析）
        if (context.UserState.TryGetValue(GrpcContextKey, out var cached) && cached is GrpcContext grpcContext)
        {
            // Cache hit. The same object is returned on every call, so a change made through its
            // public setters is seen by all later readers on this call.
            return grpcContext;
        }

        // 从请求头解析并缓存
        var resolved = GrpcContext.FromServerCallContext(context);
        // Stored under a fixed key. Any earlier entry under that key that is not a GrpcContext is
        // overwritten here.
        context.UserState[GrpcContextKey] = resolved;
        return resolved;
    }

    /// <summary>
    /// 获取租户ID
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>租户 ID，缺失时为 null</returns>
    public static Guid? GetTenantId(this ServerCallContext context)
    {
        // Like every getter below, this goes through GetGrpcContext, so whichever getter runs
        // first on a call pays for parsing the headers.
        return context.GetGrpcContext().TenantId;
    }

    /// <summary>
    /// 获取Authorization头（Bearer Token）
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>Authorization 头的原始值，未携带时返回 null</returns>
    public static string? GetAuthorization(this ServerCallContext context)
    {
        return context.GetGrpcContext().Authorization;
    }

    /// <summary>
    /// 获取调用方服务名
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>调用方服务名，缺失时为 null</returns>
    public static string? GetCallerService(this ServerCallContext context)
    {
        return context.GetGrpcContext().CallerService;
    }

    /// <summary>
    /// 获取追踪ID
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>Trace ID，缺失时退回到当前活动的 TraceId</returns>
    public static string? GetTraceId(this ServerCallContext context)
    {
        // The Activity fallback was applied when the context was first parsed. A trace started
        // later is therefore not reflected here, whereas the message-based GetTraceId below reads
        // the current Activity.
        return context.GetGrpcContext().TraceId;
    }

    /// <summary>
    /// 获取客户端IP（从HTTP层透传）
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>客户端 IP，缺失时为 null</returns>
    public static string? GetClientIp(this ServerCallContext context)
    {
        return context.GetGrpcContext().ClientIp;
    }

    /// <summary>
    /// 获取AppToken
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>AppToken，缺失时为 null</returns>
    public static string? GetAppToken(this ServerCallContext context)
    {
        return context.GetGrpcContext().AppToken;
    }

    /// <summary>
    /// 获取用户ID
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>用户 ID，缺失时为 null</returns>
    public static Guid? GetUserId(this ServerCallContext context)
    {
        return context.GetGrpcContext().UserId;
    }

    /// <summary>
    /// 获取截止时间
    /// </summary>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <returns>截止时间，未设置时为 null</returns>
    public static DateTime? GetDeadline(this ServerCallContext context)
    {
        return context.GetGrpcContext().Deadline;
    }

    /// <summary>
    /// 获取消息的 TraceId（从当前活动 Activity 获取，用于日志关联）
    /// </summary>
    /// <param name="message">Protobuf 消息</param>
    /// <typeparam name="T">消息类型</typeparam>
    /// <returns>当前 Activity 的 TraceId，缺失时为 null</returns>
    public static string? GetTraceId<T>(this T message) where T : class
    {
        // The message argument plays no part in the result. Any reference type qualifies, and the
        // value depends only on Activity.Current at the time of the call.
        return System.Diagnostics.Activity.Current?.TraceId.ToString();
    }
    #endregion
}
