using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is thrown when input value for a parameter is wrong
    /// ex. When a string is passed for a resourceID paramete which expects a Int64
    /// </summary>
    public sealed class SDKInvalidValueException : SDKException
    {
        internal SDKInvalidValueException() : base() { }
        internal SDKInvalidValueException(String variableName) : base(variableName + " contains an invalid value.") { }
    }
}
