/*
 * Finds every public, concrete MinimalApiEndpoint subclass in the assemblies of the given marker
 * types. It creates each one and lets it map its own routes onto the shared route builder.
 */
using System.Reflection;
using Microsoft.AspNetCore.Routing;

namespace SyleZo.Core.Web.MinimalApi;

/// <summary>
/// 最小API端点扩展方法。
/// 提供批量映射所有程序集中MinimalApiEndpoint派生类的能力。
/// </summary>
public static class MinimalApiExtensions
{
    /// <summary>
    /// 映射所有ETure最小API端点。
    /// 扫描指定的程序集，查找所有继承自MinimalApiEndpoint的非抽象类，
    /// 并调用它们的Map方法注册路由。
    /// </summary>
    /// <param name="endpoints">路由构建器。</param>
    /// <param name="markerTypes">标记类型，用于指定扫描的程序集（至少需要一个）。</param>
    /// <returns>路由构建器。</returns>
    public static IEndpointRouteBuilder MapSyleZoEndpoints(
        this IEndpointRouteBuilder endpoints,
        params Type[] markerTypes)
    {
        // 从标记类型获取程序集并去重
        var assemblies = markerTypes
            .Select(t => t.Assembly)
            .Distinct()
            .ToArray();

        // Assemblies are de-duplicated, so two markers from one assembly do not map its endpoints
        // twice. An empty marker list maps nothing.
        foreach (var assembly in assemblies)
        {
            // IsPublic is false for nested types, so endpoint classes declared inside another
            // class are not picked up.
            var endpointTypes = assembly.GetTypes()
                .Where(t => typeof(MinimalApiEndpoint).IsAssignableFrom(t)
                            && t is { IsAbstract: false, IsPublic: true });

            foreach (var endpointType in endpointTypes)
            {
                // Activator.CreateInstance needs a public parameterless constructor; endpoint
                // types that lack one throw here.
                var endpoint = (MinimalApiEndpoint)Activator.CreateInstance(endpointType)!;
                endpoint.Map(endpoints);
            }
        }

        return endpoints;
    }
}
