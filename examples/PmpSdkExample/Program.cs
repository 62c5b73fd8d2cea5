/*
 * Sends one REST call described by the command line through PMPServices and prints the response's
 * three fields. Exit code 2 means too few arguments.
 */
using System;
using System.Collections.Generic;
using PmpSdk;
using PmpSdk.Enumerators;

namespace PmpSdkExample
{
    /// <summary>
    /// Usage: PmpSdkExample.exe host port authtoken path GET|POST [name=value ...]
    /// Sends one REST call through PMPServices and prints what PMPResponse holds.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: PmpSdkExample.exe host port authtoken path GET|POST [name=value ...]");
                return 2;
            }
            var body = new Dictionary<string, string>();
            for (int i = 5; i < args.Length; i++)
            {
                // The limit of 2 keeps any later '=' in the value, so "a=b=c" sends a with "b=c",
                // and a bare "flag" sends flag with an empty value.
                string[] pair = args[i].Split(new[] { '=' }, 2);
                body[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            var services = new PMPServices(args[0], int.Parse(args[1]), args[2]);
            // Parsing ignores case, so "get" and "post" both work; a method name the enum lacks
            // throws.
            var method = (HttpRequestMethod)Enum.Parse(typeof(HttpRequestMethod), args[4], true);
            // For GET the pairs are passed in the third argument as well as the fourth; for POST
            // the third is null, as in ServerUtilsWithJSONResponse.Call.
            PMPResponse response = services.rest.callRequest(args[3], method, method == HttpRequestMethod.Get ? body : null, body, new Dictionary<string, string> { { "AUTHTOKEN", args[2] } });
            Console.WriteLine("IsSuccess: " + response.IsSuccess);
            Console.WriteLine("Message: " + response.Message);
            Console.WriteLine("Details: " + response.details);
            services.close();
            return 0;
        }
    }
}
