using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;

namespace DotNetWindows
{
    public static class ADAuthUtil
    {
        /// <summary>
        /// Creates a new LDAP connection to the specified domain controller.
        /// </summary>
        /// <param name="host">Domain controller hostname</param>
        /// <param name="credential">Network credential for authentication (optional if useDefaultCredentials)</param>
        /// <param name="useSSL">Use LDAPS on port 636 when true, LDAP on 389 when false</param>
        /// <returns>LdapConnection object to be disposed by the caller</returns>
        public static LdapConnection CreateConnection(string host, NetworkCredential credential = null, bool useSSL = false)
        {
            // Initiate connection
            int port = useSSL ? 636 : 389;
            // The caller owns the returned connection and must dispose it. Every caller in this
            // file uses a using block.
            LdapDirectoryIdentifier directoryIdentifier = new LdapDirectoryIdentifier(host, port);
            // With no credential, the bind uses the process's current Windows identity.
            LdapConnection connection = credential != null ? new LdapConnection(directoryIdentifier, credential) : new LdapConnection(directoryIdentifier);
            connection.AuthType = AuthType.Negotiate;
            connection.SessionOptions.ProtocolVersion = 3;
            // This only toggles LDAPS and must agree with the port chosen above: true goes with
            // 636, false with 389.
            connection.SessionOptions.SecureSocketLayer = useSSL;
            // Binding here makes credential failures throw immediately as LdapException rather
            // than on the first request. A connection that fails to bind is disposed here, since
            // the caller never receives it.
            try
            {
                connection.Bind();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.CreateConnection - Successfully connected to {host}:{port} with SSL={useSSL}", LogLevel.DEBUG);
            
            return connection;
        }

        /// <summary>
        /// Builds JSON success result string.
        /// </summary>
        /// <returns>JSON string with status SUCCESS</returns>
        internal static string BuildSuccessJson()
        {
            // errorCode 0 with an empty message is the success shape. Failures use the same three
            // keys.
            return "{\"status\":\"SUCCESS\",\"errorCode\":0,\"errorMessage\":\"\"}";
        }

        /// <summary>
        /// Finds the DN of a user by UPN, SAM account name, or DOMAIN\user pattern.
        /// </summary>
        /// <param name="userInput">UPN (user@domain), SAM (user), or DOMAIN\user</param>
        internal static string FindUserDn(LdapConnection conn, string host, string userInput)
        {
            string baseDn = GetBaseDn(conn, host);
            string filter = BuildUserFilter(userInput);
            SearchRequest searchReq = new SearchRequest(baseDn, filter, SearchScope.Subtree, new[] { "distinguishedName" });
            // Only the first match is used. If several entries match the filter, the one the
            // server returns first is chosen.
            SearchResponse searchRes = (SearchResponse)conn.SendRequest(searchReq);
            if (searchRes.Entries.Count == 0)
            {
                throw new InvalidOperationException($"User '{userInput}' not found under '{baseDn}'.");
            }

            return searchRes.Entries[0].DistinguishedName;
        }

        private static string GetBaseDn(LdapConnection conn, string host)
        {
            // An empty base with Base scope reads the RootDSE, whose defaultNamingContext is the
            // domain root used as the search base.
            SearchRequest rootDseReq = new SearchRequest("", "(objectClass=*)", SearchScope.Base, new[] { "defaultNamingContext" });
            SearchResponse rootDseRes = (SearchResponse)conn.SendRequest(rootDseReq);
            if (rootDseRes.Entries.Count == 0 || rootDseRes.Entries[0].Attributes["defaultNamingContext"] == null)
            {
                throw new InvalidOperationException("Failed to retrieve defaultNamingContext from RootDSE.");
            }

            return rootDseRes.Entries[0].Attributes["defaultNamingContext"][0].ToString();
        }

        /// <summary>
        /// Builds JSON failure result string.
        /// </summary>
        internal static string BuildFailureJson(int errorCode, string errorMessage)
        {
            // Backslash is escaped first so that the backslashes added by later replacements are
            // not doubled. Other control characters and a null message are not handled here.
            string escaped = errorMessage
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");
            return $"{{\"status\":\"FAILURE\",\"errorCode\":{errorCode},\"errorMessage\":\"{escaped}\"}}";
        }

        /// <summary>
        /// Encodes a password string to the byte array format required by AD unicodePwd attribute.
        /// </summary>
        internal static byte[] EncodePassword(string password)
        {
            // unicodePwd expects the password wrapped in double quotes and encoded as UTF-16LE.
            // For example, ab becomes the 8 bytes of "ab" including the quotes.
            return Encoding.Unicode.GetBytes($"\"{password}\"");
        }

        /// <summary>
        /// Resolves a SAM account name to its UPN (User Principal Name) via Global Catalog LDAP query.
        /// A UPN is returned unchanged. Returns null if the account or its UPN is not found, and the original input if the query fails.
        /// </summary>
        /// <param name="samAccountName">sAMAccountName like "jdoe" or UPN like "user@domain.com"</param>
        /// <param name="gcServer">Global Catalog server hostname</param>
        /// <returns>UPN, null if not found, or the input on failure</returns>
        internal static string ResolveUpn(string samAccountName, string gcServer)
        {
            try
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] ResolveUpn started for user: {samAccountName}", LogLevel.DEBUG);

                // Any input containing @ is treated as a UPN and returned without querying.
                if (samAccountName.Contains("@"))
                {
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] UPN format detected", LogLevel.DEBUG);
                    return samAccountName;
                }

                // Port 3268 is the Global Catalog, so the lookup binds to gcServer with the
                // current process identity rather than the supplied credential.
                const int gcPort = 3268;
                using (LdapConnection conn = new LdapConnection(new LdapDirectoryIdentifier(gcServer, gcPort)))
                {
                    conn.AuthType = AuthType.Negotiate;
                    conn.SessionOptions.ProtocolVersion = 3;

                    conn.Bind();
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] Connection + Bind: Done for GC", LogLevel.DEBUG);

                    // A null result here makes the search run with a null base, which is expected
                    // to throw. The outer catch then returns the input unchanged.
                    string domainDn = QueryRootDseForDomain(conn);
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] Target domain DN: {domainDn}", LogLevel.DEBUG);

                    string filter = $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={EscapeLdap(samAccountName)}))";

                    SearchRequest searchReq = new SearchRequest(domainDn, filter, SearchScope.Subtree, new[] { "userPrincipalName", "distinguishedName" });
                    SearchResponse searchRes = (SearchResponse)conn.SendRequest(searchReq);

                    if (searchRes.Entries.Count == 0)
                    {
                        WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] ResolveUpn - No entries found for {samAccountName} in GC search", LogLevel.DEBUG);
                        return null;
                    }

                    DirectoryAttribute upnAttr = searchRes.Entries[0].Attributes["userPrincipalName"];
                    if (upnAttr == null || upnAttr.Count == 0)
                    {
                        return null;
                    }

                    string resolvedUpn = upnAttr[0].ToString();
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] ResolveUpn - UPN Resolved for {samAccountName} is {resolvedUpn} (DN: {searchRes.Entries[0].DistinguishedName})", LogLevel.DEBUG);

                    return resolvedUpn;
                }
            }
            catch (Exception ex)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] ResolveUpn - failed to resolve UPN for {samAccountName} on {gcServer}. Exception: {ex.Message}", LogLevel.DEBUG);
                // Unlike the not-found paths, which return null, any failure returns the original
                // input so the caller still attempts a bind with it.
                return samAccountName;
            }
        }

        /// <summary>
        /// Unlike GetBaseDn, this method reports failure as null instead of throwing.
        /// </summary>
        private static string QueryRootDseForDomain(LdapConnection conn)
        {
            try
            {
                var req = new SearchRequest("", "(objectClass=*)", SearchScope.Base, new[] { "defaultNamingContext" });
                var res = (SearchResponse)conn.SendRequest(req);
                if (res.Entries.Count == 0 || res.Entries[0].Attributes["defaultNamingContext"] == null)
                {
                    return null;
                }

                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] RootDSE query successful, count: {res.Entries.Count} defaultNamingContext: {res.Entries[0].Attributes["defaultNamingContext"][0]}", LogLevel.DEBUG);

                return res.Entries[0].Attributes["defaultNamingContext"][0].ToString();
            }
            catch (Exception ex)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] RootDSE query failed: {ex.Message}", LogLevel.DEBUG);
                return null;
            }
        }

        private static string BuildUserFilter(string userInput)
        {
            string escaped = EscapeLdap(userInput);
            // Input containing @ is matched only as a UPN. This check takes priority over the
            // backslash case.
            if (userInput.Contains("@"))
            {
                return $"(&(objectCategory=person)(objectClass=user)(userPrincipalName={escaped}))";
            }

            if (userInput.Contains("\\"))
            {
                // Splitting into at most 2 parts keeps any later backslashes inside the user part.
                // The domain part is discarded, so the search covers only the connected domain's
                // naming context.
                var parts = userInput.Split(new[] { '\\' }, 2);
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    string sam = EscapeLdap(parts[1]);
                    return $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={sam}))";
                }

                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now:HH:mm:ss.fff}] BuildUserFilter - malformed domain-qualified username: {userInput}", LogLevel.DEBUG);
                // Fallback: some other weird format
                return $"(&(objectCategory=person)(objectClass=user)(sAMAccountName={escaped}))";
            }

            // A bare name may be either a SAM name or a UPN without @, so both attributes are
            // tried.
            return $"(&(objectCategory=person)(objectClass=user)(|(sAMAccountName={escaped})(userPrincipalName={escaped})))";
        }

        /// <summary>
        /// Escapes LDAP special characters in filter values per RFC 4515.
        /// </summary>
        private static string EscapeLdap(string input)
        {
            // The backslash must be replaced first. Otherwise the backslashes introduced by the
            // later escapes would themselves be escaped again.
            return input
                .Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }
    }
}
