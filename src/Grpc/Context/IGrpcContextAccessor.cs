namespace SyleZo.Core.Grpc.Context;

/// <summary>
/// gRPC 全链路上下文访问器
/// </summary>
public interface IGrpcContextAccessor
{
    /// <summary>
    /// 完整请求上下文
    /// </summary>
    GrpcContext? FullContext { get; set; }
}
