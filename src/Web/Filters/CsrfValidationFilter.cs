/*
 * An MVC authorization filter that turns away requests failing a CSRF token check with a 403 and
 * an ApiResult body. It checks the global Enabled switch first, then the skip rules: excluded HTTP
 * methods, a skip marker in endpoint or action metadata, and excluded path patterns. Only then
 * does it hand the token check to ICsrfTokenProvider. Setting context.Result short-circuits the
 * pipeline, so the action never runs. Options are read once, in the constructor.
 */
using SyleZo.Core.Results;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Filters;

/// <summary>
/// CSRF 验证过滤器
/// </summary>
/// <remarks>
/// 基于 ASP.NET Core IAsyncAuthorizationFilter 实现 CSRF 验证。
/// 自动验证 POST、PUT、DELETE、PATCH 请求的 CSRF Token。
/// </remarks>
public partial class CsrfValidationFilter : IAsyncAuthorizationFilter
{
    private readonly ICsrfTokenProvider _tokenProvider;
    private readonly SyleZo.Core.Web.Configuration.CsrfOptions _options;

    public CsrfValidationFilter(
        ICsrfTokenProvider tokenProvider,
        IOptions<SyleZo.Core.Web.Configuration.CsrfOptions> options)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // When disabled, the filter returns without setting Result, so every request passes.
        if (!_options.Enabled)
        {
            return;
        }

        if (ShouldSkipValidation(context))
        {
            return;
        }

        var isValid = await _tokenProvider.ValidateTokenAsync(context.HttpContext);

        if (!isValid)
        {
            context.Result = BuildCsrfFailureResult(context.HttpContext);
        }
    }

    private bool ShouldSkipValidation(AuthorizationFilterContext context)
    {
        var request = context.HttpContext.Request;

        // 检查 HTTP 方法
        if (_options.ExcludedHttpMethods.Contains(request.Method, StringComparer.OrdinalIgnoreCase))
        {
            // The method list is compared case-insensitively, so "get" matches "GET".
            return true;
        }

        // 检查 Endpoint Metadata（Minimal API支持）
        var endpoint = context.HttpContext.GetEndpoint();
        // The endpoint's metadata and the action descriptor's EndpointMetadata are both searched.
        // A marker found in either one skips the token check.
        if (endpoint?.Metadata.GetMetadata<Middleware.SkipCsrfValidationAttribute>() != null)
        {
            return true;
        }

        // 检查 Action Descriptor Metadata
        var actionDescriptor = context.ActionDescriptor;
        if (actionDescriptor?.EndpointMetadata != null)
        {
            foreach (var metadata in actionDescriptor.EndpointMetadata)
            {
                if (metadata is Middleware.SkipCsrfValidationAttribute)
                {
                    return true;
                }
            }
        }

        // 检查路径
        var requestPath = request.Path.Value ?? string.Empty;
        // The first matching pattern wins. An empty ExcludedPaths list skips nothing.
        foreach (var pattern in _options.ExcludedPaths)
        {
            if (IsPathMatch(requestPath, pattern))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPathMatch(string requestPath, string pattern)
    {
        if (pattern.EndsWith('*'))
        {
            var prefix = pattern[..^1];
            return requestPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(requestPath, pattern, StringComparison.OrdinalIgnoreCase)
            || requestPath.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The request's TraceIdentifier goes into the body so a client-side failure can be matched to
    /// server logs.
    /// </summary>
    private static ObjectResult BuildCsrfFailureResult(HttpContext httpContext)
    {
        var apiResult = new ApiResult
        {
            Success = false,
            ErrorCode = "CSRF_TOKEN_INVALID",
            Message = "CSRF Token验证失败，请刷新页面重试",
            TraceId = httpContext.TraceIdentifier
        };

        return new ObjectResult(apiResult)
        {
            StatusCode = StatusCodes.Status403Forbidden
        };
    }
}
