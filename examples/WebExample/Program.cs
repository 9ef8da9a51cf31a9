/*
 * Configures and starts the example site: it registers the CyveNor services, the SharedResource
 * localization service and MVC, reads the Mail section of configuration into clsMail and the
 * exception handler, then sets up the pipeline and maps the default controller route.
 */
using EvriTia;
using EvriTia.Localization;
using EvriTia.Startup;
using EvriTia.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace WebExample {
    public class Program {
        public static void Main(string[] args) {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddCyveNorServices();
            builder.Services.AddCyveNorLocalizationService<SharedResource>();
            builder.Services.AddControllersWithViews();

            var app = builder.Build();
            clsMail.SMTP = app.Configuration["Mail:Smtp"];
            // GetValue<int> gives 0 when Mail:Port is missing.
            clsMail.Port = app.Configuration.GetValue<int>("Mail:Port");
            app.ConfigureExceptionHandler(app.Configuration["Mail:From"], app.Configuration["Mail:To"]);
            app.CyveNorConfigure(app.Environment, app.Configuration);
            // This can only be resolved after Build; HomeController.Index reads it through
            // HttpContextHelper.
            HttpContextHelper.SetLocalizationService(app.Services.GetRequiredService<LocalizationService<SharedResource>>());
            app.UseRequestLocalization();
            app.UseStaticFiles();
            app.MapDefaultControllerRoute();
            app.Run();
        }
    }

    public class SharedResource {
    }
}
