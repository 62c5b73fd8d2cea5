/*
 * Calls a public method, found by exact name, on the handler object given at construction, passing
 * the supplied arguments in order.
 */
namespace NewDotnetWindows
{
    using System;
    using System.Reflection;

    class NativeInvoker
    {
        private object objInstance;

        public NativeInvoker(Object obj)
        {
            this.objInstance = obj;
        }
        /// <summary>
        /// Invokes the method using reflection.
        /// </summary>
        /// <returns>Returns object result after executing the method.</returns>
        public object DynamicMethodInvoker(string operationName, Object[] param)
        {
            // An unknown name (GetMethod returns null), a wrong argument count or an exception
            // inside the method is logged and leaves this text as the result.
            object result = "Failed to Invoke Method";
            try
            {
                Type type = objInstance.GetType();
                // GetMethod also finds public static methods, and Invoke ignores the instance for
                // those.
                MethodInfo method = type.GetMethod(operationName);
                result = method.Invoke(objInstance, param);
            }
            catch (Exception e)
            {
                Logger.log(Logger.ADNativeLog, string.Format("Exception at DynamicMethodInvoker  {0}.\n Exception: {1} ", e.Message,e));
            }
            return result;
        }
    }
}
