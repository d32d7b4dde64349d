namespace SyleZo.Core.Configuration;

/// <summary>
/// 可配置选项标记接口
/// </summary>
public interface IConfigurableOptions
{
}

/// <summary>
/// 带验证器的可配置选项接口
/// </summary>
/// <typeparam name="TOptions">选项类型</typeparam>
public interface IConfigurableOptions<TOptions> : IConfigurableOptions
{
    /// <summary>
    /// 验证器类型（无验证器时为 null）
    /// </summary>
    Type? ValidatorType { get; }
}

/// <summary>
/// 指定选项绑定的配置节名称
/// </summary>
/// <param name="name">配置节名称</param>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class ConfigurationSectionAttribute(string name) : Attribute
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public string Name { get; } = name;
}
