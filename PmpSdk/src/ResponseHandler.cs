using System;
#pragma warning disable CS0219
#pragma warning disable CA1416
namespace PmpSdk
{
    using Execeptions;
    using Enumerators;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Turns a parsed server reply into a PMPResponse. A reply wrapped in "operation" is unwrapped
    /// first, then status, message, Details and totalRows are read from that level.
    /// </summary>
    internal sealed class ResponseHandler
    {
        /// <summary>
        /// Reads the parsed reply into a PMPResponse.
        /// </summary>
        internal static PMPResponse BuildResponseFromJobject(JObject responseObject, bool isPMP)
        {
            var jsonObject = responseObject;
            PMPResponse pmpResponse = new PMPResponse();
            // A null object means no reply body was produced, so the result reports failure with a
            // fixed message.
            if (jsonObject != null)
            {
                // When isPMP is false, the returned PMPResponse keeps all its defaults: IsSuccess
                // false, Message empty, Count -1 and an empty Response.
                if (isPMP)
                {
                    // Response always keeps the whole reply, including the "operation" wrapper,
                    // even though the other fields are read from inside it.
                    pmpResponse.Response = jsonObject;
                    var message = "";
                    var responseStatus = "";
                    JObject result = new JObject();
                    if (jsonObject.ContainsKey("operation"))
                    {
                        // This cast throws if "operation" holds something other than a JSON
                        // object.
                        jsonObject = (JObject)jsonObject.GetValue("operation");
                    }
                    if (jsonObject.ContainsKey("result"))
                    {
                        result = (JObject)jsonObject.GetValue("result");
                        if (result.ContainsKey("status"))
                        {
                            responseStatus = (string)result.GetValue("status");
                        }
                        if (result.ContainsKey("message"))
                        {
                            message = (string)result.GetValue("message");
                        }
                    }
                    if (jsonObject.ContainsKey("Details"))
                    {
                        pmpResponse.details = jsonObject.GetValue("Details");
                    }
                    if (jsonObject.ContainsKey("totalRows"))
                    {
                        // This cast throws if totalRows is not a number. Count keeps -1 when the
                        // key is absent.
                        pmpResponse.Count = (long)jsonObject.GetValue("totalRows");
                    }
                    // Only a "status" of "Success" counts as success, in any letter case. A
                    // missing status leaves responseStatus empty, and that reads as failure.
                    pmpResponse.IsSuccess = String.Equals("Success", responseStatus, StringComparison.OrdinalIgnoreCase);
                    pmpResponse.Message = message;
                }
            }
            else
            {
                pmpResponse.IsSuccess = false;
                pmpResponse.Message = "The remote server is not responding.";
            }
            return pmpResponse;
        }
    }

    /// <summary>
    /// This provides access to the response that obtained from the server at accessing particular methods in 
    /// PMPServices class. The Response is unmapped and the JSON response is returned as such.
    /// Following is a sample JSON data :
    /// {
    ///     "operation": {
    ///         "Details": {
    ///             "reportdata_view": [
    ///                 {
    ///                     "RESOURCENAME": "Linux root account",
    ///                     "STARTTIME": "2016-09-06 16:34:05",
    ///                     "ENDTIME": "2016-09-06 18:00:24",
    ///                     "DURATIONINMINUTES": 85,
    ///                     "USERREASON": "No Reason",
    ///                     "USERNAME": "HOST-EXAMPLE\\Administrator",
    ///                     "NAME": "Local Administrator",
    ///                     "STATUS": "",
    ///                     "RESOURCEID - USERID": 14231000000007509
    ///                 }
    ///             ]
    ///         },
    ///         "result": {
    ///             "status": "Success",
    ///             "message": "The request completed successfully."
    ///         },
    ///         "action": "Get CheckedOutDetails"
    ///     }
    /// }
    /// </summary>
    public sealed class PMPResponse
    {
        /// <summary>
        /// These defaults are what callers see when a reply lacks the matching fields. For example,
        /// Count stays -1 when no totalRows came back.
        /// </summary>
        private bool isSuccess = false;
        private string message = "";
        private long count = -1;
        public JObject Response = new JObject();
        public JToken details;
        public bool IsSuccess
        {
            get { return isSuccess; }
            set { this.isSuccess = value; }
        }

        public string Message
        {
            get { return message; }
            set { this.message = value; }
        }

        /// <summary>
        /// Contains the total number of records that a particular resource or a user has. This is usefull while paging and other such functionalities
        /// </summary>
        public long Count
        {
            get { return count; }
            set { this.count = value; }
        }

    }
}
