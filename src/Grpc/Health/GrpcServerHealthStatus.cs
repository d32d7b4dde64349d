/*
 * Keeps a health flag, the last error and the time of the last change for the gRPC server.
 * MarkHealthy and MarkUnhealthy update all three together under one lock, and the getters and
 * GetDetails read under the same lock, so each read sees a value written as a whole. A new
 * instance is healthy, with no error and no check time. StartTime is fixed at construction.
 * ServiceName is a plain property outside the lock that defaults to "Unknown".
 */
namespace SyleZo.Core.Grpc.Health;

/// <summary>
/// gRPC 服务器健康状态管理
/// </summary>
public class GrpcServerHealthStatus
{
    #region 公共方法

    /// <summary>
    /// 服务是否健康
    /// </summary>
    public bool IsHealthy
    {
        // Each getter takes the lock separately. Reading IsHealthy and then LastError is therefore
        // two independent reads.
        get { lock (_lock) return _isHealthy; }
    }

    /// <summary>
    /// 最后错误信息
    /// </summary>
    public string? LastError
    {
        get { lock (_lock) return _lastError; }
    }

    /// <summary>
    /// 最后检查时间
    /// </summary>
    public DateTime? LastCheckTime
    {
        get { lock (_lock) return _lastCheckTime; }
    }

    /// <summary>
    /// 服务名称
    /// </summary>
    public string ServiceName { get; set; } = "Unknown";

    /// <summary>
    /// 服务启动时间
    /// </summary>
    public DateTime StartTime { get; } = DateTime.UtcNow;

    /// <summary>
    /// 标记服务为健康
    /// </summary>
    public void MarkHealthy()
    {
        // The flag, the error and the time change as one unit, so no reader sees a healthy flag
        // next to an old error.
        lock (_lock)
        {
            _isHealthy = true;
            // Becoming healthy drops any previous error text.
            _lastError = null;
            _lastCheckTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// 标记服务为不健康
    /// </summary>
    public void MarkUnhealthy(string? error = null)
    {
        lock (_lock)
        {
            // A null error is allowed. Details then show "None", and the health check shows
            // "Unknown".
            _isHealthy = false;
            _lastError = error;
            _lastCheckTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// 获取健康状态详情
    /// </summary>
    /// <returns>健康状态详情字典</returns>
    public Dictionary<string, object> GetDetails()
    {
        lock (_lock)
        {
            // Before any Mark call, last_check_time is "N/A". Timestamps use the round-trip "O"
            // format, and uptime_seconds is a fractional value, for example 90.5 after ninety and
            // a half seconds.
            return new Dictionary<string, object>
            {
                ["service_name"] = ServiceName,
                ["start_time"] = StartTime.ToString("O"),
                ["uptime_seconds"] = (DateTime.UtcNow - StartTime).TotalSeconds,
                ["last_check_time"] = _lastCheckTime?.ToString("O") ?? "N/A",
                ["last_error"] = _lastError ?? "None"
            };
        }
    }

    #endregion

    #region 私有字段
    /// <summary>
    /// A System.Threading.Lock, which the lock statements above use as their guard.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Starts as true, so the server reports healthy before anything calls MarkHealthy.
    /// </summary>
    private bool _isHealthy = true;
    private string? _lastError;
    private DateTime? _lastCheckTime;
    #endregion
}
