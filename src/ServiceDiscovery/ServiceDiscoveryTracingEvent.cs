namespace SyleZo.Core.ServiceDiscovery;

/// <summary>
/// 服务发现链路跟踪事件。
/// </summary>
/// <param name="EventType">事件类型。</param>
/// <param name="ServiceName">服务名称。</param>
/// <param name="Timestamp">事件时间（UTC）。</param>
/// <param name="Duration">持续时间。</param>
/// <param name="Success">是否成功。</param>
/// <param name="ErrorMessage">错误消息。</param>
/// <param name="Attributes">扩展属性。</param>
public readonly record struct ServiceDiscoveryTracingEvent(
    string EventType,
    string ServiceName,
    DateTime Timestamp,
    TimeSpan Duration,
    bool Success,
    string? ErrorMessage,
    Dictionary<string, string> Attributes);
