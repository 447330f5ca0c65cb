/*
 * Runs the main window of a cache cleanup tool. A side rail switches between a cleaning page and
 * four maintenance pages, all stacked in one host panel. A scan walks the rule list one rule at a
 * time on background tasks. Each ScanResult is stored by rule id, and its sizes and state are
 * written into the grid row tagged with that rule. A row feeds the clean step only if it is
 * checked, its scan completed, its eligible bytes are above zero and it is not scan-only. The
 * clean step confirms with the user, records free space before and after in an OperationReport,
 * and then drops all scan results, so a new scan is required before the next clean. The busy and
 * maintenanceBusy flags gate navigation, editing and closing. A close request during work cancels
 * that work, and the window closes once it ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace OblaZa
{
    static partial class Program
    {
        /// <summary>
        /// Draws on a 64 by 64 transparent bitmap and wraps the bitmap's HICON in an Icon.
        /// </summary>
        public static Icon MakeIcon()
        {
            using (Bitmap bmp = new Bitmap(64, 64))
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush blue = new SolidBrush(Theme.Blue))
            using (SolidBrush green = new SolidBrush(Theme.Green))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(blue, 4, 4, 56, 56);
                // The green wedge starts at 315 degrees and sweeps 270. GDI+ angles run clockwise
                // from the positive x-axis, so the 90-degree gap from 225 to 315 sits at the top.
                g.FillPie(green, 18, 18, 28, 28, 315, 270);
                // A small blue dot over the wedge's centre turns the wedge into a ring.
                g.FillEllipse(blue, 26, 26, 12, 12);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }

    public sealed class MainForm : Form
    {
        /// <summary>
        /// Order of this list sets both the grid row order and the scan order.
        /// </summary>
        readonly List<CleanupRule> rules;
        /// <summary>
        /// Keyed by rule Id. It is cleared when a scan starts and again after every clean, and only
        /// rules with an entry here can be checked or cleaned.
        /// </summary>
        readonly Dictionary<string, ScanResult> results = new Dictionary<string, ScanResult>();
        readonly DataGridView grid = new DataGridView();
        readonly MetricCard freeCard = new MetricCard();
        readonly MetricCard foundCard = new MetricCard();
        readonly MetricCard selectedCard = new MetricCard();
        readonly Button scanButton = Theme.Button("扫描已知缓存", true);
        readonly Button stopButton = Theme.Button("停止", false);
        readonly Button recommendButton = Theme.Button("选择推荐项", false);
        readonly Button cleanButton = Theme.Button("清理所选", true);
        readonly Button exportButton = Theme.Button("导出报告", false);
        readonly Label status = new Label();
        readonly Label detailName = new Label();
        readonly Label detailImpact = new Label();
        readonly TextBox detailPaths = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly SideRail rail = new SideRail();
        readonly SpaceAnalysisPage analysisPage = new SpaceAnalysisPage();
        readonly Panel contentHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        readonly List<Control> pages = new List<Control>();
        /// <summary>
        /// A new source is made for each scan or clean, then disposed and set to null in that
        /// operation's finally block.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// True while a scan or clean runs. maintenanceBusy holds whatever the sub-pages last
        /// reported through ActivityChanged.
        /// </summary>
        bool busy;
        bool maintenanceBusy;
        /// <summary>
        /// True only while at least one stored result is complete. A clean always resets it to
        /// false.
        /// </summary>
        bool scanValid;
        bool closeWhenStopped;
        /// <summary>
        /// Null until a clean starts. It is then kept for export until the next scan clears it.
        /// </summary>
        OperationReport report;

        public MainForm()
        {
            Text = "轻清 · 空间清理与系统维护";
            Font = Theme.Font(9f);
            BackColor = Theme.Background;
            ForeColor = Theme.Ink;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            MinimumSize = new Size(1080, 720);
            Size area = Screen.PrimaryScreen.WorkingArea.Size;
            // Example: a 1366 by 728 work area gives min(1240, 1296) = 1240 wide and min(850, 638)
            // = 638 high, but MinimumSize still holds the window at 1080 by 720 or more.
            ClientSize = new Size(Math.Min(1240, area.Width - 70), Math.Min(850, area.Height - 90));
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Program.MakeIcon();
            // Rules must exist before FillRows, which creates one grid row per rule.
            rules = Catalog.Create();
            BuildLayout();
            FillRows();
            UpdateDisk();
            foundCard.Title = "发现缓存"; foundCard.Note = "扫描后展示目录占用";
            selectedCard.Title = "已选清理上限"; selectedCard.Note = "请先扫描并勾选项目"; selectedCard.ValueColor = Theme.Green;
            status.Text = "扫描已知缓存，或切换“全盘分析”查看磁盘全部可读取目录。";
            // These stay off until a scan finishes; SetBusy and UpdateSelection recompute them
            // later.
            stopButton.Enabled = recommendButton.Enabled = cleanButton.Enabled = exportButton.Enabled = false;
            scanButton.Click += async (s, e) => await ScanAsync();
            stopButton.Click += (s, e) => Stop();
            recommendButton.Click += (s, e) => ChooseRecommended();
            cleanButton.Click += async (s, e) => await CleanAsync();
            exportButton.Click += (s, e) => ExportReport();
            // Clears the initial row selection so the detail panel keeps its introductory text
            // until the user picks a row.
            Shown += (s, e) => { grid.ClearSelection(); grid.CurrentCell = null; grid.FirstDisplayedScrollingRowIndex = 0; };
            // Closing is refused while work runs and is remembered instead. SetBusy(false) or
            // MaintenanceActivity(false) calls Close again once the flags are clear, and that call
            // passes the first check.
            FormClosing += (sender, e) =>
            {
                if (!busy && !maintenanceBusy) return;
                e.Cancel = true;
                closeWhenStopped = true;
                if (busy) Stop();
                if (maintenanceBusy) analysisPage.RequestStop();
            };
        }

        private void BuildLayout()
        {
            // Two columns: a fixed 182-pixel rail and the content host that takes the rest.
            TableLayoutPanel outer = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=Padding.Empty };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 182));
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            Controls.Add(outer);
            outer.Controls.Add(rail,0,0); outer.Controls.Add(contentHost,1,0);
            TableLayoutPanel cleaningPage = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Margin=Padding.Empty };
            cleaningPage.RowStyles.Add(new RowStyle(SizeType.Absolute,114)); cleaningPage.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            // Page indices used by ShowPage follow this add order: 0 is cleaning, then the four
            // sub-pages in the order of the array below.
            contentHost.Controls.Add(cleaningPage); pages.Add(cleaningPage);
            cleaningPage.Controls.Add(new BrandHeader { Description="按已知规则扫描可清理缓存；全盘目录与大文件请到“全盘分析”查看。" },0,0);
            TableLayoutPanel page = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6,
                Padding = new Padding(24,18,24,10), Margin = Padding.Empty
            };
            // Rows are the metric cards, the toolbar, the grid (which takes the remaining height),
            // the detail box, the status line and the footer note.
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            cleaningPage.Controls.Add(page,0,1);

            TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            freeCard.Margin = new Padding(0, 0, 10, 0); foundCard.Margin = new Padding(0, 0, 10, 0); selectedCard.Margin = Padding.Empty;
            cards.Controls.Add(freeCard, 0, 0); cards.Controls.Add(foundCard, 1, 0); cards.Controls.Add(selectedCard, 2, 0);
            page.Controls.Add(cards, 0, 0);

            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0,12,0,4), Margin = Padding.Empty };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
            FlowLayoutPanel left = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, Margin=Padding.Empty };
            left.Controls.AddRange(new Control[]{scanButton, stopButton, recommendButton});
            // Right-to-left flow puts cleanButton, added first, at the far right with exportButton
            // to its left.
            FlowLayoutPanel right = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, FlowDirection=FlowDirection.RightToLeft, Margin=Padding.Empty };
            cleanButton.Margin = Padding.Empty; exportButton.Margin = new Padding(0,0,10,0);
            right.Controls.AddRange(new Control[]{cleanButton, exportButton});
            toolbar.Controls.Add(left,0,0); toolbar.Controls.Add(right,1,0); page.Controls.Add(toolbar,0,1);

            ConfigureGrid(); page.Controls.Add(grid,0,2);

            TableLayoutPanel detail = new TableLayoutPanel { Dock=DockStyle.Fill, BackColor=Color.White, ColumnCount=1, RowCount=3, Padding=new Padding(16,9,16,8), Margin=new Padding(0,10,0,0) };
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute,25)); detail.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); detail.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            detailName.Dock=DockStyle.Fill; detailName.Font=Theme.Font(10f,FontStyle.Bold); detailName.Text="清理前，先了解影响";
            detailImpact.Dock=DockStyle.Fill; detailImpact.ForeColor=Theme.Muted; detailImpact.Text="选中列表中的项目，可查看用途、影响与具体路径。清理前会显示确认清单。";
            detailPaths.Dock=DockStyle.Fill; detailPaths.Multiline=true; detailPaths.ReadOnly=true; detailPaths.BorderStyle=BorderStyle.None; detailPaths.BackColor=Color.White; detailPaths.ForeColor=Theme.Muted; detailPaths.ScrollBars=ScrollBars.Vertical; detailPaths.Font=new Font("Consolas",8.5f);
            detail.Controls.Add(detailName,0,0); detail.Controls.Add(detailImpact,0,1); detail.Controls.Add(detailPaths,0,2);
            page.Controls.Add(detail,0,3);

            Panel statusPanel = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty };
            // A marquee bar only signals activity. Neither the scan nor the clean reports a
            // percentage.
            progress.Dock=DockStyle.Bottom; progress.Height=3; progress.Visible=false; progress.Style=ProgressBarStyle.Marquee;
            status.Dock=DockStyle.Fill; status.TextAlign=ContentAlignment.MiddleLeft; status.Font=Theme.Font(8.5f);
            statusPanel.Controls.Add(status); statusPanel.Controls.Add(progress);
            page.Controls.Add(statusPanel,0,4);
            Label note = new Label {
                Dock=DockStyle.Fill, Font=Theme.Font(8),
                ForeColor=Theme.Muted,
                Text="v1.2   ·   全程本地处理   ·   GB 按 1024 进制显示   ·   目录大小为清理上限，实际释放以磁盘变化为准",
                TextAlign=ContentAlignment.BottomLeft
            };
            page.Controls.Add(note,0,5);

            // Sub-pages start hidden, and their activity changes are routed to MaintenanceActivity
            // so the rail and closing are gated by them too.
            MaintenancePage[] subPages = { analysisPage, new RegistryPage(), new DiskPage(), new SoftwarePage() };
            foreach (MaintenancePage subPage in subPages) {
                subPage.Visible = false;
                subPage.ActivityChanged += MaintenanceActivity;
                pages.Add(subPage);
                contentHost.Controls.Add(subPage);
            }
            // Fill-docked siblings overlap, so the cleaning page is brought to the top of the
            // z-order to be the one shown at start.
            cleaningPage.BringToFront();
            // The analysis page can ask for a cache scan. The request switches to the cleaning
            // page and scans, and is ignored while any work runs.
            analysisPage.CacheRequested += async () => { if (busy || maintenanceBusy) return; ShowPage(0); await ScanAsync(); };
            // Rail clicks are ignored while anything is busy, even though the rail is also
            // disabled then.
            rail.PageSelected += index => { if (!busy && !maintenanceBusy) ShowPage(index); };
        }

        /// <summary>
        /// Shows only the page at index, raises it above the other fill-docked pages and keeps the
        /// rail highlight in step.
        /// </summary>
        private void ShowPage(int index)
        {
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
            pages[index].BringToFront();
            rail.SelectPage(index);
        }

        /// <summary>
        /// The rail is enabled only when neither a cleaning task nor a maintenance task is active.
        /// A pending close is carried out as soon as maintenance reports it has stopped.
        /// </summary>
        private void MaintenanceActivity(bool active)
        {
            maintenanceBusy = active;
            rail.Enabled = !busy && !active;
            if (!active && closeWhenStopped) Close();
        }

        private void ConfigureGrid()
        {
            grid.Dock=DockStyle.Fill; grid.Margin=Padding.Empty; grid.BackgroundColor=Color.White; grid.BorderStyle=BorderStyle.None;
            grid.EnableHeadersVisualStyles=false; grid.RowHeadersVisible=false; grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=false;
            grid.MultiSelect=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; grid.GridColor=Color.FromArgb(237,241,243); grid.ColumnHeadersHeight=40;
            grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(237,244,254),ForeColor=Theme.Ink,Font=Theme.Font(9f),Padding=new Padding(5,0,0,0)};
            grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Theme.Ink,SelectionBackColor=Color.FromArgb(228,239,255),SelectionForeColor=Theme.Ink,Font=Theme.Font(9f),Padding=new Padding(5,0,0,0)};
            grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(250,252,255); grid.RowTemplate.Height=43;
            // The only editable column. grid.ReadOnly is toggled in SetBusy to freeze it during
            // work.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name="pick", HeaderText="选", Width=46, AutoSizeMode=DataGridViewAutoSizeColumnMode.None, ReadOnly=false });
            AddColumn("name","清理项目",32); AddColumn("group","类别",13); AddColumn("size","目录占用",14); AddColumn("eligible","清理上限",14); AddColumn("state","状态",23);
            // Commits a checkbox click at once, so CellValueChanged fires and the totals update
            // without waiting for the cell to lose focus.
            grid.CurrentCellDirtyStateChanged += (s,e)=>{ if(grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s,e)=>UpdateSelection();
            grid.SelectionChanged += (s,e)=>ShowDetail();
            // Blocks ticking a row unless the same tests Selected applies would accept it: not
            // busy, a valid scan, a complete result with eligible bytes, and not scan-only. Edits
            // to other columns pass through, but those columns are read-only anyway.
            grid.CellBeginEdit += (sender, e) => { if(e.ColumnIndex!=0) return; CleanupRule rule=(CleanupRule)grid.Rows[e.RowIndex].Tag; ScanResult hit; if(busy || !scanValid || !results.TryGetValue(rule.Id,out hit) || !hit.Complete || hit.EligibleBytes==0 || rule.ScanOnly) e.Cancel=true; };
        }
        private void AddColumn(string name,string title,float weight){ grid.Columns.Add(new DataGridViewTextBoxColumn { Name=name, HeaderText=title, FillWeight=weight, ReadOnly=true, SortMode=DataGridViewColumnSortMode.NotSortable }); }
        /// <summary>
        /// Cell values follow the column order: pick, name, group, size, eligible, state. The rule
        /// in Tag is how later code finds a row by Id.
        /// </summary>
        private void FillRows(){ foreach(CleanupRule rule in rules){ int r=grid.Rows.Add(false,rule.Name,rule.Group,"—","—","等待扫描"); grid.Rows[r].Tag=rule; foreach(DataGridViewCell cell in grid.Rows[r].Cells) cell.ToolTipText=rule.Impact; } }
        /// <summary>
        /// The scan-only suffix wins over the recommended one. Roots are listed one per line.
        /// </summary>
        private void ShowDetail(){ if(grid.CurrentRow==null || grid.CurrentRow.Tag==null)return; CleanupRule r=(CleanupRule)grid.CurrentRow.Tag; detailName.Text=r.Name+(r.ScanOnly?"  ·  仅分析":r.Recommended?"  ·  推荐项":""); detailImpact.Text=r.Impact; detailPaths.Text=string.Join(Environment.NewLine,r.Roots); }
        /// <summary>
        /// Always reads drive C. Example: 50 GB free of 200 GB shows 25.0% and a used ratio of
        /// 0.75. Any exception only shows the read-failure text.
        /// </summary>
        private void UpdateDisk(){ try { DriveInfo d=new DriveInfo("C"); freeCard.Title="C 盘可用空间"; freeCard.Value=Engine.Size(d.AvailableFreeSpace); freeCard.Note="共 "+Engine.Size(d.TotalSize)+"   /   可用 "+(100.0*d.AvailableFreeSpace/d.TotalSize).ToString("0.0")+"%"; freeCard.UsedRatio=1.0-(double)d.AvailableFreeSpace/d.TotalSize; freeCard.Invalidate(); } catch { freeCard.Value="读取失败"; freeCard.Invalidate(); } }

        private async Task ScanAsync()
        {
            // Drops old results and the report first so nothing from an earlier scan can be
            // cleaned or shown as current.
            results.Clear(); report=null; scanValid=false;
            cancellation=new CancellationTokenSource();
            // Unticking each row raises CellValueChanged, so the selection card resets as well.
            foreach(DataGridViewRow row in grid.Rows){ row.Cells[0].Value=false; row.Cells["size"].Value="—"; row.Cells["eligible"].Value="—"; row.Cells["state"].Value="等待扫描"; }
            foundCard.Title="发现缓存"; foundCard.Value="扫描中"; foundCard.Note="可随时停止；扫描不会删除文件"; foundCard.Invalidate();
            SetBusy(true);
            CancellationToken token=cancellation.Token;
            try {
                // Rules run one after another. Cancellation is checked between rules, and the
                // token also goes into Engine.Scan so a long rule can stop partway.
                foreach(CleanupRule rule in rules){ if(token.IsCancellationRequested)break;
                    // Finds the row whose tagged rule has this Id. If none matches, First throws
                    // and the catch below reports the scan as failed.
                    DataGridViewRow row=grid.Rows.Cast<DataGridViewRow>().First(x=>((CleanupRule)x.Tag).Id==rule.Id);
                    row.Cells["state"].Value="扫描中…"; status.Text="正在扫描："+rule.Name;
                    // The await resumes on the UI thread, so the grid updates below are direct.
                    // Only the file-count callback, which runs on the worker, goes through Ui.
                    ScanResult item=await Task.Run(()=>Engine.Scan(rule,token,count=>Ui(()=>{status.Text="正在扫描："+rule.Name+" · "+count.ToString("N0")+" 个文件";})));
                    results[rule.Id]=item;
                    row.Cells["size"].Value=Engine.Size(item.TotalBytes);
                    row.Cells["eligible"].Value=rule.ScanOnly?"仅分析":Engine.Size(item.EligibleBytes);
                    // Incomplete results show as stopped. Otherwise the first match wins: read
                    // errors, scan-only, no files, nothing eligible, then selectable with its file
                    // count. Example: complete with ReadErrors 2 shows the partial-read text even
                    // when bytes are eligible.
                    row.Cells["state"].Value=item.Complete ? (item.ReadErrors>0 ? "部分目录无法读取" : rule.ScanOnly ? "共享存储，保留" : item.FileCount==0 ? "暂无缓存" : item.EligibleBytes==0 ? "尚在保留期内" : "可选 · "+item.Files.Count.ToString("N0")+" 文件") : "扫描已停止";
                    // Running total of all scanned bytes, scan-only rules included.
                    foundCard.Value=Engine.Size(results.Values.Sum(s=>s.TotalBytes)); foundCard.Invalidate();
                }
                // A stopped scan still counts as valid if any rule finished, so those finished
                // rows can be cleaned.
                scanValid=results.Values.Any(s=>s.Complete);
                foundCard.Note=token.IsCancellationRequested ? "已停止，仅展示已扫描部分" : "含仅分析项目；实际释放可能更少";
                status.Text=token.IsCancellationRequested ? "扫描已停止。已完成的项目仍可勾选。" : "扫描完成。勾选需要清理的项目，点击行可查看路径与影响。";
                // Read errors are summed over every rule scanned and appended to the status line.
                int errors=results.Values.Sum(s=>s.ReadErrors); if(errors>0)status.Text+=" 有 "+errors+" 处目录或文件无法读取。";
            } catch(Exception error){ status.Text="扫描失败："+error.Message; }
            finally { foundCard.Invalidate(); UpdateDisk(); SetBusy(false); cancellation.Dispose(); cancellation=null; }
        }

        /// <summary>
        /// A row counts only if its checkbox holds true and its rule has a complete, non-scan-only
        /// result with eligible bytes above zero.
        /// </summary>
        private List<ScanResult> Selected(){ List<ScanResult> output=new List<ScanResult>(); foreach(DataGridViewRow row in grid.Rows){ CleanupRule rule=row.Tag as CleanupRule; ScanResult result; if(rule!=null && row.Cells[0].Value is bool && (bool)row.Cells[0].Value && results.TryGetValue(rule.Id,out result) && result.Complete && !rule.ScanOnly && result.EligibleBytes>0) output.Add(result);} return output; }
        /// <summary>
        /// After a clean (report set, scan no longer valid) the card shows the measured free-space
        /// change. A drop from 10 GB to 9.5 GB shows as a minus sign and 0.5 GB. Otherwise it sums
        /// the eligible bytes of the selected rows. Clean stays enabled only when idle, the scan is
        /// valid and something is selected.
        /// </summary>
        private void UpdateSelection(){ List<ScanResult> selected=Selected(); if(report!=null && !scanValid){ long delta=report.FreeSpaceAfter-report.FreeSpaceBefore; selectedCard.Title="磁盘可用空间增加"; selectedCard.Value=delta>=0 ? Engine.Size(delta) : "-"+Engine.Size(-delta); selectedCard.Note="以磁盘前后差值统计，受其他程序影响"; } else { selectedCard.Title="已选清理上限"; selectedCard.Value=Engine.Size(selected.Sum(s=>s.EligibleBytes)); selectedCard.Note=selected.Count==0?"勾选项目，查看预计清理上限":"已选择 "+selected.Count+" 项，清理前将再次确认"; } selectedCard.Invalidate(); cleanButton.Enabled=!busy && scanValid && selected.Count>0; }
        /// <summary>
        /// Overwrites every checkbox, ticking only recommended rules that pass the same tests as
        /// Selected. The final call refreshes the totals even when no cell changed.
        /// </summary>
        private void ChooseRecommended(){ foreach(DataGridViewRow row in grid.Rows){ CleanupRule r=(CleanupRule)row.Tag; row.Cells[0].Value=r.Recommended && !r.ScanOnly && results.ContainsKey(r.Id)&&results[r.Id].Complete&&results[r.Id].EligibleBytes>0; } UpdateSelection(); }

        private async Task CleanAsync()
        {
            // Guards again, since the button state can lag behind these flags.
            List<ScanResult> selected=Selected(); if(selected.Count==0 || busy || !scanValid)return;
            // A single selected result whose scan started more than 30 minutes ago blocks the
            // whole clean. Example: one scanned 31 minutes ago means nothing is cleaned.
            if(selected.Any(s=>DateTime.UtcNow-s.StartedUtc>TimeSpan.FromMinutes(30))){ MessageBox.Show(this,"扫描结果已超过 30 分钟，请重新扫描后再清理。","请重新扫描",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            // Anything but OK returns before any state is touched.
            using(ConfirmForm confirm=new ConfirmForm(selected)){ if(confirm.ShowDialog(this)!=DialogResult.OK)return; }
            // Free space is read before deleting so the report can give a before-and-after
            // difference. The report exists from here on, so even a stopped clean can be exported.
            cancellation=new CancellationTokenSource(); var token=cancellation.Token; SetBusy(true); report=new OperationReport{FreeSpaceBefore=Engine.FreeSpace()}; Exception fatal=null;
            try {
                // Running command lines are gathered once, off the UI thread, and handed to every
                // Engine.Clean call below.
                string[] commands=await Task.Run(()=>ProcessCommands());
                // Cancellation is checked before each rule, and each CleanResult is appended to
                // the report in selection order.
                foreach(ScanResult scan in selected){ if(token.IsCancellationRequested){report.Cancelled=true;break;} status.Text="正在清理："+scan.Rule.Name; CleanResult item=await Task.Run(()=>Engine.Clean(scan,token,count=>Ui(()=>{status.Text="正在清理："+scan.Rule.Name+" · 已处理 "+count.ToString("N0")+" 个文件";}),commands)); report.Items.Add(item);
                    DataGridViewRow row=grid.Rows.Cast<DataGridViewRow>().First(x=>((CleanupRule)x.Tag).Id==scan.Rule.Id); row.Cells["state"].Value=item.Cancelled?"已停止":"已清 "+item.DeletedFiles.ToString("N0")+" · 跳过 "+item.SkippedFiles.ToString("N0");
                    // A rule that stopped partway ends the loop and marks the whole report as
                    // cancelled.
                    if(item.Cancelled){report.Cancelled=true;break;} }
            } catch(Exception error){ fatal=error; report.Cancelled=true; }
            finally { report.FreeSpaceAfter=Engine.FreeSpace(); report.FinishedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"); if(token.IsCancellationRequested)report.Cancelled=true;
                // Files may have changed whatever the outcome, so every result is discarded and a
                // fresh scan is required.
                scanValid=false;
                // Rows that were cleaned keep their cleaned or stopped text. All other rows are
                // marked as waiting for a rescan.
                foreach(DataGridViewRow row in grid.Rows){ row.Cells[0].Value=false; row.Cells["size"].Value="请重新扫描"; row.Cells["eligible"].Value="—"; if(!report.Items.Any(item=>item.Id==((CleanupRule)row.Tag).Id))row.Cells["state"].Value="等待重新扫描"; }
                // After a clean, the found card counts deleted files instead of scanned bytes.
                results.Clear(); foundCard.Title="本次删除文件"; foundCard.Value=report.Items.Sum(i=>i.DeletedFiles).ToString("N0"); foundCard.Note="跳过 "+report.Items.Sum(i=>i.SkippedFiles).ToString("N0")+" 个占用、共享或已变化文件"; foundCard.Invalidate();
                selectedCard.Title="磁盘可用空间增加"; long delta=report.FreeSpaceAfter-report.FreeSpaceBefore; selectedCard.Value=delta>=0?Engine.Size(delta):"-"+Engine.Size(-delta); selectedCard.Note="以磁盘前后差值统计，受其他程序影响"; selectedCard.Invalidate();
                // SetBusy(false) may close the window when a close is pending, which is why
                // disposal is checked next.
                UpdateDisk(); SetBusy(false); cancellation.Dispose(); cancellation=null; }
            // The form may have been closed and disposed inside SetBusy.
            if(IsDisposed)return;
            status.Text=fatal!=null?"任务中止："+fatal.Message:report.Cancelled?"已停止。可导出报告查看已完成的清理。":"清理完成。可导出报告查看详情；再次清理前请重新扫描。";
            // The summary is skipped when the user asked to close. The sign comes from the
            // measured difference: 9.5 GB after 10 GB before shows as a minus sign and 0.5 GB.
            if(!IsDisposed && !closeWhenStopped){ long delta=report.FreeSpaceAfter-report.FreeSpaceBefore; string message="已删除 "+report.Items.Sum(i=>i.DeletedFiles).ToString("N0")+" 个缓存文件。\n\n磁盘可用空间变化："+(delta<0?"-":"+")+Engine.Size(Math.Abs(delta))+"\n当前 C 盘可用："+Engine.Size(report.FreeSpaceAfter)+"\n跳过文件："+report.Items.Sum(i=>i.SkippedFiles).ToString("N0")+"\n\n被占用、只读、共享硬链接或扫描后变化的文件会保留。"; if(fatal!=null)message+="\n\n中止原因："+fatal.Message; MessageBox.Show(this,message,report.Cancelled?"清理已停止":"本次清理结果",MessageBoxButtons.OK,MessageBoxIcon.Information);} }

        /// <summary>
        /// Stop is enabled only during work, and Export only once a report exists. UpdateSelection
        /// recomputes the clean button, and a pending close runs as soon as work ends.
        /// </summary>
        private void SetBusy(bool value){ busy=value; scanButton.Enabled=!value; stopButton.Enabled=value; grid.ReadOnly=value; rail.Enabled=!value && !maintenanceBusy; recommendButton.Enabled=!value&&scanValid; exportButton.Enabled=!value&&report!=null; progress.Visible=value; UpdateSelection(); if(!value&&closeWhenStopped)Close(); }
        /// <summary>
        /// Only cancels. The running scan or clean notices the token and finishes through its own
        /// finally block. The null check covers calls when no operation is active.
        /// </summary>
        private void Stop(){ if(cancellation!=null)cancellation.Cancel(); stopButton.Enabled=false; status.Text="正在停止，请稍候。已经完成的清理会保留。"; }
        /// <summary>
        /// Queues the action on the UI thread without waiting, and drops it if the form is gone.
        /// IsDisposed is checked again when the action runs, and InvalidOperationException is
        /// swallowed for a handle destroyed between the check and BeginInvoke.
        /// </summary>
        private void Ui(Action action){ if(IsDisposed || !IsHandleCreated)return; try { BeginInvoke((Action)(()=>{ if(!IsDisposed) action(); })); } catch(InvalidOperationException) { } }

        /// <summary>
        /// Asks WMI for the CommandLine of every process and skips null or empty values. On
        /// ManagementException or UnauthorizedAccessException it returns whatever was collected up
        /// to that point.
        /// </summary>
        private static string[] ProcessCommands(){ List<string> commands=new List<string>(); try { using(ManagementObjectSearcher search=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process")) using(ManagementObjectCollection values=search.Get()) foreach(ManagementObject value in values){ using(value){ string command=value["CommandLine"] as string; if(!string.IsNullOrEmpty(command))commands.Add(command); } } } catch(Exception ex) when(ex is ManagementException || ex is UnauthorizedAccessException) { } return commands.ToArray(); }
        /// <summary>
        /// Writes the report as JSON in UTF-8 without a byte-order mark, under a timestamped
        /// default name. A failed write is shown in a warning box and does not change the status
        /// line.
        /// </summary>
        private void ExportReport(){ if(report==null)return; using(SaveFileDialog dialog=new SaveFileDialog { Title="保存本地清理报告", Filter="JSON 报告 (*.json)|*.json", FileName="轻清报告_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".json", AddExtension=true }){ if(dialog.ShowDialog(this)!=DialogResult.OK)return; try { File.WriteAllText(dialog.FileName,new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false)); status.Text="报告已保存："+dialog.FileName; } catch(Exception error){ MessageBox.Show(this,"无法保存报告："+error.Message,"保存失败",MessageBoxButtons.OK,MessageBoxIcon.Warning);} } }
    }
}
