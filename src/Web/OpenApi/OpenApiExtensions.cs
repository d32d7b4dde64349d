/*
 * Registers the built-in OpenAPI document generator, filling document metadata from OpenApiOptions
 * and optionally adding a Bearer security scheme transformer and API versioning. Later it maps the
 * JSON document endpoint and, in development only, the Scalar reference UI. AddSyleZoOpenApi runs
 * at service registration and calls AddSyleZoApiVersioning when versioning is enabled. The
 * UseSyleZoOpenApi overloads run during pipeline setup and read the registered
 * IOptions<OpenApiOptions>. ParseApiVersion, CreateApiVersionReader and ConvertToScalarTheme
 * translate option values into Asp.Versioning and Scalar types.
 */
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Asp.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Scalar.AspNetCore;

namespace SyleZo.Core.Web.OpenApi;

/// <summary>
/// OpenAPI服务注册扩展方法。
/// </summary>
public static class OpenApiExtensions
{
    /// <summary>
    /// 添加ETure OpenAPI服务。
    /// 配置文档生成、安全方案、API版本控制。
    /// </summary>
    /// <param name="services">服务集合。</param>
    /// <param name="configure">配置委托。</param>
    /// <returns>服务集合。</returns>
    public static IServiceCollection AddSyleZoOpenApi(
        this IServiceCollection services,
        Action<OpenApiOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // 绑定IOptions<OpenApiOptions>
        services.AddConfigurableOptions<OpenApiOptions>();

        // 应用Action<OpenApiOptions>
        if (configure != null)
        {
            // Registering the delegate means later IOptions<OpenApiOptions> readers, such as
            // UseSyleZoOpenApi, see the same edits.
            services.Configure(configure);
        }

        // 获取配置选项用于构建服务
        var options = new OpenApiOptions();
        // This local instance starts from class defaults plus the delegate only. The document
        // transformer, the Bearer switch and the versioning switch below read it, not the IOptions
        // value registered above.
        configure?.Invoke(options);

        // 注册.NET原生OpenAPI
        services.AddOpenApi(opt =>
        {
            // 配置文档元数据
            opt.AddDocumentTransformer((document, context, cancellationToken) =>
            {
                // The transformer runs each time a document is generated and overwrites the title,
                // version and description with the values captured in the local options.
                document.Info.Title = options.Title;
                document.Info.Version = options.Version;
                document.Info.Description = options.Description;

                if (options.Contact != null)
                {
                    // For a non-empty Url, new Uri needs an absolute URI; a relative or malformed
                    // value throws UriFormatException during document generation. A null or empty
                    // Url leaves the document's Url null.
                    document.Info.Contact = new Microsoft.OpenApi.OpenApiContact
                    {
                        Name = options.Contact.Name,
                        Email = options.Contact.Email,
                        Url = !string.IsNullOrEmpty(options.Contact.Url)
                            ? new Uri(options.Contact.Url) : null
                    };
                }

                if (options.License != null)
                {
                    document.Info.License = new Microsoft.OpenApi.OpenApiLicense
                    {
                        Name = options.License.Name,
                        Url = !string.IsNullOrEmpty(options.License.Url)
                            ? new Uri(options.License.Url) : null
                    };
                }

                // Follows the same rule as the contact and license URLs: only non-empty values are
                // parsed, and they must be absolute.
                if (!string.IsNullOrEmpty(options.TermsOfServiceUrl))
                {
                    document.Info.TermsOfService = new Uri(options.TermsOfServiceUrl);
                }

                return Task.CompletedTask;
            });

            // 添加Bearer认证安全方案
            if (options.EnableBearerAuth)
            {
                opt.AddDocumentTransformer<BearerSecuritySchemeTransformer>();
            }
        });

        // API版本控制
        if (options.EnableApiVersioning)
        {
            // Passes the same local options, so the default version and reader type come from
            // defaults plus configure.
            AddSyleZoApiVersioning(services, options);
        }

        Log.Information("[OpenApi] OpenAPI 服务已注册: {Title} {Version}",
            options.Title, options.Version);

        return services;
    }

    /// <summary>
    /// 添加ETure API版本控制服务。
    /// </summary>
    /// <param name="services">服务集合。</param>
    /// <param name="options">OpenAPI选项。</param>
    /// <returns>服务集合。</returns>
    public static IServiceCollection AddSyleZoApiVersioning(
        this IServiceCollection services,
        OpenApiOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // 解析版本字符串为ApiVersion
        var defaultVersion = ParseApiVersion(options.DefaultApiVersion);

        services.AddApiVersioning(opt =>
        {
            opt.DefaultApiVersion = defaultVersion;
            opt.ReportApiVersions = options.ReportApiVersions;
            opt.ApiVersionReader = CreateApiVersionReader(options.VersionReaderType);
            // Requests that carry no version are served as the default version instead of being
            // rejected.
            opt.AssumeDefaultVersionWhenUnspecified = true;
        });

        Log.Information("[OpenApi] API 版本控制已注册: {DefaultVersion}, Reader: {ReaderType}",
            options.DefaultApiVersion, options.VersionReaderType);

        return services;
    }

    /// <summary>
    /// 配置ETure OpenAPI中间件管道。
    /// 映射OpenAPI端点和Scalar UI。
    /// </summary>
    /// <param name="app">应用程序构建器。</param>
    /// <param name="configure">配置委托。</param>
    /// <returns>应用程序构建器。</returns>
    public static IApplicationBuilder UseSyleZoOpenApi(
        this IApplicationBuilder app,
        Action<OpenApiOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(app);

        // 从DI获取配置
        var options = app.ApplicationServices.GetService<IOptions<OpenApiOptions>>()?.Value
            ?? new OpenApiOptions();
        // The delegate runs after the DI value is read, so its changes take precedence here for
        // route prefixes, title, theme and sidebar.
        configure?.Invoke(options);

        var environment = app.ApplicationServices.GetService<IWebHostEnvironment>();
        // When no IWebHostEnvironment is registered the app is treated as non-development, so the
        // Scalar UI is not mapped.
        var isDevelopment = environment?.IsDevelopment() ?? false;

        // 映射OpenAPI端点（自定义路由前缀）
        app.UseEndpoints(endpoints =>
        {
            // OpenAPI规范端点: /{OpenApiRoutePrefix}/{documentName}/openapi.json
            endpoints.MapOpenApi($"/{options.OpenApiRoutePrefix}/{{documentName}}/openapi.json");

            // Scalar UI（仅开发环境，且EnableScalarUi=true）
            if (options.EnableScalarUi && isDevelopment)
            {
                // The doubled braces in the interpolated strings produce a literal {documentName}
                // route parameter. With prefix "openapi" the pattern is
                // "/openapi/{documentName}/openapi.json", so document "v1" is served at
                // /openapi/v1/openapi.json, and Scalar is pointed at the same pattern.
                endpoints.MapScalarApiReference($"/{options.ScalarRoutePrefix}", scalarOptions =>
                {
                    scalarOptions
                        .WithTitle(options.Title)
                        .WithOpenApiRoutePattern($"/{options.OpenApiRoutePrefix}/{{documentName}}/openapi.json")
                        .WithTheme(ConvertToScalarTheme(options.Theme))
                        .WithSidebar(options.ShowSidebar);
                });

                Log.Information("[OpenApi] Scalar UI 已启用: /{RoutePrefix}/v1", options.ScalarRoutePrefix);
            }
        });

        Log.Information("[OpenApi] OpenAPI 中间件已配置: /{OpenApiRoutePrefix}/v1/openapi.json", options.OpenApiRoutePrefix);
        return app;
    }

    /// <summary>
    /// 配置ETure OpenAPI中间件管道（直接传入环境实例）。
    /// </summary>
    public static IApplicationBuilder UseSyleZoOpenApi(
        this IApplicationBuilder app,
        IWebHostEnvironment environment,
        Action<OpenApiOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The overload that looks up the environment in DI disables Scalar when none is found;
        // here a missing environment throws instead. The rest of the setup matches that overload.
        ArgumentNullException.ThrowIfNull(environment);

        // 从DI获取配置
        var options = app.ApplicationServices.GetService<IOptions<OpenApiOptions>>()?.Value
            ?? new OpenApiOptions();
        configure?.Invoke(options);

        // 映射OpenAPI端点（自定义路由前缀）
        app.UseEndpoints(endpoints =>
        {
            // OpenAPI规范端点: /{OpenApiRoutePrefix}/{documentName}/openapi.json
            endpoints.MapOpenApi($"/{options.OpenApiRoutePrefix}/{{documentName}}/openapi.json");

            // Scalar UI（仅开发环境，且EnableScalarUi=true）
            if (options.EnableScalarUi && environment.IsDevelopment())
            {
                endpoints.MapScalarApiReference($"/{options.ScalarRoutePrefix}", scalarOptions =>
                {
                    scalarOptions
                        .WithTitle(options.Title)
                        .WithOpenApiRoutePattern($"/{options.OpenApiRoutePrefix}/{{documentName}}/openapi.json")
                        .WithTheme(ConvertToScalarTheme(options.Theme))
                        .WithSidebar(options.ShowSidebar);
                });

                Log.Information("[OpenApi] Scalar UI 已启用: /{RoutePrefix}/v1", options.ScalarRoutePrefix);
            }
        });

        Log.Information("[OpenApi] OpenAPI 中间件已配置");
        return app;
    }

    /// <summary>
    /// 创建API版本读取器。
    /// </summary>
    private static IApiVersionReader CreateApiVersionReader(ApiVersionReaderType readerType)
    {
        // Header reading accepts either "X-Api-Version" or "api-version", and query reading
        // accepts "api-version" or "v". UrlSegment and any undefined enum value both fall to the
        // URL segment reader, which takes the version from a route parameter.
        return readerType switch
        {
            ApiVersionReaderType.Header => new HeaderApiVersionReader("X-Api-Version", "api-version"),
            ApiVersionReaderType.QueryString => new QueryStringApiVersionReader("api-version", "v"),
            ApiVersionReaderType.MediaType => new MediaTypeApiVersionReader(),
            _ => new UrlSegmentApiVersionReader(),
        };
    }

    /// <summary>
    /// 将版本字符串解析为ApiVersion。
    /// </summary>
    private static ApiVersion ParseApiVersion(string version)
    {
        // TrimStart removes every leading 'v' or 'V', so "v1" and "V1" both become "1".
        var trimmed = version.TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        // "v2.1" splits into "2" and "1" and gives 2.1, and "1.2.3" uses only the first two parts
        // and gives 1.2. A non-integer part, as in "v2.x", falls through to the next check.
        if (parts.Length >= 2
            && int.TryParse(parts[0], out var major)
            && int.TryParse(parts[1], out var minor))
        {
            return new ApiVersion(major, minor);
        }

        // A single number such as "1" from "v1" becomes 1.0. Anything else, for example "beta" or
        // "2.x", yields ApiVersion.Default.
        if (int.TryParse(trimmed, out var singleVersion))
        {
            return new ApiVersion(singleVersion, 0);
        }

        return ApiVersion.Default;
    }

    /// <summary>
    /// 转换ScalarTheme为Scalar.AspNetCore的ScalarTheme。
    /// </summary>
    private static Scalar.AspNetCore.ScalarTheme ConvertToScalarTheme(ScalarTheme theme)
    {
        // Maps each option value to the Scalar theme of the same name. A value outside the enum,
        // such as a cast integer, falls back to Default.
        return theme switch
        {
            ScalarTheme.Default => Scalar.AspNetCore.ScalarTheme.Default,
            ScalarTheme.Alternate => Scalar.AspNetCore.ScalarTheme.Alternate,
            ScalarTheme.Moon => Scalar.AspNetCore.ScalarTheme.Moon,
            ScalarTheme.Purple => Scalar.AspNetCore.ScalarTheme.Purple,
            ScalarTheme.Solarized => Scalar.AspNetCore.ScalarTheme.Solarized,
            ScalarTheme.BluePlanet => Scalar.AspNetCore.ScalarTheme.BluePlanet,
            ScalarTheme.Saturn => Scalar.AspNetCore.ScalarTheme.Saturn,
            ScalarTheme.Kepler => Scalar.AspNetCore.ScalarTheme.Kepler,
            ScalarTheme.Mars => Scalar.AspNetCore.ScalarTheme.Mars,
            ScalarTheme.DeepSpace => Scalar.AspNetCore.ScalarTheme.DeepSpace,
            ScalarTheme.Laserwave => Scalar.AspNetCore.ScalarTheme.Laserwave,
            _ => Scalar.AspNetCore.ScalarTheme.Default,
        };
    }
}
