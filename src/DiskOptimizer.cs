using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OblaZa {
    public sealed class DiskRunResult { public bool Success; public int ExitCode; }

    /// <summary>
    /// Windows' optimiser needs administrator rights, so the program starts itself elevated as a
    /// worker. An elevated child's output cannot be redirected to its parent, so the worker writes
    /// it to a file that the parent follows.
    /// </summary>
    public static class DiskOptimizer {
        /// <summary>
        /// Only a drive letter and a colon pass: "C:" and "d:", not "C:\" or "C". The volume is
        /// spliced into a WQL query and a command line after this check.
        /// </summary>
        public static bool ValidVolume(string volume) { return volume != null && volume.Length == 2 && volume[1] == ':' && ((volume[0] >= 'A' && volume[0] <= 'Z') || (volume[0] >= 'a' && volume[0] <= 'z')); }

        public static async Task<DiskRunResult> RunAsync(string exePath, string volume, bool optimize, Action<string> onLine) {
            if (!ValidVolume(volume)) throw new ArgumentException("请选择本地盘符。");
            string output = Path.GetTempFileName();
            try {
                using (var worker = Process.Start(new ProcessStartInfo { FileName = exePath, Arguments = "--disk-worker " + volume + (optimize ? " optimize" : " analyze") + " \"" + output + "\"", UseShellExecute = true, Verb = "runas" }))
                using (var reader = new StreamReader(new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) {
                    var pending = new StringBuilder();
                    while (!worker.HasExited) { Relay(reader, pending, onLine); await Task.Delay(200); }
                    Relay(reader, pending, onLine);
                    return new DiskRunResult { ExitCode = worker.ExitCode, Success = worker.ExitCode == 0 };
                }
            } finally { File.Delete(output); }
        }

        /// <summary>
        /// Hands on each newly completed line; a line still being written waits in pending.
        /// </summary>
        private static void Relay(StreamReader reader, StringBuilder pending, Action<string> onLine) {
            pending.Append(reader.ReadToEnd()); string text = pending.ToString(); int end = text.LastIndexOf('\n');
            if (end < 0) return;
            foreach (var line in text.Substring(0, end).Split('\n')) onLine(line.TrimEnd('\r'));
            pending.Remove(0, end + 1);
        }

        public static int RunWorker(string[] args, string exePath) {
            if (args.Length != 4 || args[0] != "--disk-worker" || !ValidVolume(args[1]) || (args[2] != "analyze" && args[2] != "optimize")) {
                Console.Error.WriteLine("用法：" + Path.GetFileName(exePath) + " --disk-worker <盘符，如 C:> analyze|optimize <输出文件>");
                return 2;
            }
            var start = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "defrag.exe"), Arguments = args[1] + (args[2] == "optimize" ? " /O" : " /A") + " /U /V", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // Shared for reading, so the waiting parent can follow the lines while they are written.
            using (var output = new StreamWriter(new FileStream(args[3], FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true })
            using (var defrag = Process.Start(start)) {
                string line; while ((line = defrag.StandardOutput.ReadLine()) != null) output.WriteLine(line);
                defrag.WaitForExit(); return defrag.ExitCode;
            }
        }
    }
}
