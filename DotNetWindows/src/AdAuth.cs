using System;
using System.DirectoryServices.Protocols;
using System.Net;

namespace DotNetWindows
{
    /// <summary>
    /// AD/LDAP authentication using System.DirectoryServices.Protocols (pure .NET, no PowerShell).
    /// All methods return a JSON status string; errors are reported in it rather than thrown.
    /// </summary>
    public class AdAuth
    {
        /// <summary>
        /// Authenticate a user against an AD domain controller using LDAP bind (negotiate).
        /// </summary>
        /// <param name="server">Domain controller hostname (e.g. "dc01.contoso.com")</param>
        /// <param name="upn">User principal name or SAM account name (auto-resolved to UPN via GC query)</param>
        /// <param name="password">User password</param>
        /// <param name="useSSL">Use LDAPS on port 636</param>
        /// <returns>JSON string with status SUCCESS, or FAILURE with error code and message</returns>
        public static string AuthenticateUser(string server, string upn, string password, bool useSSL = false)
        {
            try
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.AuthenticateUser - server:{server} username:{upn} isSSL:{useSSL} ", LogLevel.DEBUG);
                // A null result means the account was not found, so the raw input is used for the
                // bind instead. ResolveUpn itself returns the input unchanged when the lookup
                // fails.
                string resolvedUpn = ADAuthUtil.ResolveUpn(upn, server) ?? upn;
                NetworkCredential credential = new NetworkCredential(resolvedUpn, password);
                // Construction already binds, so a wrong password surfaces here as an
                // LdapException. Reaching the body means the credentials were accepted, and the
                // connection is only disposed.
                using (LdapConnection connection = ADAuthUtil.CreateConnection(server, credential, useSSL))
                {
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.AuthenticateUser - Authentication successful for {upn}", LogLevel.INFO);
                    return ADAuthUtil.BuildSuccessJson();
                }
            }
            catch (LdapException ldapEx)
            {
                // Auth failures are expected outcomes and are logged at INFO with the LDAP error
                // code. The code is passed through unchanged in the failure JSON.
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.AuthenticateUser - Auth failed for {upn} : ErrorCode={ldapEx.ErrorCode} Message={ldapEx.Message}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(ldapEx.ErrorCode, ldapEx.Message);
            }
            catch (Exception ex)
            {
                // Non-LDAP errors, such as a failed search, get error code -1 so callers can tell
                // them apart from server-reported LDAP codes.
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.AuthenticateUser - [Exception :] {ex.Message} /[Trace :] {ex.StackTrace}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(-1, ex.Message);
            }
        }

        /// <summary>
        /// Reset another account's password as a domain admin via LDAP unicodePwd replace.
        /// </summary>
        /// <param name="dcFqdn">Domain controller FQDN</param>
        /// <param name="adminUpn">Admin UPN or SAM account name (auto-resolved to UPN for bind)</param>
        /// <param name="adminPassword">Admin password</param>
        /// <param name="accountName">Target account to reset (UPN, DOMAIN\user, or SAM)</param>
        /// <param name="newPassword">New password to set</param>
        /// <param name="useSSL">Use LDAPS on port 636</param>
        /// <returns>JSON string with status SUCCESS, or FAILURE with error code and message</returns>
        public static string ResetDomainPassword(string dcFqdn, string adminUpn, string adminPassword, string accountName, string newPassword, bool useSSL = false)
        {
            try
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ResetDomainPassword - server:{dcFqdn} remoteAcc:{adminUpn} accountName:{accountName} isSSL:{useSSL}", LogLevel.DEBUG);
                string resolvedAdminUpn = ADAuthUtil.ResolveUpn(adminUpn, dcFqdn) ?? adminUpn;
                NetworkCredential credential = new NetworkCredential(resolvedAdminUpn, adminPassword);
                using (var connection = ADAuthUtil.CreateConnection(dcFqdn, credential, useSSL))
                {
                    // The DN lookup runs under the admin's bind, so it needs read access to the
                    // target. A missing account throws InvalidOperationException and reports
                    // errorCode -1.
                    string userDn = ADAuthUtil.FindUserDn(connection, dcFqdn, accountName);
                    // A single Replace of unicodePwd is the administrative reset form. It needs no
                    // old password, but the bound account must hold reset rights on the target.
                    ModifyRequest modifyReq = new ModifyRequest(userDn, DirectoryAttributeOperation.Replace, "unicodePwd", ADAuthUtil.EncodePassword(newPassword));
                    connection.SendRequest(modifyReq);
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ResetDomainPassword - Password reset successful for account {accountName} on {dcFqdn}", LogLevel.INFO);
                }
                return ADAuthUtil.BuildSuccessJson();
            }
            catch (LdapException ldapEx)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ResetDomainPassword - [LdapException :] ErrorCode={ldapEx.ErrorCode} Message={ldapEx.Message}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(ldapEx.ErrorCode, ldapEx.Message);
            }
            catch (Exception ex)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ResetDomainPassword - [Exception :] {ex.Message} /[Trace :] {ex.StackTrace}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(-1, ex.Message);
            }
        }

        /// <summary>
        /// Change the current user's own password via LDAP atomic delete+add of unicodePwd.
        /// </summary>
        /// <param name="dcFqdn">Domain controller FQDN</param>
        /// <param name="userUpn">Current user UPN or SAM account name (auto-resolved to UPN for bind)</param>
        /// <param name="oldPassword">Current password (for bind auth)</param>
        /// <param name="newPassword">New password to set</param>
        /// <param name="useSSL">Use LDAPS on port 636</param>
        /// <returns>JSON string with status SUCCESS, or FAILURE with error code and message</returns>
        public static string ChangeDomainPassword(string dcFqdn, string userUpn, string oldPassword, string newPassword, bool useSSL = false)
        {
            try
            {
                // The old password doubles as the bind credential. A wrong old password therefore
                // fails at bind, before any modify is sent.
                string resolvedUserUpn = ADAuthUtil.ResolveUpn(userUpn, dcFqdn) ?? userUpn;
                NetworkCredential credential = new NetworkCredential(resolvedUserUpn, oldPassword);
                using (var connection = ADAuthUtil.CreateConnection(dcFqdn, credential, useSSL))
                {
                    // The raw userUpn, not the resolved one, is searched. Both forms match the
                    // same account through BuildUserFilter.
                    string userDn = ADAuthUtil.FindUserDn(connection, dcFqdn, userUpn);
                    // Modifications start empty and are added below, because the delete and add
                    // must travel in one request to be applied atomically.
                    ModifyRequest modifyReq = new ModifyRequest(userDn, Array.Empty<DirectoryAttributeModification>());

                    DirectoryAttributeModification deleteOld = new DirectoryAttributeModification { Operation = DirectoryAttributeOperation.Delete, Name = "unicodePwd" };
                    deleteOld.Add(ADAuthUtil.EncodePassword(oldPassword));

                    DirectoryAttributeModification addNew = new DirectoryAttributeModification { Operation = DirectoryAttributeOperation.Add, Name = "unicodePwd" };
                    addNew.Add(ADAuthUtil.EncodePassword(newPassword));

                    // The delete must come before the add. Delete-old plus add-new in that order
                    // is the user self-change form, which checks the old value instead of
                    // requiring reset rights.
                    modifyReq.Modifications.Add(deleteOld);
                    modifyReq.Modifications.Add(addNew);

                    connection.SendRequest(modifyReq);
                    WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ChangeDomainPassword - Password changed successfully for {userUpn} on {dcFqdn}", LogLevel.INFO);
                }
                return ADAuthUtil.BuildSuccessJson();
            }
            catch (LdapException ldapEx)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ChangeDomainPassword - [LdapException :] ErrorCode={ldapEx.ErrorCode} Message={ldapEx.Message}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(ldapEx.ErrorCode, ldapEx.Message);
            }
            catch (Exception ex)
            {
                WindowsOperations.WriteLog("dotnetdll", $"[{DateTime.Now}] AdAuth.ChangeDomainPassword - [Exception :] {ex.Message} /[Trace :] {ex.StackTrace}", LogLevel.INFO);
                return ADAuthUtil.BuildFailureJson(-1, ex.Message);
            }
        }
    }
}
