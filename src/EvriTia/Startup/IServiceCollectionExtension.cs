/*
 * Wires the library into an ASP.NET Core app in two phases. The two Add methods register services
 * at startup. CyveNorConfigure runs once the service provider exists and copies the HTTP context
 * accessor, host environment and configuration into the static helpers that the Web code reads.
 * CyveNorConfigure resolves IHttpContextAccessor with GetRequiredService, so AddCyveNorServices or
 * another registration of it must come first.
 */
using EvriTia.Localization;
using EvriTia.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Collections.Generic;

namespace EvriTia.Startup {
    public static class IServiceCollectionExtension {
        public static IServiceCollection AddCyveNorServices(this IServiceCollection services) {
            services.AddHttpContextAccessor();
            // HeaderContext runs on an in-memory store named "db". The context and its options are
            // both scoped, so each request scope gets its own instance.
            services.AddDbContext<HeaderContext>(options => {
                options.UseInMemoryDatabase("db");
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            return services;
        }
        public static IServiceCollection AddCyveNorLocalizationService<T>(this IServiceCollection services) {
            services.AddSingleton<LocalizationService<T>>();
            services.AddLocalization(options => options.ResourcesPath = "Resources");
            services.Configure<RequestLocalizationOptions>(options => {
                // Only en-US and it-IT are accepted, and it-IT is the fallback for both the
                // formatting culture and the UI culture.
                var supportedCultures = new List<CultureInfo>() { new CultureInfo("en-US"), new CultureInfo("it-IT") };

                options.DefaultRequestCulture = new RequestCulture("it-IT", "it-IT");
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });
            
            return services;
        }
        public static IApplicationBuilder CyveNorConfigure(this IApplicationBuilder app, IWebHostEnvironment env,IConfiguration configuration) {
            HttpContextHelper.Configure(app.ApplicationServices.GetRequiredService<IHttpContextAccessor>(), env, configuration);
            ConfigurationHelper.Configure(env, configuration);
            return app;
        }
    }
}
