namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    using System;
    using System.Net;

    /// <summary>
    /// Overrided WebClient class used to set a timeout
    /// </summary>
    internal class WebClientEx : WebClient
    {
        /// <summary>
        /// Initializes a new instance of WebClientEx class
        /// </summary>
        /// <param name="timeout">The time span for a web service call</param>
        public WebClientEx(int timeout)
        {
            this.Timeout = timeout;
        }

        /// <summary>
        /// Gets the time span for a web service call
        /// </summary>
        public int Timeout { private set; get; }

        /// <summary>
        /// Overriding the base class to force HttpWebRequest per url
        /// </summary>
        /// <param name="address">the classic web request</param>
        /// <returns>the http web request</returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast assumes http or https addresses; any other scheme would make the cast
            // throw.
            var request = (HttpWebRequest)base.GetWebRequest(address);

            if (request != null)
            {
                // Each call opens a fresh connection instead of reusing a pooled one.
                request.KeepAlive = false;
                request.Timeout = this.Timeout;
                // Timeout alone does not bound stream reads and writes, so ReadWriteTimeout gets
                // the same value.
                request.ReadWriteTimeout = this.Timeout;
            }

            return request;
        }
    }
}
