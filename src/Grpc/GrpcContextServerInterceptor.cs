/*
 * Server interceptor for all four gRPC call kinds. Each handler resolves the call's cached
 * GrpcContext and publishes it, together with the ServerCallContext, through the two
 * AsyncLocal-backed accessors. It then awaits the service method and clears both slots in a
 * finally block. The service method, and anything it awaits in the same flow, can read the
 * caller's identity and trace data without parameters. The accessors and the interceptor are
 * registered as scoped, and the handler sees the values only while it runs inside the flow that
 * the interceptor started. Only the unary path writes a debug log line.
 */
using SyleZo.Core.Grpc.Context;
using SyleZo.Core.Logging;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace SyleZo.Core.Grpc;

/// <summary>
/// gRPC服务端拦截器 - 自动注入RequestContext
/// </summary>
public class GrpcContextServerInterceptor(
    IGrpcContextAccessor contextAccessor,
    IServerCallContextAccessor serverCallContextAccessor) : Interceptor
{
    #region 字段

    /// <summary>
    /// A missing accessor fails at construction, not on the first call.
    /// </summary>
    private readonly IGrpcContextAccessor _contextAccessor =
        contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));

    private readonly IServerCallContextAccessor _serverCallContextAccessor =
        serverCallContextAccessor ?? throw new ArgumentNullException(nameof(serverCallContextAccessor));

    #endregion

    #region 公共方法

    /// <summary>
    /// 拦截一元 RPC 调用并将当前调用上下文写入 AsyncLocal，确保业务代码可通过访问器读取
    /// </summary>
    /// <param name="request">客户端请求</param>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <param name="continuation">原始调用继续委托</param>
    /// <typeparam name="TRequest">请求类型</typeparam>
    /// <typeparam name="TResponse">响应类型</typeparam>
    /// <returns>业务方法产生的响应</returns>
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // Parses the headers, or reuses the copy cached in UserState, so a handler that calls
        // context.GetGrpcContext() gets this same instance.
        var grpcContext = context.GetGrpcContext();

        // Both slots are set before the continuation starts, so its asynchronous flow inherits
        // them.
        _contextAccessor.FullContext = grpcContext;
        _serverCallContextAccessor.ServerCallContext = context;

        try
        {
            // Ids print as empty when their headers were missing or malformed, because they are
            // null at this point.
            Log.Debug("[Grpc] {Method} | TraceId={TraceId} UserId={UserId} TenantId={TenantId}",
                context.Method, grpcContext.TraceId, grpcContext.UserId, grpcContext.TenantId);

            // Awaiting here, instead of returning the task, keeps the finally block from running
            // until the handler has finished or thrown.
            return await continuation(request, context);
        }
        finally
        {
            // Resets both slots whether the handler succeeded or threw, so later code on this flow
            // reads null and not this call's values.
            _contextAccessor.FullContext = null;
            _serverCallContextAccessor.ServerCallContext = null;
        }
    }

    /// <summary>
    /// 拦截客户端流式 RPC 调用并注入全链路上下文，确保业务代码可通过访问器读取
    /// </summary>
    /// <param name="requestStream">客户端请求流</param>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <param name="continuation">原始调用继续委托</param>
    /// <typeparam name="TRequest">请求类型</typeparam>
    /// <typeparam name="TResponse">响应类型</typeparam>
    /// <returns>业务方法产生的响应</returns>
    public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream,
        ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // Same publish-and-clear sequence as the unary handler, without the log line.
        var grpcContext = context.GetGrpcContext();

        _contextAccessor.FullContext = grpcContext;
        _serverCallContextAccessor.ServerCallContext = context;

        try
        {
            // The task completes only after the handler has consumed the request stream, so the
            // context stays published for the whole stream.
            return await continuation(requestStream, context);
        }
        finally
        {
            _contextAccessor.FullContext = null;
            _serverCallContextAccessor.ServerCallContext = null;
        }
    }

    /// <summary>
    /// 拦截服务端流式 RPC 调用并注入全链路上下文，确保响应流生成逻辑也能读取
    /// </summary>
    /// <param name="request">客户端请求</param>
    /// <param name="responseStream">服务端响应流</param>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <param name="continuation">原始调用继续委托</param>
    /// <typeparam name="TRequest">请求类型</typeparam>
    /// <typeparam name="TResponse">响应类型</typeparam>
    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // Same publish-and-clear sequence. Writes to the response stream happen inside the
        // continuation and therefore see the context.
        var grpcContext = context.GetGrpcContext();

        _contextAccessor.FullContext = grpcContext;
        _serverCallContextAccessor.ServerCallContext = context;

        try
        {
            // Completes only once the handler has finished writing responses.
            await continuation(request, responseStream, context);
        }
        finally
        {
            _contextAccessor.FullContext = null;
            _serverCallContextAccessor.ServerCallContext = null;
        }
    }

    /// <summary>
    /// 拦截双向流式 RPC 调用并注入全链路上下文，确保请求与响应流处理均能读取上下文
    /// </summary>
    /// <param name="requestStream">客户端请求流</param>
    /// <param name="responseStream">服务端响应流</param>
    /// <param name="context">gRPC 服务端调用上下文</param>
    /// <param name="continuation">原始调用继续委托</param>
    /// <typeparam name="TRequest">请求类型</typeparam>
    /// <typeparam name="TResponse">响应类型</typeparam>
    public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // Same publish-and-clear sequence. The reading and writing done by the handler both run
        // within the published context.
        var grpcContext = context.GetGrpcContext();

        _contextAccessor.FullContext = grpcContext;
        _serverCallContextAccessor.ServerCallContext = context;

        try
        {
            // Completes only when the handler has finished with both streams.
            await continuation(requestStream, responseStream, context);
        }
        finally
        {
            // Both slots are cleared only after both streams are done, even if the handler throws.
            _contextAccessor.FullContext = null;
            _serverCallContextAccessor.ServerCallContext = null;
        }
    }

    #endregion
}
