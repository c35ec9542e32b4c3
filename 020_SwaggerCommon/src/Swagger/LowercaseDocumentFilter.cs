/*
 * Rebuilds the document's path map with each route lowercased, while any segment that holds a
 * route parameter keeps its case, so parameter names still match the operations' parameters.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace SwaggerCommon.Swagger
{
    public class LowercaseDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument doc, DocumentFilterContext context)
        {
            var paths = new OpenApiPaths();
            foreach (var (key, value) in doc.Paths)
            {
                paths.Add(LowercaseEverythingButParameters(key), value);
            }
            doc.Paths = paths;
        }

        /// <summary>
        /// Empty segments survive the split and join, so "/Api/Users/{UserId}" becomes
        /// "/api/users/{UserId}".
        /// </summary>
        private static string LowercaseEverythingButParameters(string key) =>
            string.Join('/', key.Split('/').Select(x => x.Contains("{") ? x : x.ToLower()));
    }
}
