/*
 * Reads and changes Active Directory group data through System.DirectoryServices and reports
 * results as Json.NET objects. Each public method binds with a caller-supplied path, account and
 * password, and catches and logs its own exceptions. Those exceptions become message and status
 * fields instead of propagating. Listing local Administrators members takes two steps: the WinNT
 * provider yields domain group names, which getGUIDofDomainGroup then resolves to GUIDs over LDAP.
 * Membership changes take a comma-separated list of group GUIDs and report one entry per GUID.
 */
using DirectoryServices = System.DirectoryServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using NewDotnetWindows.Model;

namespace NewDotnetWindows.OperationHandler
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices;
    using System.Linq;

    public class GroupOperations
    {
        
        /// <summary>
        /// Returns the value of the component after the first comma. For
        /// CN=Admins,OU=Staff,DC=corp,DC=local the rest is OU=Staff,DC=corp,DC=local; '=' sits at 2
        /// and ',' at 8, giving Substring(3, 5) = Staff. With no later comma the value runs to the
        /// end, and a DN without a comma gives an empty string.
        /// </summary>
        private static string extractOUFromDN(string distinguishedName)
        {
            int commaIndex = distinguishedName.IndexOf(',');
            if (commaIndex >= 0 && commaIndex + 1 < distinguishedName.Length)
            {
                string afterComma = distinguishedName.Substring(commaIndex + 1);
                int startIndex = afterComma.IndexOf('=');
                int endIndex = afterComma.IndexOf(',');
                if (startIndex >= 0)
                {
                    int length = (endIndex > startIndex) ? endIndex : afterComma.Length;
                    return afterComma.Substring(startIndex + 1, length - startIndex - 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Escapes the LDAP filter special characters backslash, asterisk, parentheses and NUL as
        /// hex codes so a value sits in a filter as a literal; a*b becomes a\2ab. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var builder = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs a caller-supplied filter and returns groups sorted by name as a JSON string under
        /// "groups"; on no match it returns an empty object, on error its message with status
        /// FAILED.
        /// </summary>
        public object listAllUserGroups(string dnsName, string userPrincipalName, string userPrincipalPassword, string criteria)
        {
            var groups = new List<Group>();
            var dynamicObj = new JObject();
            try {
                using (DirectoryEntry entry = new DirectoryEntry(dnsName, userPrincipalName, userPrincipalPassword))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(entry))
                    {
                        // The caller's filter is used verbatim, so it alone decides which objects,
                        // not only groups, are returned.
                        searcher.Filter = criteria;
                        searcher.Sort = new SortOption("name", SortDirection.Ascending);
                        // Setting a page size makes the search paged, so results beyond the
                        // server's per-query limit are still fetched; the sort by name is
                        // requested from the server.
                        searcher.PageSize = 1000;
                        searcher.PropertiesToLoad.Add("name");
                        searcher.PropertiesToLoad.Add("distinguishedname");
                        searcher.PropertiesToLoad.Add("objectGUID");

                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                // Each result must carry name, distinguishedname and objectGUID; a
                                // missing one throws, and the catch discards every group collected
                                // so far.
                                string distinguishedName = result.Properties["distinguishedname"][0]
                                .ToString();

                                string extractedOU = extractOUFromDN(distinguishedName);
                                // The 16 objectGUID bytes are turned into a Guid and then into the
                                // usual dashed text form.
                                var group = new
                                Group
                                {
                                    name = result.Properties["name"][0].ToString(),
                                    distinguishedName = result
                                    .Properties["distinguishedname"][0].ToString(),
                                    guid = new Guid((byte[])result
                                    .Properties["objectGUID"][0]).ToString(),
                                    ou = extractedOU
                                };
                                groups.Add(group);
                            }
                            // The list is stored as a JSON string inside the object, not as an
                            // array, and is left out when nothing matched, which leaves an empty
                            // object.
                            if (groups.Count > 0)
                            {
                                dynamicObj.Add("groups", JsonConvert.SerializeObject(groups));
                            }
                        }
                    }
                }
            
            }
            catch (Exception e) {
                Logger.log(Logger.ADNativeLog, string.Format("Exception in listAllUserGroups - {0}.\n Exception: {1} ", e.Message, e));
                dynamicObj["message"] = e.Message;
                dynamicObj["status"] = "FAILED";
            }
            return dynamicObj;
        }

        /// <summary>
        /// Finds domain groups of domainName that are members of the Administrators group on
        /// machine resourceName, then resolves them over LDAP at dnsName. The same account is used
        /// for both binds. Errors in the first step are logged, and the lookup still runs with the
        /// names gathered so far, possibly none.
        /// </summary>
        public static object listDomainGroupsInWindowsLocalGroup(string dnsName, string userName, string password, string resourceName, string domainName)
        { 
            var groupNames = new List<String>();
            try {
                DirectoryEntry groupEntry = null;

                using (DirectoryEntry localMachine = new DirectoryEntry($"WinNT://{resourceName}", userName, password))
                {
                    // Children that are not the wanted group are disposed right away; the match is
                    // kept and released in the finally below.
                    foreach (DirectoryEntry child in localMachine.Children)
                    {
                        // Both comparisons are exact and case-sensitive.
                        if (child.SchemaClassName == "Group" && child.Name == "Administrators")
                        {
                            groupEntry = child;
                            break;
                        }
                        child.Dispose();
                    }
                }
                if (groupEntry != null)
                {
                    try
                    {
                        // Members is an ADSI call returning COM objects; each is wrapped in a
                        // DirectoryEntry to read its path and class.
                        foreach (var member in (IEnumerable)groupEntry.Invoke("Members"))
                        {
                            using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                            {
                                string path = memberEntry.Path;
                                string[] parts = path.Split('/');
                                string computerOrDomain = parts[2];

                                // Keeps only group members whose path segment matches domainName,
                                // ignoring case.
                                if (domainName.ToLower() == computerOrDomain.ToLower() && 
                                    memberEntry.SchemaClassName == "Group" &&
                                    memberEntry.Path.StartsWith($"WinNT://{computerOrDomain}/"))
                                {
                                    // The WinNT name is what the next step matches against
                                    // sAMAccountName.
                                    groupNames.Add(memberEntry.Properties["name"][0].ToString());
                                }
                            }
                        }
                    }
                    finally
                    {
                        groupEntry.Dispose();
                    }
                }
            }
            catch (Exception e) {
                Logger.log(Logger.ADNativeLog, String.Format("Exception in listDomainGroupsInWindowsLocalGroup - {0}.\n Exception: {1}", e.Message,e));
            }
            // Runs outside the try, so an empty name list still yields a groups entry holding an
            // empty array.
            return getGUIDofDomainGroup(dnsName,userName,password, groupNames);
        }

        /// <summary>
        /// Looks up each name as a group's sAMAccountName under dnsName and returns the found
        /// groups' names and GUIDs as a JSON string under groups.
        /// </summary>
        public static object getGUIDofDomainGroup(string dnsName, string userName, string password, List<String> names)
        {
            var groups = new List<Group>();
            var dynamicObj = new JObject();
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry(dnsName, userName,password))
                {
                    // One search runs per name on the shared bind; names with no match are skipped
                    // without a note in the result.
                    foreach (var grpName in names)
                    {
                        using (DirectorySearcher searcher = new DirectorySearcher(entry))
                        {
                            // The name is escaped so characters like * or ( match literally, and
                            // objects flagged as deleted are excluded.
                            searcher.Filter = $"(&(objectClass=group)(!isDELETED=TRUE)(sAMAccountName={escapeLdapFilterValue(grpName)}))";
                            searcher.PropertiesToLoad.Add("name");
                            searcher.PropertiesToLoad.Add("objectGUID");
                            SearchResult result = searcher.FindOne();
                            if (result != null)
                            {
                                // Name and GUID are read from the bound entry rather than from the
                                // search result; distinguishedName and ou stay null.
                                using (DirectoryEntry groupEntry = result.GetDirectoryEntry())
                                {
                                    var group = new
                                    Group
                                    {
                                        name = groupEntry.Properties["name"][0].ToString(),
                                        guid = new Guid((byte[])groupEntry
                                        .Properties["objectGUID"][0]).ToString()
                                    };
                                    groups.Add(group);
                                }

                            }

                        }
                    }
                    // Unlike listAllUserGroups, this adds the groups key even when the list is
                    // empty; an exception earlier discards all collected groups.
                    dynamicObj.Add("groups", JsonConvert.SerializeObject(groups));
                }
            }
            catch (Exception e) {
                Logger.log(Logger.ADNativeLog, String.Format("Exception in getGUIDofDomainGroup - {0}\n Exception: {1}", e.Message,e.StackTrace));
                dynamicObj["message"] = e.Message;
                dynamicObj["status"] = "FAILED";
            }
            return dynamicObj;
        }

        /// <summary>
        /// Adds the user whose sAMAccountName is userName to each group in the comma-separated guid
        /// list, binding under domainName with the given account. Each group is tried on its own,
        /// so one failure doesn't stop the rest. The result holds one entry per GUID with
        /// groupGUID, message and status.
        /// </summary>
        public static object addUserToGroups(string domainName, string userPrincipalName,
            string userPrincipalPassword, string userName, string guid)
        {
            var objList = new List<JObject>();
            try
            {
                using (DirectoryEntry directoryEntry = new DirectoryEntry(domainName, userPrincipalName, userPrincipalPassword))
                {
                    using (var searcher = new DirectorySearcher(directoryEntry))
                    {
                        // Finds the user once; its distinguishedName is the value written into
                        // each group's member attribute.
                        searcher.Filter = "(&(objectClass=user)(sAMAccountName=" + escapeLdapFilterValue(userName) + "))";
                        SearchResult result = searcher.FindOne();

                        if (result != null)
                        {
                            using (var userEntry = result.GetDirectoryEntry())
                            {
                                // Entries are used as given, with no trimming, so spaces after
                                // commas stay part of the GUID text.
                                var groupIDList = guid.Split(',')
                                    .ToList();

                                foreach (var groupID in groupIDList)
                                {
                                    var obj = new JObject();
                                    obj.Add("groupGUID", groupID);
                                    try
                                    {
                                        using (var group = new DirectoryEntry(domainName + "/<GUID=" + groupID + ">",
                                        userPrincipalName, userPrincipalPassword))
                                        {
                                            group.Properties["member"].Add
                                            (userEntry.Properties["distinguishedName"].Value);

                                            // Nothing is written until CommitChanges; a server
                                            // rejection surfaces here and is reported for this
                                            // GUID only.
                                            group.CommitChanges();
                                        }
                                        obj.Add("message", "User added to group successfully");
                                        obj.Add("status", "SUCCESS");
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.log(Logger.ADNativeLog, e.Message + " " + e);
                                        obj.Add("message", e.Message);
                                        obj.Add("status", "FAILED");
                                    }
                                    objList.Add(obj);
                                }
                            }
                        }
                        else
                        {
                            // An unknown user gives a single FAILED entry, and no group is
                            // touched.
                            var obj = new JObject();
                            obj.Add("message", "Username not found");
                            obj.Add("status", "FAILED");

                            objList.Add(obj);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, string.Format("Exception in addUserToGroups - {0}.\n Exception: {1}", e.Message, e));
                // A failure outside the per-group loop adds one FAILED entry after any per-group
                // entries already made.
                objList.Add(new JObject { { "message", e.Message }, { "status", "FAILED" } });
            }
            return new GenericResponse<List<JObject>>(objList);
        }

        /// <summary>
        /// Mirrors addUserToGroups with the same lookup, GUID list and per-group reporting, but
        /// removes the user's distinguishedName from each group's member attribute.
        /// </summary>
        public static object removeUserFromGroups(string domainName, string userPrincipalName, string userPrincipalPassword, string userName, string guid)
        {
            var objList = new List<JObject>();
            try
            {
                using (DirectoryEntry directoryEntry = new DirectoryEntry(domainName, userPrincipalName, userPrincipalPassword))
                {
                    using (var searcher = new DirectorySearcher(directoryEntry))
                    {
                        searcher.Filter = "(&(objectClass=user)(sAMAccountName=" + escapeLdapFilterValue(userName) + "))";
                        SearchResult result = searcher.FindOne();

                        if (result != null)
                        {
                            using (var userEntry = result.GetDirectoryEntry())
                            {
                                var groupIDList = guid.Split(',')
                                    .ToList();

                                foreach (var groupID in groupIDList)
                                {
                                    var obj = new JObject();
                                    obj.Add("groupGUID", groupID);
                                    try
                                    {
                                        using (var group = new DirectoryEntry(domainName + "/<GUID=" + groupID + ">",
                                        userPrincipalName, userPrincipalPassword))
                                        {
                                            // The removal happens locally on the property
                                            // collection and reaches the server only with
                                            // CommitChanges.
                                            group.Properties["member"].Remove
                                            (userEntry.Properties["distinguishedName"].Value);

                                            group.CommitChanges();
                                        }
                                        obj.Add("message", "User removed from group successfully");
                                        obj.Add("status", "SUCCESS");
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.log(Logger.ADNativeLog, e.Message + " " + e);
                                        obj.Add("message", e.Message);
                                        obj.Add("status", "FAILED");
                                    }
                                    objList.Add(obj);
                                }
                            }
                        }
                        else
                        {
                            var obj = new JObject();
                            obj.Add("message", "Username not found");
                            obj.Add("status", "FAILED");

                            objList.Add(obj);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, string.Format("Exception in removeUserFromGroups - {0}\n Exception: {1}", e.Message, e));
                objList.Add(new JObject { { "message", e.Message }, { "status", "FAILED" } });
            }
            return new GenericResponse<List<JObject>>(objList);
        }
    }

}
