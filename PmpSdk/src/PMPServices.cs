using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace PmpSdk
{
    using Enumerators;
    using Execeptions;
    #region PMP SDK
    /// <summary>
    /// This provides access to all the resource based methods of the WelreRel PMP Enterprise server. 
    /// Use this class to access all the resource based methods. 
    /// It also provides account and user based methods so that all the resource,user and account 
    /// based methods can be accessed in a single place.
    /// </summary>
    public sealed class PMPServices
    {
        /// <summary>
        /// Port of the server as an integer.
        /// </summary>
        internal Int32 Port { get => _port; set => _port = value; }

        /// <summary>
        /// Name of the host as a string. This will be URL without HTTPS and Port portions.
        /// </summary>
        internal String HostName { get => _hostName; set => _hostName = value; }

        /// <summary>
        /// Authentication token
        /// </summary>
        internal String AuthToken { get => _authToken; set => _authToken = value; }

        private Int32 _port = -1;
        private String _hostName = "";
        private String _authToken = "";

        /// <summary>
        /// Headers that are used in REST calls
        /// </summary>
        internal Dictionary<String, String> headers = new Dictionary<String, String>();
        /// <summary>
        /// Object which encapsulates RestCallController object so that rest API calls can be made without any hassles
        /// </summary>
        public RestCallController rest = null;
        /// <summary>
        /// Constructs an object of PMPServices class with the given host name, port and authtoken. This class will be used for accessing all resource based APIs
        /// </summary>
        /// <param name="hostName">Hostname of the system where the WelreRel PAM360 Server is running. This will be URL without HTTPS and Port portions.</param>
        /// <param name="port">Port no of the WelreRel PAM360 Server. Default port no is 7272</param>
        /// <param name="authToken">AuthToken of the user to access the WelreRel PAM360 Server.</param>
        /// <exception cref="SDKArgumentOutOfRangeException">SDKArgumentOutOfRangeException.</exception>
        /// <exception cref="SDKArgumentNullException">SDKArgumentNullException.</exception>
        /// <exception cref="SDKConnectionException">SDKConnectionException.</exception>
        public PMPServices(String hostName, Int32 port, String authToken)
        {
            // All three setters run before anything is checked, so every problem can be reported
            // at once. A valid token is added to headers even when construction then throws.
            Boolean isAuthSet = SetAuthToken(authToken);
            Boolean isPortSet = SetPort(port);
            Boolean isHostNameSet = SetHostName(hostName);
            if (isAuthSet && isPortSet && isHostNameSet)
            {
                this.rest = new RestCallController(hostName, port, authToken);
            }
            else
            {
                // Always throws. Missing values are reported before a negative port.
                checkForObjectCreation(isHostNameSet, isPortSet, isAuthSet);
            }
        }
        private void checkForObjectCreation(Boolean ishostNameSet, Boolean isPortSet, Boolean isAuthSet)
        {
            StringBuilder builder = new StringBuilder();
            if (!isAuthSet)
            {
                builder.Append("Authtoken,");
            }
            if (!ishostNameSet)
            {
                builder.Append("Hostname,");
            }
            if (builder.Length != 0)
            {
                // Removes the trailing comma, so both failing gives "Authtoken,Hostname".
                builder.Length -= 1;
                throw new SDKArgumentNullException(builder.ToString());
            }

            if (!isPortSet)
            {
                throw new SDKArgumentOutOfRangeException("port");
            }
        }

        /// <summary>
        /// Sets AuthToken
        /// </summary>
        /// <param name="authToken">AuthToken as a string</param>
        private Boolean SetAuthToken(string authToken)
        {
            if (String.IsNullOrWhiteSpace(authToken))
            {
                return false;
            }
            this.AuthToken = authToken;
            // Dictionary.Add throws on a duplicate key. This is safe here only because it runs
            // once per instance and close removes the key.
            this.headers.Add("AUTHTOKEN", this.AuthToken);
            return true;
        }

        /// <summary>
        /// Sets the Port
        /// </summary>
        /// <param name="port">PMP server's port as a Int32</param>
        private Boolean SetPort(Int32 port)
        {
            // Only negative ports are rejected. A port of 0 or above 65535 is accepted here.
            if (port < 0)
            {
                return false;
            }
            this.Port = port;
            return true;
        }
        /// <summary>
        /// Sets the HostName
        /// </summary>
        /// <param name="hostName">PMP server's host name/IPAddress as a string</param>
        private Boolean SetHostName(string hostName)
        {
            if (String.IsNullOrWhiteSpace(hostName))
            {
                return false;
            }
            this.HostName = hostName;
            return true;
        }

        /// <summary>
		/// Resets the HostName,port and auth token of the object.
		/// Since setting the various attributes can later be used to store sensitive data, The API provides a method to close the object
		///  so that attributes can be reset.
		/// </summary>
		public void close()
        {
            this.HostName = null;
            this.Port = -1;
            this.AuthToken = null;
            if (this.headers.ContainsKey("AUTHTOKEN"))
                this.headers.Remove("AUTHTOKEN");
        }


    }
    #endregion
}
