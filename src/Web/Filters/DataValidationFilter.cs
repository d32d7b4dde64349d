/*
 * Stops an action whose model binding or validation failed and returns a 400 ApiResult that
 * carries only the first error message. Valid requests go on to the action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using SyleZo.Core.Results;

namespace SyleZo.Core.Web.Filters;

/// <summary>
/// 数据验证过滤器 - 基于 .NET ModelState 实现统一的输入验证
/// </summary>
public class DataValidationFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(
        ActionExecutingContext context,
        ActionExecutionDelegate next)
    {
        if (!context.ModelState.IsValid)
        {
            // Errors are flattened across all ModelState entries. If no error object turns up, the
            // fallback text is used.
            var firstError = context.ModelState.Values
                .SelectMany(v => v.Errors)
                .FirstOrDefault();

            context.Result = new BadRequestObjectResult(
                ApiResult.Fail(StatusCodes.Status400BadRequest, firstError?.ErrorMessage ?? "输入参数验证失败"));

            return;
        }

        await next();
    }
}
