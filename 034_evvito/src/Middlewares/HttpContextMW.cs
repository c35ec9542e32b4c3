using evvito.Database;
using evvito.Services.TranslationService;
using Microsoft.EntityFrameworkCore;

namespace evvito.Middlewares;

/// <summary>
/// Gives code outside the controllers the current request: API key (X-API-KEY),
/// locale (X-LANG, "en" without one) and translation into that locale. Also holds the
/// transaction middleware for write requests.
/// </summary>
public static class HttpContextMW
{
    private static IHttpContextAccessor _httpContextAccessor;

    private static HttpContext Current => _httpContextAccessor?.HttpContext;

    public static string GetCurrentApiKey()
    {
        return Current?.Request.Headers["X-API-KEY"].FirstOrDefault();
    }

    public static string GetCurrentRequestLocale()
    {
        var locale = Current?.Request.Headers["X-LANG"].FirstOrDefault();
        return string.IsNullOrEmpty(locale) ? "en" : locale;
    }

    public static async Task<string> Translate(string text)
    {
        var translationService = Current?.RequestServices.GetService<ITranslationService>();
        if (translationService == null)
            return text;
        return await translationService.LocalizeString(text, GetCurrentRequestLocale());
    }

    public static IApplicationBuilder UseHttpContext(this IApplicationBuilder app)
    {
        _httpContextAccessor = app.ApplicationServices.GetRequiredService<IHttpContextAccessor>();
        return app;
    }

    /// <summary>
    /// Runs the rest of the pipeline in one database transaction, committed when the response is
    /// not an error. It runs inside the execution strategy, as Npgsql's retrying strategy rejects
    /// transactions started by the caller.
    /// </summary>
    public static IApplicationBuilder UseDbTransactionMW(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var dbContext = context.RequestServices.GetRequiredService<EvviToContext>();
            var strategy = dbContext.Database.CreateExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                await next();
                if (context.Response.StatusCode < 400)
                    await transaction.CommitAsync();
                else
                    await transaction.RollbackAsync();
            });
        });
    }
}
