/*
 * Launches a built program or script as a user would, with extra environment variables, and
 * returns its standard output; the other members build the paths and temp files handed to Start,
 * which fails the test on a non-zero exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Starts a command as a user does, and gives back what it printed.</summary>
    static class Run
    {
        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up parent folders from the test binaries until one holds stubs.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string Program(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
        }

        public static string TempFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Start(string command, string argument, IDictionary<string, string> environment)
        {
            // Quoting keeps a path with spaces as one argument.
            var start = new ProcessStartInfo(command, "\"" + argument + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var pair in environment)
                start.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(start))
            {
                // Reading stderr in the background while stdout is read keeps either pipe from
                // filling and stalling the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, command + " " + argument + ": " + error.Result);
                // Folding line endings to \n lets tests compare one literal on every platform.
                return output.Replace("\r\n", "\n");
            }
        }
    }
}
