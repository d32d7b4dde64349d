/*
 * Holds the ServerCallContext of the current call in an AsyncLocal slot. Code awaited within the
 * same asynchronous flow can read the call that the interceptor published.
 */
using Grpc.Core;

namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// 服务器调用上下文访问器实现
/// 基于 AsyncLocal，确保异步作用域安全
/// </summary>
public class ServerCallContextAccessor : IServerCallContextAccessor
{
    #region 公共属性

    /// <summary>
    /// gRPC 服务器调用上下文
    /// 通过 AsyncLocal 实现线程安全的异步上下文传递
    /// </summary>
    public ServerCallContext? ServerCallContext
    {
        get => _context.Value;
        set => _context.Value = value;
    }

    #endregion

    #region 字段

    /// <summary>
    /// Per-instance slot. A value assigned flows into child async operations, but an assignment
    /// made inside a child does not flow back to its caller.
    /// </summary>
    private readonly AsyncLocal<ServerCallContext?> _context = new();

    #endregion
}
