using System;
namespace PmpSdk.Execeptions
{
    /// <summary>
    /// This exception will be thrown when a user tries to access any method of resource, user or account without successfully completing 
    /// all the the three steps of the API call process.
    /// </summary>
    [System.Serializable]
    public sealed class SDKOperationFailedExeception : SDKException
    {
        internal SDKOperationFailedExeception() : base() { }
        internal SDKOperationFailedExeception(String message) : base(message) { }
    }
}
