/*
 * Thin facade over Header's static methods that queue tags for the current request's page head.
 * Each call needs an active HttpContext.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
namespace EvriTia.Web {
    public static class AspNetCoreUtilities {
        public static void AddStyle(string StyleName ,string Style) {
            // The style text becomes the element's inner text and the name becomes its id
            // attribute.
            Header.AddMetaTag("style", new Tag { Attributes = new Dictionary<string, string> { { "id", StyleName } }, InnerText = Style });
        }
        public static void AddCss(string StyleSheetPath) {
            Header.AddCss(StyleSheetPath);
        }
        public static void AddScript(string ScriptPath, string ScriptName) {
            Header.AddScript(ScriptPath, ScriptName);
        }
        public static void AddScript(string ScriptPath) {
            Header.AddScript(ScriptPath, null);
        }

        public static void AddMetaTag(string Name,string Content) {
            // Emits a meta element with name and content attributes, and duplicates are allowed.
            Header.AddMetaTag("meta", new Dictionary<string, string> { { "name", Name }, { "content", Content } });
        }

    }
}
