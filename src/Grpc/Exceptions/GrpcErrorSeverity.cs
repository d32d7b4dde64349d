namespace SyleZo.Core.Grpc.Exceptions;

/// <summary>
/// gRPC 错误严重程度（按从低到高排序，ShouldBlock 依赖此顺序）
/// </summary>
public enum GrpcErrorSeverity
{
    Low,
    Medium,
    High,
    Critical
}
