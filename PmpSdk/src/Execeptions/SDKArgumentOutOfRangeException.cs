using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is thrown when an invalid value/negative integer is passed as input for any parameter that cannot contain negative or invalid values.
    /// </summary>
    public sealed class SDKArgumentOutOfRangeException : SDKException
    {
        internal SDKArgumentOutOfRangeException() : base() { }
        /// <summary>
        /// The message always says "Value is negative", whatever the real reason the value was
        /// rejected.
        /// </summary>
        internal SDKArgumentOutOfRangeException(String variableName) : base(String.Format("Value is negative.\n Parameter name: {0}", variableName)) { }
        /// <summary>
        /// The Boolean is ignored. It only lets this overload take the message verbatim instead of
        /// formatting it as a parameter name.
        /// </summary>
        internal SDKArgumentOutOfRangeException(Boolean isMesaage, String message) : base(message) { }
    }
}
