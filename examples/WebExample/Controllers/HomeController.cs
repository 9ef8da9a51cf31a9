/*
 * Index passes a stylesheet, a script, a meta tag and an inline style to EvriTia's header helpers,
 * sets its title from the localization service Program registers, and renders its view; Fail
 * always throws; Error renders the view at the Error route.
 */
using System;
using EvriTia.Web;
using Microsoft.AspNetCore.Mvc;

namespace WebExample.Controllers {
    public class HomeController : Controller {
        public IActionResult Index() {
            Header.AddCss("~/site.css");
            Header.AddScript("~/site.js", "site");
            AspNetCoreUtilities.AddMetaTag("description", "EvriTia web example");
            AspNetCoreUtilities.AddStyle("brand", "h1{color:red}");
            ViewData["Title"] = HttpContextHelper.GetLocalizationService<SharedResource>().GetLocalizedString("Title");
            return View();
        }

        public IActionResult Fail() {
            throw new InvalidOperationException("Example failure");
        }

        [Route("Error")]
        public IActionResult Error() {
            return View();
        }
    }
}
