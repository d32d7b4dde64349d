/*
 * Checks that the parameterless option registrations bind WebOptions and OpenApiOptions through
 * the IConfiguration held in DI.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyleZo.Core.Web.Configuration;
using SyleZo.Core.Web.Extensions;
using SyleZo.Core.Web.OpenApi;

namespace SyleZo.Core.Tests;

public class ConfigurableOptionsTests
{
    [Fact]
    public void Options_bind_to_the_attribute_section_else_the_SectionName_constant()
    {
        // The OpenApiOptions:Title key is a decoy: binding by type name would pick it up instead
        // of OpenApi:Title.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Web:EnableCsrf"] = "true",
            ["Web:EnableRequestLogging"] = "false",
            ["OpenApi:Title"] = "Orders API",
            ["OpenApiOptions:Title"] = "wrong section",
        }).Build();
        // Registered in the container because AddSyleZoWeb and AddSyleZoOpenApi are called with no
        // configuration argument.
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);

        services.AddSyleZoWeb().AddSyleZoOpenApi();
        using var provider = services.BuildServiceProvider();

        var web = provider.GetRequiredService<IOptions<WebOptions>>().Value;
        Assert.True(web.EnableCsrf);
        Assert.False(web.EnableRequestLogging);
        // No key sets EnableUnifyResult, so its unbound value must survive binding.
        Assert.True(web.EnableUnifyResult);
        Assert.Equal("Orders API", provider.GetRequiredService<IOptions<OpenApiOptions>>().Value.Title);
    }
}
