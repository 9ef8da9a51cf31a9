/*
 * Produces relative URLs between two server paths. Both paths get a dummy localhost origin as a
 * prefix, and Uri.MakeRelativeUri computes the difference.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace EvriTia.Web {
    public static class UriHelperExtensions {
        public static string RelativeUrlFromRoot(this IUrlHelper urlHelper, string destinationUrl) {
            return MakeRelativeUrlFromUrl(destinationUrl, "/");
        }
        public static string RelativeUrlFromUrl(this IUrlHelper urlHelper, string destinationUrl, string sourceUrl) {
            return MakeRelativeUrlFromUrl(destinationUrl, sourceUrl);
        }
        public static string RelativeUrlFromCurrent(this IUrlHelper urlHelper, string destinationUrl) {
            return MakeRelativeUrlFromUrl(destinationUrl, HttpContextHelper.Current.Request.PathBase + HttpContextHelper.Current.Request.Path);
        }
        public static string MakeRelativeUrlFromRoot(this string destinationUrl) {
            return MakeRelativeUrlFromUrl(destinationUrl, HttpContextHelper.Current.Request.PathBase);
        }
        public static string MakeRelativeUrlFromUrl(this string destinationUrl, string sourceUrl) {
            // Both inputs must be paths starting with "/". For example, source "/a/b/c" and
            // destination "/a/d" give "../d", and source "/" with "/x/y" gives "x/y".
            return new Uri("http://localhost" + sourceUrl).MakeRelativeUri(new Uri("http://localhost" + destinationUrl)).OriginalString;
        }
    }
}
