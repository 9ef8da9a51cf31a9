/*
 * Works out the text encoding of an HTTP response from the charset parameter of its Content-Type
 * header. It falls back to the caller's default whenever the header or the parameter is missing or
 * malformed.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using System.Linq;

namespace EvriTia {
    public static class WebClientExtensions {
        static WebClientExtensions() {
            // Registers the code-pages provider once so that Encoding.GetEncoding can resolve
            // legacy code pages on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Encoding GetEncodingFrom(this NameValueCollection responseHeaders, Encoding defaultEncoding = null) {
            if (responseHeaders == null) {
                throw new ArgumentNullException("responseHeaders");
            }

            var contentType = responseHeaders["Content-Type"];
            if (contentType == null) {
                return defaultEncoding;
            }

            var contentTypeData = contentType.Split(';');
            if (contentTypeData.Length <= 1) {
                return defaultEncoding;
            }

            var charsetPair = contentTypeData.Skip(1).FirstOrDefault(p => p.TrimStart().StartsWith("charset", StringComparison.InvariantCultureIgnoreCase));
            if (charsetPair == null) {
                return defaultEncoding;
            }

            // For example, "text/html; charset="ISO-8859-1"" splits into " charset" and the quoted
            // name, which is then trimmed of spaces and quotes. A value containing a second "="
            // falls back to the default.
            var charsetKeyValue = charsetPair.Split('=');
            if (charsetKeyValue.Length != 2) {
                return defaultEncoding;
            }

            string encodingName = charsetKeyValue[1].Trim().Trim('"');
            if (string.IsNullOrEmpty(encodingName)) {
                return defaultEncoding;
            }

            try {
                return Encoding.GetEncoding(encodingName);
            } catch (ArgumentException ex) {
                // Unknown names do not fall back to the default. The ArgumentException is wrapped
                // in a general Exception that names the encoding.
                throw new Exception("The server returned data in an unknown encoding: " + encodingName, ex);
            }
        }
    }
}
