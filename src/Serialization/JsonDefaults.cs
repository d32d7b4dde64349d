using System.Text.Json;

namespace SyleZo.Core.Serialization;

/// <summary>
/// 默认 JSON 序列化选项
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Web 默认选项（camelCase、大小写不敏感）
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}
