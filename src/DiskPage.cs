/*
 * A Windows Forms page that shows one fixed drive's size and free space and runs an analysis or
 * optimization pass on it, streaming the pass's output into a log. The constructor lists the ready
 * fixed drives, builds the metric cards, progress row and log, and wires the handlers. ReadDisk
 * gets a DiskSnapshot on a worker thread and fills the cards. Run optionally asks for
 * confirmation, then awaits DiskOptimizer.RunAsync and turns each output line into log text and
 * progress. Both return early while Working is set, disable the controls for the duration and
 * re-enable them in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaZa {
    public sealed class DiskPage : MaintenancePage {
        private readonly MetricCard capacity = new MetricCard(), free = new MetricCard(), media = new MetricCard();
        private readonly TextBox detail = Details(), log = Details();
        private readonly ComboBox drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(0, 6, 10, 0), AccessibleName = "优化目标磁盘" };
        private readonly Button refresh = Theme.Button("读取信息"), analyze = Theme.Button("分析磁盘", true), optimize = Theme.Button("优化所选磁盘");
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 6 };
        private readonly Label stage = new Label { Dock = DockStyle.Fill, Text = "等待操作", ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
        public DiskPage() : base("磁盘优化，在这里完成。", "分析、优化、查看进度，无需切换到系统管理窗口。", "选择磁盘后可直接分析或优化。底层使用 Windows 磁盘优化引擎，按介质选择 SSD 的 TRIM、机械硬盘的整理等适合的操作。\r\n分析与优化需要系统授权；只在你点击后申请。运行中显示引擎原始输出，完成前关闭轻清会等待本次任务结束。") {
            // Name is "C:\"; trimming the backslash gives "C:", which matches the lookup below and
            // the volume passed on.
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)) drives.Items.Add(drive.Name.TrimEnd('\\'));
            // Preselects C: when present, otherwise the first listed drive; with no fixed ready
            // drives nothing is selected and the handlers below return immediately.
            if (drives.Items.Count > 0) { int c = drives.Items.IndexOf("C:"); drives.SelectedIndex = c >= 0 ? c : 0; }
            Tools.Controls.AddRange(new Control[] { drives, refresh, analyze, optimize });
            var topPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = Padding.Empty };
            for (int c = 0; c < 3; c++) topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); topPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            capacity.Title = "磁盘总容量"; capacity.Note = "点击读取信息"; free.Title = "可用空间"; free.Note = "容量按 1024 进制换算"; media.Title = "优化策略"; media.Value = "按介质优化"; media.Note = "Windows 引擎 /O 模式"; media.ValueColor = Theme.Green;
            capacity.Margin = free.Margin = new Padding(0, 0, 10, 0); media.Margin = Padding.Empty;
            topPanel.Controls.Add(capacity, 0, 0); topPanel.Controls.Add(free, 1, 0); topPanel.Controls.Add(media, 2, 0);
            var progressPanel = new Panel { Dock = DockStyle.Fill }; progressPanel.Controls.Add(stage); progressPanel.Controls.Add(progress);
            topPanel.Controls.Add(progressPanel, 0, 1); topPanel.SetColumnSpan(progressPanel, 3);
            log.AccessibleName = "磁盘维护实时输出"; log.Text = "分析和优化的实际输出将在这里展示。"; topPanel.Controls.Add(log, 0, 2); topPanel.SetColumnSpan(log, 3);
            Body.Controls.Add(topPanel, 0, 2); Body.Controls.Add(detail, 0, 3);
            detail.Text = "“分析磁盘”读取碎片统计；“优化所选磁盘”会改变磁盘布局或执行 TRIM。\r\n先结束大型复制、安装和构建任务。磁盘优化不等于释放文件空间，也不能保证解决所有卡顿。\r\n没有后台自动优化；不会强制对 SSD 执行传统碎片整理。";
            // Changing the drive resets both cards to the placeholder and -1 ratio, clears the log
            // and zeroes progress, so figures from the previous drive are never shown against the
            // new one.
            Status.Text = "准备就绪。可先读取信息，再分析磁盘。"; refresh.Click += async (s, e) => await ReadDisk(); drives.SelectedIndexChanged += (s, e) => { capacity.Value = free.Value = "—"; free.UsedRatio = -1; capacity.Note = "点击读取信息"; capacity.Invalidate(); free.Invalidate(); log.Clear(); stage.Text = "等待操作"; progress.Value = 0; }; analyze.Click += async (s, e) => await Run(false); optimize.Click += async (s, e) => await Run(true);
        }
        /// <summary>
        /// The controls stay disabled whenever the drive list is empty, even when enabled is true.
        /// </summary>
        private void Buttons(bool enabled) { drives.Enabled = refresh.Enabled = analyze.Enabled = optimize.Enabled = enabled && drives.Items.Count > 0; }
        private async Task ReadDisk() {
            DiskSnapshot snap; if (Working || drives.SelectedItem == null) return; string volume = drives.SelectedItem.ToString();
            Activity(true); Buttons(false); Status.Text = "正在读取 " + volume + " 信息…";
            // The return inside catch still runs finally, so the buttons come back after a failed
            // read; reaching the lines below means snap was assigned.
            try { snap = await Task.Run(() => SystemMaintenance.ReadDisk(volume)); } catch (Exception ex) { Status.Text = "读取失败：" + ex.Message; return; } finally { Buttons(true); Activity(false); }
            // A zero Total marks the read as unusable, and UsedRatio -1 matches the reset value
            // used on selection change; for example Total 500 GB and Free 125 GB give 1 - 0.25 =
            // 0.75.
            capacity.Value = snap.Total > 0 ? Engine.Size(snap.Total) : "未读取"; capacity.Note = "文件系统：" + (snap.Format ?? "未知"); free.Value = snap.Total > 0 ? Engine.Size(snap.Free) : "未读取"; free.UsedRatio = snap.Total > 0 ? 1 - (double)snap.Free / snap.Total : -1; capacity.Invalidate(); free.Invalidate();
            detail.Text = volume + " 关联磁盘型号：" + snap.Model + "\r\n优化由 Windows 引擎按实际介质选择。\r\n读取时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (snap.Error == null ? "" : "\r\n部分信息未能读取：" + snap.Error);
            Status.Text = snap.Error == null ? "读取完成。可在本页分析或优化所选磁盘。" : "已展示可读取的信息，部分信息无法读取。";
        }
        private async Task Run(bool optimizeDisk) {
            if (Working || drives.SelectedItem == null) return; string volume = drives.SelectedItem.ToString();
            if (optimizeDisk) {
                using (var form = new MaintenanceConfirmForm("确认磁盘优化", "优化所选磁盘 " + volume, "Windows 将按介质选择适合的操作。不会删除个人文件；操作可能持续较长时间。", "目标磁盘：" + volume + "\r\n策略：按介质优化（/O），不强制传统碎片整理。\r\n执行期间请保持供电。轻清将在本页显示进度和结果。", "我已结束大型磁盘任务，确认开始优化所选磁盘。", "开始优化")) {
                    // Cancelling returns before any control or status changes; analysis runs
                    // without this dialog.
                    if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
                }
            }
            Activity(true); Buttons(false); progress.Style = ProgressBarStyle.Marquee; stage.Text = "等待系统授权…"; Status.Text = "请处理系统授权提示；取消授权不会执行操作。"; log.Clear();
            // Progress<string> is created on the UI thread, so reports from RunAsync are posted
            // back to it; the IsDisposed check drops lines that arrive after the page is gone.
            var reporter = new Progress<string>(line => {
                if (IsDisposed) return;
                // Once the log passes 50,000 characters only the last 30,000 are kept, leaving a
                // gap so trimming does not happen on every new line.
                if (log.TextLength > 50000) log.Text = log.Text.Substring(log.TextLength - 30000);
                log.AppendText(line + Environment.NewLine); log.SelectionStart = log.TextLength; log.ScrollToCaret();
                stage.Text = "正在" + (optimizeDisk ? "优化" : "分析") + " " + volume;
                // Takes the first one to three digits before a percent sign, e.g. "Pass 2: 47 %
                // complete" yields 47; values above 100 are skipped because the bar's range is
                // 0–100, and the first usable value switches the bar from marquee to a real fill.
                Match m = Regex.Match(line, @"(\d{1,3})\s*%");
                int percent;
                if (m.Success && int.TryParse(m.Groups[1].Value, out percent) && percent <= 100) { progress.Style = ProgressBarStyle.Continuous; progress.Value = percent; stage.Text += " · 当前阶段 " + percent + "%"; }
            });
            // The cast is needed because Progress<T> implements Report explicitly. A
            // Win32Exception with native code 1223 is reported as a declined authorization prompt,
            // and any other exception shows its message. Success fills the bar to 100, and failure
            // shows the exit code.
            DiskRunResult result; try { result = await DiskOptimizer.RunAsync(Application.ExecutablePath, volume, optimizeDisk, line => ((IProgress<string>)reporter).Report(line)); progress.Style = ProgressBarStyle.Continuous; progress.Value = result.Success ? 100 : 0; stage.Text = result.Success ? "本次操作已完成" : "本次操作未成功"; Status.Text = result.Success ? volume + (optimizeDisk ? " 优化完成。" : " 分析完成。") + "请查看上方实际输出。" : "操作未完成，退出码：" + result.ExitCode + "。请查看输出。"; }
            catch (Exception ex) { progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; stage.Text = "未执行或未完成"; Status.Text = ex is Win32Exception w && w.NativeErrorCode == 1223 ? "已取消系统授权，未执行操作。" : "维护未完成：" + ex.Message; }
            finally { Buttons(true); Activity(false); }
        }
    }
}
