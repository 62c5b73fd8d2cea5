/*
 * Public entry point: hands the request JSON to NativeInitializer and returns its reply, or an
 * empty string if that call throws, after logging.
 */
namespace NewDotnetWindows
{
    using System;

    public class PAMConnector
    {
        public static string connector(string json)
        {
            var result = "";
            try
            {
                result = NativeInitializer.dataInitialise(json);
            }
            catch(Exception e) {
                Logger.log(Logger.ADNativeLog, String.Format("Exception in Connector method - {0}\n {1}", e.Message, e));
            }
            return result;
        }
    }
}
