/*
 * Renders the tags that Header queued for the current request as raw HTML for the page head. It
 * returns an empty string when nothing was queued.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Html;

namespace EvriTia.Web {
    public class HeaderComponentViewComponent : ViewComponent {
        private readonly HeaderContext db;
        public HeaderComponentViewComponent(HeaderContext context) {
            db = context;
        }

        public async Task<IViewComponentResult> InvokeAsync() {
            var header = (Header)HttpContextHelper.Current.Items["Header"];
            string retValue = "";
            if (header != null) {
                foreach (var tag in header.Tags) {
                    string attributes = "";
                    var tagName = tag.Key;
                    for (int i = 0; i < tag.Value.Attributes.Count; i++) {
                        var keyName = tag.Value.Attributes.Keys.ToArray()[i];
                        attributes += " " + keyName + "=\"" + tag.Value.Attributes[keyName] + "\"";
                    }
                    // Each entry becomes an open and close pair, e.g. ("script", {id: s, src:
                    // /a.js}) gives <script id="s" src="/a.js"></script>. Attribute order follows
                    // the dictionary's enumeration, and HtmlString keeps Razor from encoding the
                    // output.
                    retValue += "<"+tagName +" "+ attributes.Trim() + ">" + tag.Value.InnerText + "</"+tagName+">\n";
                }
            }
            return new HtmlContentViewComponentResult(new HtmlString(retValue));
        }
    }
}
