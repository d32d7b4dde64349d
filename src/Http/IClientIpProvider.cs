namespace SyleZo.Core.Http;

/// <summary>
/// 客户端IP提供器
/// </summary>
public interface IClientIpProvider
{
    /// <summary>
    /// 获取当前请求的客户端IP，不在请求中时返回 null
    /// </summary>
    string? GetClientIp();
}
