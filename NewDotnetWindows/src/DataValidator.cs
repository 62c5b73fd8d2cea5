/*
 * Parses text into a JToken of any JSON kind; malformed input is logged with the exception and
 * yields null, which the caller reports as a validation failure.
 */
namespace NewDotnetWindows
{
    using System;

    using Newtonsoft.Json.Linq;

    class DataValidator
    {

        public static JToken validateJSON(string jsonResult)
        {
            try
            {
                return JToken.Parse(jsonResult);
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, string.Format("Exception in Json data parsing! - {0}\n Exception: {1}",e.Message,e));
                return null;
            }
        }
    }
}
