/*
 * A post-configure step that copies AllowParallelExecution from the configured HealthCheckOptions
 * onto HealthCheckServiceOptions by reflection, so no code refers to that property by name. The
 * property is looked up once, lazily, and may be absent. When it is absent or read-only the step
 * does nothing, leaving the framework default. The name argument is ignored, so every named
 * instance gets the same value.
 */
using System.Reflection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.HealthChecks;

/// <summary>
/// 通过属性反射方式配置 HealthCheckServiceOptions,
/// 避免在高版本 Microsoft.Extensions.Diagnostics.HealthChecks 中 AllowParallelExecution 被判定为过时而阻止编译
/// </summary>
internal class HealthCheckServiceOptionsConfigurator : IPostConfigureOptions<HealthCheckServiceOptions>
{
    #region 字段

    /// <summary>
    /// Its Value is read only inside PostConfigure, not when the object is constructed.
    /// </summary>
    private readonly IOptions<HealthCheckOptions> _options;

    #endregion

    #region 缓存属性

    /// <summary>
    /// 缓存 HealthCheckServiceOptions.AllowParallelExecution 反射属性,
    /// 该属性在当前框架版本中可能不存在,需要延迟初始化并容许为 null
    /// </summary>
    private static readonly Lazy<PropertyInfo?> AllowParallelExecutionProperty = new(() =>
        typeof(HealthCheckServiceOptions).GetProperty("AllowParallelExecution")
    );

    #endregion

    #region 公共方法

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="options">健康检查配置选项</param>
    public HealthCheckServiceOptionsConfigurator(IOptions<HealthCheckOptions> options)
    {
        // Stores the options without reading them.
        _options = options;
    }

    /// <summary>
    /// 应用健康检查服务的配置
    /// </summary>
    /// <param name="name">配置名称,一般为 null 或 string.Empty</param>
    /// <param name="options">健康检查服务配置选项</param>
    public void PostConfigure(string? name, HealthCheckServiceOptions options)
    {
        // A null options object fails before the reflection lookup.
        ArgumentNullException.ThrowIfNull(options);

        // 通过反射设置 AllowParallelExecution,若属性在当前框架版本已被移除则直接跳过以保证兼容性
        var property = AllowParallelExecutionProperty.Value;
        // A missing property gives null and a read-only one has CanWrite false; in both cases the
        // options are left untouched.
        if (property is not null && property.CanWrite)
        {
            // Copies the value taken from HealthCheckOptions at this point.
            property.SetValue(options, _options.Value.AllowParallelExecution);
        }
    }

    #endregion
}
