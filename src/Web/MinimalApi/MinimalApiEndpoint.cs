using Microsoft.AspNetCore.Routing;

namespace SyleZo.Core.Web.MinimalApi;

/// <summary>
/// 最小API端点基类。
/// 继承此类定义标签化的API端点，通过IEndpointRouteBuilder映射路由。
/// </summary>
public abstract class MinimalApiEndpoint
{
    /// <summary>
    /// 映射端点路由。
    /// 子类重写此方法定义具体的API端点。
    /// </summary>
    /// <param name="endpoints">路由构建器。</param>
    public abstract void Map(IEndpointRouteBuilder endpoints);
}
