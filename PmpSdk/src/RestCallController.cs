using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace PmpSdk
{
    using Execeptions;
    using Enumerators;

    /// <summary>
    /// One should not instantiate this class and any of its methods as it has no implication on your code at all. 
    /// Use it only if you are instructed by a WelreRel developer. 
    /// </summary>
    public sealed class RestCallController
    {
        #region SDK properties
        /// <summary>
        /// The boundary, crlf and twoHyphens fields are not used by any request built in this
        /// class.
        /// </summary>
        private string baseURL = null;
        private string authToken = null;
        private string boundary = "*****";
        private string crlf = "\r\n";
        private string twoHyphens = "--";
        /// <summary>
        /// Decides whether callRequest installs the TLS settings before it sends. It is cleared
        /// after every response, so each later call sets them up again.
        /// </summary>
        private bool _trustCertTriggered = false;

        internal bool TrustCertTriggered
        {
            get { return _trustCertTriggered; }
            set { _trustCertTriggered = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor with no parameter
        /// </summary>
        internal RestCallController()
        { }
        /// <summary>
        /// Constructor with hostname, port and authtoken as parameters
        /// </summary>
        /// <param name="hostName">Host Name</param>
        /// <param name="port">Port</param>
        /// <param name="authToken">AuthToken</param>
        internal RestCallController(String hostName, Int32 port, String authToken)
        {
            this.baseURL = String.Format("https://{0}:{1}", hostName, port);
            this.TrustCertTriggered = false;
            this.authToken = authToken;
        }
        #endregion

        /// <summary>
        /// Builds the full request URL from the base URL and the given rest path
        /// </summary>
        /// <param name="restURL">Rest path of the request</param>
        /// <returns>String</returns>
        private string BuildURL(String restURL)
        {
            // Plain concatenation, so restURL has to start with "/".
            return baseURL + restURL;
        }

        /// <summary>
        /// Method to execute the rest API request. returns the json response object from PMP server
        /// </summary>
        /// <param name="uriParam">execution URL</param>
        /// <param name="method">HTTP Method</param>
        /// <param name="queryParam"> Ouer param for the request</param>
        /// <param name="body">parameter send in body</param>
        /// <param name="headerParam"> Header param for the request</param>
        /// <returns>PMPResponse</returns>
        public PMPResponse callRequest(String uriParam, HttpRequestMethod method, Dictionary<String, String> queryParam, Dictionary<String, String> body, Dictionary<String, String> headerParam)
        {
            return callRequest(uriParam, method, queryParam, body, headerParam, null);
        }
        /// <summary>
        /// Method to execute the rest API request. returns the json response object from PMP server
        /// </summary>
        /// <param name="uriParam">execution URL</param>
        /// <param name="method">HTTP Method</param>
        /// <param name="queryParam"> Ouer param for the request</param>
        /// <param name="body">parameter send in body</param>
        /// <param name="headerParam"> Header param for the request</param>
        /// <param name="cookieContainer">cookies to be sent with request</param>
        /// <returns>PMPResponse</returns>
        public PMPResponse callRequest(String uriParam, HttpRequestMethod method, Dictionary<String, String> queryParam, Dictionary<String, String> body, Dictionary<String, String> headerParam, CookieContainer cookieContainer)
        {
            try
            {
                if (queryParam != null && queryParam.Count > 0)
                {
                    // The query values are joined without URL encoding. Any characters reserved in
                    // URLs must already be escaped by the caller.
                    uriParam = uriParam + "?" + SDKUtils.GetParamStringFromDictionary(queryParam);
                }
                String methodURI = BuildURL(uriParam);
                String methodType = method.ToString();
                HttpWebRequest urlConn = (HttpWebRequest)HttpWebRequest.Create(methodURI);
                if (cookieContainer != null)
                {
                    urlConn.CookieContainer = cookieContainer;
                }
                urlConn.Method = methodType;
                urlConn.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/27.0.1453.94 Safari/537.36";
                JObject responseStr;
                if (headerParam != null)
                {
                    // ClientType is set before the caller's headers, so a "ClientType" entry in
                    // headerParam replaces it.
                    urlConn.Headers["ClientType"] = "19";
                    foreach (KeyValuePair<String, String> param in headerParam)
                    {
                        urlConn.Headers[param.Key] = param.Value;
                    }
                }
                else
                {
                    urlConn.Headers["ClientType"] = "19";
                }

                if (!TrustCertTriggered)
                {
                    // This changes ServicePointManager, which is process-wide. It therefore
                    // affects every HttpWebRequest in the application, not only this one.
                    InitiateSSLTrust();
                }

                if (body != null)
                {
                    if (body.Count > 0)
                    {
                        urlConn.ContentType = "application/x-www-form-urlencoded";
                        String encodedPostParamString = SDKUtils.GetEncodedParamStringFromDictionary(body);
                        if (encodedPostParamString != null && encodedPostParamString.Length > 0)
                        {
                            // For GET the body is never written, so form values given with a GET
                            // request are dropped.
                            if (method != HttpRequestMethod.Get)
                            {
                                // Encoding.Default is the system ANSI code page on .NET Framework;
                                // the form-encoded string is ASCII, which every code page keeps.
                                byte[] bytes = System.Text.Encoding.Default.GetBytes(encodedPostParamString);
                                urlConn.ContentLength = bytes.Length;
                                using (Stream writer = urlConn.GetRequestStream())
                                {
                                    writer.Write(bytes, 0, bytes.Length);
                                }
                            }
                        }
                    }

                }

                responseStr = getResponseForRequest(urlConn);
                TrustCertTriggered = false;


                //Response Handlers

                if (urlConn.RequestUri.AbsolutePath.Contains("pki"))
                {
                    return ResponseHandler.BuildResponseFromJobject(responseStr, false);
                }
                else
                {
                    return ResponseHandler.BuildResponseFromJobject(responseStr, true);
                }

            }
            catch (WebException ex)
            {
                // The server's status code and error body are read into data, which is thrown as
                // the message.
                if (ex.Response != null)
                {
                    string errorData = "";
                    StringBuilder data = new StringBuilder();
                    using (WebResponse errorResp = ex.Response)
                    {
                        HttpWebResponse errResp = (HttpWebResponse)errorResp;

                        data.AppendLine(String.Format("Error code: {0}", errResp.StatusCode));
                        using (Stream responseStream = errorResp.GetResponseStream())
                        {
                            errorData = new StreamReader(responseStream).ReadToEnd();
                            data.AppendLine(errorData);
                        }
                        data.AppendLine(String.Format("SDKResponse   :   {0}", errorData));
                    }

                    throw new SDKConnectionException(data.ToString().Trim());
                }
                else
                {
                    throw new SDKConnectionException(ex.Message);
                }
            }
            catch (UriFormatException)
            {
                throw new SDKUriFormatExeception("The remote server is not responding.");
            }
            catch (Exception ex)
            {
                throw new SDKConnectionException(ex.Message);
            }

        }

        /// <summary>
        /// Helper method to get the received response as a Jobject
        /// </summary>
        /// <param name="request">Request to be sent</param>
        /// <returns>JObject</returns>
        public Newtonsoft.Json.Linq.JObject getResponseForRequest(HttpWebRequest request)
        {
            string responseData = "";
            using (WebResponse response = request.GetResponse())
            {
                HttpWebResponse resp = (HttpWebResponse)response;
                // Any status other than 200 is thrown here as a connection error. Codes 400 and
                // above normally arrive as a WebException from GetResponse instead.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = response.GetResponseStream() ?? Stream.Null)
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        responseData = reader.ReadToEnd();
                    }
                    // An empty body is treated as a dead server rather than as an empty result.
                    if (responseData != null && !("".Equals(responseData)))
                    {
                        return SDKUtils.GetJobjectFromJson(responseData);
                    }
                    else
                    {
                        throw new SDKConnectionException("The remote server is not responding.");
                    }
                }
                else
                {
                    responseData = String.Format("\n StatusCode   :   {0}", resp.StatusCode);
                    throw new SDKConnectionException(responseData);
                }
            }
        }

        /// <summary>
        /// Sets up SSL for http requests, validating the server certificate
        /// </summary>
        private void InitiateSSLTrust()
        {
            InitiateSSLTrust(true);
        }

        /// <summary>
        /// Sets up SSL for http requests based on the boolean now passed
        /// </summary>
        /// <param name="isTrustedCert">bool : true to validate the server certificate, false to use the platform's default certificate validation for http requests</param>
        public void InitiateSSLTrust(bool isTrustedCert)
        {
            try
            {
                // This turns on TLS 1.0 through 1.3 for the whole process. Naming Tls13 needs a
                // framework that defines it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 |
                                                       SecurityProtocolType.Tls12 |
                                                       SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls;



                // The flag is set before the callback is assigned, so it is already true even if
                // the assignment fails and the catch runs.
                this.TrustCertTriggered = true;
                if (isTrustedCert)
                {
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to SSL-trust.txt in the current directory, and the
                // request goes ahead anyway.
                File.AppendAllText("SSL-trust.txt", ex.Message);
            }
        }

        /// <summary>
        /// SSL certificate validation
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when there are no policy errors of any kind. A name
            // mismatch or an untrusted chain rejects it.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

    }
}
