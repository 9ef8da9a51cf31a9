/*
 * Loads an optional appsettings.json from the application base directory once, on first use; Get
 * returns null for a missing key or file, and nested keys use colon-separated names.
 */
using Microsoft.Extensions.Configuration;

// https://stackoverflow.com/questions/38082605/access-appsettings-json-value-in-c-sharp-class-file
namespace EvriTia
{
    public static class Config
    {
        private static IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(System.AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
        public static string Get(string name)
        {
            return configuration[name];
        }
    }
}
