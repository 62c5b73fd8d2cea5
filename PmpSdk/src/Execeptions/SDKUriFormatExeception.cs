using System;

namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is when wrong hostname of the server with which the SDK is trying to communicate is given.
    /// </summary>
    public sealed class SDKUriFormatExeception : SDKException
    {
        internal SDKUriFormatExeception() : base() { }
        internal SDKUriFormatExeception(String message) : base(message) { }
    }
}
