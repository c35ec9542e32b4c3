/*
 * Rewrites each path's "v{version}" placeholder to "v" plus Info.Version, e.g. "/v{version}/items"
 * with Version "2" becomes "/v2/items".
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace SwaggerCommon.Swagger;

public class ReplaceVersionWithExactValueInPath : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // The map is rebuilt into a new object rather than having its keys renamed in place.
        var paths = new OpenApiPaths();
        foreach (var (key, value) in swaggerDoc.Paths)
        {
            paths.Add(key.Replace("v{version}", "v" + swaggerDoc.Info.Version), value);
        }
        swaggerDoc.Paths = paths;
    }
}
