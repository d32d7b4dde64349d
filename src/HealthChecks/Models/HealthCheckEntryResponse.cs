/*
 * The JSON shape of one health check entry. Member names are fixed in camelCase through
 * JsonPropertyName. A new instance has an empty status, empty data, no tags, and a null
 * description and exception.
 */
using System.Text.Json.Serialization;

namespace SyleZo.Core.HealthChecks.Models;

/// <summary>
/// 单个健康检查项结果
/// </summary>
public class HealthCheckEntryResponse
{
    #region 公共属性

    /// <summary>
    /// 检查项状态：Healthy / Degraded / Unhealthy
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// 描述
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// 检查项执行耗时（毫秒）
    /// </summary>
    [JsonPropertyName("durationMs")]
    public double DurationMs { get; set; }

    /// <summary>
    /// 附加数据（便于故障诊断）
    /// </summary>
    [JsonPropertyName("data")]
    public IReadOnlyDictionary<string, object?> Data { get; set; } = EmptyData;

    /// <summary>
    /// 标签
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// 异常详情（若有）
    /// </summary>
    [JsonPropertyName("exception")]
    public string? Exception { get; set; }
    #endregion

    #region 静态字段
    /// <summary>
    /// One empty dictionary is shared by every instance whose Data has not been assigned, so each
    /// instance avoids its own allocation.
    /// </summary>
    private static readonly Dictionary<string, object?> EmptyData = new();
    #endregion
}
