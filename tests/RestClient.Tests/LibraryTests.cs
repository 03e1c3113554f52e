using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using fenmeDor;
using Xunit;

namespace RestClient.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void CombineKeepsOrReplacesTheQuery()
        {
            UriQueryParams parameters = new UriQueryParams { { "q", "a&b=c d" } };

            Assert.Equal("http://host/path?x=1&q=a%26b%3dc+d", UriQueryParams.Combine("http://host/path?x=1", parameters).AbsoluteUri);
            Assert.Equal("http://host/path?q=a%26b%3dc+d", UriQueryParams.Combine("http://host/path?x=1", parameters, true).AbsoluteUri);
            Assert.Equal("http://host/path", UriQueryParams.Combine("http://host/path?x=1", null, true).AbsoluteUri);
            Assert.Null(UriQueryParams.Combine("", parameters));
        }

        [Fact]
        public void CombineWritesOrDropsEmptyParams()
        {
            UriQueryParams parameters = new UriQueryParams { { "flag", null }, { "empty", "" }, { "n", 5 } };

            Assert.Equal("http://host/?flag=&empty=&n=5", UriQueryParams.Combine("http://host/", parameters).AbsoluteUri);
            Assert.Equal("http://host/?n=5", UriQueryParams.Combine("http://host/", parameters, false, true).AbsoluteUri);
        }

        [Fact]
        public void AddOverloadsCollectEveryValue()
        {
            UriQueryParams parameters = new UriQueryParams();
            parameters.Add(new[] { new[] { "k", "1", "2" }, new string[0], null });
            parameters.Add(new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("l", 3) });
            parameters.Add(new Dictionary<string, object> { { "d", 4.5 } });

            Assert.Equal("http://host/?k=1&k=2&l=3&d=4.5", UriQueryParams.Combine(new Uri("http://host/"), parameters).AbsoluteUri);
            Assert.Equal("http://host/?x=y", UriQueryParams.Combine(new Uri("http://host/"), "x", "y").AbsoluteUri);
        }

        [Fact]
        public void NumbersParseInTheFixedCulture()
        {
            Assert.Equal(1234.5, "1 234.5".ToDouble());
            Assert.Equal(-42, "-42".ToInt());
            Assert.Throws<FormatException>(() => "1,5".ToDouble());
        }

        [Fact]
        public void SecurityProtocolsAcceptOnlyValidCertificates()
        {
            Extensions.SetSecurityProtocols(fenmeDor.SecurityProtocolType.Tls12);

            Assert.Equal(System.Net.SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }
    }
}
