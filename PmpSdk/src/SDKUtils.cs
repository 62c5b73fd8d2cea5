using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
#pragma warning disable CS0219
namespace PmpSdk
{
    using Execeptions;
    using Enumerators;
    using Newtonsoft.Json;
    internal sealed class SDKUtils
    {
        ///<summary>Dot not use this method at all, use only if you have been instructed by a PMP developer for technical support.</summary>
        internal static String GenerateInputData(JObject detailList)
        {
            JObject result = new JObject();
            result.Add("Details", detailList);

            JObject jsonfinalobject = new JObject();
            jsonfinalobject.Add("operation", result);
            return jsonfinalobject.ToString();
        }
        /// <summary>
        /// Get jobject from the Json string
        /// </summary>
        /// <param name="json">Json string</param>
        /// <returns>JObject</returns>
        internal static JObject GetJobjectFromJson(string json)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception)
            {
                // Text that is not a JSON object is not thrown. It is returned wrapped under the
                // key "string", so callers get a non-null object with no result or status.
                JObject responseObject = new JObject();
                responseObject.Add("string", json);
                return responseObject;
            }
        }
        /// <summary>
        /// Method to return the parameter and its value as a string from a Dictionary
        /// </summary>
        /// <param name="dictionary">Dictionary<String, String></param>
        /// <returns>String</returns>
        internal static String DictionaryToString(Dictionary<String, String> dictionary)
        {
            if (dictionary != null)
            {
                String dictionaryString = "{";
                foreach (KeyValuePair<String, String> keyValues in dictionary)
                {
                    dictionaryString += keyValues.Key + " : " + keyValues.Value + ", ";
                }
                // TrimEnd removes the final ", " separator. It would also remove commas or spaces
                // at the end of the last value.
                return dictionaryString.TrimEnd(new Char[] { ',', ' ' }) + "}";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Method to create the parameter string which need to be sent as a request.
        /// </summary>
        /// <param name="paramValues">Dictionary<String, String></param>
        /// <returns>String</returns>
        internal static String GetParamStringFromDictionary(Dictionary<String, String> paramValues)
        {
            if (paramValues != null)
            {
                StringBuilder postParamString = new StringBuilder();
                Boolean isFirstTime = true;
                foreach (KeyValuePair<String, String> param in paramValues)
                {
                    // "&" goes between pairs only. For example, {a:1, b:2} becomes "a=1&b=2". An
                    // empty dictionary gives an empty string, but null gives null.
                    if (!isFirstTime)
                    {
                        postParamString.Append("&");
                    }
                    else
                    {
                        isFirstTime = false;
                    }
                    postParamString.Append(param.Key);
                    postParamString.Append("=");
                    postParamString.Append(param.Value);
                }
                return postParamString.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Method to create the parameter string which need to be sent as a request.
        /// </summary>
        /// <param name="paramValues">Dictionary<String, String></param>
        /// <returns>String</returns>
        internal static String GetEncodedParamStringFromDictionary(Dictionary<String, String> paramValues)
        {
            if (paramValues != null)
            {
                StringBuilder postParamString = new StringBuilder();
                Boolean isFirstTime = true;
                foreach (KeyValuePair<String, String> param in paramValues)
                {
                    if (!isFirstTime)
                    {
                        postParamString.Append("&");
                    }
                    else
                    {
                        isFirstTime = false;
                    }
                    // Keys and values are form-encoded, so "&", "=", spaces and non-ASCII text
                    // reach the server as they were given.
                    postParamString.Append(System.Net.WebUtility.UrlEncode(param.Key));
                    postParamString.Append("=");
                    postParamString.Append(System.Net.WebUtility.UrlEncode(param.Value));

                }
                return postParamString.ToString();
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Method converts the List to a String with , seperated values.
        /// </summary>
        /// <param name="list">List<String></param>
        /// <returns>String</returns>
        internal static String ListToString(List<String> list)
        {
            StringBuilder stringList = new StringBuilder();
            foreach (String value in list)
            {
                // Every value is followed by a comma, including the last, so ["a","b"] gives
                // "a,b,". A null list throws.
                stringList.Append(value);
                stringList.Append(",");
            }
            return stringList.ToString();
        }

        /// <summary>
        /// Converts the JSON as a PMPResponse type of object.
        /// Usefull in handling all the communication between applications using this SDK and PMP server
        /// </summary>
        /// <param name="responseObject">JsonObject</param>
        /// <param name="isPMP">Whether the response has to be read as a PMP response</param>
        /// <returns>PMPResponse</returns>
        internal static PMPResponse convertJObjectToResponseObject(JObject responseObject, Boolean isPMP)
        {
            if (isPMP)
            {
                var jsonObject = responseObject;
                PMPResponse pmpResponse = new PMPResponse();
                if (jsonObject != null)
                {
                    pmpResponse.Response = jsonObject;
                    String message = "";
                    String responseStatus = "";
                    JObject result = new JObject();
                    if (jsonObject.ContainsKey("operation"))
                    {
                        jsonObject = (JObject)jsonObject.GetValue("operation");
                    }
                    if (jsonObject.ContainsKey("result"))
                    {
                        result = (JObject)jsonObject.GetValue("result");
                        if (result.ContainsKey("status"))
                        {
                            responseStatus = (String)result.GetValue("status");
                        }
                        if (result.ContainsKey("message"))
                        {
                            message = (String)result.GetValue("message");
                        }
                    }
                    if (jsonObject.ContainsKey("Details"))
                    {
                        pmpResponse.details = jsonObject.GetValue("Details");
                    }
                    if (jsonObject.ContainsKey("totalRows"))
                    {
                        pmpResponse.Count = (Int64)jsonObject.GetValue("totalRows");
                    }
                    // This differs from BuildResponseFromJobject in two ways. The match here is
                    // case-sensitive. An empty status leaves IsSuccess at its default of false
                    // rather than setting it.
                    if ("Success".Equals(responseStatus))
                    {
                        pmpResponse.IsSuccess = true;
                    }
                    else if (!"".Equals(responseStatus))
                    {
                        pmpResponse.IsSuccess = false;
                    }
                    pmpResponse.Message = message;
                    return pmpResponse;
                }
                else
                {
                    pmpResponse.IsSuccess = false;
                    pmpResponse.Message = "Invalid call";
                    return pmpResponse;
                }
            }
            else
            {
                PMPResponse pmpResponse = new PMPResponse();
                return pmpResponse;
            }
        }


    }
}
