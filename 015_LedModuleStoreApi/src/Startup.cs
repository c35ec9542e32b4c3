/*
 * Configures the LED module store API. ConfigureServices registers an open CORS policy, MVC with
 * indented JSON, API versioning, Swagger with an X-API-KEY scheme, API-key authentication, the
 * database context and the store's services. Configure then creates the schema and builds the
 * pipeline. The onprem setting selects an in-memory database; otherwise PostgreSQL is used with a
 * connection string taken from the process environment.
 */
using LedModuleStoreApi.Database;
using LedModuleStoreApi.Services;
using LedModuleStoreApi.Services.SecurityService;
using LedModuleStoreApi.Services.SecurityService.Contracts;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Models;
using SwaggerCommon;

namespace LedModuleStoreApi;

public class Startup
{
    private readonly string AllowSpecificOrigins = "_allowSpecificOrigins";

    private const string AppName = "ledmodulestore";
    private const string RoutePrefix = "ledmodulestore/api";
    private const string ApiDescription = "The LED module store API keeps the LED modules of each OEM: list, read, create, update, delete, import and export them as LED module resource XML.";

    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddCors(options =>
        {
            // Lets any origin, method and header through; Configure applies this policy to every
            // request.
            options.AddPolicy(AllowSpecificOrigins, builder => builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
        });
        services.AddMvc(options => options.EnableEndpointRouting = false)
            .AddNewtonsoftJson(options => options.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented);
        services.AddApiVersioning(options =>
        {
            options.DefaultApiVersion = new ApiVersion(1, 0);
            // A request that names no version is served as version 1.0.
            options.AssumeDefaultVersionWhenUnspecified = true;
        });

        // No version provider is passed here, and the description text appears in the Swagger
        // document.
        SwaggerWebApp.ConfigureSwaggerService(services, "LED Module Store", null, ApiDescription);
        CustomizeSwagger(services);

        services
            .AddAuthentication(options =>
            {
                // Every request is authenticated by its API key; the controllers read the OemId claim.
                options.DefaultAuthenticateScheme = ApiKeyAuthenticationOptions.DefaultScheme;
                options.DefaultChallengeScheme = ApiKeyAuthenticationOptions.DefaultScheme;
            })
            .AddApiKeySupport(options => { });

        // A missing "onprem" key reads as false, so PostgreSQL is the default.
        if (Configuration.GetValue<bool>("onprem"))
        {
            // The in-memory database lasts only as long as the process, so stored modules are gone
            // after a restart.
            services.AddDbContext<LedModuleStoreContext>(options => options.UseInMemoryDatabase("ledmodulestore"));
        }
        else
        {
            // Taken from the process environment, like evvito's.
            var dbConnString = Environment.GetEnvironmentVariable("db_connection_string");
            // Transient PostgreSQL failures are retried up to 10 times, with no more than 30
            // seconds between tries.
            services.AddDbContext<LedModuleStoreContext>(options =>
                options.UseNpgsql(dbConnString, opt => opt.EnableRetryOnFailure(
                    maxRetryCount: 10,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorCodesToAdd: null)));
        }

        // allow nginx forwarded headers
        services.Configure<ForwardedHeadersOptions>(options => options.ForwardedHeaders = ForwardedHeaders.All);

        services.AddHttpClient<IAuthServiceClient, AuthServiceClient>();
        services.AddScoped<ISecurityService, Services.SecurityService.SecurityService>();
        services.AddScoped<IDbModuleOperations, DbModuleOperations>();
        services.AddScoped<ILedModuleRepositoryService, LedModuleRepositoryService>();
    }

    private static void CustomizeSwagger(IServiceCollection services)
    {
        services.ConfigureSwaggerGen(c =>
        {
            // Swagger UI sends the key in this header, whose name matches the one the
            // authentication handler reads.
            c.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please enter into field the API key to obtain full access.",
                Name = "X-API-KEY",
                Type = SecuritySchemeType.ApiKey
            });

            // Applies the ApiKey scheme to every operation; the empty list means no scopes are
            // required.
            c.AddSecurityRequirement(new OpenApiSecurityRequirement()
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference { Id = "ApiKey", Type = ReferenceType.SecurityScheme }
                    },
                    new List<string>()
                }
            });
        });
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // The store has no migrations: its one table is created on the first start against an
        // empty database.
        using (var scope = app.ApplicationServices.CreateScope())
        {
            // EnsureCreated creates the database and its table when they are absent and leaves an
            // existing database unchanged.
            scope.ServiceProvider.GetRequiredService<LedModuleStoreContext>().Database.EnsureCreated();
        }

        app.UseAuthentication();
        // Because this runs after authentication, the API-key handler sees the request before the
        // forwarded scheme and address are applied.
        app.UseForwardedHeaders();
        app.UseCors(AllowSpecificOrigins);
        app.UseMvc();
        // Swagger UI and its documents are served under the ledmodulestore/api prefix.
        SwaggerWebApp.ConfigureSwagger(app, null, AppName, RoutePrefix);
    }
}
