using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is thrown when any input for a particular parameter is greater than the given range.
    /// For ex. When the length of description is greater than 250 and tries to pass that as input for description parameter, this exception is thrown.
    /// </summary>
    public sealed class SDKArgumentOutOfBoundException : SDKException
    {
        internal SDKArgumentOutOfBoundException() : base() { }
        internal SDKArgumentOutOfBoundException(String message) : base(message) { }
    }
}
