/*
 * Sets up Swagger generation and its UI. The service call builds one document per API version
 * group, or one "v1" document, and registers the filters. The pipeline call serves those documents
 * under an app-named route, points the UI at them and gives each document a server URL taken from
 * the request. The two calls must agree: the UI endpoints repeat the RouteTemplate pattern with
 * group names as {documentName}.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using SwaggerCommon.Filters;
using SwaggerCommon.Swagger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SwaggerCommon
{
    public static class SwaggerWebApp
    {
        public static void ConfigureSwaggerService(IServiceCollection services, string appTitle, IApiVersionDescriptionProvider? versionProvider, string? description = null)
        {
            services.AddSwaggerGen(c =>
            {
                if (versionProvider != null)
                {
                    foreach (var versionDescription in versionProvider.ApiVersionDescriptions)
                    {
                        // Group names become document names, and the ApiVersion text becomes
                        // Info.Version, which ReplaceVersionWithExactValueInPath writes into the
                        // paths.
                        c.SwaggerDoc(versionDescription.GroupName, new OpenApiInfo
                        {
                            Title = appTitle + " API",
                            Version = versionDescription.ApiVersion.ToString(),
                            Description = description
                        });
                    }
                }
                else
                {
                    // With no provider, the single document's Version "1" turns paths into
                    // "/v1/...".
                    c.SwaggerDoc("v1", new OpenApiInfo
                    {
                        Title = appTitle + " API",
                        Version = "1",
                        Description = description
                    });
                }
                c.EnableAnnotations();

                // Document filters run in registration order, so the version is substituted before
                // the paths are lowercased.
                c.OperationFilter<RemoveVersionFromParameter>();
                c.OperationFilter<UpdateFileResponseTypeFilter>();
                c.DocumentFilter<ReplaceVersionWithExactValueInPath>();
                c.DocumentFilter<LowercaseDocumentFilter>();
                c.DocumentFilter<RemoveBogusModelDocumentFilter>();
                // The XML documentation file is looked for beside the binaries and named after the
                // entry assembly, e.g. "MyApp.xml".
                string xmlFilename = Assembly.GetEntryAssembly().GetName().Name + ".xml";
                string xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFilename);
                c.IncludeXmlComments(xmlPath, false);
            });
        }

        public static void ConfigureSwagger(IApplicationBuilder app, IApiVersionDescriptionProvider provider, string appName, string routePrefix)
        {
            app.UseSwagger(o =>
            {
                // Doubled braces leave a literal {documentName} token, so the appName "orders"
                // serves "orders/api/swagger/v1/orders.json".
                o.RouteTemplate = $@"{appName}/api/swagger/{{documentName}}/{appName}.json";
                // Runs on each request before serialization and replaces any servers list with one
                // built from that request.
                o.PreSerializeFilters.Add((swaggerDoc, httpReq) => swaggerDoc.Servers = new List<OpenApiServer>() { new OpenApiServer() { Url = GetServerUrl(httpReq) } });
            });

            app.UseSwaggerUI(c =>
            {
                c.DocumentTitle = $"SYROVIO {appName} API Documentation";
                if (provider != null)
                {
                    foreach (var description in provider.ApiVersionDescriptions)
                    {
                        // The leading slash turns the RouteTemplate into an absolute URL, and the
                        // labels are upper-cased group names, e.g. "V1".
                        c.SwaggerEndpoint($"/{appName}/api/swagger/{description.GroupName}/{appName}.json", description.GroupName.ToUpperInvariant());
                    }
                }
                else
                {
                    c.SwaggerEndpoint($"/{appName}/api/swagger/v1/{appName}.json", "v1");
                }

                c.RoutePrefix = routePrefix;
            });
        }

        private static string GetServerUrl(HttpRequest httpReq)
        {
            Console.WriteLine($@"Swagger GetServerUrl: Schema='{httpReq.Scheme}', Host='{httpReq.Host}, Path='{httpReq.Path}");

            var scheme = httpReq.Scheme;

            // If a forwarded-proto header is present, its value replaces the request scheme, so a
            // proxy that terminates TLS still yields an https URL.
            if (httpReq.Headers.ContainsKey("X-Forwarded-Proto"))
            {
                scheme = httpReq.Headers["X-Forwarded-Proto"];
            }

            var url = scheme + "://" + httpReq.Host.Value;
            Console.WriteLine($"Url='{url}'");
            return url;
        }
    }
}
