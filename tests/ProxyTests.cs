/*
 * Tests that run the example program under mono in a fresh temp folder and check how it builds and
 * uses a proxy dll made from the template. The constructor copies the example, the
 * Variable_Schicht dll and the template into that folder. Run starts the process there and returns
 * its exit code, standard output and standard error. Dispose deletes the folder. Within a test,
 * each run sees the files left by the runs before it, so the order of the steps matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // The static constructor runs once per process and reads the template beside the executable,
    // so each test runs the example with mono in a folder of its own
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// Each forwarded call's output line ends in ": " plus this text, so the tests strip it or
        /// search for it.
        /// </summary>
        private const string Filled = "Variable_Schicht, 53317d85c2c74622835f2e115b371038, 12.0.842.0";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string Template => Path.Combine(_folder, "ProxyDllTemplate.tpl");
        private string ProxyDll => Path.Combine(_folder, "53317d85c2c74622835f2e115b371038_Proxy.dll");

        public ProxyTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (string name in new[] { "Example.exe", "Variable_Schicht.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(_folder, name));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private (int exitCode, string output, string error) Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe")
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so a full error pipe cannot block the child while the test waits on output.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        [Fact]
        public void FirstUseBuildsTheProxyAndForwardsEachCall()
        {
            var run = Run();

            Assert.Equal(0, run.exitCode);
            Assert.True(File.Exists(ProxyDll));
            // Each of the four output lines is trimmed, which also drops any '\r', and has ": " +
            // Filled removed; the result must match the method names the example invokes, in the
            // same order.
            Assert.Equal(
                new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" },
                Array.ConvertAll(run.output.Trim().Split('\n'), line => line.Trim().Replace(": " + Filled, "")));
        }

        [Fact]
        public void ProxyIsRebuiltOnlyWhenTheTemplateIsNewer()
        {
            Assert.Equal(0, Run().exitCode);
            // A rebuilt proxy would then print "Changed Draw: ", which is how later steps tell
            // whether a rebuild happened.
            File.WriteAllText(Template, File.ReadAllText(Template).Replace("Draw: ", "Changed Draw: "));

            // With the template a minute older than the dll, the run must keep the old dll; the
            // leading "\n" confirms that the line is plain "Draw".
            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(-1));
            string output = Run().output;
            Assert.Contains("\nDraw: " + Filled, output);
            Assert.DoesNotContain("Changed Draw", output);

            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(1));
            Assert.Contains("Changed Draw: " + Filled, Run().output);

            // Without a template the existing dll is still loaded and answers
            File.Delete(Template);
            Assert.Contains("Changed Draw: " + Filled, Run().output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsAndLeavesNoProxy()
        {
            Assert.Equal(0, Run().exitCode);
            // The appended text breaks compilation, and dating the template after the dll forces a
            // rebuild attempt.
            File.AppendAllText(Template, "not C#");
            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(1));

            var run = Run();

            Assert.NotEqual(0, run.exitCode);
            Assert.Contains("Failed to compile assembly from source!", run.error);
            Assert.Contains("error CS", run.error);
            Assert.False(File.Exists(ProxyDll));

            // A template that compiles but holds no proxy class fails the type with the cause
            string original = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxyDllTemplate.tpl"));
            // The pristine template comes from the base directory because the folder's copy now
            // ends with the bad text; no dll is left after the failed run, so this run builds
            // again.
            File.WriteAllText(Template, original.Replace("CivilRuntime", "Other"));
            run = Run();
            Assert.NotEqual(0, run.exitCode);
            Assert.Contains("Failed to load the proxy class", run.error);
            Assert.Contains("TypeLoadException", run.error);
        }
    }
}
