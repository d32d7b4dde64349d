/*
 * Adds global MVC filters according to WebOptions when MVC options are built. Configure reads the
 * options snapshot once. It registers the result-wrapping filter and the model-validation filter
 * only when their flags are on, and logs each one it adds.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SyleZo.Core.Web.Filters;

namespace SyleZo.Core.Web.Configuration;

/// <summary>
/// Web MVC 配置服务
/// </summary>
public partial class WebMvcOptionsSetup : IConfigureOptions<MvcOptions>
{
    private readonly ILogger<WebMvcOptionsSetup> _logger;
    private readonly IOptions<SyleZo.Core.Web.Configuration.WebOptions> _webOptions;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="webOptions">Web配置</param>
    /// <param name="logger">日志记录器</param>
    public WebMvcOptionsSetup(IOptions<SyleZo.Core.Web.Configuration.WebOptions> webOptions, ILogger<WebMvcOptionsSetup> logger)
    {
        _webOptions = webOptions;
        _logger = logger;
    }

    /// <summary>
    /// 配置 MVC 选项
    /// </summary>
    /// <param name="options">MVC配置选项</param>
    public void Configure(MvcOptions options)
    {
        var webOptions = _webOptions.Value;

        // 添加全局过滤器
        if (webOptions.EnableUnifyResult)
        {
            // Added by type, so MVC creates the filter with dependency injection; when both flags
            // are true it is registered before DataValidationFilter.
            options.Filters.Add<UnifyResultFilter>();
            _logger.LogInformation("[WebMvcOptionsSetup] 统一返回结果过滤器已启用");
        }

        if (webOptions.EnableModelValidation)
        {
            options.Filters.Add<DataValidationFilter>();
            _logger.LogInformation("[WebMvcOptionsSetup] 模型验证过滤器已启用（DataValidationFilter）");
        }
    }
}
