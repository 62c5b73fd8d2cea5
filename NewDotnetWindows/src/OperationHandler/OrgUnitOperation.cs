/*
 * Searches a directory for organizational units, or whatever a caller's filter selects, and
 * returns their names, DNs and GUIDs as Json.NET data; errors become message and status fields
 * instead of exceptions.
 */
namespace NewDotnetWindows.OperationHandler
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NewDotnetWindows.Model;

    using DirectoryServices = System.DirectoryServices;

    public class OrgUnitOperation
    {

        /// <summary>
        /// Returns OUs matching a caller filter as a JSON string under "OU"; no match gives an
        /// empty object, and a failure gives its message with status FAILED.
        /// </summary>
        public object getAllOUInDomain(string domainName, string userPrincipalName , string userPrincipalPassword, string criteria)
        {
            var objList = new List<Model.OU>();
            var dynamicObj = new JObject();
            try
            {
                using (DirectoryServices.DirectoryEntry directoryEntry = new DirectoryServices.DirectoryEntry(domainName, userPrincipalName, userPrincipalPassword))
                {
                    using (DirectoryServices.DirectorySearcher searcher = new DirectoryServices.DirectorySearcher(directoryEntry))
                    {
                        // The filter is used verbatim. No page size is set, so the search is
                        // unpaged and the server's size limit caps how many entries come back. No
                        // properties are listed either, so all attributes are requested for each
                        // result.
                        searcher.Filter = criteria;

                        using (DirectoryServices.SearchResultCollection results = searcher.FindAll())
                        {
                            // Zero matches leave the object empty; otherwise the OU list is
                            // serialized to a JSON string, not a nested array.
                            if (results.Count > 0)
                            {
                                foreach (DirectoryServices.SearchResult result in results)
                                {
                                    // A result missing any of the three attributes throws, and
                                    // the whole call is reported FAILED.
                                    var ou = new Model.OU()
                                    {
                                        name = result.Properties["name"][0].ToString(),
                                        distinguishedName = result.Properties["distinguishedname"][0].ToString(),
                                        guid = new Guid((byte[])result.Properties["objectGUID"][0]).ToString(),
                                    };
                                    objList.Add(ou);
                                }
                                dynamicObj.Add("OU", JsonConvert.SerializeObject(objList));
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.log(Logger.ADNativeLog, e.Message + "\n" + e);
                dynamicObj["message"] = e.Message;
                dynamicObj["status"] = "FAILED";
            }
            return dynamicObj;
        }
    }
}
