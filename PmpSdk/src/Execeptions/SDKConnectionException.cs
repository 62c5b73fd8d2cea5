using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is thrown when there is a error in underneath API where the request or response transmission fails, this exception is thrown.
    /// </summary>
    [System.Serializable]
    public sealed class SDKConnectionException : SDKException
    {
        internal SDKConnectionException() : base() { }
        internal SDKConnectionException(String message) : base(message) { }
    }
}
