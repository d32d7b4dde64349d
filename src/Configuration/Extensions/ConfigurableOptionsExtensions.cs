/*
 * Registers options classes bound to a configuration section whose name is found by reflection on
 * the options type. One overload binds to the application's IConfiguration from DI when the
 * options are first built. The other binds to a configuration passed in at registration.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.Configuration.Extensions;

/// <summary>
/// 可配置选项注册扩展
/// </summary>
public static class ConfigurableOptionsExtensions
{
    #region 公共方法

    /// <summary>
    /// 注册选项并绑定到应用 IConfiguration（从 DI 获取）中的配置节
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services)
        where TOptions : class
    {
        var sectionName = GetSectionName<TOptions>();
        // IConfiguration is resolved only when the options are built, so it must be in the
        // container by then; an absent section binds nothing and leaves property defaults.
        services.AddOptions<TOptions>()
            .Configure<IConfiguration>((options, configuration) => configuration.GetSection(sectionName).Bind(options));
        return services;
    }

    /// <summary>
    /// 注册选项并绑定到指定 IConfiguration 中的配置节
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services, IConfiguration configuration)
        where TOptions : class
    {
        ArgumentNullException.ThrowIfNull(configuration);
        services.AddOptions<TOptions>().Bind(configuration.GetSection(GetSectionName<TOptions>()));
        return services;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 配置节名称：优先 [ConfigurationSection]，其次类的 SectionName 常量
    /// </summary>
    private static string GetSectionName<TOptions>()
    {
        var type = typeof(TOptions);
        // For example, HealthCheckOptions declares SectionName "HealthChecks" and binds there; a
        // type with neither the attribute nor a string constant falls back to its own name.
        return type.GetCustomAttribute<ConfigurationSectionAttribute>()?.Name
               ?? type.GetField("SectionName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string
               ?? type.Name;
    }

    #endregion
}
