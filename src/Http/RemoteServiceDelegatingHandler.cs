/*
 * Prepares each outgoing remote-service request before passing it to the next handler, which in
 * the registered chain is the standard resilience pipeline. When discovery is enabled and
 * available, it first replaces the service-name host with the resolved address. It then adds the
 * app token, copies tracing and authorization headers from the current inbound request, and sets
 * identity headers from the authenticated user. If discovery fails, the handler only logs and
 * keeps the original URI. Because it sits ahead of the resilience handler, all this runs once per
 * call rather than once per retry attempt.
 */
using SyleZo.Core.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Http;

using System.Net.Http.Headers;
using SyleZo.Core.ServiceDiscovery;
using Microsoft.AspNetCore.Http;

/// <summary>
/// 远程服务调用 Handler：自动透传追踪头 + 服务发现 + 弹性管道
/// </summary>
/// <remarks>
/// <para>作为 Microsoft Resilience 管道的前置 Handler，在管道执行之前完成：<br/>
/// • URL 解析（服务名 → 实际地址）<br/>
/// • 请求头准备（Trace / Tenant / Auth）<br/>
/// </para>
/// </remarks>
public sealed class RemoteServiceDelegatingHandler : DelegatingHandler
{
    /// <summary>
    /// When no IServiceDiscovery is registered this stays null and URIs are sent unchanged.
    /// </summary>
    private readonly IServiceDiscovery? _serviceDiscovery;
    private readonly IHttpContextAccessor? _httpContextAccessor;
    private readonly RemoteServiceOptions _options;

    public RemoteServiceDelegatingHandler(
        IOptions<RemoteServiceOptions> options,
        IServiceDiscovery? serviceDiscovery = null,
        IHttpContextAccessor? httpContextAccessor = null)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _serviceDiscovery = serviceDiscovery;
        _httpContextAccessor = httpContextAccessor;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // ----- 1. 服务发现：将 http://servicename/path 的 host 替换为实际地址 -----
        if (_options.EnableServiceDiscovery && _serviceDiscovery != null)
        {
            var originalUri = request.RequestUri;
            if (originalUri != null && !string.IsNullOrEmpty(originalUri.Host))
            {
                var serviceName = originalUri.Host;
                try
                {
                    // Expected to return a base URI string; a null or empty result leaves the
                    // request untouched.
                    var resolvedBase = await _serviceDiscovery.ResolveServiceAsync(serviceName, cancellationToken);
                    if (!string.IsNullOrEmpty(resolvedBase))
                    {
                        // Only the scheme, host and port come from the resolved base, and any path
                        // in that base is discarded. The path and query are taken from the
                        // original, with the query's leading '?' trimmed before it is assigned.
                        var newUri = new UriBuilder(resolvedBase)
                        {
                            Path = originalUri.AbsolutePath,
                            Query = originalUri.Query.TrimStart('?')
                        };
                        request.RequestUri = newUri.Uri;
                        Log.Debug("[HttpClient] 服务发现解析: {Service} -> {Base}", serviceName, resolvedBase);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from resolution, cancellation included, is caught here, and
                    // the request continues with the service-name host.
                    Log.Warning("[HttpClient] 服务发现失败，降级为直连: {Service} ({Error})",
                        serviceName, ex.Message);
                }
            }
        }

        // ----- 2. 注入 AppToken -----
        if (!string.IsNullOrEmpty(_options.AppToken))
        {
            // If this header is already present, TryAddWithoutValidation appends a second value
            // instead of replacing the first.
            request.Headers.TryAddWithoutValidation("x-app-token", _options.AppToken);
        }

        // ----- 3. 透传请求上下文头 -----
        if (_options.PropagateContext)
        {
            // When PropagateContext is false, the identity headers and the trace-id fallback are
            // skipped too.
            PropagateContextHeaders(request);
        }

        // ----- 4. 执行弹性管道 -----
        return await base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// 从当前请求上下文透传标准追踪与多租户头
    /// </summary>
    private void PropagateContextHeaders(HttpRequestMessage request)
    {
        // Outside an HTTP request, for example in background work, HttpContext is null and nothing
        // is propagated.
        var context = _httpContextAccessor?.HttpContext;
        if (context == null) return;

        var incomingHeaders = context.Request.Headers;

        // 辅助方法：如果入站请求包含指定 Header 则透传，避免重复添加
        void CopyHeader(string headerName)
        {
            // Multiple inbound values are joined into one comma-separated string by ToString.
            if (incomingHeaders.TryGetValue(headerName, out var value) && !string.IsNullOrEmpty(value))
            {
                request.Headers.TryAddWithoutValidation(headerName, value.ToString());
            }
        }

        // 常用的分布式追踪与认证头
        CopyHeader("authorization");
        CopyHeader("x-trace-id");
        CopyHeader("x-request-id");
        CopyHeader("x-correlation-id");
        CopyHeader("x-caller-service");

        // 身份头（用户 / 租户）取自已认证的当前用户 Claims，而非入站请求头
        var user = context.User;
        // Unauthenticated or anonymous users get no identity headers.
        if (user?.Identity?.IsAuthenticated == true)
        {
            void AddIdentityHeader(string headerName, string? value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Removing first ensures the claim value replaces any value already on the
                    // request rather than being appended to it.
                    request.Headers.Remove(headerName);
                    request.Headers.TryAddWithoutValidation(headerName, value);
                }
            }

            AddIdentityHeader("x-tenant-id", user.FindFirst("etur:tenant_id")?.Value);
            // If the NameIdentifier claim is missing, the value is null and the header is skipped.
            AddIdentityHeader("x-user-id", user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value);
            // 用户名可能含非 ASCII 字符，按百分号编码后再作为请求头
            AddIdentityHeader("x-user-name", user.Identity.Name is { } userName ? Uri.EscapeDataString(userName) : null);
        }

        // 如果上游没有 TraceId，尝试使用当前 HttpContext.TraceIdentifier 补齐
        if (!request.Headers.Contains("x-trace-id"))
        {
            // Used only when no x-trace-id came from the inbound request; TraceIdentifier is
            // ASP.NET Core's per-request identifier.
            var currentTraceId = context.TraceIdentifier;
            if (!string.IsNullOrEmpty(currentTraceId))
            {
                request.Headers.TryAddWithoutValidation("x-trace-id", currentTraceId);
            }
        }
    }
}
