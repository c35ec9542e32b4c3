/*
 * Configures the DDStore web API host: ConfigureServices registers MVC with indented Newtonsoft
 * JSON, API versioning, Swagger, API-key authentication, the store's services and a SQLite
 * context, and Configure then builds the request pipeline. The versioned API explorer must be
 * registered before the version description provider is resolved, because that provider feeds the
 * shared Swagger setup both here and in Configure. Each new database context takes its file path
 * from the singleton data location service.
 */
using DDStoreApi.Database;
using DDStoreApi.Services;
using DDStoreApi.Services.Contracts;
using DDStoreApi.Services.SecurityService;
using DDStoreApi.Services.SecurityService.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SwaggerCommon;

namespace DDStoreApi
{
    public class Startup
    {
        private const string AppName = "ddstore";
        private const string RoutePrefix = "ddstore/api";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Endpoint routing is switched off so that the classic UseMvc call in Configure can
            // route requests.
            services.AddMvc(options => options.EnableEndpointRouting = false)
                .AddNewtonsoftJson(options => options.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented);

            // The controllers carry [ApiVersion("1")] and routes "ddstore/api/v{version:apiVersion}/...".
            services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                // A request that names no version is served by version 1.0.
                options.AssumeDefaultVersionWhenUnspecified = true;
                // Responses carry headers that list the API versions the controller supports.
                options.ReportApiVersions = true;
            });
            // The 'v'VVV format names the version groups, for example v1 for version 1.0, and
            // Swagger builds one document per group.
            services.AddVersionedApiExplorer(options => options.GroupNameFormat = "'v'VVV");
            // Builds a provider from the registrations made so far, only to get the version
            // descriptions for Swagger, so it must come after AddVersionedApiExplorer.
            var versionProvider = services.BuildServiceProvider().GetRequiredService<IApiVersionDescriptionProvider>();
            SwaggerWebApp.ConfigureSwaggerService(services, "DDStore", versionProvider);

            // Requests without a valid API key stay anonymous (default branding); no endpoint
            // requires authorization.
            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = ApiKeyAuthenticationOptions.DefaultScheme;
                options.DefaultChallengeScheme = ApiKeyAuthenticationOptions.DefaultScheme;
            }).AddApiKeySupport(options => { });
            services.AddHttpClient<IAuthServiceClient, AuthServiceClient>();
            services.AddScoped<ISecurityService, SecurityService>();

            // As a singleton, its GetDatabaseName supplies the SQLite path for every scoped
            // DDMetaInfosContext created below.
            services.AddSingleton<IDataLocationService, DataLocationService>();
            services.AddSingleton<IVersionService, VersionService>();
            services.AddSingleton<IDDf2FFServiceClient, DDf2FFServiceClient>();
            services.AddScoped<IXmlService, XmlService>();
            services.AddScoped<IDbZipService, DbZipService>();
            services.AddScoped<IPictureService, PictureService>();
            services.AddScoped<IDdFileImportService, DdFileImportService>();

            // The SQLite database of the data folder (ddstoredatabase.db).
            services.AddDbContext<DDMetaInfosContext>((serviceProvider, options) =>
                options.UseSqlite("Data Source=" + serviceProvider.GetRequiredService<IDataLocationService>().GetDatabaseName));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IApiVersionDescriptionProvider versionProvider)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            // Authentication runs before MVC so that the controllers see the API-key principal, or
            // an anonymous one.
            app.UseAuthentication();
            app.UseMvc();
            SwaggerWebApp.ConfigureSwagger(app, versionProvider, AppName, RoutePrefix);
        }
    }
}
