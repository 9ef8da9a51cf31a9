using Microsoft.AspNetCore.Mvc;
namespace EvriTia.Web {
    public static class AspNetCoreUtilities {
        public static void AddStyle(string StyleName ,string Style) {

        }
        public static void AddCss(string StyleSheetPath) {

        }
        public static void AddScript(string ScriptPath, string ScriptName) {

        }
        public static void AddScript(string ScriptPath) {

        }

        public static void AddMetaTag(string Name,string Content) {
        }

    }
}
