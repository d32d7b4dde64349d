/*
 * The JSON shape of a service's aggregated health: overall status, total duration, and the
 * individual entries keyed by name.
 */
using System.Text.Json.Serialization;

namespace SyleZo.Core.HealthChecks.Models;

/// <summary>
/// 健康检查聚合结果（表示一个服务的聚合健康状态）
/// </summary>
public class HealthCheckResponse
{
    #region 公共属性

    /// <summary>
    /// 当前服务聚合状态：Healthy / Degraded / Unhealthy
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// 探针总耗时（毫秒）
    /// </summary>
    [JsonPropertyName("totalDurationMs")]
    public double TotalDurationMs { get; set; }

    /// <summary>
    /// 检查项集合（键为标签名）
    /// </summary>
    [JsonPropertyName("entries")]
    public Dictionary<string, HealthCheckEntryResponse> Entries { get; set; } = new(EmptyEntries);
    #endregion

    #region 静态字段
    /// <summary>
    /// Entries is built with new(EmptyEntries), which copies this empty dictionary, so each
    /// response gets its own dictionary and additions never leak between instances.
    /// </summary>
    private static readonly Dictionary<string, HealthCheckEntryResponse> EmptyEntries = new();
    #endregion
}
