using System;

namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This is the base class for all other custom exceptions in PMP API. Use this exception to catch all PMP API specific exceptions.
    /// </summary>
    public class SDKException : System.Exception
    {
        internal SDKException() : base() { }
        internal SDKException(String message) : base(message) { }
    }
}
