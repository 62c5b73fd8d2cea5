using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception will be thrown when any of the parameters required as input for any method is null or empty.
    /// </summary>
    public sealed class SDKArgumentNullException : SDKException
    {
        internal SDKArgumentNullException() : base() { }
        internal SDKArgumentNullException(String variableName) : base(String.Format("Values cannot be null or empty.\n Parameter name: {0}", variableName)) { }
    }
}
