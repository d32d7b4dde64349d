/*
 * Registers the library's web services, then builds its middleware pipeline from WebOptions.
 * AddSyleZoWeb must run at startup before UseSyleZoWeb. UseSyleZoWeb resolves the options once and
 * switches each middleware on by its flag, in a fixed order. Security headers, request logging and
 * exception handling come first, then routing, CORS, authentication, CSRF, authorization,
 * controller endpoints and OpenAPI.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Middleware;
using SyleZo.Core.Web.OpenApi;

namespace SyleZo.Core.Web.Extensions;

/// <summary>
/// SyleZo Web 服务扩展（避免与框架 WebApplicationBuilder 冲突）
/// </summary>
public static class WebServiceExtensions
{
    /// <summary>
    /// 添加 SyleZo Web 服务集成
    /// </summary>
    public static IServiceCollection AddSyleZoWeb(
        this IServiceCollection services,
        Action<WebOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // 注册配置选项
        services.AddConfigurableOptions<WebOptions>();
        if (configure != null)
        {
            // Registered after AddConfigurableOptions, so this callback runs after any configure
            // steps registered before it and can override their values.
            services.Configure(configure);
        }

        // 添加 HttpContext 访问器
        services.AddHttpContextAccessor();

        // 添加上下文服务
        services.TryAddScoped<SyleZo.Core.Web.Context.IUserContext, SyleZo.Core.Web.Context.UserContext>();
        // TryAdd leaves an existing registration in place, so an application can register its own
        // implementation before calling this method.
        services.TryAddScoped<SyleZo.Core.Web.Context.IRequestContext, SyleZo.Core.Web.Context.RequestContext>();
        services.TryAddScoped<SyleZo.Core.Http.IClientIpProvider, SyleZo.Core.Web.Utils.HttpContextClientIpProvider>();

        // 注册 MVC 配置
        services.AddTransient<Microsoft.Extensions.Options.IConfigureOptions<Microsoft.AspNetCore.Mvc.MvcOptions>, WebMvcOptionsSetup>();

        // 添加控制器
        services.AddControllers()
            .AddJsonOptions(options =>
            {
                // Output uses camelCase property names, and input binds property names regardless
                // of case.
                options.JsonSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
                options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            });

        Logging.Log.Information("[WebServiceExtensions] SyleZo Web 服务注册完成");
        return services;
    }

    /// <summary>
    /// 使用 SyleZo Web 中间件
    /// </summary>
    public static IApplicationBuilder UseSyleZoWeb(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Read once here, so changing WebOptions after startup does not add or remove middleware.
        var options = app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<WebOptions>>().Value;

        // 安全头中间件
        if (options.EnableSecurityHeaders)
        {
            app.UseSyleZoSecurityHeaders();
            Logging.Log.Information("[WebServiceExtensions] 安全头中间件已启用");
        }

        // 请求日志中间件
        if (options.EnableRequestLogging)
        {
            app.UseSyleZoRequestLogging();
            Logging.Log.Information("[WebServiceExtensions] 请求日志中间件已启用");
        }

        // 全局异常处理中间件
        if (options.EnableExceptionHandler)
        {
            app.UseSyleZoExceptionHandler();
            Logging.Log.Information("[WebServiceExtensions] 全局异常处理中间件已启用");
        }

        // 路由
        app.UseRouting();

        // CORS 中间件（支持多策略，在路由之后，以便读取端点上的 [EnableCors]/[DisableCors]）
        if (options.EnableCors)
        {
            // 尝试获取 CorsOptions 注册的服务
            try
            {
                var corsOptions = app.ApplicationServices.GetService<Microsoft.Extensions.Options.IOptions<SyleZo.Core.Web.Configuration.CorsOptions>>();
                if (corsOptions != null)
                {
                    // When CorsOptions is resolvable the accessor-based CORS middleware is used;
                    // when it is not, or resolving throws, plain UseCors runs instead.
                    app.UseCorsAccessor();
                }
                else
                {
                    app.UseCors();
                }
            }
            catch
            {
                app.UseCors();
            }
            Logging.Log.Information("[WebServiceExtensions] CORS 跨域中间件已启用");
        }

        // 身份验证和授权
        app.UseAuthentication();

        // CSRF 防护中间件（在路由和身份验证之后，以便读取端点上的 [SkipCsrfValidation]，并按当前用户验证令牌）
        if (options.EnableCsrf)
        {
            app.UseSyleZoCsrf();
            Logging.Log.Information("[WebServiceExtensions] CSRF 防护中间件已启用");
        }

        app.UseAuthorization();

        // 端点
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });

        // OpenAPI
        if (options.EnableOpenApi)
        {
            // Added after UseEndpoints, so it sits at the end of the pipeline.
            app.UseSyleZoOpenApi();
        }

        Logging.Log.Information("[WebServiceExtensions] SyleZo Web 中间件配置完成");
        return app;
    }
}
