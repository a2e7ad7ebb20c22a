using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace vallavia.Tests
{
    // Runs the built evdetro-publish the way its users do and returns what it printed.
    static class Publisher
    {
        public static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "evdetro-publish.dll");

        public static string Run(params string[] args)
        {
            using (Process process = Process.Start(new ProcessStartInfo("dotnet", new[] { Dll }.Concat(args)) { RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The progress line moves the cursor, which needs a terminal: script gives it one,
        // and each cursor-position query (ESC [6n) is answered on its input.
        public static string RunInTerminal(params string[] args)
        {
            string command = string.Join(" ", new[] { "dotnet", Dll }.Concat(args).Select(a => "'" + a + "'"));
            ProcessStartInfo info = new ProcessStartInfo("script", new[] { "-qfc", command, "/dev/null" }) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            using (new Timer(_ => process.Kill(true), null, 60000, Timeout.Infinite))
            {
                StringBuilder output = new StringBuilder();
                char[] buffer = new char[4096];
                int read, answered = 0;
                while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Append(buffer, 0, read);
                    for (int queries = output.ToString().Split("\u001b[6n").Length - 1; answered < queries; answered++)
                    {
                        process.StandardInput.Write("\u001b[5;1R");
                        process.StandardInput.Flush();
                    }
                }
                process.WaitForExit();
                return output.ToString();
            }
        }
    }
}
