namespace Syrotec.Smartscripting.Customization.Sdk.ConnectionHelper
{
    using System;
    using System.Collections.Specialized;
    using System.Net;
    using System.Text;
    using Newtonsoft.Json.Linq;
    using log4net;

    /// <summary>
    /// Class responsible to check if the local server are alive
    /// </summary>
    internal class LocalServerServiceInspector
    {
        /// <summary>
        /// Define a instance of class <see cref="ILog"/> 
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(LocalServerServiceInspector));

        /// <summary>
        /// Define a timeout for web service call
        /// </summary>
        private static int Timeout = 120000;

        /// <summary>
        /// Check if the address extracted from connection data and is accessible
        /// </summary>
        /// <param name="address">address to check</param>
        /// <returns>true if is accessible, false otherwise</returns>
        public static bool CheckLocalServerIsAlive(string address)
        {
            // The owner found by the server is discarded; only the reachability result is
            // returned.
            string processOwner;
            return CheckLocalServerIsAlive(address, out processOwner);
        }

        /// <summary>
        /// Check if the address extracted from connection data and is accessible
        /// </summary>
        /// <param name="address">address to check</param>
        /// <param name="processOwner">out parameter that contains the process owner</param>
        /// <returns>true if is accessible, false otherwise</returns>
        public static bool CheckLocalServerIsAlive(string address, out string processOwner)
        {
            // Every failure below is caught and logged, so the method never throws and reports
            // false instead.
            log.DebugFormat("CheckLocalServerIsAlive function: check {0} ", address);

            bool serverIsAlive = false;
            // Stays empty unless the server answers as an instance and its reply mentions a user
            // field.
            processOwner = string.Empty;

            try
            {
                // The callback is process-wide in ServicePointManager, so it also applies to HTTPS
                // calls made elsewhere in the process.
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

                // The timeout applies both to the connection and to each read or write, at 120000
                // ms (two minutes).
                using (var client = new WebClientEx(Timeout))
                {
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    var sURL = string.Format("https://{0}/{1}", address, "checkservice");
                    var response = client.DownloadString(sURL);

                    // The check matches the text anywhere in the body after spaces are removed,
                    // ignoring case, so it does not require valid JSON.
                    serverIsAlive = ContainsIgnoringCase(response, "smartscripting");

                    // JSON is parsed only when a user field seems present; a reply that passes the
                    // text check but is not valid JSON lands in the catch block and leaves
                    // serverIsAlive true.
                    if (serverIsAlive && ContainsIgnoringCase(response, "user"))
                    {
                        var res = JObject.Parse(response);
                        processOwner = (string)res.GetValue("user");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("CheckLocalServerIsAlive: error to contact address " + address + " - Error message: " + ex.Message);
            }

            // This line is logged even when the server was not reached, with an empty owner.
            log.DebugFormat("CheckLocalServerIsAlive function: address {0} is a SmartScripting instance and the process owner is {1}", address, processOwner);

            return serverIsAlive;
        }

        /// <summary>
        /// Retrieves the process owner from local server
        /// </summary>
        /// <param name="address">the address to call</param>
        /// <param name="processId">the process id</param>
        /// <returns>process owner</returns>
        public static string RetrieveProcessOwnerFromLocalServer(string address, int processId)
        {
            log.DebugFormat("RetrieveProcessOwnerFromLocalServer function: retrieve process owner from address {0} about process id {1}", address, processId);

            string processOwner = string.Empty;

            try
            {
                // Same process-wide certificate callback as in CheckLocalServerIsAlive.
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

                using (var client = new WebClientEx(Timeout))
                {
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    var sURL = string.Format("https://{0}/{1}",  address, "checkprocessid"); 
                    var formData = new NameValueCollection { { "processId", processId.ToString() } };
                    // UploadValues sends a POST with the form body, for example "processId=1234".
                    var resultBytes = client.UploadValues(sURL, formData);
                    // The server replies in UTF-8.
                    var response = Encoding.UTF8.GetString(resultBytes);

                    // The retrieved JSon could contains the properties "status" in case of success operation and "message" in case of error one 
                    if (ContainsIgnoringCase(response, "status"))
                    {
                        var res = JObject.Parse(response);
                        // An absent or non-boolean status throws here and is caught below, leaving
                        // the owner empty.
                        var status = (bool)res.GetValue("status");

                        if (status && ContainsIgnoringCase(response, "processOwner"))
                        {
                            processOwner = (string)res.GetValue("processOwner");
                        }
                        else if (!status && ContainsIgnoringCase(response, "message"))
                        {
                            var message = (string)res.GetValue("message");
                            log.DebugFormat("RetrieveProcessOwnerFromLocalServer: error checkprocessid function response: {0}", message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("RetrieveProcessOwnerFromLocalServer: error to contact address " + address + " - Error message: " + ex.Message);
            }

            log.DebugFormat("RetrieveProcessOwnerFromLocalServer function: process owner from address {0} about process id {1} is {2}", address, processId, !string.IsNullOrEmpty(processOwner) ? processOwner : "- not found");

            return processOwner;
        }

        /// <summary>
        /// Method responsible to accept the certifications used by HTTPS procol: valid ones and those of local server calls
        /// </summary>
        /// <returns>true if the certification is valid or the call targets the local machine</returns>
        private static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            var request = sender as HttpWebRequest;
            // Certificate errors are accepted only when the request target is a loopback address;
            // any other host still needs a certificate without errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None || (request != null && request.RequestUri != null && request.RequestUri.IsLoopback);
        }

        /// <summary>
        /// Method responsible to check if a string value contains a subset string by ignore the case and any spaces 
        /// </summary>
        /// <param name="source">The finding starts from</param>
        /// <param name="toCheck">The string need to find</param>
        /// <returns>True if the string toCheck into source</returns>
        private static bool ContainsIgnoringCase(string source, string toCheck)
        {
            // Spaces are removed only from the source, so a toCheck containing spaces never
            // matches.
            return !string.IsNullOrEmpty(source) && source.Replace(" ", string.Empty).IndexOf(toCheck, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
