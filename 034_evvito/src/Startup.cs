/*
 * Sets up the web service host. ConfigureServices registers CORS, MVC with indented Newtonsoft
 * JSON, Swagger with an API key scheme, API key authentication with two authorization policies,
 * and EvviToContext. The context uses an in-memory store when the "onprem" setting is true and
 * PostgreSQL otherwise. It also registers typed HTTP clients and the application services.
 * Configure then orders the request pipeline and wraps only PUT, POST, PATCH and DELETE requests
 * in the transaction middleware. The "onprem" flag is read both here and in
 * GetLanguageServiceBaseAddress, so the database and the translation client switch together.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Swashbuckle.AspNetCore.SwaggerGen;
using SwaggerCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Database;
using evvito.Database.Contracts;
using evvito.Middlewares;
using evvito.Services.CryptographyService;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.LumInfoService;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.PermissionService;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.PropertyService;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.SecurityService;
using evvito.Services.SecurityService.Contracts;
using evvito.Services.TranslationService;
using evvito.Services.SwitchService;
using evvito.Services.SwitchService.Contracts;
using evvito.Services.ValidationService;
using evvito.Services.ValidationService.Contracts;
using evvito.Utils;
using evvito.Services.MidnightShiftService;
using evvito.Services.ReportService;
using evvito.Services.TWService;
using evvito.Services.FamilyProgService;
using evvito.Services.NotificationMsgService;
using System.Text.Json;

namespace evvito;

public class Startup
{
  /// <summary>
  /// AddPolicy in ConfigureServices and UseCors in Configure both find the policy by this string,
  /// so they must use the same value.
  /// </summary>
  private readonly string AllowSpecificOrigins = "_allowSpecificOrigins";

  // Common constants
  private const string AppName = "zenbevio";
  private const string RoutePrefix = "zenbevio/api";
  /// <summary>
  /// HTML text shown as the API description on the Swagger page; its links are relative to where
  /// that page is served.
  /// </summary>
  private const string ApiDescription =
    @"The ZENBEVIO-Coud API is the programming interface to automate the generation of a production file for a given driver (ECG).
You can find out more about the API in the <a href=""../../docu/api_reference.pdf"">Reference Manual</a>.

<p><a href=""https://editor.swagger.io/"">Swagger Editor</a> can be used to generate the API client code in different languages.</p>
<p>Example
<ul><li>Create a project</li>
<li>Add a driver</li>
<li>Get the list of operating modes</li>
<li>Select a operating mode</li>
<li>Get the list of properties</li>
<li>Update the property values</li>
<li>generate the production file</li>
<li>Download the production file</li>
</ul></p>";


  public Startup(IConfiguration configuration)
  {
    // Kept for ConfigureServices and GetLanguageServiceBaseAddress, which both read the "onprem"
    // flag from it.
    Configuration = configuration;
  }

  public IConfiguration Configuration { get; }

  // This method gets called by the runtime. Use this method to add services to the container
  public void ConfigureServices(IServiceCollection services)
  {
    // The single policy accepts requests from any origin, with any method and header, and applies
    // only where UseCors names it in Configure.
    services.AddCors(options =>
    {
      options.AddPolicy(AllowSpecificOrigins,
      builder =>
      {
        builder.AllowAnyOrigin().
          AllowAnyMethod().
          AllowAnyHeader();
      });
    });
    services.AddMvc().AddNewtonsoftJson(options => options.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented);
    // Endpoint routing is turned off because Configure uses app.UseMvc, which refuses to run while
    // endpoint routing is enabled.
    services.AddMvc(options => options.EnableEndpointRouting = false);

    SwaggerWebApp.ConfigureSwaggerService(services, "ZENBEVIO", null, ApiDescription);
    // Runs after the shared Swagger registration, so its security definition is added to the same
    // generator options.
    CustomizeSwagger(services);

    SetupSecurity(services);

    // Npgsql's legacy timestamp behavior maps DateTime to timestamp without time zone and accepts
    // any DateTime kind; the switch is set before any connection can be opened.
    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    // When true, data lives only in process memory under the store name "evvito" and is lost on
    // restart.
    var onPrem = Configuration.GetValue<bool>("onprem");
    if (onPrem)
    {
      services.AddDbContext<EvviToContext>(options =>
      {
        options.UseInMemoryDatabase("evvito");
        // The in-memory provider cannot run transactions; ignoring this warning lets code that
        // begins a transaction continue instead of failing on it.
        options.ConfigureWarnings(x => x.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.InMemoryEventId.TransactionIgnoredWarning));
      }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
    }
    else
    {
      // The connection string comes from the process environment, not from IConfiguration; an
      // unset variable yields null here.
      var dbConnString = Environment.GetEnvironmentVariable("db_connection_string");
      // Transient PostgreSQL errors are retried up to 10 times, with delays capped at 30 seconds;
      // a null errorCodesToAdd keeps only the provider's built-in transient codes.
      services.AddDbContext<EvviToContext>(options =>
        options.UseNpgsql(dbConnString, opt => opt.EnableRetryOnFailure(
          maxRetryCount: 10, 
          maxRetryDelay: TimeSpan.FromSeconds(30), 
          errorCodesToAdd: null)), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
    }
    // allow nginx forwarded headers
    services.Configure<ForwardedHeadersOptions>(options =>
    {
      // Client address, scheme and host headers are all honored, starting where
      // UseForwardedHeaders sits in Configure.
      options.ForwardedHeaders = ForwardedHeaders.All;
    });

    services.AddHttpClient<Services.DriverService.Contracts.IDDStoreClient, Services.DriverService.DDStoreClient>();
    services.AddHttpClient<ILedModuleStoreClient, LedModuleStoreClient>();
    services.AddHttpClient<IDDf2FFServiceClient, Services.ProductionFileService.DDf2FFServiceClient>();
    services.AddHttpClient<Services.SecurityService.Contracts.IAuthServiceClient, Services.SecurityService.AuthServiceClient>();
    services.AddHttpClient<LanguageServiceClient.ILanguageService, LanguageServiceClient.LanguageService>(httpClient =>
    {
      // This lambda runs each time a LanguageService client is created, so configuration and the
      // VARIANT variable are read again on every creation.
      httpClient.BaseAddress = GetLanguageServiceBaseAddress();
    });

    // Singletons live for the whole process. They must not take scoped services such as
    // EvviToContext, or one request's context would be kept and shared.
    services.AddSingleton<ICryptographyService, CryptographyService>();
    // HttpContextAccessor keeps the current request in async-local storage, so a single instance
    // serves every request.
    services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
    services.AddSingleton<IGeneratedPropertyService, GeneratedPropertyService>();
    services.AddSingleton<IEnumListService, EnumListService>();
    services.AddSingleton<IMidnightShiftService, MidnightShiftService>();

    // Scoped services share one EvviToContext per request, so the transaction middleware covers
    // their writes together.
    services.AddScoped<IConstantDatabaseService, ConstantDatabaseService>();
    services.AddScoped<Services.ValidationService.Contracts.IDiagnosticMessageStore, DiagnosticMessageStore>();
    services.AddScoped<IDriverDatabaseService, DriverDatabaseService>();
    services.AddScoped<IDriverInfoExtractor, DriverInfoExtractor>();
    services.AddScoped<IDriversService, DriversService>();
    services.AddScoped<IFeatureDatabaseService, FeatureDatabaseService>();
    services.AddScoped<IFeatureService, Services.FeatureService.FeatureService>();
    services.AddScoped<ILumInfoManipulator, LumInfoManipulator>();
    services.AddScoped<ILumInfoService, LumInfoService>();
    services.AddScoped<IOperatingModeDatabaseService, OperatingModeDatabaseService>();
    services.AddScoped<IOperatingModeService, OperatingModeService>();
    services.AddScoped<IPermissionsService, PermissionsService>();
    services.AddScoped<IProductionFileDatabaseService, ProductionFileDatabaseService>();
    services.AddScoped<IProductionFileGeneratorService, ProductionFileGeneratorService>();
    services.AddScoped<IProductionFileStorageService, ProductionFileStorageService>();
    services.AddScoped<IProjectDriversService, ProjectDriversService>();
    services.AddScoped<IProjectInfoDatabaseService, ProjectInfoDatabaseService>();
    services.AddScoped<IProjectInfoService, ProjectInfoService>();
    services.AddScoped<IPropertiesAggregator, PropertiesAggregator>();
    services.AddScoped<IPropertyDatabaseService, PropertyDatabaseService>();
    services.AddScoped<IPropertyService, PropertyService>();
    services.AddScoped<IPropertyValidationService, PropertyValidationService>();
    services.AddScoped<ISecurityService, SecurityService>();
    services.AddScoped<ISwitchService, SwitchService>();
    services.AddScoped<IValidationService, ValidationService>();
    services.AddScoped<IProductionFileImportService, ProductionFileImportService>();
    services.AddScoped<IRawImport, RawImport>();
    services.AddScoped<IDriverRegistryImport, DriverRegistryImport>();
    services.AddScoped<IProjectLuminaireImageDatabaseService, ProjectLuminaireImageDatabaseService>();
    services.AddScoped<ITWService, TWService>();
    services.AddScoped<IFamilyProgService, FamilyProgService>();
    services.AddScoped<IReportService, ReportService>();
    services.AddScoped<INotificationMsgService, NotificationMsgService>();
    services.AddScoped<ITranslationService, TranslationService>();
  }

  private static void CustomizeSwagger(IServiceCollection services)
  {
    services.ConfigureSwaggerGen(c =>
    {
      // The global requirement below refers to this definition by the Id "ApiKey", and the Swagger
      // UI then sends the X-API-KEY header on every operation; its scope list is empty because API
      // key schemes carry no scopes.
      c.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme
      {
        In = ParameterLocation.Header,
        Description = "Please enter into field the API key to obtain full access.",
        Name = "X-API-KEY",
        Type = SecuritySchemeType.ApiKey
      });

      c.AddSecurityRequirement(new OpenApiSecurityRequirement()
      {
        {
          new OpenApiSecurityScheme
          {
            Reference = new OpenApiReference
            {
              Id = "ApiKey",
              Type = ReferenceType.SecurityScheme
            }
          },
          new List<string>()
        }
      });
    });
  }

  private static void SetupSecurity(IServiceCollection services)
  {
    services
      .AddAuthentication(options => {
        // Both defaults name the scheme "API Key", so authentication and challenges go to the
        // handler that AddApiKeySupport registers.
        options.DefaultAuthenticateScheme = "API Key";
        options.DefaultChallengeScheme = "API Key";
      })
      .AddApiKeySupport(options => { });

    services.AddAuthorization(options => {
      // The user must be authenticated, and ProjectOwnershipRequirement must be met by the handler
      // registered below.
      options.AddPolicy("OwnsProject", policy => {
        policy.RequireAuthenticatedUser();
        policy.Requirements.Add(new ProjectOwnershipRequirement());
      });

      options.AddPolicy("PrivateScope", policy => {
        policy.RequireAuthenticatedUser();
        // Succeeds when any "Scope" claim has a value other than "test": a user with only
        // Scope=test is refused, while one holding Scope=test and Scope=full passes.
        policy.RequireAssertion(context =>
          context.User.HasClaim(c => c.Type == "Scope" && c.Value != "test"));
      });
    });

    // As an IAuthorizationHandler it is offered every requirement during policy evaluation; being
    // scoped, each request gets its own instance.
    services.AddScoped<IAuthorizationHandler, ProjectOwnershipAuthorizationHandler>();
  }

  // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
  public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
  {
    if (env.IsDevelopment())
    {
      // Registered first, so exceptions thrown further down the pipeline are shown with details,
      // in Development only.
      app.UseDeveloperExceptionPage();
    }
    app.UseCookiePolicy();
    // Middleware runs in registration order, so authentication sets the user before forwarded
    // headers, CORS, the HttpContext middleware, the transactions and MVC.
    app.UseAuthentication();
    app.UseForwardedHeaders();
    app.UseCors(AllowSpecificOrigins);
    app.UseHttpContext();
    // Other methods such as GET skip the transaction branch; Contains compares against these
    // uppercase names case-sensitively.
    var httpMethodsNeedingTransaction = new string[] { "PUT", "POST", "PATCH", "DELETE" };
    // UseWhen branches only for matching requests and rejoins the main pipeline, so those requests
    // still reach UseMvc inside the transaction middleware.
    app.UseWhen(context => httpMethodsNeedingTransaction.Contains(context.Request.Method), appBuilder =>
    {
      appBuilder.UseDbTransactionMW();
    });
    app.UseMvc();
    SwaggerWebApp.ConfigureSwagger(app, null, AppName, RoutePrefix);
  }

  private Uri GetLanguageServiceBaseAddress()
  {
    var onPrem = Configuration.GetValue<bool>("onprem");
    if (onPrem)
    {
        return new Uri("http://localhost:5006");
    }

    var variant = Environment.GetEnvironmentVariable("VARIANT");
    var url = $"http://{variant}-translation-back.{variant}-translation:8080";

    return new Uri(url);
  }
}
