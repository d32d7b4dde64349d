/*
 * Converts an outgoing RequestContext into gRPC Metadata whose header names are exactly the ones
 * GrpcContext.FromServerCallContext reads, so the receiving service rebuilds the same fields. It
 * can also map the RequestContext straight to a GrpcContext without any headers. Known fields are
 * added first. Custom headers are appended afterwards and are never allowed to duplicate a key
 * that is already present.
 */
using SyleZo.Core.Exceptions;
using SyleZo.Core.Http;
using Grpc.Core;

namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// RequestContext 与 gRPC 上下文扩展方法
/// </summary>
public static class RequestContextGrpcExtensions
{
    /// <summary>
    /// 将 RequestContext 转换为 gRPC Metadata
    /// </summary>
    /// <param name="context">请求上下文</param>
    /// <returns>可发送到 gRPC 服务端的元数据</returns>
    /// <exception cref="ArgumentNullException">context 为 null</exception>
    public static global::Grpc.Core.Metadata ToGrpcMetadata(this RequestContext context)
    {
        Throw.IfNull(context);

        // Starts empty. Because null and empty values are skipped, only the fields that are set
        // reach the wire.
        var metadata = new global::Grpc.Core.Metadata();

        // 透传 Authorization（端到端认证，优先）
        AddIfNotNull(metadata, "authorization", context.Authorization);

        // 透传 AppToken（服务身份标识）
        AddIfNotNull(metadata, "x-app-token", context.AppToken);

        // 透传 TraceId（链路追踪）
        AddIfNotNull(metadata, "x-trace-id", context.TraceId);

        // 透传 RequestId
        AddIfNotNull(metadata, "x-request-id", context.RequestId);

        // 透传 CorrelationId（全链路关联ID）
        AddIfNotNull(metadata, "x-correlation-id", context.CorrelationId);

        // 透传 TenantId
        if (context.TenantId.HasValue)
        {
            // The Guid is written in its default hyphenated form, which Guid.TryParse on the
            // receiving side reads back.
            metadata.Add("x-tenant-id", context.TenantId.Value.ToString());
        }

        // 透传 UserId
        if (context.UserId.HasValue)
        {
            metadata.Add("x-user-id", context.UserId.Value.ToString());
        }

        // 透传 CallerService（调用方服务标识）
        AddIfNotNull(metadata, "x-caller-service", context.CallerService);

        // 透传客户端IP（优先取ClientIp，若无则取RealIp）
        AddIfNotNull(metadata, "x-client-ip", context.ClientIp ?? context.RealIp);

        // 透传Accept-Language
        AddIfNotNull(metadata, "accept-language", context.AcceptLanguage);

        // 透传设备ID（推送令牌、设备追踪）
        AddIfNotNull(metadata, "x-device-id", context.DeviceId);

        // 透传平台类型（Android/iOS/Web）
        AddIfNotNull(metadata, "x-platform", context.Platform);

        // 透传客户端版本
        AddIfNotNull(metadata, "x-client-version", context.ClientVersion);

        // 透传所有自定义头（排除已显式处理的系统头，避免重复注入）
        foreach (var (key, value) in context.CustomHeaders)
        {
            // Lowercasing the key lets it match the lowercase built-in names. For example, a
            // custom "Authorization" becomes "authorization".
            var grpcKey = key.ToLowerInvariant();
            // A custom header is dropped when its lowercased key already exists. This covers
            // built-in keys and earlier custom keys that lowercase to the same name. A built-in
            // key whose value was empty was never added, so a custom header with that key does get
            // through.
            if (!metadata.Any(m => m.Key == grpcKey))
            {
                metadata.Add(grpcKey, value);
            }
        }
        return metadata;
    }

    /// <summary>
    /// 将 RequestContext 转换为 GrpcContext
    /// </summary>
    /// <param name="context">请求上下文</param>
    /// <returns>对应的 gRPC 上下文</returns>
    /// <exception cref="ArgumentNullException">context 为 null</exception>
    public static GrpcContext ToGrpcContext(this RequestContext context)
    {
        Throw.IfNull(context);

        // Copies the same fields as ToGrpcMetadata. RawMetadata, Deadline and OriginalTimeoutMs
        // stay null and CustomHeaders are not carried, so GetHeader on the result always returns
        // null. Empty strings are copied as they are rather than skipped.
        return new GrpcContext
        {
            Authorization = context.Authorization,  // 透传 Authorization
            AppToken = context.AppToken,
            TraceId = context.TraceId,
            RequestId = context.RequestId,
            CorrelationId = context.CorrelationId,
            TenantId = context.TenantId,
            UserId = context.UserId,
            CallerService = context.CallerService,
            ClientIp = context.ClientIp ?? context.RealIp, // 优先用ClientIp
            AcceptLanguage = context.AcceptLanguage,   // 透传accept-language头
            DeviceId = context.DeviceId,               // 透传设备ID
            Platform = context.Platform,               // 透传平台类型
            ClientVersion = context.ClientVersion      // 透传客户端版本
        };
    }

    /// <summary>
    /// 如果值非空则添加到 metadata
    /// </summary>
    /// <param name="metadata">目标 gRPC 元数据</param>
    /// <param name="key">头部名称</param>
    /// <param name="value">头部值</param>
    private static void AddIfNotNull(global::Grpc.Core.Metadata metadata, string key, string? value)
    {
        // Null and empty strings are both left out, so the receiver sees no header at all rather
        // than an empty one.
        if (!string.IsNullOrEmpty(value))
        {
            metadata.Add(key, value);
        }
    }
}
