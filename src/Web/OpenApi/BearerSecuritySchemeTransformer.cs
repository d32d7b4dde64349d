/*
 * Adds a JWT Bearer security scheme to a generated OpenAPI document and makes it a document-wide
 * requirement. This only happens when the app has an authentication scheme named Bearer or JWT,
 * and the registered schemes are read through the injected provider on every transform.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;

namespace SyleZo.Core.Web.OpenApi;

public sealed class BearerSecuritySchemeTransformer(IAuthenticationSchemeProvider authenticationSchemeProvider)
    : IOpenApiDocumentTransformer
{
    public async Task TransformAsync(OpenApiDocument document, OpenApiDocumentTransformerContext context, CancellationToken cancellationToken)
    {
        // 检查是否配置了Bearer认证
        var authenticationSchemes = await authenticationSchemeProvider.GetAllSchemesAsync();
        // Names are compared case-insensitively, so a scheme registered as "jwt" also qualifies.
        var hasBearerAuth = authenticationSchemes.Any(scheme =>
            scheme.Name.Equals("Bearer", StringComparison.OrdinalIgnoreCase) ||
            scheme.Name.Equals("JWT", StringComparison.OrdinalIgnoreCase));

        if (!hasBearerAuth)
        {
            return; // 没有JWT认证，直接返回
        }

        // 确保安全方案存在
        document.Components ??= new OpenApiComponents();
        document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();

        // 配置JWT Bearer安全方案
        var securityScheme = new OpenApiSecurityScheme
        {
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            BearerFormat = "JWT",
            In = ParameterLocation.Header,
            Name = "Authorization",
            Description = "JWT Authorization header using the Bearer scheme. Example: \"Authorization: Bearer {token}\""
        };

        // The key "Bearer" must match the name used by the scheme reference below, or the
        // requirement will not resolve.
        document.Components.SecuritySchemes["Bearer"] = securityScheme;

        // 创建安全需求，包含空的作用域列表
        var securityRequirement = new OpenApiSecurityRequirement
        {
            [new OpenApiSecuritySchemeReference("Bearer")] = new List<string>()
        };

        document.Security ??= new List<OpenApiSecurityRequirement>();
        // Each run appends a new requirement instead of replacing existing ones.
        document.Security.Add(securityRequirement);

        // Attaches the reference created above to this document so it can resolve against the
        // Components entry.
        document.SetReferenceHostDocument();
    }
}
