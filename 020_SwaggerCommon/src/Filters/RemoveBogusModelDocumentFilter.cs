/*
 * Removes the schema named "File" from the finished document's shared components, whichever
 * operation referenced it.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace SwaggerCommon.Filters;

public class RemoveBogusModelDocumentFilter
    : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        swaggerDoc.Components.Schemas.Remove("File");
    }
}
