using System;
using System.Diagnostics;
using System.IO;

namespace vallavia.Tests
{
    // Runs the built evdetro-publish the way its users do and returns what it printed.
    static class Publisher
    {
        public static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "evdetro-publish.dll");

        public static string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Dll);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
