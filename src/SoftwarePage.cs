/*
 * Shows installed desktop software with icons, lets the user search and sort it, and starts one
 * program's own uninstaller after explicit confirmation. The scan button reads the inventory and
 * icons in the background, replaces the icon cache and calls Render. Render rebuilds the grid from
 * the cached inventory. Selecting a row calls ShowDetail, which resolves an uninstall plan to
 * decide whether uninstall is enabled. UninstallSelected resolves the plan again and shows
 * MaintenanceConfirmForm before launching anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaZa
{
 public sealed class SoftwarePage : MaintenancePage
 {
  /// <summary>
  /// Null until a read succeeds and reset to null when one fails; Render does nothing while it is
  /// null.
  /// </summary>
  private AppInventory inventory;
  private readonly DataGridView grid = ListGrid();
  private readonly TextBox detail = Details();
  private readonly TextBox search = new TextBox { Width = 180, Margin = new Padding(0, 8, 10, 0) };
  private readonly ComboBox sort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 164, Margin = new Padding(0, 6, 10, 0) };
  private readonly Button scan = Theme.Button("读取软件", true), uninstall = Theme.Button("卸载所选软件", true), system = Theme.Button("系统卸载", false), copy = Theme.Button("复制软件名", false);
  /// <summary>
  /// Keyed by InstalledApp instance and owned by the page; entries may be null, and their bitmaps
  /// are disposed when a new scan replaces them or the page is disposed.
  /// </summary>
  private readonly Dictionary<InstalledApp, Bitmap> icons = new Dictionary<InstalledApp, Bitmap>();
  /// <summary>
  /// Used for any app without a cached icon; disposed only in Dispose.
  /// </summary>
  private readonly Bitmap fallbackIcon = SystemIcons.Application.ToBitmap();
  public SoftwarePage() : base("软件管理，选中即可卸载。", "看图标、查占用，确认后启动软件自己的卸载向导。", "展示注册表登记的传统桌面软件，体积与安装时间来自软件自身上报，可能缺失或不准确。商店应用请在系统“应用”设置查看。\r\n本页无法可靠判断使用频率；安装较早不等于不常用。请根据自己的使用情况决定是否卸载。")
  {
   Body.RowStyles[1].Height = 96F; Tools.WrapContents = true; search.Width = 160; sort.Width = 150; search.AccessibleName = "搜索软件名称或发布者"; sort.AccessibleName = "软件排序";
   sort.Items.AddRange(new object[] { "体积：从大到小", "安装：从早到晚", "名称：A → Z" }); sort.SelectedIndex = 0;
   Tools.Controls.Add(scan); Tools.Controls.Add(new Label { Text = "搜索", AutoSize = true, Margin = new Padding(0, 10, 6, 0) }); Tools.Controls.Add(search); Tools.Controls.Add(sort);
   // Copy and uninstall stay disabled until ShowDetail finds a selected app.
   Tools.Controls.Add(uninstall); Tools.Controls.Add(system); Tools.Controls.Add(copy); copy.Enabled = uninstall.Enabled = false;
   grid.Columns.Add(new DataGridViewImageColumn { Name = "icon", HeaderText = "", Width = 44, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom, ReadOnly = true });
   grid.Columns[0].DefaultCellStyle.Padding = new Padding(8);
   Column(grid, "name", "软件名称", 32); Column(grid, "size", "上报体积", 14); Column(grid, "date", "安装日期", 16); Column(grid, "version", "版本", 17); Column(grid, "publisher", "发布者", 21); grid.ReadOnly = true;
   Body.Controls.Add(grid, 0, 2); Body.Controls.Add(detail, 0, 3);
   detail.Text = "先读取软件清单，点击软件查看详情和卸载入口。\r\n“卸载所选软件”在确认后调用软件自己的卸载向导，后续步骤由该向导完成。\r\n没有可靠卸载入口的条目可使用“系统卸载”。不会自动或批量卸载。";
   Status.Text = "准备就绪。点击“读取软件”，不会运行任何卸载程序。";
   // The Working check blocks overlapping scans, and the finally block clears Working again.
   scan.Click += async delegate
   {
    if (Working) return;
    Activity(true);
    scan.Enabled = search.Enabled = sort.Enabled = uninstall.Enabled = system.Enabled = copy.Enabled = false;
    Status.Text = "正在读取软件安装记录，不会卸载软件…";
    try
    {
     // Both reads run on the thread pool. The awaits resume on the UI thread, so the grid and
     // cache are changed only after both reads finish.
     var loaded = await Task.Run(() => SoftwareInventory.Read());
     var loadedIcons = await Task.Run(() => loaded.Items.ToDictionary(a => a, SoftwareIcons.Read));
     grid.Rows.Clear();
     // Rows are cleared before the old bitmaps are disposed, so the grid never draws a disposed
     // image.
     foreach (var icon in icons.Values) if (icon != null) icon.Dispose();
     icons.Clear(); foreach (var item in loadedIcons) icons.Add(item.Key, item.Value);
     inventory = loaded; Render();
    }
    catch (Exception ex) { inventory = null; grid.Rows.Clear(); Status.Text = "读取失败：" + ex.Message; }
    finally { scan.Enabled = search.Enabled = sort.Enabled = system.Enabled = true; Working = false; ShowDetail(); Activity(false); }
   };
   // While a scan is running, search and sort changes do not redraw the grid; the scan's own
   // Render picks them up.
   search.TextChanged += delegate { if (!Working) Render(); };
   sort.SelectedIndexChanged += delegate { if (!Working) Render(); };
   grid.SelectionChanged += delegate { ShowDetail(); };
   uninstall.Click += delegate { UninstallSelected(); };
   system.Click += delegate { OpenSystem(false); };
   copy.Click += delegate
   {
    if (grid.CurrentRow == null || !(grid.CurrentRow.Tag is InstalledApp)) return;
    try { Clipboard.SetText(((InstalledApp)grid.CurrentRow.Tag).Name); Status.Text = "软件名称已复制，可在 Windows 卸载窗口搜索定位。"; }
    catch (Exception ex) { Status.Text = "复制失败：" + ex.Message; }
   };
  }
  private void Render()
  {
   // An empty search term matches every app, because IndexOf("") returns 0.
   if (inventory == null) return; var term = search.Text.Trim();
   IEnumerable<InstalledApp> q = inventory.Items.Where(a => a.Name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0 || a.Publisher.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0);
   // Apps with no size map to -1 and sort last: sizes 200, none, 50 give 200, 50, none. Apps with
   // no date use DateTime.MaxValue and also go last. Ties are broken by name.
   if (sort.SelectedIndex == 0) q = q.OrderByDescending(a => a.Bytes ?? -1L).ThenBy(a => a.Name);
   else if (sort.SelectedIndex == 1) q = q.OrderBy(a => a.Date ?? DateTime.MaxValue).ThenBy(a => a.Name);
   else q = q.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase);
   // Each row's Tag holds its InstalledApp, which the selection, copy and uninstall handlers read
   // back.
   grid.Rows.Clear(); foreach (var a in q) { Bitmap icon; icons.TryGetValue(a, out icon); int row = grid.Rows.Add(icon ?? fallbackIcon, a.Name, a.Bytes.HasValue ? Engine.Size(a.Bytes.Value) : "未提供", a.InstallDate, a.Version, a.Publisher); grid.Rows[row].Tag = a; }
   // Selection is cleared on every redraw because the previous row may have been filtered out, so
   // both actions are disabled until a new click.
   grid.ClearSelection(); grid.CurrentCell = null; copy.Enabled = uninstall.Enabled = false;
   Status.Text = "显示 " + grid.Rows.Count + " / " + inventory.Items.Count + " 个软件；体积为上报值，使用频率未知。" + (inventory.ReadErrors > 0 ? " 有 " + inventory.ReadErrors + " 处记录无法读取。" : "");
   detail.Text = "按体积或安装时间筛选后，请依据自己的使用情况判断。\r\n优先保留不确定用途的驱动、运行库及系统组件。点击行可查看发布者、版本与登记范围。";
  }
  private void ShowDetail()
  {
   var selected = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as InstalledApp;
   copy.Enabled = !Working && selected != null; uninstall.Enabled = false;
   // A null plan means no usable uninstall entry; the returned message explains why and is shown
   // in the detail text.
   if (selected == null) return; string message; var plan = SoftwareUninstaller.Resolve(selected, out message);
   uninstall.Enabled = !Working && plan != null;
   detail.Text = selected.Name + "\r\n发布者：" + (string.IsNullOrEmpty(selected.Publisher) ? "未提供" : selected.Publisher) +
    "    版本：" + (string.IsNullOrEmpty(selected.Version) ? "未提供" : selected.Version) +
    "\r\n登记范围：" + selected.Source + "    安装日期：" + selected.InstallDate + "    使用频率：无法确认" +
    "\r\n卸载入口：" + (plan == null ? message : plan.FileName + "  " + plan.Arguments);
  }
  private void UninstallSelected()
  {
   var selected = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as InstalledApp;
   if (Working || selected == null) return;
   // The plan is resolved again at click time rather than reusing the one from ShowDetail.
   string message; var plan = SoftwareUninstaller.Resolve(selected, out message);
   if (plan == null) { Status.Text = message; ShowDetail(); return; }
   using (var dlg = new MaintenanceConfirmForm("确认卸载软件", "卸载所选软件",
    "将启动该软件的卸载程序。后续向导可能要求管理员授权，按向导提示操作。",
    selected.Name + "\r\n版本：" + selected.Version + "\r\n发布者：" + selected.Publisher + "\r\n登记范围：" + selected.Source + "\r\n卸载程序：" + plan.FileName + "\r\n参数：" + plan.Arguments,
    "我已保存工作，确认启动所选软件的卸载程序。", "启动卸载"))
   { if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return; }
   try
   {
    // The launch callback starts the process and immediately disposes the Process handle without
    // waiting, so success is never inferred from the launch.
    SoftwareUninstaller.LaunchConfirmed(selected, plan, new AppRegistrationStore(), info =>
    { using (var ignored = Process.Start(info)) { } });
    Status.Text = "已启动“" + selected.Name + "”的卸载向导。完成或取消后点击“读取软件”刷新；轻清不会把启动向导视为卸载成功。";
   }
   catch (Exception ex) { Status.Text = "卸载未启动：" + ex.Message; }
  }
  protected override void Dispose(bool disposing) { if (disposing) { foreach (var icon in icons.Values) if (icon != null) icon.Dispose(); icons.Clear(); fallbackIcon.Dispose(); } base.Dispose(disposing); }
 }
 /// <summary>
 /// A modal confirmation dialog whose only way to return OK is the action button, which is enabled
 /// only while the acknowledgement box is ticked.
 /// </summary>
 public sealed class MaintenanceConfirmForm : Form
 {
  public MaintenanceConfirmForm(string caption, string title, string description, string entries, string acknowledgement, string action)
  {
   Text = caption; Font = Theme.Font(9); BackColor = Color.White; ForeColor = Theme.Ink; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
   ClientSize = new Size(680, 470); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
   var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(24) };
   // Rows from top to bottom: title, description, the scrolling entry list that takes the
   // remaining height, the checkbox, and the buttons.
   root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
   root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); Controls.Add(root);
   root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = title, Font = Theme.Font(17, FontStyle.Bold) }, 0, 0);
   root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = description, ForeColor = Theme.Muted }, 0, 1);
   var list = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Theme.Background, Text = entries }; root.Controls.Add(list, 0, 2);
   var check = new CheckBox { Dock = DockStyle.Fill, Text = acknowledgement }; root.Controls.Add(check, 0, 3);
   // Right-to-left flow places the confirm button at the far right, with the back button to its
   // left.
   var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
   var confirm = Theme.Button(action, true); confirm.Enabled = false; var back = Theme.Button("返回检查", false);
   back.DialogResult = DialogResult.Cancel; actions.Controls.Add(confirm); actions.Controls.Add(back); root.Controls.Add(actions, 0, 4);
   check.CheckedChanged += delegate { confirm.Enabled = check.Checked; };
   // Setting back as CancelButton makes Esc return Cancel.
   confirm.Click += delegate { DialogResult = DialogResult.OK; Close(); }; CancelButton = back;
   // On show, the caret moves to the start of the entry list and focus goes to the back button, so
   // the text is not pre-selected and Enter does not confirm.
   Shown += delegate { list.SelectionStart = 0; list.SelectionLength = 0; ActiveControl = back; };
  }
 }
}
