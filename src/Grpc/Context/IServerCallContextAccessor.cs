using Grpc.Core;

namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// 服务器调用上下文访问器
/// </summary>
public interface IServerCallContextAccessor
{
    /// <summary>
    /// gRPC 服务器调用上下文
    /// </summary>
    ServerCallContext? ServerCallContext { get; set; }
}
