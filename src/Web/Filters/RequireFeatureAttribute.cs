/*
 * An action filter that gates a controller or action behind a named feature flag. When
 * IFeatureManager is registered and reports the feature off, the request gets a 404 and the action
 * does not run.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Features;

namespace SyleZo.Core.Web.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequireFeatureAttribute : Attribute, IAsyncActionFilter
{
    private readonly string _featureName;

    public RequireFeatureAttribute(string featureName)
    {
        // A blank name throws when the attribute instance is created, not when a request arrives.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureName);
        _featureName = featureName;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var featureManager = context.HttpContext.RequestServices.GetService<IFeatureManager>();

        // With no IFeatureManager in DI, the action always runs.
        if (featureManager != null)
        {
            if (!featureManager.IsEnabled(_featureName))
            {
                context.Result = new NotFoundResult();
                return;
            }
        }

        await next();
    }
}
