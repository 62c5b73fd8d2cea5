using System;
using NewDotnetWindows;

namespace ConnectorExample
{
    /// <summary>
    /// Usage: ConnectorExample.exe '&lt;request json&gt;'
    /// Hands the request to PAMConnector.connector and prints its answer.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ConnectorExample.exe '{\"operationName\":\"group-addUserToGroups\",\"data\":{...}}'");
                return 2;
            }
            Console.WriteLine(PAMConnector.connector(args[0]));
            return 0;
        }
    }
}
