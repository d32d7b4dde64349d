using System.Runtime.CompilerServices;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 参数校验帮助类
/// </summary>
public static class Ensure
{
    /// <summary>
    /// 确保值不为 null，返回该值；为 null 时抛出 ArgumentNullException
    /// </summary>
    public static T NotNull<T>(T? value, [CallerArgumentExpression(nameof(value))] string? name = null) where T : class
        => value ?? throw new ArgumentNullException(name);
}

/// <summary>
/// 异常抛出帮助类
/// </summary>
public static class Throw
{
    /// <summary>
    /// 值为 null 时抛出 ArgumentNullException
    /// </summary>
    public static void IfNull(object? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        => ArgumentNullException.ThrowIfNull(value, name);

    /// <summary>
    /// 创建验证失败的业务异常（错误码 VALIDATION_ERROR）
    /// </summary>
    public static BusinessException Validation(string message)
        => new("VALIDATION_ERROR", message) { Category = ExceptionCategory.Validation };
}
