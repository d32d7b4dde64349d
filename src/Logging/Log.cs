namespace SyleZo.Core.Logging;

/// <summary>
/// 静态日志门面（基于 Serilog 静态 Logger）
/// </summary>
public static class Log
{
    #region 公共方法

    /// <summary>
    /// 记录 Debug 日志
    /// </summary>
    public static void Debug(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Debug(messageTemplate, propertyValues);

    /// <summary>
    /// 记录 Information 日志
    /// </summary>
    public static void Information(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Information(messageTemplate, propertyValues);

    /// <summary>
    /// 记录 Warning 日志
    /// </summary>
    public static void Warning(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Warning(messageTemplate, propertyValues);

    /// <summary>
    /// 记录 Error 日志
    /// </summary>
    public static void Error(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Error(messageTemplate, propertyValues);

    /// <summary>
    /// 记录带异常的 Error 日志（异常在前）
    /// </summary>
    public static void Error(Exception exception, string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Error(exception, messageTemplate, propertyValues);

    /// <summary>
    /// 记录带异常的 Error 日志（模板在前，异常附加到日志事件而非模板占位符）
    /// </summary>
    public static void Error(string messageTemplate, Exception exception, params object?[] propertyValues)
        => Serilog.Log.Error(exception, messageTemplate, propertyValues);

    /// <summary>
    /// 记录 Critical 日志（对应 Serilog 的 Fatal）
    /// </summary>
    public static void Critical(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.Fatal(messageTemplate, propertyValues);

    #endregion
}

/// <summary>
/// 带来源上下文的日志扩展
/// </summary>
public static class LogExtensions
{
    /// <summary>
    /// 以 <typeparamref name="T"/> 作为 SourceContext 记录 Error 日志
    /// </summary>
    public static void Error<T>(string messageTemplate, params object?[] propertyValues)
        => Serilog.Log.ForContext<T>().Error(messageTemplate, propertyValues);
}
