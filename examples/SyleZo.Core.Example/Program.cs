/*
 * Builds the example web host: a console logger, the SyleZo web stack with CSRF, CORS and OpenAPI,
 * the remote HTTP client, SignalR and health checks, then the middleware, hubs, minimal API
 * endpoints and the health endpoint. DemoController shows result wrapping, model validation,
 * business errors and CSRF token issue. NotifyEndpoint pushes a message to every NotificationHub
 * connection through IRealtimePush, the same service the hub itself is built with.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using SyleZo.Core.Exceptions;
using SyleZo.Core.HealthChecks;
using SyleZo.Core.Http;
using SyleZo.Core.Realtime;
using SyleZo.Core.Web;
using SyleZo.Core.Web.Extensions;
using SyleZo.Core.Web.MinimalApi;
using SyleZo.Core.Web.OpenApi;
using SyleZo.Core.Web.Security;

// Set before the builder exists so that start-up logging already has a console sink.
Serilog.Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSyleZoWeb(o => { o.EnableCsrf = true; o.EnableCors = true; o.EnableOpenApi = true; });
builder.Services.AddSyleZoCsrf(o => o.ExcludedPaths.Add("/hubs*")); // SignalR 的 negotiate 是 POST
builder.Services.AddCorsAccessor();
builder.Services.AddSyleZoOpenApi(o => o.Title = "SyleZo.Core Example");
builder.Services.AddSyleZoHttpClient(builder.Configuration);
builder.Services.AddSyleZoSignalR(builder.Configuration);
builder.Services.AddSyleZoHealthChecks(builder.Configuration);

var app = builder.Build();

// Middleware is added before the hubs and endpoints are mapped, so they sit behind the pipeline
// that UseSyleZoWeb sets up.
app.UseSyleZoWeb();
app.MapSyleZoHubs();
app.MapSyleZoEndpoints(typeof(NotifyEndpoint));
app.MapSyleZoHealthChecks();

app.Run();

/// <summary>下单请求</summary>
public class OrderRequest
{
    /// <summary>商品名称</summary>
    [Required(ErrorMessage = "Name 不能为空")]
    public string? Name { get; set; }
}

/// <summary>示例控制器（不加 [ApiController]，模型验证交给 SyleZo 的 DataValidationFilter；显式列入 OpenAPI 文档）</summary>
[Route("api/demo"), ApiExplorerSettings(IgnoreApi = false)]
public class DemoController(ICsrfTokenProvider csrf) : ControllerBase
{
    /// <summary>返回值自动包装为 ApiResult</summary>
    [HttpGet("hello")]
    public object Hello() => new { greeting = "你好，SyleZo" };

    /// <summary>模型验证失败时返回 400 与第一条错误</summary>
    [HttpPost("orders")]
    public object CreateOrder([FromBody] OrderRequest request) => new { request.Name, status = "created" };

    /// <summary>业务异常由异常中间件转为 400</summary>
    [HttpGet("error")]
    public object Error() => throw new BusinessException("ORDER_CLOSED", "订单已关闭");

    /// <summary>发放 CSRF 令牌（同时写入 XSRF-TOKEN Cookie）</summary>
    [HttpGet("csrf-token")]
    public object CsrfToken() => new { token = csrf.GetOrGenerateToken(HttpContext) };
}

/// <summary>通知 Hub，映射到 /hubs/notification</summary>
public class NotificationHub(IRealtimePush<NotificationHub> push) : SyleZoHub<NotificationHub>(push);

/// <summary>向所有 Hub 客户端推送一条消息</summary>
public class NotifyEndpoint : MinimalApiEndpoint
{
    /// <inheritdoc />
    public override void Map(IEndpointRouteBuilder endpoints) =>
        endpoints.MapPost("/api/notify", async (string message, IRealtimePush<NotificationHub> push) =>
        {
            // "notify" is the client method name that receivers register, and the message travels
            // as its single argument.
            await push.SendToAllAsync("notify", [message]);
            // Echoes the text back so the caller sees what was pushed.
            return Results.Ok(new { sent = message });
        });
}
