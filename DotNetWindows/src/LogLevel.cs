/*
 * Severity levels passed with each WriteLog call in this code.
 */
namespace DotNetWindows
{
    public enum LogLevel
    {
        /// <summary>
        /// Used for step-by-step tracing, while AdAuth's final success and failure logs use INFO.
        /// </summary>
        DEBUG,
        INFO
    }
}
