namespace SyleZo.Core.Caching;

/// <summary>
/// 缓存抽象（由应用提供实现）
/// </summary>
public interface ICache
{
    /// <summary>
    /// 键不存在时写入（原子操作），写入成功返回 true
    /// </summary>
    Task<bool> SetIfNotExistsAsync<T>(string key, T value, TimeSpan? expiry = null);

    /// <summary>
    /// 删除键
    /// </summary>
    Task RemoveAsync(string key);
}
