using System;

namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception is thrown when any of the property required for a particular method is not set. 
    /// For example if Details property of ResourceDetail is not set and if an attempt to add the Resource is made, this exception will be thrown.
    /// If you have received this exception then say that atleast one property has not been set with the appropriate value. This means that value is null or empty.
    /// </summary>
    public sealed class SDKPropertyNullException : SDKException
    {
        internal SDKPropertyNullException() : base() { }
        internal SDKPropertyNullException(String variableName) : base(String.Format("Values cannot be null or empty.\n Property name: {0}", variableName)) { }
    }
}
