/*
 * Builds the default web host with Startup and runs it until shutdown.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args) => WebHost.CreateDefaultBuilder(args).UseStartup<Startup>().Build().Run();
    }
}
