/*
 * Holds one head element's attributes and optional inner text, which Header queues and the view
 * component renders.
 */
using System.Collections.Generic;

namespace EvriTia.Web {
    public class Tag {
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public string InnerText { get; set; }
    }
}
