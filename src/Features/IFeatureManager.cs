namespace SyleZo.Core.Features;

/// <summary>
/// 功能开关管理器（由应用提供实现）
/// </summary>
public interface IFeatureManager
{
    /// <summary>
    /// 功能是否启用
    /// </summary>
    bool IsEnabled(string featureName);
}
