/*
 * Prints the assembly version and the .NET runtime version to the console, then builds and runs
 * the web host. The host uses the default configuration, and Startup supplies its services and
 * pipeline.
 */
using System;
using System.Reflection;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace LedModuleStoreApi
{
    public class Program
    {
        public static void Main(string[] args)
        {
            System.Console.WriteLine($"LedModuleStoreApi Version {Assembly.GetExecutingAssembly().GetName().Version}");
            System.Console.WriteLine($"Running on dotnet {Environment.Version}");
            CreateWebHostBuilder(args).Build().Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>();
    }
}
