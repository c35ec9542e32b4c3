/*
 * Prints the assembly version and the .NET runtime version to the console, then builds the default
 * ASP.NET Core web host configured by Startup and blocks running it until shutdown.
 */
using System;
using System.Reflection;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace DDStoreApi
{
    public class Program
    {
        public static void Main(string[] args)
        {
            System.Console.WriteLine($"DDStoraApi Version {Assembly.GetExecutingAssembly().GetName().Version}");
            System.Console.WriteLine($"Running on dotnet {Environment.Version}");
            CreateWebHostBuilder(args).Build().Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>();
    }
}
