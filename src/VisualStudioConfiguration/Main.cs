/*
 * Lists installed Visual Studio instances through the setup configuration COM API and prints them
 * to standard output as one JSON array. PrintJson pulls instances one at a time and builds an
 * object for each through the instance overload of GetJsonArrayItem, which quotes and escapes
 * every value with the string overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Setup.Configuration;

namespace VisualStudioConfiguration
{
    public static class Main
    {
        public static void PrintJson()
        {
            var enumerator = new SetupConfiguration().EnumAllInstances();

            var fetched = 0;
            var instances = new ISetupInstance2[1];
            var jsonItems = new List<string>();
            while (true)
            {
                // Asks for at most one instance into the one-slot buffer, and fetched drops to
                // zero once the enumeration is done.
                enumerator.Next(1, instances, out fetched);
                if (fetched <= 0)
                {
                    // With no instances this prints "[]".
                    Console.WriteLine($"[{string.Join(",", jsonItems.ToArray())}]");
                    return;
                }

                // A COMException while reading an instance drops only that instance, and the loop
                // goes on to the next.
                try
                {
                    jsonItems.Add(GetJsonArrayItem(instances[0]));
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // swallow read errors
                }
            }
        }

        private static string GetJsonArrayItem(string s)
        {
            // Backslashes are doubled before quotes are escaped, so a quote's added backslash is
            // not doubled again: a"b becomes "a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string GetJsonArrayItem(ISetupInstance2 instance)
        {
            var output = new System.Text.StringBuilder();

            output.Append("{");

            var installationPath = GetJsonArrayItem(instance.GetInstallationPath());
            output.Append($"\"installationPath\":{installationPath},");

            var installationVersion = GetJsonArrayItem(instance.GetInstallationVersion());
            output.Append($"\"installationVersion\":{installationVersion},");

            var packages = new List<string>();
            foreach (var pkg in instance.GetPackages())
            {
                var id = GetJsonArrayItem(pkg.GetId());
                packages.Add(id);
            }
            output.Append($"\"packages\":[{string.Join(",", packages.ToArray())}]");

            output.Append("}");

            return output.ToString();
        }
    }
}
