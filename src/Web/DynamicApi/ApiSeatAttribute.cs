/*
 * Attribute placed at most once on a method parameter to record an ApiSeats value for it,
 * ActionEnd when none is given.
 */
using Microsoft.AspNetCore.Mvc;

namespace SyleZo.Core.Web.DynamicApi;

/// <summary>
/// API 参数位置特性，指定参数在请求中的位置
/// </summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
public class ApiSeatAttribute : Attribute
{
    /// <summary>
    /// 参数位置
    /// </summary>
    public ApiSeats Seat { get; }

    /// <summary>
    /// 构造函数，指定参数位置
    /// </summary>
    public ApiSeatAttribute(ApiSeats seat = ApiSeats.ActionEnd)
    {
        Seat = seat;
    }
}
