using System;
using System.IO;
using Newtonsoft.Json.Linq;
using RestClientLib;
using Xunit;

namespace RestClient.Tests
{
    public class UnmanagedExportsTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        private static object Execute(object input)
        {
            UnmanagedExports.Execute(input, out object result);
            return result;
        }

        private string Input(string method, string path, JObject request = null)
        {
            request = request ?? new JObject();
            request["method"] = method;
            request["uri"] = _server.Url + path;
            return new JObject { ["action"] = "RequestExecute", ["request"] = request }.ToString();
        }

        private JToken Request(string method, string path, JObject request = null)
        {
            JObject output = JObject.Parse((string)Execute(Input(method, path, request)));

            Assert.Equal("RestClientLib", (string)output["source"]);
            Assert.Equal("RequestExecute", (string)output["action"]);
            return output["response"];
        }

        [Fact]
        public void IsActionKnowsRequestExecute()
        {
            UnmanagedExports.IsAction("RequestExecute", out object known);
            UnmanagedExports.IsAction("Other", out object unknown);

            Assert.Equal(1, known);
            Assert.Equal(0, unknown);
        }

        [Fact]
        public void GetSendsParametersAndHeaders()
        {
            JToken response = Request("GET", "items", JObject.Parse(
                "{'parameters':[{'name':'q','value':'a b'},'flag'],'headers':[{'name':'X-Token','value':'abc'}]}"));

            Assert.Equal("GET", (string)response["method"]);
            Assert.Equal("/items?q=a+b&flag=", (string)response["path"]);
            Assert.Equal("abc", (string)response["headers"]["X-Token"]);
        }

        [Fact]
        public void PostAndPutSendBodyAndContentType()
        {
            JToken post = Request("POST", "orders", JObject.Parse("{'body':'<id>7</id>','content_type':'text/xml'}"));
            JToken put = Request("PUT", "orders/7", JObject.Parse("{'body':'{}'}"));

            Assert.Equal("POST", (string)post["method"]);
            Assert.Equal("<id>7</id>", (string)post["body"]);
            Assert.Equal("text/xml", (string)post["headers"]["Content-Type"]);
            Assert.Equal("PUT", (string)put["method"]);
            Assert.Equal("application/json", (string)put["headers"]["Content-Type"]);
        }

        [Fact]
        public void DeleteAndPlainTextAnswers()
        {
            Assert.Equal("DELETE", (string)Request("DELETE", "orders/7")["method"]);
            JToken text = Request("GET", "text");
            Assert.Equal(JTokenType.String, text.Type);
            Assert.Equal("plain answer", (string)text);
        }

        [Fact]
        public void OutputFileReceivesTheAnswer()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

            JToken response = Request("POST", "saved", new JObject { ["output_file_name"] = file });

            Assert.Equal("/saved", (string)JObject.Parse(File.ReadAllText(file))["path"]);
            Assert.Equal("/saved", (string)response["path"]);
            File.Delete(file);
        }

        [Fact]
        public void ErrorsComeBackAsMessages()
        {
            Assert.Equal("no input data", Execute(null));
            Assert.Equal("action [Other] not supported", Execute("{\"action\":\"Other\"}"));
            Assert.Equal("method [PATCH] not supported", Execute(Input("PATCH", "items")));
            Assert.Equal("The remote server returned an error: (500) Internal Server Error.", Execute(Input("GET", "error")));
        }
    }
}
