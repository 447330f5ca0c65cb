using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Tests change PATH, the registry and shared windows, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaZa.Tests
{
    /// <summary>A fresh folder under the temp folder, removed with everything in it.</summary>
    sealed class TestFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "oblaza-test-" + Guid.NewGuid().ToString("N"));
        public TestFolder() { Directory.CreateDirectory(Root); }
        public string File(string relative, int bytes, int daysOld = 0)
        {
            var path = Path.Combine(Root, relative); Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            if (daysOld > 0) System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }
        public string Link(string target, string relative) { var path = Path.Combine(Root, relative); Run("ln", "-s \"" + target + "\" \"" + path + "\""); return path; }
        public void Dispose() { Run("rm", "-rf \"" + Root + "\""); }

        public static int Run(string program, string arguments) { using (var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; } }
        /// <summary>The checkout, found from the test's own folder, for stubs/.</summary>
        public static string Checkout() { var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!System.IO.File.Exists(Path.Combine(dir.FullName, "OblaZa.slnx"))) dir = dir.Parent; return dir.FullName; }
        public static string Program { get { return typeof(Engine).Assembly.Location; } }
        public static void StubsOnPath() { var stubs = Path.Combine(Checkout(), "stubs"); var path = Environment.GetEnvironmentVariable("PATH"); if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path); }
    }
}
