using System.Net;
using System.Text.Json;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Http;

/// <summary>
/// 远程服务 HTTP 客户端实现
/// </summary>
internal sealed class RemoteServiceClient : IRemoteServiceClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RemoteServiceOptions _options;

    public RemoteServiceClient(
        IHttpClientFactory httpClientFactory,
        IOptions<RemoteServiceOptions> options)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// 发送 GET 请求
    /// </summary>
    public async Task<TResponse?> GetAsync<TResponse>(
        string serviceName,
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        // The using disposes the response only after deserialization has finished reading its
        // content.
        using var response = await SendAsync(serviceName, HttpMethod.Get, relativePath, null, cancellationToken).ConfigureAwait(false);
        return await DeserializeResponseAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 发送 POST 请求
    /// </summary>
    public async Task<TResponse?> PostAsync<TRequest, TResponse>(
        string serviceName,
        string relativePath,
        TRequest body,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(serviceName, HttpMethod.Post, relativePath, body, cancellationToken).ConfigureAwait(false);
        return await DeserializeResponseAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 发送 PUT 请求
    /// </summary>
    public async Task<TResponse?> PutAsync<TRequest, TResponse>(
        string serviceName,
        string relativePath,
        TRequest body,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(serviceName, HttpMethod.Put, relativePath, body, cancellationToken).ConfigureAwait(false);
        return await DeserializeResponseAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 发送 DELETE 请求
    /// </summary>
    public async Task<TResponse?> DeleteAsync<TResponse>(
        string serviceName,
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(serviceName, HttpMethod.Delete, relativePath, null, cancellationToken).ConfigureAwait(false);
        return await DeserializeResponseAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 发送通用 HTTP 请求
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        string serviceName,
        HttpMethod method,
        string relativePath,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace arguments throw ArgumentException before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        // The factory supplies a client wired with the handler chain registered under this name.
        var client = _httpClientFactory.CreateClient(HttpClientExtensions.HttpClientName);

        // 构建请求 URI: http://{serviceName}{relativePath}
        var normalizedPath = relativePath.StartsWith('/') ? relativePath : "/" + relativePath;
        var uri = new Uri($"http://{serviceName}{normalizedPath}");

        // The request is disposed when this method returns, but the response is handed back
        // undisposed.
        using var request = new HttpRequestMessage(method, uri);

        // 序列化请求体
        if (body != null)
        {
            var json = JsonSerializer.Serialize(body, JsonDefaults.Default);
            // StringContent defaults to a text/plain media type, so the next line replaces it with
            // application/json.
            request.Content = new StringContent(json);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }

        // The delegating handler and the resilience pipeline run inside this call, including any
        // retries; a timeout or cancellation surfaces as an exception from this await.
        var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // 记录非成功响应（仅记录，不抛出，由调用方决定如何处理）
        if (!response.IsSuccessStatusCode && (int)response.StatusCode >= 500)
        {
            // Only 5xx statuses reach this log; 4xx responses return without a log entry.
            Log.Warning("[HttpClient] 调用 {Service}{Path} 返回 {Status}",
                serviceName, normalizedPath, (int)response.StatusCode);
        }

        // The status is not checked here; non-success handling is left to the caller or to
        // DeserializeResponseAsync.
        return response;
    }

    /// <summary>
    /// 反序列化响应体
    /// </summary>
    private static async Task<T?> DeserializeResponseAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A missing resource maps to default, which is null for reference types, instead of
        // throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return default;

        // Any other non-2xx status throws HttpRequestException here, for example a 500 left after
        // retries.
        response.EnsureSuccessStatusCode();

        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // An empty body makes JsonSerializer throw JsonException, so a 204 reply fails here.
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonDefaults.Default, cancellationToken).ConfigureAwait(false);
    }
}
