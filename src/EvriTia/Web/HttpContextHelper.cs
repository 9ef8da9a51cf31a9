/*
 * Static access point for the current HttpContext, host environment, configuration and one
 * localization service, all filled by Configure during startup. The URL helpers build absolute
 * URLs from the live request's scheme, host and port. They and MapPath need Configure to have run,
 * and the URL helpers also need an active request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using System;
using Microsoft.AspNetCore.Hosting;

namespace EvriTia.Web {
    public static class HttpContextHelper {
        private static IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Stored untyped so that one field serves any LocalizationService&lt;T&gt;.
        /// GetLocalizationService casts it back: it throws InvalidCastException if asked for a
        /// different T and returns null if nothing was set.
        /// </summary>
        private static object _localizationService;
        public static HttpContext Current {
            get
            {
                return _httpContextAccessor?.HttpContext;
            }
        }
        public static IConfiguration Configuration { get; private set; }
        public static IWebHostEnvironment webHostEnvironment { get; private set; }

        public static void SetLocalizationService<T>(Localization.LocalizationService<T> localizationService) {
            _localizationService = localizationService;
        }
        public static Localization.LocalizationService<T> GetLocalizationService<T>() {
            return (Localization.LocalizationService<T>)_localizationService;
        }

        public static string MapPath(string path) {
            // Concatenates the web root, a separator and the path, then lets GetFullPath resolve
            // relative segments such as "..".
            return System.IO.Path.GetFullPath(webHostEnvironment.WebRootPath + System.IO.Path.DirectorySeparatorChar + path);
        }
        public static string GetAbsoluteUrl(string  path) {
            var request = Current.Request;
            var uriBuilder = new UriBuilder {
                Scheme = request.Scheme,
                Host = request.Host.Host,
                Port = request.Host.Port ?? -1,
                Path = path,
                Query = request.QueryString.ToString()
            };
            
            return uriBuilder.Uri.ToString();
        }
        public static string GetAbsoluteUrlFromRelative(string path) {
            var request = Current.Request;
            var uriBuilder = new UriBuilder {
                Scheme = request.Scheme,
                Host = request.Host.Host,
                Port = request.Host.Port ?? -1,
                Path = UrlHelper.Content(path)                
            };

            return uriBuilder.Uri.ToString();
        }
        public static string GetCurrentAbsoluteUrl() {
            var request = Current.Request;
            var uriBuilder = new UriBuilder {
                Scheme = request.Scheme,
                Host = request.Host.Host,
                Port = request.Host.Port ?? -1,
                Path = request.PathBase.ToString() + request.Path.ToString(),
                Query = request.QueryString.ToString()
            };

            return uriBuilder.Uri.ToString();
        }

        public static UrlHelper UrlHelper {
            get
            {
                // A new helper is built on each access, bound to the current context with empty
                // route data. It therefore carries none of the request's route values.
                return new UrlHelper(new ActionContext(Current,new RouteData(),new ActionDescriptor()));
            }
        }

        public static void Configure(IHttpContextAccessor httpContextAccessor, IWebHostEnvironment env, IConfiguration configuration) {
            _httpContextAccessor = httpContextAccessor;
            Configuration = configuration;
            
            webHostEnvironment = env;
        }
    }
}
