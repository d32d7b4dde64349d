using Microsoft.AspNetCore.Mvc;

namespace SyleZo.Core.Web.Filters;

/// <summary>
/// 启用CSRF验证特性
/// </summary>
/// <remarks>
/// 应用此特性到Controller或Action方法，强制该端点进行CSRF验证。
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class EnableCsrfValidationAttribute : TypeFilterAttribute
{
    /// <summary>
    /// TypeFilterAttribute builds the filter per use, resolving its constructor arguments from DI,
    /// so AddSyleZoCsrf must have been called.
    /// </summary>
    public EnableCsrfValidationAttribute() : base(typeof(CsrfValidationFilter)) { }
}
