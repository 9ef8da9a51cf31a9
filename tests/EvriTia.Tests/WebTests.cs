/*
 * Integration tests start the WebExample host in memory through WebApplicationFactory, with its
 * web root set to a fresh temp folder that already holds a "sitemaps" subfolder. This test
 * assembly is added as an application part, so the test controller's routes are served next to the
 * example's own. Each test sends requests through an in-memory client and checks one of four
 * things: response bodies, redirects, mail caught by a local SMTP helper, or files written under
 * the temp web root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using EvriTia.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvriTia.Tests
{
    /// <summary>Endpoints of the tests, added to the example's host.</summary>
    public class WebTestController : Controller
    {
        /// <summary>
        /// Any op other than "set" or "remove" only reads the cookie. The test expects the "set"
        /// call itself to return an empty string and "v" to appear only on the next request.
        /// </summary>
        [Route("t/cookie/{op}")]
        public string Cookie(string op)
        {
            if (op == "set")
                CookieManager.Set("k", "v", 10);
            else if (op == "remove")
                CookieManager.Remove("k");
            return CookieManager.GetCookie("k");
        }

        [Route("t/sitemap")]
        public void Sitemap()
        {
            // With MaxRows 2, the three URLs are expected to fill sitemap_0.xml with a and b and
            // sitemap_1.xml with c, plus one index file.
            var sitemap = new SitemapManager { MaxRows = 2 };
            foreach (var page in new[] { "a", "b", "c?x=1&y=2" })
                sitemap.AddItem("http://localhost/" + page);
            // Called after every AddItem. The test expects the index file to exist once this
            // returns.
            sitemap.FinalizeSitemap();
        }

        [Route("t/urls/{id}")]
        public string Urls()
        {
            // The eight results are joined with "|" so one assertion can check them in order. The
            // unused {id} segment makes the current path /t/urls/5, which the
            // relative-from-current result "../other" depends on.
            return string.Join("|", HttpContextHelper.GetAbsoluteUrl("/x"), HttpContextHelper.GetCurrentAbsoluteUrl(), HttpContextHelper.GetAbsoluteUrlFromRelative("~/y"),
                HttpContextHelper.MapPath("a.txt"), Url.RelativeUrlFromRoot("/a/b"), Url.RelativeUrlFromUrl("/a/b/c", "/a/x/y"), Url.RelativeUrlFromCurrent("/t/other"), "/a/b".MakeRelativeUrlFromRoot());
        }
    }

    public class WebTests : IDisposable
    {
        /// <summary>
        /// The web root is the parent of a new "sitemaps" folder under a unique temp folder, so
        /// each test class instance writes its files apart from the others.
        /// </summary>
        readonly string webRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "sitemaps")).Parent.FullName;
        readonly WebApplicationFactory<WebExample.Program> factory;
        readonly HttpClient client;

        public WebTests()
        {
            factory = new WebApplicationFactory<WebExample.Program>().WithWebHostBuilder(builder =>
            {
                builder.UseWebRoot(webRoot);
                // Without this application part, the WebTestController routes would not be found.
                builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(WebTests).Assembly));
            });
            // Redirects are not followed, so the error handler's 302 and its Location header can
            // be asserted directly.
            client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public void Dispose()
        {
            factory.Dispose();
        }

        /// <summary>
        /// Blocks on the response and returns the body whatever the status code. The
        /// Accept-Language header is sent only when a language is given.
        /// </summary>
        string Get(string url, string language = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (language != null)
                request.Headers.Add("Accept-Language", language);
            return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void ExceptionHandler_MailsAndRedirectsToError()
        {
            // The same failing URL is sent once as GET and once as a JSON POST. Each must redirect
            // to /Error and send one mail, and a new SMTP listener is started for each request.
            var json = new HttpRequestMessage(HttpMethod.Post, "/Home/Fail?x=1") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            foreach (var request in new[] { new HttpRequestMessage(HttpMethod.Get, "/Home/Fail?x=1"), json })
            using (var smtp = EvriTiaTests.StartSmtp())
            {
                var response = client.SendAsync(request).Result;
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("http://localhost/Error", response.Headers.Location.ToString());
                var mail = EvriTiaTests.WaitForMail(smtp);
                Assert.Equal("http://localhost/ - ERRORE", mail.Subject);
                Assert.Equal("admin@example.com", mail.ToAddresses.Single().Address);
                Assert.Contains("http://localhost/Home/Fail?x=1", mail.MessageParts[0].BodyData);
                Assert.Contains("Example failure", mail.MessageParts[0].BodyData);
            }
            Assert.Contains("<h1>Error</h1>", Get("/Error"));
        }

        [Fact]
        public void HeaderComponent_RendersTags_InRequestCulture()
        {
            var page = Get("/");
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/site.css\"></link>", page);
            Assert.Contains("<script id=\"site\" type=\"text/javascript\" src=\"/site.js\"></script>", page);
            Assert.Contains("<meta name=\"description\" content=\"EvriTia web example\"></meta>", page);
            Assert.Contains("<style id=\"brand\">h1{color:red}</style>", page);
            // With no Accept-Language header the title is Italian; en-US gives English, and fr-FR
            // is expected to fall back to Italian.
            Assert.Contains("<title>Benvenuto</title>", page);
            Assert.Contains("<title>Welcome</title>", Get("/", "en-US"));
            Assert.Contains("<title>Benvenuto</title>", Get("/", "fr-FR"));
        }

        [Fact]
        public void CookieManager_SetGetRemove()
        {
            // A separate client, whose default options keep cookies between its calls, so the
            // value set by one request is sent on the next.
            var cookieClient = factory.CreateClient();
            Assert.Equal("", cookieClient.GetStringAsync("/t/cookie/set").Result);
            Assert.Equal("v", cookieClient.GetStringAsync("/t/cookie/get").Result);
            cookieClient.GetStringAsync("/t/cookie/remove").Wait();
            Assert.Equal("", cookieClient.GetStringAsync("/t/cookie/get").Result);
        }

        [Fact]
        public void SitemapManager_WritesFilesAndIndex()
        {
            Get("/t/sitemap");
            var folder = Path.Combine(webRoot, "sitemaps");
            // File names are sorted so the comparison does not depend on the order in which the
            // directory is enumerated.
            Assert.Equal(new[] { "sitemap_0.xml", "sitemap_1.xml", "sitemap_index.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Contains("<loc>http://localhost/b</loc>", File.ReadAllText(Path.Combine(folder, "sitemap_0.xml")));
            // Parsing the XML turns the escaped ampersand back into "&". The loc element is
            // matched by local name so its namespace does not matter.
            Assert.Equal("http://localhost/c?x=1&y=2", System.Xml.Linq.XDocument.Load(Path.Combine(folder, "sitemap_1.xml")).Descendants().First(e => e.Name.LocalName == "loc").Value);
            Assert.Contains("<loc>http://localhost/sitemaps/sitemap_1.xml</loc>", File.ReadAllText(Path.Combine(folder, "sitemap_index.xml")));
        }

        [Fact]
        public void HttpContextHelper_AndUriHelperExtensions()
        {
            Assert.Equal(string.Join("|", "http://localhost/x?q=1", "http://localhost/t/urls/5?q=1", "http://localhost/y", Path.Combine(webRoot, "a.txt"), "a/b", "../b/c", "../other", "a/b"),
                Get("/t/urls/5?q=1"));
        }
    }
}
