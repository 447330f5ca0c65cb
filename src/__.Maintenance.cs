using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.ComponentModel;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaZa {
    // ---- 全盘空间扫描：独立于清理引擎，只读取真实文件大小 ----
    public sealed class SpaceAnalysisPage : MaintenancePage {
        public event Action CacheRequested;
        private readonly ComboBox drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 148, Margin = new Padding(0, 6, 10, 0), AccessibleName = "全盘扫描范围" };
        private readonly Button scan = Theme.Button("开始全盘扫描", true);
        private readonly Button stop = Theme.Button("停止", false);
        private readonly Button up = Theme.Button("上一级", false);
        private readonly Button locate = Theme.Button("打开位置", false);
        private readonly Button caches = Theme.Button("缓存清理", false);
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, AccessibleName = "空间分析视图" };
        private readonly DataGridView directories = ListGrid();
        private readonly DataGridView files = ListGrid();
        private readonly TextBox detail = Details();
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 4, Style = ProgressBarStyle.Marquee, Visible = false };
        private SpaceAnalysisResult result; private SpaceDirectory current; private CancellationTokenSource cancellation;
        public SpaceAnalysisPage() : base("全盘看清，空间花在哪里。", "扫描实际文件与目录，按占用排序，逐层找到大户。", "遍历所选本地磁盘，可发现规则之外的软件与文件占用。双击目录逐层查看，“大文件”保留全盘最大的 200 个文件。\r\n本页只分析；未知文件不会自动当作垃圾。缓存可到“缓存清理”确认处理，其他文件可打开位置查看。") {
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)) drives.Items.Add(drive.Name);
            drives.Items.Add("所有本地磁盘");
            // Prefer C:\ when it is listed; with no ready fixed drive, index 0 is the all-drives
            // entry and Scan then finds no roots.
            int initial = drives.Items.IndexOf("C:\\"); drives.SelectedIndex = initial >= 0 ? initial : 0;
            Tools.Controls.AddRange(new Control[] { drives, scan, stop, up, locate, caches }); stop.Enabled = up.Enabled = locate.Enabled = false;
            Column(directories, "name", "目录 / 本层文件", 40);
            Column(directories, "bytes", "占用", 18);
            Column(directories, "files", "文件数", 18);
            Column(directories, "state", "读取状态", 24);
            Column(files, "name", "文件路径", 65);
            Column(files, "size", "大小", 15);
            Column(files, "date", "修改时间", 20);
            directories.ReadOnly = files.ReadOnly = true;
            var dirPage = new TabPage("目录占用"); dirPage.Controls.Add(directories);
            var filePage = new TabPage("大文件 · Top 200"); filePage.Controls.Add(files);
            tabs.TabPages.Add(dirPage); tabs.TabPages.Add(filePage);
            Body.Controls.Add(tabs, 0, 2); Body.Controls.Add(detail, 0, 3); Status.Controls.Add(progress); progress.BringToFront();
            Status.Padding = new Padding(0, 0, 0, 6);
            Status.Text = "选择磁盘后开始扫描；只读取文件信息，不会删除。";
            detail.Text = "全盘扫描包含可读取的系统目录、软件目录与个人文件。\r\n权限不足、目录链接和离线占位文件会跳过；不强行获取权限。大小按文件逻辑字节统计，硬链接可能重复计算，不等于实际可释放空间。";
            // Stop only cancels the token; the scan task decides how much of the result to keep.
            scan.Click += async (sender, e) => await Scan(); stop.Click += (sender, e) => RequestStop();
            // A null parent means RenderDirectories shows the drive overview again.
            up.Click += (sender, e) => { if (current != null) { current = current.Parent; RenderDirectories(); } };
            // Header clicks have a negative row index, and the per-level file total row has no
            // Tag, so neither drills down.
            directories.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0 && directories.Rows[e.RowIndex].Tag is SpaceDirectory d) { current = d; RenderDirectories(); } };
            directories.SelectionChanged += (sender, e) => ShowSelection(); files.SelectionChanged += (sender, e) => ShowSelection(); tabs.SelectedIndexChanged += (sender, e) => ShowSelection();
            locate.Click += (sender, e) => {
                string path = SelectedPath(); if (path == null) return;
                // Explorer is started by full path without the shell, and the path is quoted so
                // spaces survive the /select argument.
                try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), Arguments = "/select,\"" + path + "\"", UseShellExecute = false }); }
                catch (Exception ex) { Status.Text = "无法打开位置：" + ex.Message; }
            };
            // Copy the delegate first so an unsubscribe between the check and the call cannot
            // leave it null.
            caches.Click += (sender, e) => { var handler = CacheRequested; if (handler != null) handler(); };
        }
        /// <summary>
        /// Does nothing when no scan is running.
        /// </summary>
        public void RequestStop() { if (cancellation != null) { cancellation.Cancel(); Status.Text = "正在停止，保留已读取的结果…"; } }
        private async Task Scan() {
            // Blocks a second scan while one is active.
            if (Working) return;
            // The all-drives entry is matched by its display text, so it must never be passed on
            // as a root.
            string[] roots = drives.SelectedItem.ToString() == "所有本地磁盘" ? drives.Items.Cast<string>().Where(s => s != "所有本地磁盘").ToArray() : new[] { drives.SelectedItem.ToString() };
            if (roots.Length == 0) return;
            cancellation = new CancellationTokenSource(); Activity(true); scan.Enabled = drives.Enabled = up.Enabled = locate.Enabled = caches.Enabled = false; stop.Enabled = true;
            // Drop the old tree first so Up and Open location cannot point into stale results.
            directories.Rows.Clear(); files.Rows.Clear(); result = null; current = null; progress.Visible = true;
            Status.Text = "正在遍历磁盘；文件数量未知，扫描过程中可停止。";
            // Created on the UI thread so reports arrive there; the page may be closed mid-scan.
            IProgress<string> reporter = new Progress<string>(text => { if (!IsDisposed) Status.Text = text; });
            try {
                // Walking runs on the thread pool; the status below reads Complete to tell a
                // stopped scan from a finished one.
                result = await Task.Run(() => SpaceAnalyzer.Scan(roots, cancellation.Token, (count, path) => reporter.Report("已读取 " + count.ToString("N0") + " 个文件 · " + path)));
                RenderDirectories();
                foreach (var file in result.Largest) { int row = files.Rows.Add(file.Path, Engine.Size(file.Bytes), file.Modified.ToString("yyyy-MM-dd HH:mm")); files.Rows[row].Tag = file; }
                // No file row stays selected, so Open location stays off until the user picks one.
                files.ClearSelection(); files.CurrentCell = null;
                Status.Text = (result.Complete ? "扫描完成" : "已停止 · 部分结果") + "：" + result.Files.ToString("N0") + " 个文件 · " + Engine.Size(result.Bytes) + " · 无法读取 " + result.Errors + " 处 · 跳过链接/离线项 " + result.Links + " 处。";
                detail.Text = "双击目录查看下一层，点击“上一级”返回。\r\n全盘读取到的占用包含正常文件，不能直接当作可清理大小。“大文件”按逻辑大小排序，可通过“打开位置”自行核对。\r\n已知缓存请点击“缓存清理”重新扫描并确认。";
            } catch (Exception ex) { Status.Text = "扫描未完成：" + ex.Message; }
            finally { cancellation.Dispose(); cancellation = null; progress.Visible = false; stop.Enabled = false; scan.Enabled = drives.Enabled = caches.Enabled = true; Working = false; up.Enabled = current != null; ShowSelection(); Activity(false); }
        }
        private void RenderDirectories() {
            directories.Rows.Clear(); if (result == null) return;
            var nodes = current == null ? result.Roots : current.Children;
            foreach (var node in nodes.OrderByDescending(n => n.Bytes)) {
                // Roots show their full path. Child paths lose the trailing backslash first, since
                // GetFileName of "D:\Data\" is empty.
                string name = current == null ? node.Path : Path.GetFileName(node.Path.TrimEnd('\\'));
                int row = directories.Rows.Add(name, Engine.Size(node.Bytes), node.Files.ToString("N0"), node.Errors > 0 ? "部分未读取 · " + node.Errors : (result.Complete ? "已读取" : "部分结果"));
                directories.Rows[row].Tag = node;
            }
            // This summary row carries no Tag, so Open location and drill-down ignore it.
            if (current != null && current.DirectFiles > 0) directories.Rows.Add("本层文件合计（切换大文件页查看最大文件）", Engine.Size(current.DirectBytes), current.DirectFiles.ToString("N0"), "仅分析");
            directories.ClearSelection(); directories.CurrentCell = null; up.Enabled = !Working && current != null; locate.Enabled = false;
            detail.Text = "当前位置：" + (current == null ? "磁盘概览" : current.Path) + "\r\n双击目录继续查看；目录大小包含其下已读取的全部文件。";
        }
        private string SelectedPath() {
            // Tab 0 is the directory view; any other tab reads the large-file grid.
            var grid = tabs.SelectedIndex == 0 ? directories : files; var row = grid.CurrentRow; object value = row == null ? null : row.Tag;
            if (value is SpaceDirectory dir) return dir.Path; if (value is LargeFile file) return file.Path; return null;
        }
        private void ShowSelection() {
            string path = SelectedPath(); locate.Enabled = !Working && path != null;
            if (path != null) detail.Text = "路径：" + path + "\r\n" + (tabs.SelectedIndex == 0 ? "双击目录可逐层查看。" : "大文件可能是正常的工作文件、系统文件或软件数据，请先核对用途。") + "\r\n点击“打开位置”在资源管理器中查看。";
        }
    }

    public sealed class SpaceDirectory {
        public string Path; public SpaceDirectory Parent;
        public List<SpaceDirectory> Children = new List<SpaceDirectory>();
        public long DirectFiles, DirectBytes, Files, Bytes; public int Errors;
    }
    public sealed class LargeFile { public string Path; public long Bytes; public DateTime Modified; }
    public sealed class SpaceAnalysisResult {
        public List<SpaceDirectory> Roots = new List<SpaceDirectory>();
        public List<LargeFile> Largest = new List<LargeFile>();
        public long Files, Bytes; public int Errors, Links; public bool Complete;
    }
    public static class SpaceAnalyzer {
        // Links, junctions, offline files and cloud placeholders (recall on open, recall on data
        // access) are skipped: reading them would count another place or download the file.
        private const FileAttributes Skipped = FileAttributes.ReparsePoint | FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;
        private const int Keep = 200;
        public static SpaceAnalysisResult Scan(string[] roots, CancellationToken token, Action<long, string> progress) {
            var result = new SpaceAnalysisResult(); long floor = -1;
            foreach (var root in roots) {
                if (token.IsCancellationRequested) break;
                var node = new SpaceDirectory { Path = root }; result.Roots.Add(node); Walk(node, result, ref floor, token, progress);
            }
            Trim(result.Largest); result.Complete = !token.IsCancellationRequested;
            return result;
        }
        /// <summary>
        /// Depth first; each child's totals are added once its walk returns, so a stopped scan
        /// still rolls up everything it read.
        /// </summary>
        private static void Walk(SpaceDirectory node, SpaceAnalysisResult result, ref long floor, CancellationToken token, Action<long, string> progress) {
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(node.Path).GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { node.Errors++; result.Errors++; return; }
            foreach (var entry in entries) {
                if (token.IsCancellationRequested) return;
                try {
                    if ((entry.Attributes & Skipped) != 0) { result.Links++; continue; }
                    if (entry is DirectoryInfo) {
                        var child = new SpaceDirectory { Path = entry.FullName, Parent = node }; node.Children.Add(child);
                        Walk(child, result, ref floor, token, progress);
                        node.Files += child.Files; node.Bytes += child.Bytes; node.Errors += child.Errors; continue;
                    }
                    long length = ((FileInfo)entry).Length;
                    // Candidates are trimmed back to the 200 largest whenever they pile up; from
                    // then on only a file larger than the smallest kept one can enter.
                    if (length > floor) { result.Largest.Add(new LargeFile { Path = entry.FullName, Bytes = length, Modified = entry.LastWriteTime }); if (result.Largest.Count >= Keep * 10) { Trim(result.Largest); floor = result.Largest[Keep - 1].Bytes; } }
                    node.DirectFiles++; node.DirectBytes += length; node.Files++; node.Bytes += length; result.Files++; result.Bytes += length;
                    if (progress != null && result.Files % 1000 == 0) progress(result.Files, node.Path);
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { node.Errors++; result.Errors++; }
            }
        }
        private static void Trim(List<LargeFile> largest) { largest.Sort((a, b) => b.Bytes.CompareTo(a.Bytes)); if (largest.Count > Keep) largest.RemoveRange(Keep, largest.Count - Keep); }
    }
}
