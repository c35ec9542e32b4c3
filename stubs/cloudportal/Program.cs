// Stand-in for the maker's cloud portal where the desktop tools upload what they program (023's
// TunerCloud, at TunerApiUrl); evvito has no such routes. It is not the real portal:
//   POST /zenbevio/api/v1/programmingdata     a luminaire's programming data (JSON), kept
//   POST /zenbevio/api/v1/programmingresults  one programmed driver's result (JSON), kept
//   GET  the same routes                      what each has been sent, oldest first
// Every call needs an X-API-KEY that the sign-in stand-in (stubs/authservice, host built from
// VARIANT as the other services do) validates; else 401. Uploads are kept in memory only.
using System.Collections.Concurrent;
using System.Text.Json;

namespace CloudPortal;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var variant = Environment.GetEnvironmentVariable("VARIANT");
        builder.Services.AddHttpClient("auth", c => c.BaseAddress = new Uri($"http://{variant}-authservice-back.{variant}-authservice:5326"));
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var auth = context.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient("auth");
            string key = context.Request.Headers["X-API-KEY"].ToString();
            using var reply = await auth.GetAsync("/t4tauth/api/v1/validation?apiKey=" + Uri.EscapeDataString(key));
            if (reply.IsSuccessStatusCode)
                await next(context);
            else
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });

        foreach (var route in new[] { "programmingdata", "programmingresults" })
        {
            var queue = new ConcurrentQueue<JsonElement>();
            app.MapPost("/zenbevio/api/v1/" + route, (JsonElement body) =>
            {
                queue.Enqueue(body);
                return Results.Created();
            });
            app.MapGet("/zenbevio/api/v1/" + route, () => queue.ToArray());
        }

        app.Run();
    }
}
