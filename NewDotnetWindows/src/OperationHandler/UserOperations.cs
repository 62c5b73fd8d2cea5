/*
 * Lists the members of one directory group for the "user" operation category, which is called by
 * name with the request values as positional arguments. The method binds to dnsName with the given
 * credentials, runs the caller's filter, and treats the first match as the group. It then binds to
 * each DN in that group's member attribute and reads the member's name, DN and GUID. The result is
 * a JObject that holds the members as a JSON string under "Users", or a message with status
 * FAILED.
 */
namespace NewDotnetWindows.OperationHandler
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NewDotnetWindows.Model;

    using DirectoryServices = System.DirectoryServices;

    public class UserOperations
    {
        /// <summary>
        /// The first entry matching the filter is treated as the group; each DN in its member
        /// attribute is bound to read name, DN and GUID.
        /// </summary>
        public static object listAllUsersInGroup(string dnsName, string userPrincipalUserName, string userPrincipalPassword, string criteria)
        {
            var userList = new List<User>();
            var dynamicObj = new JObject();
            try
            {
                using (DirectoryServices.DirectoryEntry entry = new DirectoryServices
                    .DirectoryEntry(dnsName, userPrincipalUserName, userPrincipalPassword))
                {
                    using (DirectoryServices.DirectorySearcher searcher = new DirectoryServices
                        .DirectorySearcher(entry))
                    {
                        // The criteria string is used verbatim as the LDAP filter, without
                        // escaping.
                        searcher.Filter = criteria;

                        // FindOne yields null on no match; if several entries match, only the
                        // first is used.
                        DirectoryServices.SearchResult result = searcher.FindOne();

                        if (result != null)
                        {
                            using (DirectoryServices.DirectoryEntry groupEntry = result.GetDirectoryEntry())
                            {
                                DirectoryServices.PropertyValueCollection members = groupEntry.
                                    Properties["member"];
                                // A foreign or deleted member that cannot be bound is logged and
                                // left out; the rest are still listed.
                                foreach (string memberDN in members)
                                {
                                    try
                                    {
                                        using (DirectoryServices.DirectoryEntry memberEntry = new DirectoryServices.DirectoryEntry(dnsName + "/" + memberDN,
                                            userPrincipalUserName, userPrincipalPassword))
                                        {
                                            // A member lacking name, distinguishedname or
                                            // objectGUID throws here and is dropped alone; the
                                            // objectGUID bytes are turned into the standard Guid
                                            // string.
                                            var user = new User()
                                            {
                                                name = memberEntry.Properties["name"][0].ToString(),
                                                distinguishedName = memberEntry.
                                                Properties["distinguishedname"][0].ToString(),
                                                guid = new Guid((byte[])memberEntry.
                                                Properties["objectGUID"][0]).ToString()
                                            };
                                            userList.Add(user);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.log(Logger.ADNativeLog, memberDN + ": " + e.Message + " " + e);
                                    }
                                }
                            }
                            // "Users" is present whenever the group is found, even with no
                            // members.
                            dynamicObj.Add("Users", JsonConvert.SerializeObject(userList));
                        }
                        else
                        {
                            // With no match the returned object stays empty, unlike a found but
                            // memberless group, which gives "Users" as "[]".
                            Logger.log(Logger.ADNativeLog, "Group members not found");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, e.Message + " " + e);
                // The indexer adds the keys or overwrites them, so a failure yields message and
                // status instead of "Users".
                dynamicObj["message"] = e.Message;
                dynamicObj["status"] = "FAILED";
            }
            return dynamicObj;
        }
    }
}
