/*
 * Starts a program with its output and error streams redirected, waits at most 30 s, and returns
 * standard output; a hang, non-zero exit or failure to start fails the calling test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>Starts a program (the NorvoRo.Runner, ip) and returns what it printed; fails on a non-zero exit or a hang</summary>
    internal static class ChildProcess
    {
        internal static string Runner { get { return "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorvoRo.Runner.exe") + "\""; } }

        internal static string Run(string file, string args, string workingDirectory = "")
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory };
            using (Process p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, because a child that fills
                // an unread pipe would block and never exit.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                // Assert.True(false) throws, so after a kill the method goes no further.
                if (!p.WaitForExit(30000)) { p.Kill(); Assert.True(false, file + " " + args + " hung"); }
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + " exited " + p.ExitCode + ": " + output.Result + error.Result);
                return output.Result;
            }
        }
    }
}
