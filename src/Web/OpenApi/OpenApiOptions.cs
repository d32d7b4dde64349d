using SyleZo.Core.Configuration;

namespace SyleZo.Core.Web.OpenApi;

/// <summary>
/// Scalar主题。
/// </summary>
public enum ScalarTheme
{
    /// <summary>
    /// ConvertToScalarTheme maps each member by name, so a new member needs a matching case there
    /// or it renders as Default.
    /// </summary>
    Default,
    Alternate,
    Moon,
    Purple,
    Solarized,
    BluePlanet,
    Saturn,
    Kepler,
    Mars,
    DeepSpace,
    Laserwave
}

/// <summary>
/// API版本读取器类型。
/// </summary>
public enum ApiVersionReaderType
{
    /// <summary>
    /// URL路径段读取（/api/v1/users）。
    /// </summary>
    UrlSegment,

    /// <summary>
    /// HTTP Header读取（X-Api-Version: 1.0）。
    /// </summary>
    Header,

    /// <summary>
    /// 查询字符串读取（?api-version=1.0）。
    /// </summary>
    QueryString,

    /// <summary>
    /// 媒体类型读取（Accept: application/json;v=1.0）。
    /// </summary>
    MediaType
}

/// <summary>
/// OpenAPI配置选项。
/// </summary>
[ConfigurationSection("OpenApi")]
public class OpenApiOptions
{
    /// <summary>
    /// API文档标题。
    /// 默认：SyleZo.Core.Web.API
    /// </summary>
    public string Title { get; set; } = "SyleZo.Core.Web.API";

    /// <summary>
    /// API版本号。
    /// 默认：v1
    /// </summary>
    public string Version { get; set; } = "v1";

    /// <summary>
    /// API文档描述。
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 联系信息。
    /// </summary>
    public OpenApiContact? Contact { get; set; }

    /// <summary>
    /// 许可证信息。
    /// </summary>
    public OpenApiLicense? License { get; set; }

    /// <summary>
    /// 服务条款URL。
    /// </summary>
    public string? TermsOfServiceUrl { get; set; }

    /// <summary>
    /// 是否启用Scalar UI。
    /// 默认：true
    /// </summary>
    public bool EnableScalarUi { get; set; } = true;

    /// <summary>
    /// Scalar UI路由前缀。
    /// 默认：scalar
    /// 配置为"scalar"时，Scalar UI地址为/scalar/v1。
    /// </summary>
    public string ScalarRoutePrefix { get; set; } = "scalar";

    /// <summary>
    /// OpenAPI规范端点路由前缀。
    /// 默认：openapi
    /// 配置为"api-docs"时，OpenAPI规范地址为/api-docs/v1/openapi.json。
    /// </summary>
    public string OpenApiRoutePrefix { get; set; } = "openapi";

    /// <summary>
    /// Scalar UI主题（使用ScalarTheme枚举）。
    /// 可选值：Default, Alternate, Moon, Purple, Solarized, BluePlanet, Saturn, Kepler, Mars, DeepSpace, Laserwave
    /// 默认：Default
    /// </summary>
    public ScalarTheme Theme { get; set; } = ScalarTheme.Default;

    /// <summary>
    /// 是否显示Scalar侧边栏。
    /// 默认：true
    /// </summary>
    public bool ShowSidebar { get; set; } = true;

    /// <summary>
    /// 是否启用API版本控制。
    /// 默认：true
    /// </summary>
    public bool EnableApiVersioning { get; set; } = true;

    /// <summary>
    /// 默认API版本。
    /// 默认：v1
    /// </summary>
    public string DefaultApiVersion { get; set; } = "v1";

    /// <summary>
    /// API版本读取器类型。
    /// 可选值：UrlSegment（URL路径段）、Header（HTTP Header）、QueryString（查询字符串）、MediaType（媒体类型）。
    /// 默认：UrlSegment
    /// </summary>
    public ApiVersionReaderType VersionReaderType { get; set; } = ApiVersionReaderType.UrlSegment;

    /// <summary>
    /// 是否报告API版本信息（响应Header中包含版本信息）。
    /// 默认：true
    /// </summary>
    public bool ReportApiVersions { get; set; } = true;

    /// <summary>
    /// 是否启用JWT Bearer认证模式。
    /// 默认：true
    /// </summary>
    public bool EnableBearerAuth { get; set; } = true;
}

/// <summary>
/// OpenAPI联系信息。
/// </summary>
public class OpenApiContact
{
    /// <summary>
    /// 联系人名称。
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 联系人邮箱。
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// 联系人URL。
    /// </summary>
    public string? Url { get; set; }
}

/// <summary>
/// OpenAPI许可证信息。
/// </summary>
public class OpenApiLicense
{
    /// <summary>
    /// 许可证名称。
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 许可证URL。
    /// </summary>
    public string? Url { get; set; }
}
