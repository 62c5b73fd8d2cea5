/*
 * Holds the string constants the dispatcher uses: OperationCategory values are prefixes that an
 * operationName must start with to pick a handler, and Parameters values are the keys read from
 * the request's data object, in a fixed order.
 */
namespace NewDotnetWindows.Constants
{
    public class OperationCategory
    {
        public static string groupCategory = "group";
        public static string userCategory = "user";
    }
    public class Parameters
    {
        public static string dnsName = "dnsName";
        public static string userName = "userName";
        public static string password= "password";
        public static string criteria = "criteria";
        public static string accountName = "accountName";
        public static string groupGuid = "groupGUID";
        public static string startRange = "startRange";
        public static string groupCount = "groupCount";
        public static string resourceName = "resourceName";
        public static string domainName = "domainName";
    }
}
