/*
 * Turns a JSON request into a JSON reply by picking a handler object and calling one of its public
 * methods by name. The request needs an operationName of the form category-method and a data
 * object. The values found under the known parameter keys become the method's positional
 * arguments. Validation errors and caught exceptions are also serialized as a GenericResponse, so
 * failures come back as JSON text too.
 */
using DirectoryServices = System.DirectoryServices;
using Newtonsoft.Json;
using Json = Newtonsoft.Json.Linq;
using NewDotnetWindows.OperationHandler;
using NewDotnetWindows.Constants;

namespace NewDotnetWindows
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    class NativeInitializer
    {

        public static string dataInitialise(string jsonData)
        {
            var finalResult = "";
            try
            {
                Json.JToken resultJson = DataValidator.validateJSON(jsonData);
                if (resultJson == null)
                {
                    return JsonConvert.SerializeObject(new
                        GenericResponse<string>("Json Data Validation Failed"));
                }
                var operationName = GetStringValue(resultJson, "operationName");
                if (String.IsNullOrEmpty(operationName))
                {
                    return JsonConvert.SerializeObject(new
                        GenericResponse<string>("Invalid operation"));
                }
                // Order matters: present values are passed positionally, and absent or empty keys
                // are dropped rather than passed as null. For example, data with dnsName,
                // userName, password, accountName and groupGUID gives five arguments, which bind
                // to addUserToGroups as domainName, userPrincipalName, userPrincipalPassword,
                // userName and guid.
                string[] parameterNames = {
                    Parameters.dnsName,
                    Parameters.userName,
                    Parameters.password,
                    Parameters.criteria,
                    Parameters.accountName,
                    Parameters.groupGuid,
                    Parameters.startRange,
                    Parameters.groupCount,
                    Parameters.resourceName,
                    Parameters.domainName
                };
                List < object > param = new List<object>();
                foreach (var item in parameterNames)
                {
                    // Values are taken with ToString, so numbers or nested objects arrive as text;
                    // every argument passed on is a string.
                    var parameter = GetStringValue(resultJson["data"], item);
                    if (!String.IsNullOrEmpty(parameter))
                        param.Add(parameter);
                }

                NativeInvoker nativeInvoker;
                // This is a prefix test, so any name starting with group goes to GroupOperations;
                // the group check runs before the user one.
                if (operationName.StartsWith(OperationCategory.groupCategory))
                    nativeInvoker = new NativeInvoker(new GroupOperations());
                else if (operationName.StartsWith(OperationCategory.userCategory)) 
                    nativeInvoker = new NativeInvoker(new UserOperations());
                else
                    return JsonConvert.SerializeObject(new
                        GenericResponse<string>("Invalid operation category"));
                // Takes the text after the first hyphen as the method name, e.g.
                // "group-listAllUserGroups" gives "listAllUserGroups"; a name without a hyphen
                // throws, and the catch answers with the exception's message.
                operationName = operationName.Split('-')[1];
                // A failed invocation returns the text Failed to Invoke Method, which is wrapped
                // like a normal result.
                var res = nativeInvoker.DynamicMethodInvoker(operationName, param.ToArray());
                finalResult = JsonConvert.SerializeObject(new
                    GenericResponse<Object>(res));
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, string.Format("Exception at dataInitialise: {0}.\n Exception: {1}", e.Message, e.StackTrace));
                finalResult = JsonConvert.SerializeObject(new GenericResponse<string>(e.Message));
            }
            return finalResult;
        }

        private static string GetStringValue(Json.JToken jtoken, string key)
        {
            if (jtoken == null || jtoken[key] == null)
            {
                return "";
            }
            return jtoken[key].ToString();
        }
    }
}
