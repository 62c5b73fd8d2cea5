using System;
using DotNetWindows;

namespace AdAuthExample
{
    /// <summary>
    /// Usage: AdAuthExample server user password [ssl]
    /// Authenticates the user against the domain controller with AdAuth and prints its JSON answer.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: AdAuthExample server user password [ssl]");
                return 2;
            }
            Console.WriteLine(AdAuth.AuthenticateUser(args[0], args[1], args[2], args.Length > 3 && args[3] == "ssl"));
            return 0;
        }
    }
}
