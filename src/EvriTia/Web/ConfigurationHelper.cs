/*
 * Builds a configuration from appsettings.json under the content root plus environment variables,
 * without using the configuration passed in. Configuration stays null until Configure runs.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace EvriTia.Web {
    public static class ConfigurationHelper {
        public static IConfiguration Configuration { get; set; }
        public static void Configure(IWebHostEnvironment env,IConfiguration configuration) {
            // Environment variables are added last, so they override matching JSON keys. The JSON
            // file may be absent and is reloaded when it changes.
            Configuration = new ConfigurationBuilder()
                            .SetBasePath(env.ContentRootPath)
                            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                            .AddEnvironmentVariables()
                            .Build();
        }
    }
}
