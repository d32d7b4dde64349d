using SyleZo.Core.Configuration;

namespace SyleZo.Core.HealthChecks;

/// <summary>
/// 健康检查配置
/// </summary>
public class HealthCheckOptions : IConfigurableOptions
{
    /// <summary>配置节名称</summary>
    public const string SectionName = "HealthChecks";

    /// <summary>是否允许并行执行健康检查</summary>
    public bool AllowParallelExecution { get; set; } = true;
}
