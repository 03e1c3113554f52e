/*
 * Sends HTTP requests through HttpWebRequest and keeps the outcome for later inspection. Every
 * verb method follows the same order. MakeRequest builds the URL from BaseUrl, the endpoint and
 * the query parameters, and applies method, auth, timeout and the X- headers. OnInitCustomHeaders
 * lets callers add headers, POST and PUT write the body through InitPostData, and GetResponseValue
 * sends the request. Status, headers, body stream and text are kept in one shared LastResponseInfo
 * exposed by the LastResponse* and LastStatus properties, so each call overwrites the previous
 * result, while a body or content type passed to a call stays on the client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace fenmeDor
{
    public class WebClientRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Method and Url are read from Request on each access rather than copied.
        /// </summary>
        public string Method => Request.Method;
        public string Url => Request.RequestUri.AbsoluteUri;
        /// <summary>
        /// Filled only by DoInitPostData, where a handler may replace the body to send.
        /// </summary>
        public string PostData { get; set; }
        public WebRequest Request { get; internal set; }

        public WebClientRequestEventArgs(WebRequest request)
        {
            Request = request;
            PostData = null;
        }
    }

    public delegate void WebClientRequestHandler(object sender, WebClientRequestEventArgs data);

    /// <summary>
    /// The names are sent verbatim as the HTTP method through ToString in MakeRequest.
    /// </summary>
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    public interface IWebClient
    {
        /// <summary>
        /// Each verb returns the response text, or the output file name when one is given.
        /// </summary>
        string GET(string objectOrEndpoint,
                    UriQueryParams parameters = null,
                    DateTime? ifModifiedSince = null,
                    int? xDepth = null,
                    int? xLimit = null,
                    string outputFileName = null);

        string POST(string objectOrEndpoint,
            UriQueryParams parameters = null,
            string postData = null,
            string contentType = null,
            string outputFileName = null);

        string PUT(
            string objectOrEndpoint,
            UriQueryParams parameters = null,
            string postData = null,
            string contentType = null);

        string DELETE(string objectOrEndpoint, UriQueryParams parameters = null);
    }

    public static class HttpWebClientExtentions
    {
        /// <summary>
        /// Gives the headers as raw header text, or an empty string for a null request.
        /// </summary>
        public static string GetHeaders(this HttpWebRequest request)
        {
            return $"{request?.Headers}";
        }

        public static string GetHeadersKeyValue(this HttpWebRequest request, string keyName)
        {
            if (request == null) return null;
            return request.Headers?.Get(keyName);
        }

        public static string GetXDepth(this HttpWebRequest request)
        {
            if (request == null) return null;
            return request.Headers?.Get("X-Depth");
        }

        public static string GetXFullResult(this HttpWebRequest request)
        {
            if (request == null) return null;
            return request.Headers?.Get("X-FullResult");
        }

        public static string GetXLimit(this HttpWebRequest request)
        {
            if (request == null) return null;
            return request.Headers?.Get("X-Limit");
        }

        /// <summary>
        /// Set replaces any existing value for the name. The null checks make every setter do
        /// nothing on a null request.
        /// </summary>
        public static void SetHeadersKeyValue(this HttpWebRequest request, string keyName, string keyValue)
        {
            if (request == null) return;
            request.Headers?.Set(keyName, keyValue);
        }

        /// <summary>
        /// Non-positive values are sent as "0", so a depth of -3 becomes X-Depth: 0.
        /// </summary>
        public static void SetXDepth(this HttpWebRequest request, int depth)
        {
            if (request == null) return;
            request.Headers?.Set("X-Depth", (depth <= 0) ? "0" : $"{depth}");
        }

        public static void SetXFullResult(this HttpWebRequest request, bool fullResult)
        {
            if (request == null) return;
            request.Headers?.Set("X-FullResult", (fullResult) ? "1" : "0");
        }

        public static void SetXLimit(this HttpWebRequest request, int limit)
        {
            if (request == null) return;
            request.Headers?.Set("X-Limit", ((limit <= 0) ? "0" : $"{limit}"));
        }

    }

    /// <summary>
    /// Implements a simple HTTP/REST web client.
    /// </summary>
    public class WebClient : IWebClient
    {
        private string _baseUrl;
        private string _authType;
        private string _authUser;
        private string _authPass;
        private string _contentEncoding;
        private string _contentType;
        private string _header_Accept;
        private string _postData;
        /// <summary>
        /// _lastUrl and _lastLimit describe the most recent MakeRequest call.
        /// </summary>
        private string _lastUrl;
        private int? _lastLimit;
        /// <summary>
        /// Zero leaves HttpWebRequest's own timeout in place, because MakeRequest applies only
        /// positive values.
        /// </summary>
        private int _timeout;

        /// <summary>
        /// Gets or sets &quot;Accept&quot; HTTP header. Specifies the content types for HTTP protocol.
        /// </summary>
        /// <value>The accept.</value>
        public virtual string Accept { get => _header_Accept;
            set { _header_Accept = value; }
        }


        /// <summary>
        /// AuthenticationType property. Set in constructor, server parameter
        /// </summary>
        /// <value>The type of the auth.</value>
        public virtual string AuthType
        {
            // An unset value reads as Basic. The setter normalizes regardless of case: "digest"
            // becomes Digest, "none" becomes None, and any other non-blank value such as "ntlm"
            // becomes Basic. A null or blank value is stored as given.
            get => _authType ?? "Basic";
            set
            {
                _authType = value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (value.ToUpper() == "NONE") _authType = "None";
                    else if (value.ToUpper() == "DIGEST") _authType = "Digest";
                    else _authType = "Basic";
                }
            }
        }

        /// <summary>
        /// AutorizationString property. Set in constructor, server parameter
        /// </summary>
        /// <value>The auth user.</value>
        public virtual string AuthUser
        {
            get => _authUser ?? string.Empty;
            set => _authUser = value;
        }

        public virtual string AuthPass
        {
            get => _authPass ?? string.Empty;
            set => _authPass = value;
        }

        /// <summary>
        /// BaseUrl property. Set in constructor, server parameter
        /// </summary>
        /// <value>The base URL.</value>
        public virtual string BaseUrl
        {
            get => _baseUrl ?? string.Empty;
            set => _baseUrl = value;
        }

        /// <summary>
        /// Defines/gets the ContentEncoding for the web request.
        /// </summary>
        public virtual string ContentEncoding
        {
            get
            {
                // A blank encoding falls back to windows-1250, which InitPostData then uses to
                // encode the body.
                if (!string.IsNullOrWhiteSpace(_contentEncoding)) return _contentEncoding;

                return "windows-1250";
            }

            set => _contentEncoding = value;
        }


        /// <summary>
        /// Defines/gets the ContentType for the web request.
        /// </summary>
        public virtual string ContentType
        {
            // This is the Content-Type of every request unless a POST or PUT passes its own.
            get => _contentType ?? "text/xml";
            set => _contentType = value;
        }

        public virtual string PostData
        {
            get => _postData ?? string.Empty;
            set => _postData = value;
        }


        private readonly IWebProxyInfo _proxy = new WebProxyInfo();
        public virtual IWebProxyInfo Proxy
        {
            get => _proxy;
            // The field is readonly, so the setter calls Assign on the existing object instead of
            // replacing it.
            set => _proxy.Assign(value);
        }

        /// <summary>
        /// Request/Response timeout
        /// </summary>
        public virtual int Timeout
        {
            get => _timeout;
            set => _timeout = value;
        }

        /// <summary>
        /// 0 when the last request was not a GET; otherwise the X-Limit actually sent, which is 500
        /// by default.
        /// </summary>
        public virtual int LastLimit => _lastLimit ?? 0;

        public virtual string LastResponseContent => _lastResponse.content ?? string.Empty;

        public virtual Stream LastResponseStream => _lastResponse.contentStream;

        public virtual WebHeaderCollection LastResponseHeaders => _lastResponse.headers;

        /// <summary>
        /// -1 until a response or an error response has supplied a status.
        /// </summary>
        public virtual int LastStatus => _lastResponse.status ?? -1;

        /// <summary>
        /// LastUrl String. Actual Endpoint.
        /// </summary>
        public virtual string LastUrl => _lastUrl ?? string.Empty;

        private readonly LastResponseInfo _lastResponse = new LastResponseInfo();

        /// <summary>
        /// State of the most recent response, shared by all verb calls on this client. Reset runs
        /// at the start of every request.
        /// </summary>
        internal class LastResponseInfo
        {
            public string characterSet;
            public string contentEncoding;
            public Stream contentStream;
            public string contentType;
            public int? status;

            private string _content;

            public string content
            {
                get => _content;
                internal set => _content = value;
            }

            public long contentLength
            {
                get
                {
                    if (contentStream != null) return contentStream.Length;
                    return 0;
                }
            }

            public WebHeaderCollection headers = new WebHeaderCollection();

            public LastResponseInfo()
            {
                Reset();
            }

            public void Reset()
            {
                characterSet = null;
                content = null;
                contentEncoding = null;
                // Each reset starts a new empty stream, so a request that gets no response leaves
                // LastResponseStream empty.
                contentStream = new MemoryStream();
                contentType = null;
                headers.Clear();
                status = null;
            }
        }

        public WebClient()
        {
        }

        /// <summary>
        /// Goes through the property setters, so authType is normalized as in AuthType.
        /// </summary>
        public WebClient(string baseUrl, string user, string pass, string authType = "Basic")
        {
            BaseUrl = baseUrl;
            AuthUser = user;
            AuthPass = pass;
            AuthType = authType;
        }

        public event WebClientRequestHandler OnBeforeRequest;
        protected virtual void DoBeforeRequest(object sender, WebClientRequestEventArgs data)
        {
            // The sender argument is ignored; handlers always receive this client.
            OnBeforeRequest?.Invoke(this, data);
        }

        public event WebClientRequestHandler OnInitCustomHeaders;
        protected virtual void DoInitCustomHeaders(object sender, WebClientRequestEventArgs data)
        {
            if (data == null) return;
            OnInitCustomHeaders?.Invoke(this, data);
        }

        public event WebClientRequestHandler OnInitPostData;
        protected virtual void DoInitPostData(object sender, WebClientRequestEventArgs data)
        {
            // Does nothing without a handler. The handler sees the current PostData in
            // data.PostData and may change it; leaving it null keeps the existing body.
            if (data == null || OnInitPostData == null) return;
            data.PostData = PostData;
            OnInitPostData(this, data);
            if (data.PostData != null) PostData = data.PostData;
        }

        /// <summary>
        /// Makes a request
        /// </summary>
        protected virtual WebRequest MakeRequest(HttpVerb method,
                    string objectOrEndpoint,
                    UriQueryParams parameters = null,
                    DateTime? ifModifiedSince = null,
                    int? xDepth = null,
                    int? xLimit = null)
        {
            Uri uri = UriQueryParams.Combine(_lastUrl = BaseUrl + (objectOrEndpoint ?? string.Empty), parameters, false, false);
            _lastUrl = uri.AbsoluteUri;
            _lastLimit = null;

            WebRequest request;
            // file: URIs get a plain request with none of the settings below. Every other scheme
            // must produce an HttpWebRequest for the cast to succeed.
            if (uri.IsFile)
            {
                request = WebRequest.Create(uri);
            }
            else
            {
                request = (HttpWebRequest)WebRequest.Create(uri);
                if (!string.IsNullOrWhiteSpace(Accept))
                    ((HttpWebRequest)request).Accept = Accept;
                if (Timeout > 0)
                    ((HttpWebRequest)request).Timeout = Timeout;
                // Credentials are added only when both user and password are non-blank. They are
                // keyed by scheme, host and port, with AuthType as the scheme name, and
                // PreAuthenticate lets later requests to that host send them without first waiting
                // for a challenge.
                if (!string.IsNullOrWhiteSpace(AuthUser) && !string.IsNullOrWhiteSpace(AuthPass))
                {
                    CredentialCache cache = new CredentialCache();
                    cache.Add(uri = new Uri(uri.GetLeftPart(UriPartial.Authority)), AuthType, new NetworkCredential(AuthUser, AuthPass));
                    request.PreAuthenticate = true;
                    request.Credentials = cache;
                }
                request.Method = method.ToString();
                // Starts at zero; InitPostData replaces it with the body's byte count when there
                // is a body.
                request.ContentLength = 0;
                request.ContentType = ContentType;
                if (method == HttpVerb.GET)
                {
                    ((HttpWebRequest)request).IfModifiedSince = ifModifiedSince ?? DateTime.MinValue;
                    // A missing or non-positive limit becomes 500, so every GET sends X-Limit. A
                    // limit of -1 is sent as 500 and stored in LastLimit.
                    if (xLimit == null || xLimit <= 0)
                        xLimit = 500;
                    _lastLimit = xLimit;
                    ((HttpWebRequest)request).SetXLimit((int)xLimit);
                    if (xDepth != null && xDepth > 0)
                        ((HttpWebRequest)request).SetXDepth((int)xDepth);
                }
                // POST and PUT always ask for X-FullResult: 1.
                if (method == HttpVerb.PUT || method == HttpVerb.POST)
                    ((HttpWebRequest)request).SetXFullResult(true);

                request.Proxy = Proxy.GetWebProxy();
            }
            return request;
        }

        /// <summary>
        /// Inits the post data.
        /// </summary>
        protected virtual void InitPostData(WebRequest request,
            string postData,
            string contentType)
        {
            // A given content type also replaces the client's ContentType for later calls. A null
            // postData keeps the previous body, so a PUT without a body after a POST of "{a:1}"
            // sends "{a:1}" again.
            if (contentType != null)
                request.ContentType = ContentType = contentType;
            if (postData != null)
                PostData = postData;

            DoInitPostData(this, new WebClientRequestEventArgs(request));

            // The hook runs before encoding, so a handler's replacement body is the one that gets
            // sent. An empty body sends nothing and leaves Content-Length at 0.
            if (!String.IsNullOrEmpty(PostData))
            {
                // Encode data to post
                Encoding encoding = new UTF8Encoding();
                // "UTF-8" in any letter case selects UTF8Encoding; any other name goes to
                // Encoding.GetEncoding, which throws for an unknown name.
                if (!string.IsNullOrWhiteSpace(ContentEncoding) && ContentEncoding.ToUpper() != "UTF-8")
                    encoding = Encoding.GetEncoding(ContentEncoding);
                byte[] bytes = encoding.GetBytes(PostData);

                // The length is in bytes, not characters, and must be set before the request
                // stream is opened.
                request.ContentLength = bytes.Length;
                using (Stream output = request.GetRequestStream())
                {
                    // Write the data to the request stream
                    output.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Gets the response out of the request
        /// </summary>
        /// <returns>Returns the response content, or the output file name</returns>
        protected virtual string GetResponseValue(WebRequest request, string outputFileName = null)
        {
            // Resetting first means nothing from the previous call survives, even when this
            // request fails.
            _lastResponse.Reset();
            try
            {
                // This is the last hook before sending, and headers and body are already in place.
                DoBeforeRequest(this, new WebClientRequestEventArgs(request));

                using (WebResponse resp = request.GetResponse())
                {
                    _lastResponse.contentType = resp.ContentType;
                    // File responses carry no status code, so success is recorded as 200.
                    if (resp is FileWebResponse)
                    {
                        _lastResponse.status = 200;
                    }
                    else if (resp is HttpWebResponse)
                    {
                        _lastResponse.characterSet = ((HttpWebResponse)resp).CharacterSet;
                        _lastResponse.contentEncoding = ((HttpWebResponse)resp).ContentEncoding;
                        _lastResponse.status = (int)((HttpWebResponse)resp).StatusCode;
                        // A non-2xx status that reaches this point becomes an
                        // ApplicationException. That exception bypasses the WebException handler,
                        // so its body is not captured.
                        if (_lastResponse.status < 200 || _lastResponse.status > 299)
                            throw new ApplicationException(string.Format("Request failed. Received HTTP {0}", LastStatus));
                    }

                    using (Stream stream = resp.GetResponseStream())
                    {
                        // The whole body is buffered in memory first, so it can be decoded or
                        // saved and still stay available in LastResponseStream.
                        stream?.CopyTo(_lastResponse.contentStream);
                    }
                    _lastResponse.contentStream.Position = 0;
                    // With outputFileName set, the body is written to that file and the returned
                    // value is the file name, such as "out.json"; otherwise it is the decoded
                    // text.
                    if (string.IsNullOrWhiteSpace(outputFileName))
                        _lastResponse.content = _lastResponse.contentStream.ReadToEnd_str();
                    else
                    {
                        _lastResponse.contentStream.SaveToFile(outputFileName);
                        _lastResponse.content = outputFileName;
                    }

                    _lastResponse.headers.Add(resp.Headers);
                }
                return _lastResponse.content;
            }
            catch (WebException ex)
            {
                // For an error response such as a 404 or 500, its status, body and headers are
                // recorded before the exception is rethrown, so callers can read LastStatus and
                // LastResponseContent after catching it. Network failures have no response and
                // leave the reset state.
                if (ex.Response != null)
                {
                    _lastResponse.contentType = ex.Response.ContentType;
                    if (ex.Response is HttpWebResponse)
                    {
                        _lastResponse.characterSet = ((HttpWebResponse)ex.Response).CharacterSet;
                        _lastResponse.contentEncoding = ((HttpWebResponse)ex.Response).ContentEncoding;
                        _lastResponse.status = (int)((HttpWebResponse)ex.Response).StatusCode;
                    }
                    using (Stream stream = ex.Response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            stream.CopyTo(_lastResponse.contentStream);
                            _lastResponse.contentStream.Position = 0;
                            _lastResponse.content = _lastResponse.contentStream.ReadToEnd_str();
                        }
                    }
                    _lastResponse.headers.Clear();
                    _lastResponse.headers.Add(ex.Response.Headers);
                }
                throw ex;
            }
            finally
            {
                // Rewinding on every exit lets LastResponseStream be read from the start, since
                // the decoding above left it at its end.
                _lastResponse.contentStream.Position = 0;
            }
        }

        public virtual string GET(string objectOrEndpoint,
                    UriQueryParams parameters = null,
                    DateTime? ifModifiedSince = null,
                    int? xDepth = null,
                    int? xLimit = null,
                    string outputFileName = null)
        {
            WebRequest request = MakeRequest(HttpVerb.GET, objectOrEndpoint, parameters, ifModifiedSince, xDepth, xLimit);
            // Custom headers are applied after MakeRequest's defaults, so they can override them.
            DoInitCustomHeaders(this, new WebClientRequestEventArgs(request));

            return GetResponseValue(request, outputFileName);
        }

        public virtual string POST(string objectOrEndpoint,
            UriQueryParams parameters = null,
            string postData = null,
            string contentType = null,
            string outputFileName = null)
        {
            WebRequest request = MakeRequest(HttpVerb.POST, objectOrEndpoint, parameters);
            // Headers must be set before InitPostData, which opens the request stream; after that
            // the request's headers can no longer be changed.
            DoInitCustomHeaders(this, new WebClientRequestEventArgs(request));

            InitPostData(request, postData, contentType);
            return GetResponseValue(request, outputFileName);
        }

        public virtual string PUT(
            string objectOrEndpoint,
            UriQueryParams parameters = null,
            string postData = null,
            string contentType = null)
        {
            WebRequest request = MakeRequest(HttpVerb.PUT, objectOrEndpoint, parameters);
            DoInitCustomHeaders(this, new WebClientRequestEventArgs(request));

            InitPostData(request, postData, contentType);
            // PUT takes no output file, so its body is always returned as text.
            return GetResponseValue(request);
        }

        public virtual string DELETE(string objectOrEndpoint, UriQueryParams parameters = null)
        {
            WebRequest request = MakeRequest(HttpVerb.DELETE, objectOrEndpoint, parameters);
            DoInitCustomHeaders(this, new WebClientRequestEventArgs(request));

            // DELETE sends no body, and Content-Length stays 0 from MakeRequest.
            return GetResponseValue(request);
        }

    }
}
