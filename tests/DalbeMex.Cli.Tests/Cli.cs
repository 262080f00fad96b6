/*
 * Starts the built program through the dotnet host as a child process in a chosen working
 * directory, with optional extra environment variables, and returns standard output followed by
 * standard error together with the exit code. The short overload passes no extra variables and
 * drops the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DalbeMex.Cli.Tests
{
    /// <summary>
    /// Runs the built program as a user does, as a child process, and returns all it printed and
    /// its exit code.
    /// </summary>
    internal static class Cli
    {
        public static string Run(string workingDirectory, params string[] args)
        {
            return Run(workingDirectory, new Dictionary<string, string>(), out _, args);
        }

        public static string Run(string workingDirectory, IDictionary<string, string> environment, out int exitCode,
            params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The program's dll is looked up in the test's own output folder, so it must be built
            // there alongside the tests.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DalbeMex.Cli.dll"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            foreach (var variable in environment)
            {
                // Entries set here override inherited variables for the child only.
                startInfo.Environment[variable.Key] = variable.Value;
            }

            using (var process = Process.Start(startInfo))
            {
                // Both streams are read at once before waiting, so neither pipe can fill up and
                // stall the child while WaitForExit blocks.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // After 60 seconds the child and any processes it started are killed.
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                }

                exitCode = process.ExitCode;
                // Standard output comes first, then standard error, so a caller can search one
                // string for messages from either stream.
                return output.Result + error.Result;
            }
        }
    }
}
