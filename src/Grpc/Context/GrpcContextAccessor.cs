/*
 * Holds the GrpcContext of the current call in an AsyncLocal slot. A value set by the server
 * interceptor is then visible to code awaited within the same asynchronous flow.
 */
namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// gRPC 全链路上下文访问器实现
/// 基于 AsyncLocal，确保异步作用域安全
/// </summary>
public class GrpcContextAccessor : IGrpcContextAccessor
{
    #region 公共属性

    /// <summary>
    /// 完整请求上下文
    /// 通过 AsyncLocal 实现线程安全的异步上下文传递
    /// </summary>
    public GrpcContext? FullContext
    {
        get => _fullContext.Value;
        set => _fullContext.Value = value;
    }

    #endregion

    #region 字段

    /// <summary>
    /// Each accessor instance has its own slot. A value assigned flows into child async operations,
    /// but an assignment made inside a child does not flow back to its caller.
    /// </summary>
    private readonly AsyncLocal<GrpcContext?> _fullContext = new();

    #endregion
}
