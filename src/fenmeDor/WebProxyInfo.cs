using System.Net;

namespace fenmeDor
{
    public interface IWebProxyInfo
    {
        string Address { get; set; }
        string User { get; set; }
        string Password { get; set; }

        void Assign(IWebProxyInfo source);
        IWebProxy GetWebProxy();
    }

    /// <summary>
    /// Proxy settings of a web client: the proxy's address and, optionally, its user and password.
    /// </summary>
    public class WebProxyInfo : IWebProxyInfo
    {
        public virtual string Address { get; set; }
        public virtual string User { get; set; }
        public virtual string Password { get; set; }

        public virtual void Assign(IWebProxyInfo source)
        {
            Address = source?.Address;
            User = source?.User;
            Password = source?.Password;
        }

        /// <summary>
        /// Returns the proxy for a request, or null (a direct connection) when no address is set.
        /// </summary>
        public virtual IWebProxy GetWebProxy()
        {
            if (string.IsNullOrWhiteSpace(Address)) return null;

            WebProxy proxy = new WebProxy(Address);
            if (!string.IsNullOrWhiteSpace(User))
                proxy.Credentials = new NetworkCredential(User, Password);
            return proxy;
        }
    }
}
