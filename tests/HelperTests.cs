/*
 * Checks that the macOS start-on-login helper launches the main app from the bundle that contains
 * it, and that it reports when that app is missing. It does this by publishing the helper into a
 * bundle layout built in a temporary folder. The main program is a shell script that only writes a
 * marker file, so the test can see whether it really ran. Repo and Run are internal so that other
 * test classes can reuse them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EpicPen.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Resolved once, when the class is first used, by walking upward from the test binaries to
        /// the folder that holds the solution file.
        /// </summary>
        internal static readonly string Repo = FindRepo();

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "EpicPen.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        internal static (int code, string output, string errors) Run(string program, string arguments, string input = "")
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(start);
            // Both output streams are read asynchronously before input is written or the exit is
            // awaited, so the child cannot block on a full pipe while the test waits for it to
            // exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing standard input sends end-of-input, so a child that reads it can finish.
            process.StandardInput.Close();
            // The limit is 300,000 ms (five minutes), which leaves room for a full dotnet publish.
            Assert.True(process.WaitForExit(300_000), "timed out: " + program);
            return (process.ExitCode, output.Result, errors.Result);
        }

        [Fact]
        public void AtLoginTheHelperLaunchesTheMainAppFromItsBundleAndReportsAMissingOne()
        {
            var root = Directory.CreateTempSubdirectory("layout").FullName;
            var main = Path.Combine(root, "EpicPen.app");
            // The helper sits under Contents/Library/LoginItems inside the main bundle, and the
            // main bundle is found from there.
            var helper = Path.Combine(main, "Contents/Library/LoginItems/EpicPen.Mac.StartOnLoginHelper.app");
            var published = Run("dotnet", $"publish \"{Repo}/EpicPen.Mac.StartOnLoginHelper\" -c Release -o \"{helper}/Contents/MacOS\"");
            Assert.True(published.code == 0, published.output);
            File.Copy(Path.Combine(Repo, "EpicPen.Mac.StartOnLoginHelper/Info.plist"), Path.Combine(helper, "Contents/Info.plist"));
            File.Copy(Path.Combine(Repo, "EpicPen/Info.plist"), Path.Combine(main, "Contents/Info.plist"));
            var marker = Path.Combine(root, "started");
            var program = Path.Combine(main, "Contents/MacOS/EpicPen");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.WriteAllText(program, $"#!/bin/sh\necho started > \"{marker}\"\n");
            // Without the user execute bit the helper could not start the script.
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var helperProgram = Path.Combine(helper, "Contents/MacOS/EpicPen.Mac.StartOnLoginHelper");

            var launched = Run(helperProgram, "");
            Assert.Equal(0, launched.code);
            Assert.Contains("launched " + main, launched.errors);
            // The launched program runs on its own, so the test polls up to 100 × 50 ms, about
            // five seconds, for the marker.
            for (var i = 0; i < 100 && !File.Exists(marker); i++) System.Threading.Thread.Sleep(50);
            Assert.True(File.Exists(marker));

            // With the program deleted, the helper still exits with 0 and only reports the problem
            // on standard error.
            File.Delete(program);
            var missing = Run(helperProgram, "");
            Assert.Equal(0, missing.code);
            Assert.Contains("no application at " + main, missing.errors);
        }
    }
}
