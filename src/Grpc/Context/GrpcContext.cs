/*
 * Builds the request context for one gRPC server call from its request headers, so that handlers
 * and the domain layer read typed values instead of raw header strings. FromServerCallContext
 * reads each known header once. It turns user and tenant ids into Guid values, the deadline from
 * Unix milliseconds into a UTC DateTime, and the timeout into an int; a missing or malformed value
 * becomes null and is never an error. The whole header collection is kept in RawMetadata, so
 * GetHeader can still reach headers that have no property of their own. The explicit
 * IRequestContextInfo members expose the Guid ids as strings.
 */
using SyleZo.Core.Http;
using Grpc.Core;

namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// gRPC 请求上下文
/// </summary>
public class GrpcContext : IRequestContextInfo
{
    #region 公共属性

    /// <summary>
    /// 作为 IRequestContextInfo 的实现，将 Guid 类型属性转为字符串类型供领域层使用
    /// </summary>
    string? IRequestContextInfo.UserId => UserId?.ToString();

    /// <summary>
    /// 作为 IRequestContextInfo 的实现，将 Guid 类型属性转为字符串类型供领域层使用
    /// </summary>
    string? IRequestContextInfo.TenantId => TenantId?.ToString();

    #endregion

    #region 公共方法

    /// <summary>
    /// 从 gRPC ServerCallContext 创建上下文
    /// </summary>
    /// <param name="context">服务端调用上下文</param>
    /// <returns>解析后的 gRPC 请求上下文</returns>
    public static GrpcContext FromServerCallContext(ServerCallContext context)
    {
        // Fails before any header is read, so a null context never produces a half-filled object.
        ArgumentNullException.ThrowIfNull(context);
 
        // One header collection serves every lookup below. It is also stored as RawMetadata, which
        // holds a reference to the same Metadata object that the call exposes.
        var headers = context.RequestHeaders;
 
        // Every property uses the same lookup-then-parse pattern, so an absent header and an
        // unparsable one both leave the property null. TraceId alone has a fallback: when
        // x-trace-id is missing, it takes the current Activity's trace id as it was at the moment
        // of parsing.
        return new GrpcContext
        {
            // ⚠️ 关键：保存原始 Metadata 用于透传转发
            RawMetadata = headers,
            
            // 服务标识
            CallerService = GetHeaderValue(headers, "x-caller-service"),
 
            // 服务间认证
            AppToken = GetHeaderValue(headers, "x-app-token"),
 
            // 用户与租户信息（统一使用 x- 前缀）
            UserId = TryParseGuid(GetHeaderValue(headers, "x-user-id")),
            // 端到端认证（JWT Bearer）
            Authorization = GetHeaderValue(headers, "authorization"),
            TenantId = TryParseGuid(GetHeaderValue(headers, "x-tenant-id")),
            
            // 链路追踪
            TraceId  = GetHeaderValue(headers, "x-trace-id")
                     ?? System.Diagnostics.Activity.Current?.TraceId.ToString(),
            RequestId = GetHeaderValue(headers, "x-request-id"),
            CorrelationId = GetHeaderValue(headers, "x-correlation-id"),
            
            // 客户端信息
            ClientIp = GetHeaderValue(headers, "x-client-ip"),
            AcceptLanguage = GetHeaderValue(headers, "accept-language"),
            
            // 设备信息
            DeviceId = GetHeaderValue(headers, "x-device-id"),
            Platform = GetHeaderValue(headers, "x-platform"),
            ClientVersion = GetHeaderValue(headers, "x-client-version"),
            
            // 超时控制
            Deadline = TryParseDeadline(GetHeaderValue(headers, "x-deadline")),
            OriginalTimeoutMs = TryParseInt(GetHeaderValue(headers, "x-timeout-ms"))
        };
    }

    /// <summary>
    /// 是否已认证
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(Authorization) || !string.IsNullOrEmpty(AppToken);

    /// <summary>
    /// 调用方服务标识
    /// </summary>
    public string? CallerService { get; set; }

    /// <summary>
    /// 服务间认证Token
    /// </summary>
    public string? AppToken { get; set; }

    /// <summary>
    /// 用户ID
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Authorization 头 value，包含 Bearer 前缀，用于端到端认证透传
    /// </summary>
    public string? Authorization { get; set; }

    /// <summary>
    /// 租户ID
    /// </summary>
    public Guid? TenantId { get; set; }

    /// <summary>
    /// 追踪ID
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 请求ID
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// 关联ID
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// 截止时间
    /// </summary>
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// 原始超时时间（毫秒）
    /// </summary>
    public int? OriginalTimeoutMs { get; set; }

    /// <summary>
    /// 客户端IP（透传HTTP层的x-client-ip头）
    /// </summary>
    public string? ClientIp { get; set; }

    /// <summary>
    /// Accept-Language（HTTP标准头，透传多语言区域设置）
    /// </summary>
    public string? AcceptLanguage { get; set; }

    /// <summary>
    /// 设备ID（推送令牌、设备追踪）
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// 平台类型（Android、iOS、Web）
    /// </summary>
    public string? Platform { get; set; }

    /// <summary>
    /// 客户端版本
    /// </summary>
    public string? ClientVersion { get; set; }

    /// <summary>
    /// 原始 Metadata 副本（用于透传转发）
    /// 保留所有原始请求头，避免硬编码遗漏
    /// </summary>
    public Metadata? RawMetadata { get; set; }
    /// <inheritdoc />
    public string? GetHeader(string key)
    {
        // Without stored metadata, which is the case for contexts built by ToGrpcContext, or with
        // an empty key, the lookup returns null instead of throwing.
        if (RawMetadata == null || string.IsNullOrEmpty(key))
            return null;
        
        // Lowercasing the key together with a case-insensitive compare means "X-Device-Id" and
        // "x-device-id" find the same entry; when a key repeats, the first entry wins.
        var normalizedKey = key.ToLowerInvariant();
        return RawMetadata.FirstOrDefault(h => 
            string.Equals(h.Key, normalizedKey, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 安全获取头部值
    /// 避免直接访问导致的空引用异常
    /// </summary>
    private static string? GetHeaderValue(Metadata? headers, string key)
    {
        // A null header collection or an empty key short-circuits to null, so
        // FromServerCallContext never has to guard individual lookups.
        if (headers == null || string.IsNullOrEmpty(key))
            return null;
        
        // gRPC Metadata 的键是小写规范化的，确保查询时也使用小写比较
        var normalizedKey = key.ToLowerInvariant();
        // FirstOrDefault yields a null entry when nothing matches, and the ?. turns that into a
        // null value.
        return headers.FirstOrDefault(h => string.Equals(h.Key, normalizedKey, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// Examples: null or "" gives null without parsing, "abc" fails TryParse and gives null, and a
    /// well-formed Guid string gives its value.
    /// </summary>
    private static Guid? TryParseGuid(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return Guid.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// The header holds milliseconds since the Unix epoch; for example, "1000" becomes
    /// 1970-01-01T00:00:01 with DateTimeKind.Utc. Non-numeric text gives null.
    /// </summary>
    private static DateTime? TryParseDeadline(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return long.TryParse(value, out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
            : null;
    }

    /// <summary>
    /// Text that is too large for an int, such as "3000000000", fails int.TryParse and gives null,
    /// the same as non-numeric text.
    /// </summary>
    private static int? TryParseInt(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return int.TryParse(value, out var result) ? result : null;
    }

    #endregion
}
