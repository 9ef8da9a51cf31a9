/*
 * Collects head elements for one request in HttpContext.Items["Header"], creating the list on
 * first use. The list holds tag-name and Tag pairs in order, and HeaderComponentViewComponent
 * later renders them in that insertion order. The helpers build link and script tags from
 * app-relative paths through HttpContextHelper.UrlHelper. Every method dereferences
 * HttpContextHelper.Current, so it needs an active request.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTia.Web {
    public class Header {
        public List<KeyValuePair<string, Tag>> Tags { get; set; } = new List<KeyValuePair<string, Tag>>();
        public static void AddMetaTag(string tagName, Tag tag,bool addDuplicate = true) {
            if (HttpContextHelper.Current.Items["Header"] == null)
                HttpContextHelper.Current.Items["Header"] = new Header();
            
            var header = (Header)HttpContextHelper.Current.Items["Header"];

            // With addDuplicate false, every earlier entry with the same tag name, compared
            // case-insensitively, is removed first. For example, all "link" entries go, not only
            // ones with equal attributes.
            if (!addDuplicate)
                header.Tags = new List<KeyValuePair<string, Tag>>(header.Tags.Where(x => !x.Key.Equals(tagName, StringComparison.InvariantCultureIgnoreCase)));

            header.Tags.Add(new KeyValuePair<string, Tag>(tagName, tag));

        }

        public static void AddMetaTag(string tagName, Dictionary<string, string> attributes) {
            Tag tag = new Tag { Attributes = attributes };
            AddMetaTag(tagName, tag);
        }

        public static void AddCss(string StyleSheetPath) {
            Tag tag = new Tag { 
                Attributes = new Dictionary<string, string> {
                    { "rel", "stylesheet" },
                    { "type" , "text/css" },
                    { "href" , HttpContextHelper.UrlHelper.Content(StyleSheetPath) } 
                } 
            };
            AddMetaTag("link", tag);
        }
        public static void AddScript(string ScriptPath, string ScriptName) {
            Tag tag = new Tag {
                Attributes = new Dictionary<string, string> {
                    {"id",ScriptName },
                    { "type" , "text/javascript" },
                    { "src" , HttpContextHelper.UrlHelper.Content(ScriptPath) }
                }
            };
            AddMetaTag("script", tag);
        }

    }
}
