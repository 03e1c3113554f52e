using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using fenmeDor;
using Newtonsoft.Json.Linq;
using Xunit;
using WebClient = fenmeDor.WebClient;

namespace RestClient.Tests
{
    public class WebClientTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        private WebClient Client() => new WebClient(_server.Url, "", "", "None");

        [Fact]
        public void GetSendsQueryAndGetHeaders()
        {
            WebClient client = Client();
            client.Accept = "application/json";
            string method = null;
            client.OnBeforeRequest += (sender, data) => method = data.Method;
            client.OnInitCustomHeaders += (sender, data) => data.Request.Headers.Add("X-Custom", "1");

            JObject echo = JObject.Parse(client.GET("items", new UriQueryParams { { "name", "a b" }, { "count", 2 } }, xDepth: 3));

            Assert.Equal("GET", method);
            Assert.Equal("/items?name=a+b&count=2", (string)echo["path"]);
            Assert.Equal("500", (string)echo["headers"]["X-Limit"]);
            Assert.Equal("3", (string)echo["headers"]["X-Depth"]);
            Assert.Equal("1", (string)echo["headers"]["X-Custom"]);
            Assert.Equal("application/json", (string)echo["headers"]["Accept"]);
            Assert.Equal(200, client.LastStatus);
            Assert.Equal(500, client.LastLimit);
            Assert.Equal(_server.Url + "items?name=a+b&count=2", client.LastUrl);
            Assert.Equal("application/json", client.LastResponseHeaders["Content-Type"]);
            Assert.Equal(client.LastResponseContent, client.LastResponseStream.ReadToEnd_str());
        }

        [Fact]
        public void PostSendsDataAndContentType()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            WebClient client = Client();

            JObject echo = JObject.Parse(client.POST("created", null, "{\"id\":7}", "application/json"));

            Assert.Equal(201, client.LastStatus);
            Assert.Equal("POST", (string)echo["method"]);
            Assert.Equal("{\"id\":7}", (string)echo["body"]);
            Assert.Equal("application/json", (string)echo["headers"]["Content-Type"]);
            Assert.Equal("1", (string)echo["headers"]["X-FullResult"]);
            Assert.Null(echo["headers"]["X-Limit"]);
        }

        [Fact]
        public void PutAndDeleteSendTheirVerb()
        {
            WebClient client = Client();
            client.ContentEncoding = "UTF-8";

            JObject put = JObject.Parse(client.PUT("orders/7", null, "zażółć"));
            JObject delete = JObject.Parse(client.DELETE("orders/7", new UriQueryParams { { "force", true } }));

            Assert.Equal("PUT", (string)put["method"]);
            Assert.Equal("zażółć", (string)put["body"]);
            Assert.Equal("DELETE", (string)delete["method"]);
            Assert.Equal("/orders/7?force=True", (string)delete["path"]);
        }

        [Fact]
        public void BasicCredentialsAnswerTheChallenge()
        {
            WebClient client = new WebClient(_server.Url, "user", "secret");

            JObject echo = JObject.Parse(client.GET("auth"));

            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")), (string)echo["headers"]["Authorization"]);
        }

        [Fact]
        public void InitPostDataEventReplacesPostData()
        {
            WebClient client = Client();
            client.ContentEncoding = "UTF-8";
            client.OnInitPostData += (sender, data) => data.PostData += " changed";

            JObject echo = JObject.Parse(client.POST("orders", null, "data"));

            Assert.Equal("data changed", (string)echo["body"]);
            Assert.Equal("data changed", client.PostData);
        }

        [Fact]
        public void ErrorStatusKeepsTheAnswer()
        {
            WebClient client = Client();

            WebException ex = Assert.Throws<WebException>(() => client.GET("error"));

            Assert.Contains("500", ex.Message);
            Assert.Equal(500, client.LastStatus);
            Assert.Equal("server failed", client.LastResponseContent);
        }

        [Fact]
        public void GetReadsFileUri()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "from file");

            WebClient client = new WebClient();

            Assert.Equal("from file", client.GET(new Uri(file).AbsoluteUri));
            Assert.Equal(200, client.LastStatus);
            File.Delete(file);
        }

        [Fact]
        public void GetSavesTheAnswerToOutputFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            WebClient client = Client();

            Assert.Equal(file, client.GET("saved", outputFileName: file));

            Assert.Equal("/saved", (string)JObject.Parse(File.ReadAllText(file))["path"]);
            File.Delete(file);
        }

        [Fact]
        public void ProxyReceivesTheRequest()
        {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task.Run(() =>
            {
                using (TcpClient connection = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    StreamReader reader = new StreamReader(stream);
                    string requestLine = reader.ReadLine();
                    while (reader.ReadLine() != "") { }
                    byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {requestLine.Length}\r\nConnection: close\r\n\r\n{requestLine}");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            WebClient client = new WebClient("http://remote.invalid/", "", "", "None");
            client.Proxy = new WebProxyInfo { Address = $"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}/" };

            Assert.Equal("GET http://remote.invalid/via-proxy HTTP/1.1", client.GET("via-proxy"));
            proxy.Stop();
        }

        [Fact]
        public void RequestHeaderExtensionsReadAndSet()
        {
            HttpWebRequest request = WebRequest.CreateHttp("http://127.0.0.1/");

            request.SetXDepth(-1);
            request.SetXLimit(20);
            request.SetXFullResult(false);
            request.SetHeadersKeyValue("X-Custom", "value");

            Assert.Equal("0", request.GetXDepth());
            Assert.Equal("20", request.GetXLimit());
            Assert.Equal("0", request.GetXFullResult());
            Assert.Equal("value", request.GetHeadersKeyValue("X-Custom"));
            Assert.Contains("X-Custom: value", request.GetHeaders());
            Assert.Null(((HttpWebRequest)null).GetXLimit());
        }
    }
}
