namespace SyleZo.Core.Web.Filters;

/// <summary>
/// 标记不需要统一响应包装的 Controller 或 Action
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class NonUnifyAttribute : Attribute
{
}
