/*
 * Hooks into operation generation; its Apply currently leaves each operation unchanged.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace SwaggerCommon.Swagger;

public class UpdateFileResponseTypeFilter
    : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
    }
}
