/*
 * Chooses one of three modes from the command line: a disk worker that hands off to DiskOptimizer,
 * a headless scan that writes a JSON summary of every catalog rule, or the normal single-instance
 * window. The two non-window modes return their own exit codes.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaZa
{
 internal static partial class Program
 {
  /// <summary>
  /// Set by the Mutex constructor; true only when this process created the named mutex.
  /// </summary>
  private static bool created;
  [STAThread]
  private static int Main(string[] args)
  {
   // Any arguments starting with the worker flag go to the worker, along with this executable's
   // path, and its result becomes the exit code.
   if (args.Length > 0 && args[0] == "--disk-worker") return DiskOptimizer.RunWorker(args, Application.ExecutablePath);
   // Needs exactly two arguments; the second is the output file path.
   if (args.Length == 2 && args[0] == "--scan-json")
   {
    // Any failure in a scan or in writing the file gives exit code 1 with no message.
    try
    {
     var groups = new List<object>();
     foreach (var rule in Catalog.Create())
     {
      // Rules are scanned one after another and cannot be cancelled.
      var result = Engine.Scan(rule, System.Threading.CancellationToken.None);
      groups.Add(new { id = rule.Id, name = rule.Name, bytes = result.TotalBytes, eligible = result.EligibleBytes, files = result.FileCount,
       errors = result.ReadErrors, links = result.LinkSkips, complete = result.Complete, scanOnly = rule.ScanOnly, roots = rule.Roots });
      // Only the totals go into the JSON, so each rule's file list is cleared to keep it from
      // being held until the report is written.
      result.Files.Clear();
     }
     // UTF8Encoding(false) writes the file without a byte-order mark.
     System.IO.File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(new { product="OblaZa 1.2", time=DateTime.Now.ToString("o"), free=Engine.FreeSpace(), groups=groups }), new System.Text.UTF8Encoding(false));
     return 0;
    }
    catch { return 1; }
   }
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // CatchException sends UI-thread exceptions to ThreadException, which shows a warning instead
   // of ending the process.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
   {
    MessageBox.Show("操作未能完成：" + e.Exception.Message, "轻清", MessageBoxButtons.OK, MessageBoxIcon.Warning);
   };
   // The Local\ prefix limits the check to the current session; a second launch sees created ==
   // false and exits with 0.
   using (Mutex mutex = new Mutex(true, @"Local\OblaZa-SingleInstance-1", out created))
   {
    if (!created) { MessageBox.Show("轻清已经在运行，请在任务栏中打开现有窗口。", "轻清"); return 0; }
    Application.Run(new MainForm());
   }
   return 0;
  }
 }
}
