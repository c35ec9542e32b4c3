using Microsoft.AspNetCore;
using Microsoft.EntityFrameworkCore;
using evvito.Database;

namespace evvito;

public class Program
{
    public static void Main(string[] args)
    {
        var host = CreateWebHostBuilder(args).Build();
        // The PostgreSQL branch gets its schema from the migrations; the on-prem in-memory
        // database has none to apply.
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<EvviToContext>();
            if (context.Database.IsRelational())
            {
                context.Database.Migrate();
            }
        }
        host.Run();
    }

    public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
        WebHost.CreateDefaultBuilder(args)
            .UseStartup<Startup>();
}
