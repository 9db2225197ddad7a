/*
 * Builds a temporary install folder with Application/<version> subfolders that hold tiny compiled
 * programs, runs Launcher.exe under mono from that folder, and reads the file the started program
 * writes to learn which program ran, from which folder and with which arguments. xUnit makes a new
 * instance per test, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// Runs Launcher.exe from a folder laid out as an install, with fake programs that write down
    /// where and how they were started.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets a distinct
        /// folder name with no separators in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private void FakeProgram(string version, string name)
        {
            var folder = Path.Combine(_dir, "Application", version);
            Directory.CreateDirectory(folder);
            // The fake writes "name|base folder|arguments joined by spaces" to the path in
            // LAUNCH_OUT, and the tests split it on '|'. The name goes straight into a C# string
            // literal, so it must not contain quotes or backslashes.
            var source = "class P { static void Main(string[] a) { System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"LAUNCH_OUT\"), \""
                         + name + "|\" + System.AppDomain.CurrentDomain.BaseDirectory + \"|\" + string.Join(\" \", a)); } }";
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(folder, name) };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(result.Errors.HasErrors);
        }

        private int RunLauncher(string arguments)
        {
            var launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
            // The launcher path is quoted because the build folder may contain spaces, and the
            // arguments are passed on unchanged.
            var info = new ProcessStartInfo("mono", "\"" + launcher + "\" " + arguments)
            {
                WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["LAUNCH_OUT"] = Path.Combine(_dir, "out.txt");
            info.EnvironmentVariables["XDG_DATA_HOME"] = _dir; // no install of the user's own is seen
            using (var process = Process.Start(info))
            {
                // Both redirected streams are read to the end so the child does not stall on a
                // full pipe before it exits.
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void StartsTheNewestInstallWithTheArguments()
        {
            // The launcher must pick 2.10.0 over 2.9.3, so the versions are compared as numbers,
            // not as text. As text, "2.9.3" would sort after "2.10.0".
            FakeProgram("2.9.3", "QuaviZa.exe");
            FakeProgram("2.10.0", "Utilities.exe");
            FakeProgram("2.10.0", "QuaviZa.exe");
            // The empty "v9.9.9" folder would be the highest version if it were read, so the
            // assertions show that it is passed over.
            Directory.CreateDirectory(Path.Combine(_dir, "Application", "v9.9.9"));

            Assert.Equal(0, RunLauncher("one two"));

            var parts = File.ReadAllText(Path.Combine(_dir, "out.txt")).Split('|');
            Assert.Equal("QuaviZa.exe", parts[0]);
            // BaseDirectory ends with a separator, so the separator is trimmed before the
            // comparison.
            Assert.Equal(Path.Combine(_dir, "Application", "2.10.0"), parts[1].TrimEnd('/'));
            Assert.Equal("one two", parts[2]);
        }

        [Fact]
        public void FailsWithoutAnInstall()
        {
            // With no Application folder, the launcher must fail and start nothing, so out.txt is
            // never written.
            Assert.NotEqual(0, RunLauncher(""));
            Assert.False(File.Exists(Path.Combine(_dir, "out.txt")));
        }
    }
}
