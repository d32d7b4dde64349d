/*
 * Builds one named ASP.NET Core CORS policy from the library's own CorsOptions when the framework
 * resolves its CORS options. Configure reads the bound settings once and passes them to
 * BuildCorsPolicy. That method turns each empty origin, header or method list into an allow-any
 * rule and each filled list into an explicit one. It then adds exposed headers, credentials,
 * preflight caching and SignalR headers.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// CORS 配置服务
/// </summary>
public partial class CorsOptionsSetup : IConfigureOptions<Microsoft.AspNetCore.Cors.Infrastructure.CorsOptions>
{
    private readonly IOptions<SyleZo.Core.Web.Configuration.CorsOptions> _corsOptions;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="corsOptions">CORS配置</param>
    public CorsOptionsSetup(IOptions<SyleZo.Core.Web.Configuration.CorsOptions> corsOptions)
    {
        _corsOptions = corsOptions;
    }

    /// <summary>
    /// 配置 CORS 选项
    /// </summary>
    /// <param name="options">CORS配置选项</param>
    public void Configure(Microsoft.AspNetCore.Cors.Infrastructure.CorsOptions options)
    {
        // The policy name and every rule come from this snapshot, so the policy reflects the
        // settings as they stand when CORS options are first requested.
        var corsOptions = _corsOptions.Value;

        // 添加默认策略
        options.AddPolicy(corsOptions.PolicyName, builder =>
        {
            BuildCorsPolicy(builder, corsOptions);
        });
    }

    /// <summary>
    /// 构建 CORS 策略
    /// </summary>
    /// <param name="builder">策略构建器</param>
    /// <param name="options">CORS 配置</param>
    private static void BuildCorsPolicy(CorsPolicyBuilder builder, Configuration.CorsOptions options)
    {
        // 设置允许的来源
        if (options.WithOrigins.Length > 0)
        {
            builder.WithOrigins(options.WithOrigins);
        }
        else
        {
            // 如果启用了凭证（Cookie/Token），不能允许任意来源，凭证请求须在 WithOrigins 中显式配置来源
            if (options.AllowCredentials)
            {
                // 未配置来源时不允许任何跨域来源
                builder.SetIsOriginAllowed(_ => false);
            }
            else
            {
                // Any origin is used only when no origins are listed and AllowCredentials is
                // false.
                builder.AllowAnyOrigin();
            }
        }

        // 设置允许的请求头
        if (options.WithHeaders.Length > 0)
        {
            builder.WithHeaders(options.WithHeaders);
        }
        else
        {
            // An empty header list means every request header is allowed; methods below follow the
            // same empty-means-any rule.
            builder.AllowAnyHeader();
        }

        // 设置允许的请求方法
        if (options.WithMethods.Length > 0)
        {
            builder.WithMethods(options.WithMethods);
        }
        else
        {
            builder.AllowAnyMethod();
        }

        // 设置暴露的响应头
        var exposedHeaders = new List<string>(options.WithExposedHeaders);

        // 固定客户端令牌（暴露相关认证头）
        if (options.FixedClientToken)
        {
            // These three are appended after the configured exposed headers, so WithExposedHeaders
            // = ["X-Total"] with FixedClientToken on exposes four headers.
            exposedHeaders.Add("Authorization");
            exposedHeaders.Add("access-token");
            exposedHeaders.Add("X-Access-Token");
        }

        // When no headers are configured and FixedClientToken is off, the list is empty and
        // WithExposedHeaders is never called.
        if (exposedHeaders.Any())
        {
            builder.WithExposedHeaders(exposedHeaders.ToArray());
        }

        // 允许凭证
        if (options.AllowCredentials)
        {
            builder.AllowCredentials();
        }

        // 设置预检请求缓存时间
        if (options.PreflightMaxAge > 0)
        {
            // Seconds become a TimeSpan, so 600 lets browsers cache a preflight result for ten
            // minutes; zero or a negative value leaves max-age unset.
            builder.SetPreflightMaxAge(TimeSpan.FromSeconds(options.PreflightMaxAge));
        }

        // SignalR 支持（允许所有请求头时已包含，只追加到已配置的请求头列表）
        if (options.SignalRSupport && options.WithHeaders.Length > 0)
        {
            // Appends to the explicit header list added earlier; skipped when that list is empty
            // because AllowAnyHeader already covers these names.
            builder.WithHeaders("x-requested-with", "x-signalr-user-agent", "x-signalr-connection-id");
        }
    }
}
