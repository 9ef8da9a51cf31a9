using Microsoft.Extensions.Configuration;

// https://stackoverflow.com/questions/38082605/access-appsettings-json-value-in-c-sharp-class-file
namespace EvriTia
{
    public static class Config
    {
        private static IConfiguration configuration;
        public static string Get(string name)
        {
            return configuration[name];
        }
    }
}
