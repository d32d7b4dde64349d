namespace SyleZo.Core.Web.DynamicApi;

/// <summary>
/// API 参数位置
/// </summary>
public enum ApiSeats
{
    /// <summary>Action 名称之前</summary>
    ActionStart,

    /// <summary>Action 名称之后</summary>
    ActionEnd
}
