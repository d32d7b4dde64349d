namespace SyleZo.Core.Caching.Configuration;

/// <summary>
/// 缓存配置
/// </summary>
public class CacheOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "Cache";

    /// <summary>连接字符串</summary>
    public string? ConnectionString { get; set; }

    /// <summary>是否使用 Redis</summary>
    public bool IsRedis { get; set; }
}
