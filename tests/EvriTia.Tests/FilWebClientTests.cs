/*
 * Runs FilWebClient against an in-process HttpListener whose routes exercise charset decoding,
 * form posts, cookies, redirects and failing responses. The constructor takes a free loopback port
 * and starts the listener and Serve on a background task. Dispose closes the listener, which ends
 * Serve. xUnit builds a new instance for each test, so each test gets its own port and its own
 * failures count.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvriTia;
using Xunit;

namespace EvriTia.Tests
{
    public class FilWebClientTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        /// <summary>
        /// Counts requests to /fail; Serve increments it with Interlocked because it runs on
        /// another thread.
        /// </summary>
        int failures;

        public FilWebClientTests()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped again so HttpListener can
            // claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var request = context.Request;
                var response = context.Response;
                string body = "";
                var encoding = Encoding.UTF8;
                // Paths not listed here get status 200 and an empty body.
                switch (request.Url.AbsolutePath)
                {
                    case "/latin":
                        // é has the same byte in Latin-1 and windows-1252, so the text reads back
                        // right only if the client follows the header charset rather than UTF-8.
                        encoding = Encoding.Latin1;
                        response.ContentType = "text/plain; charset=windows-1252";
                        body = "perché";
                        break;
                    case "/post":
                        // Echoes content type and body so a test can check both in one string.
                        body = request.ContentType + "|" + new StreamReader(request.InputStream).ReadToEnd();
                        break;
                    case "/setcookie":
                        response.AppendHeader("Set-Cookie", "session=abc; path=/");
                        break;
                    case "/cookie":
                        // Echoes the Cookie header the client sent.
                        body = request.Headers["Cookie"];
                        break;
                    case "/redirect":
                        response.StatusCode = 302;
                        // Points at /cookie, so following the redirect returns the cookies the
                        // client holds.
                        response.RedirectLocation = root + "cookie";
                        break;
                    case "/fail":
                        Interlocked.Increment(ref failures);
                        response.StatusCode = 500;
                        body = "failure body";
                        break;
                }
                var bytes = encoding.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void DownloadStringWithEncoding_UsesCharset()
        {
            var client = new FilWebClient(new CookieContainer());
            Assert.Equal("perché", client.DownloadStringWithEncoding(root + "latin"));
            Assert.Equal(HttpStatusCode.OK, client.StatusCode);
        }

        [Fact]
        public void PostString_SendsForm()
        {
            Assert.Equal("application/x-www-form-urlencoded|a=1&b=2", new FilWebClient(new CookieContainer()).PostString(root + "post", "a=1&b=2"));
        }

        [Fact]
        public void Cookies_KeptAndRedirectFollowed()
        {
            var client = new FilWebClient(new CookieContainer());
            // The Set-Cookie reply fills the container, and Cookies exposes its content as a
            // string.
            client.DownloadString(root + "setcookie");
            Assert.Contains("session=abc", client.Cookies);
            // The redirect is followed with the cookie attached, and StatusCode reflects the final
            // response.
            Assert.Equal("session=abc", client.DownloadString(root + "redirect"));
            Assert.Equal(HttpStatusCode.OK, client.StatusCode);

            // Sharing the container keeps the cookie; with redirects off, StatusCode is the 302
            // itself and Location holds its target.
            var noRedirect = new FilWebClient(client.CookieContainer, AllowAutoRedirect: false);
            noRedirect.DownloadString(root + "redirect");
            Assert.Equal(HttpStatusCode.Found, noRedirect.StatusCode);
            Assert.Equal(root + "cookie", noRedirect.Location);

            // Round-trips the container through its string form.
            var copy = FilWebClient.DeserializeCookieContainerFromString(FilWebClient.SerializeCookieContainerAsString(client.CookieContainer));
            Assert.Equal("session=abc", copy.GetCookieHeader(new Uri(root)));
        }

        [Fact]
        public void Ex_RetriesThenThrowsWithErrorResponse()
        {
            var client = new FilWebClient(new CookieContainer()) { RetryTimes = 2 };
            // A successful call leaves the failure counter untouched.
            client.DownloadStringEx(root + "post");
            // RetryTimes 2 means one attempt plus two retries, so three hits; after the last one
            // the exception is thrown and ErrorResponse holds the error body.
            Assert.Throws<WebException>(() => client.PostStringEx(root + "fail", "a=1"));
            Assert.Equal(3, failures);
            Assert.Equal("failure body", client.ErrorResponse);

            client = new FilWebClient(new CookieContainer()) { RetryTimes = 0 };
            // With no retries there is a single attempt, so the count reaches 4.
            Assert.Throws<WebException>(() => client.DownloadStringEx(root + "fail"));
            Assert.Equal(4, failures);
            Assert.Equal("failure body", client.ErrorResponse);
            // DownloadDataEx returns the raw bytes without decoding them.
            Assert.Equal("perché", Encoding.Latin1.GetString(client.DownloadDataEx(root + "latin")));
            Assert.Throws<WebException>(() => client.DownloadDataEx(root + "fail"));
            Assert.Equal("failure body", client.ErrorResponse);
        }
    }
}
