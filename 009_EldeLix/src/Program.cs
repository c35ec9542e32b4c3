/*
 * Runs a small web service that looks up translations through a single TranslationService and
 * publishes its API description under /t4ttranslator. Both translation endpoints end in the same
 * hash-keyed dictionary lookup: the string endpoint builds the key from the text and locale, while
 * the hash endpoint takes a key the caller already has. A missing entry becomes 404, and the
 * version endpoint reports the assembly version.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel;

namespace EldeLix
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddAuthorization();
            builder.Services.AddEndpointsApiExplorer();
            // EnableAnnotations makes the SwaggerOperation attributes on the handlers below show
            // up in the generated document.
            builder.Services.AddSwaggerGen(c => c.EnableAnnotations());

            var app = builder.Build();

            // The {documentName} placeholder is filled with "v1", so this template and the UI
            // endpoint path below must stay in step.
            app.UseSwagger(c => c.RouteTemplate = "/t4ttranslator/{documentName}/swagger.json");

            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/t4ttranslator/v1/swagger.json", "v1");
                c.RoutePrefix = "t4ttranslator";
            });
            app.UseAuthorization();


            // One instance is built before mapping and shared by every request. Its constructor
            // reads translations.csv from the working directory, so a missing file stops startup
            // here.
            var translationService = new TranslationService();

            app.MapGet(
                    "/t4ttranslator/translatestr",
                    [SwaggerOperation("Returns the requested translation for the give english string. If no translation available the input string is returned.")]
                    Results<Ok<string>, NotFound> ([Description("English text to be translated using a lookup.")] string eng,
                    [Description("The requested locale. Examples are 'en-us' or 'en")] string locale) =>
                    {
                        var translation = translationService.Translate(eng, locale);
                        // Null means the combined key of eng and locale is not in the dictionary,
                        // so locale must match a header column exactly.
                        if (translation != null)
                        {
                            return TypedResults.Ok(translation);
                        }
                        Console.WriteLine($"/t4ttranslator/translatestr ({eng}, {locale}) => no translation available");
                        return TypedResults.NotFound();
                    })
                 .WithName("TranslateStr")
                 .Produces<string>(StatusCodes.Status200OK, "text/plain");

            app.MapGet(
                    "/t4ttranslator/translatehash",
                    [SwaggerOperation("Returns the requested translation for the give english string. If no translation available the input string is returned.")]
                    Results<Ok<string>, NotFound> ([Description("English text to be translated using a lookup.")] int hash) =>
                    {
                        // The key must equal HashCode.Combine(eng, locale) from this same process,
                        // since that function is seeded per process.
                        var translation = translationService.Translate(hash);
                        if (translation != null)
                        {
                            return TypedResults.Ok(translation);
                        }
                        return TypedResults.NotFound();
                    })
                .WithName("TranslateHash")
                .Produces<string>(StatusCodes.Status200OK, "text/plain");


            app.MapGet(
                "/t4ttranslator/version",
                [SwaggerOperation("Returns the version of this service for conformance checks.")]
                () =>
                {
                    // A null assembly version is reported as "unknown".
                    var versionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

                    // If a version is requested, it signals that there is still (at least) one MCC using version 1.x of
                    // this service. Logging this to easy filter logs and find out when a version update can be done.
                    Console.WriteLine($"/t4ttranslator/version => {versionStr}");

                    return versionStr;

                })
            .WithName("Version");


            app.Run();
        }
    }
}
