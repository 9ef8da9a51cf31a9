/*
 * Extends WebClient with cookie persistence, one-hop manual handling of 302 redirects, Referer
 * tracking, a per-request timeout, client certificates, retried requests and capture of error
 * response bodies. Every request passes through GetWebRequest, which applies these settings,
 * clears ErrorResponse and stores the request in _request. GetWebResponse then merges the response
 * cookies into CookieContainer and may follow a redirect. The Cookies, Location and StatusCode
 * members read the response for the stored request, so they refer to the last request built.
 * Cookie containers can also be turned into a Base64 string and back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Http;

namespace EvriTia
{
    public class FilWebClient : WebClient
    {
        /// <summary>
        /// Last request built by GetWebRequest; read by StatusCode and GetHeaderValue.
        /// </summary>
        private WebRequest _request;
        /// <summary>
        /// Address of the previous request, sent as Referer on the next one.
        /// </summary>
        private string lastPage;
        /// <summary>
        /// Body of the last failed response, filled by Execute and DownloadDataEx before they
        /// rethrow, and reset to "" for each new request.
        /// </summary>
        public string ErrorResponse;

        
        #region HttpType
        public enum HttpType
        {
            Get,
            Post
        }
        #endregion

        #region Property
        /// <summary>
        /// Extra attempts after the first one in Execute, so the default of 1 allows two tries in
        /// all.
        /// </summary>
        public int RetryTimes { get; set; } = 1;
        public X509Certificate2Collection _ClientCertificates { get; private set; } = new X509Certificate2Collection();
        public CookieContainer CookieContainer { get; set; }
        /// <summary>
        /// In milliseconds; 0 leaves the request's own timeout in place.
        /// </summary>
        public int Timeout { get; set; } = 100000;
        public bool AllowAutoRedirect { get; set; } = true;
        #endregion Property

        #region "Constructor"
        public FilWebClient()
        {
        }
        
        public FilWebClient(CookieContainer cookies, bool AllowAutoRedirect=true)
        {
            CookieContainer = cookies ?? new CookieContainer();
            this.AllowAutoRedirect = AllowAutoRedirect;
        }
        #endregion

        #region "Funzioni Pubbliche"
        public string Cookies
        {
            get { return GetHeaderValue("Set-Cookie"); }
        }

        public string Location
        {
            get { return GetHeaderValue("Location"); }
        }

        public HttpStatusCode StatusCode
        {
            get
            {
                // Stays BadRequest when no request has been made yet or the response is not an
                // HttpWebResponse.
                HttpStatusCode StatusCode = HttpStatusCode.BadRequest;
                if (_request != null)
                {
                    // Calls the base GetWebResponse, so this read skips the cookie merge and
                    // redirect handling of the override.
                    var response = base.GetWebResponse(_request) as HttpWebResponse;
                    if (response != null) StatusCode = response.StatusCode;
                }
                return StatusCode;
            }
        }

        public string GetHeaderValue(string headerName)
        {
            string headerValue = null;
            if (_request != null)
            {
                // Goes through the override, so the cookies of this response are added to
                // CookieContainer again.
                var response = GetWebResponse(_request) as HttpWebResponse;
                if (response != null)
                    headerValue = response.Headers[headerName];
            }
            return headerValue;
        }
        #endregion

        #region "Funzioni Protette"
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            HttpWebResponse response = null;

            response = (HttpWebResponse)base.GetWebResponse(request);
            // Created lazily so the cookies can be stored even when the parameterless constructor
            // was used.
            if (CookieContainer == null)
                CookieContainer = new CookieContainer();
            CookieContainer.Add(response.Cookies);

            // Handles only 302 Found; the followed request is answered by request.GetResponse
            // directly and does not come back through this method, so at most one hop is followed
            // here.
            if (AllowAutoRedirect && response.StatusCode == HttpStatusCode.Found)
            {
                if (Uri.IsWellFormedUriString(response.Headers["Location"], UriKind.Absolute))
                {
                    request = this.GetWebRequest(new Uri(response.Headers["Location"]));
                }
                else if (Uri.IsWellFormedUriString(response.Headers["Location"], UriKind.Relative))
                {
                    // A relative Location is resolved against the address that returned the
                    // redirect.
                    request = this.GetWebRequest(new Uri(request.RequestUri, response.Headers["Location"]));
                }

                // The follow-up is always a bodyless GET, whatever the first method was.
                request.ContentLength = 0;
                request.Method = "GET";
                response.Close();
                response = (HttpWebResponse)request.GetResponse();
            }
            return response;
        }

        public string DownloadStringWithEncoding(string Url)
        {
            return DownloadStringWithEncoding(new Uri(Url));
        }

        public string DownloadStringWithEncoding(Uri Uri)
        {
            byte[] data = this.DownloadData(Uri);
            // Decodes the raw bytes with the Encoding that GetEncodingFrom returns for the
            // response headers, given UTF-8 as its argument.
            return this.ResponseHeaders.GetEncodingFrom(Encoding.UTF8).GetString(data);
        }

        public string PostString(string Url, string PostData)
        {
            return PostString(new Uri(Url), PostData);
        }

        /// <summary>
        /// Post method
        /// </summary>
        public string PostString(Uri Uri, string PostData)
        {
            // Single attempt with no retry; failures throw without filling ErrorResponse.
            this.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            return this.UploadString(Uri, "POST", PostData);
        }

        public string PostStringEx(string Url, string PostData)
        {
            return PostStringEx(new Uri(Url), PostData);
        }
        public string PostStringEx(string Url, string PostData, int Timeout)
        {
            // Sets the Timeout property, which then also applies to every later request on this
            // client.
            this.Timeout = Timeout;
            return PostStringEx(new Uri(Url), PostData);
        }

        /// <summary>
        /// Allows Post request with retry
        /// </summary>
        public string PostStringEx(Uri uri, string PostData)
        {
            return Execute(uri, PostData, "", "UploadString");
        }

        /// <summary>
        /// Allows Post request with retry
        /// </summary>
        public string PostStringEx(Uri uri, string PostData, int Timeout)
        {
            this.Timeout = Timeout;
            return Execute(uri, PostData, "", "UploadString");
        }

        /// <summary>
        /// Retries on WebException and, after the last failure, stores the error body in
        /// ErrorResponse and rethrows that exception. The loop runs RetryTimes + 1 times at most:
        /// with RetryTimes 1, the first failure leaves retries at 0 and loops again, and the second
        /// leaves it at -1 and stops. Other exception types are not caught and end the loop at
        /// once.
        /// </summary>
        public string Execute(Uri uri, string postData, string contentType = null, string executeType = null)
        {
            string content = "";
            Stream responseStream = null;
            WebException oldEx = null;
            int retries = RetryTimes;
            // The form Content-Type is added only when no content type is passed and there is data
            // to send; callers here pass "", so every non-empty post gets it.
            if (string.IsNullOrWhiteSpace(contentType) && !string.IsNullOrEmpty(postData))
            {
                Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            }

            do
            {
                try
                {
                    // Cleared so that a success after an earlier failure ends the loop.
                    oldEx = null;
                    // A null executeType picks upload for non-empty data and download otherwise;
                    // the match ignores case, and any other value leaves content as "".
                    switch ((executeType ?? (string.IsNullOrEmpty(postData) ? "DownloadString" : "UploadString")).ToLower())
                    {
                        case "uploadstring":
                            content = UploadString(uri, WebRequestMethods.Http.Post, postData);
                            break;
                        case "downloadstring":
                            content = DownloadString(uri);
                            break;
                    }

                }
                catch (WebException webEx)
                {
                    oldEx = webEx;
                }
                retries--;
            } while (oldEx != null && retries >= 0);

            // Only the last failure is kept; its response body, when present, is read before
            // rethrowing.
            if (oldEx != null)
            {
                responseStream = oldEx.Response?.GetResponseStream();
                if (responseStream != null)
                    using (StreamReader sr = new StreamReader(responseStream))
                        ErrorResponse = sr.ReadToEnd();
                throw oldEx;
            }
            return content;
        }

        public string DownloadStringEx(string address, int Timeout)
        {
            this.Timeout = Timeout;
            return Execute(new Uri(address), "", "", "DownloadString");
        }
        public string DownloadStringEx(string address)
        {
            return Execute(new Uri(address), "", "", "DownloadString");
        }

        public byte[] DownloadDataEx(string address, int Timeout)
        {
            this.Timeout = Timeout;
            return DownloadDataEx(address);
        }

        /// <summary>
        /// Makes one attempt only, with no use of RetryTimes.
        /// </summary>
        public byte[] DownloadDataEx(string address)
        {
            byte[] result = null;
            try
            {
                result = DownloadData(address);
            }
            catch (WebException webEx)
            {
                var stream = webEx.Response?.GetResponseStream();
                if (stream != null)
                    using (StreamReader sr = new System.IO.StreamReader(stream))
                        ErrorResponse = sr.ReadToEnd();
                throw webEx;
            }
            return result;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            request.AllowAutoRedirect = AllowAutoRedirect;
            if (request != null)
            {
                request.CookieContainer = CookieContainer;
                // Requests after the first one carry the previous address as Referer, including a
                // followed redirect.
                if (lastPage != null) request.Referer = lastPage;
            }
            lastPage = address.ToString();
            if (Timeout != 0) request.Timeout = Timeout;
            if (_ClientCertificates != null && _ClientCertificates.Count > 0) request.ClientCertificates.AddRange(_ClientCertificates);

            // These ServicePointManager settings are process-wide, so each request also changes
            // them for other clients in the process.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            ErrorResponse = "";
            // Kept so the header and status members can reach the response of this request.
            _request = request;
            return request;
        }

        #endregion

        #region "Funzioni Statiche"
        /// <summary>
        /// Writes the container with BinaryFormatter and returns it as Base64;
        /// DeserializeCookieContainerFromString reads the same format back.
        /// </summary>
        public static string SerializeCookieContainerAsString(CookieContainer CookieCont)
        {
            string Serialized = null;
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, CookieCont);
                Serialized = Convert.ToBase64String(stream.ToArray());
            }
            return Serialized;
        }

        public static CookieContainer DeserializeCookieContainerFromString(string CookiesString)
        {
            // Throws FormatException when the string is not valid Base64.
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(CookiesString)))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                return (CookieContainer)formatter.Deserialize(stream);
            }
        }

        #endregion
    }
}
