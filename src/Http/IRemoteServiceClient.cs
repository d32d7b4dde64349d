namespace SyleZo.Core.Http;

/// <summary>
/// 远程服务 HTTP 客户端（按服务名调用，经服务发现与弹性管道）
/// </summary>
public interface IRemoteServiceClient
{
    /// <summary>
    /// 发送 GET 请求（404 返回 default，其他非成功状态抛出 HttpRequestException）
    /// </summary>
    Task<TResponse?> GetAsync<TResponse>(string serviceName, string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 POST 请求
    /// </summary>
    Task<TResponse?> PostAsync<TRequest, TResponse>(string serviceName, string relativePath, TRequest body, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 PUT 请求
    /// </summary>
    Task<TResponse?> PutAsync<TRequest, TResponse>(string serviceName, string relativePath, TRequest body, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 DELETE 请求
    /// </summary>
    Task<TResponse?> DeleteAsync<TResponse>(string serviceName, string relativePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送通用 HTTP 请求（调用方负责释放响应）
    /// </summary>
    Task<HttpResponseMessage> SendAsync(string serviceName, HttpMethod method, string relativePath, object? body = null, CancellationToken cancellationToken = default);
}
