/*
 * Provides the shared base for maintenance pages: a fixed header above a five-row body holding a
 * scope label, a tool strip, two rows left free for derived pages, and a status line. Derived
 * pages fill Tools and the free body rows, using the grid, column and details helpers to build
 * list views. They report busy state through Activity, which sets Working and then notifies
 * ActivityChanged listeners. OpenSystem launches a system tool and reports the outcome on the
 * status line or in a warning dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaZa {
 public abstract class MaintenancePage:UserControl {
  public event Action<bool> ActivityChanged; protected readonly TableLayoutPanel Body;
  protected readonly FlowLayoutPanel Tools; protected readonly Label Status; protected bool Working;
  protected MaintenancePage(string title,string description,string scope){Dock=DockStyle.Fill;BackColor=Theme.Background;Margin=Padding.Empty;AccessibleName=title;
   // The header row is fixed at 114 pixels, and the body takes all remaining height.
   var stack=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};stack.RowStyles.Add(new RowStyle(SizeType.Absolute,114));stack.RowStyles.Add(new RowStyle(SizeType.Percent,100));stack.Controls.Add(new BrandHeader{Heading=title,Description=description},0,0);Controls.Add(stack);
   Body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(24,18,24,14),Margin=Padding.Empty};
   // Rows 2 (fills the remaining space) and 3 (115 pixels) get no control here; derived pages add
   // theirs at those indexes. Row 4 holds the status line.
   Body.RowStyles.Add(new RowStyle(SizeType.Absolute,72));Body.RowStyles.Add(new RowStyle(SizeType.Absolute,54));Body.RowStyles.Add(new RowStyle(SizeType.Percent,100));Body.RowStyles.Add(new RowStyle(SizeType.Absolute,115));Body.RowStyles.Add(new RowStyle(SizeType.Absolute,38));stack.Controls.Add(Body,0,1);
   var subtitle=new Label{Text=scope,Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(16,12,16,8),ForeColor=Theme.Muted};Body.Controls.Add(subtitle,0,0);
   Tools=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Padding=new Padding(0,8,0,6),Margin=Padding.Empty};Body.Controls.Add(Tools,0,1);
   Status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=Theme.Font(8.5F,FontStyle.Regular),AutoEllipsis=true,Margin=Padding.Empty};Body.Controls.Add(Status,0,4);
  }
  /// <summary>
  /// Working is set before listeners run, so a handler reading it sees the new value. Copying the
  /// event to a local keeps the null check and the call on the same delegate if a handler
  /// unsubscribes in between.
  /// </summary>
  protected void Activity(bool value){Working=value;var d=ActivityChanged;if(d!=null)d(value);}
  /// <summary>
  /// Returns a read-only, single-selection list that selects whole rows; users cannot add, delete
  /// or resize rows.
  /// </summary>
  protected static DataGridView ListGrid(){return new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AccessibleName="项目清单",Margin=Padding.Empty,EnableHeadersVisualStyles=false,RowHeadersVisible=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,ColumnHeadersHeight=40,CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,GridColor=Theme.Line,ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(237,244,254),ForeColor=Theme.Ink,Font=Theme.Font(9F,FontStyle.Regular),Padding=new Padding(5,0,0,0)},DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=Theme.Ink,SelectionBackColor=Color.FromArgb(228,239,255),SelectionForeColor=Theme.Ink,Font=Theme.Font(9F,FontStyle.Regular),Padding=new Padding(5,0,0,0)},AlternatingRowsDefaultCellStyle={BackColor=Color.FromArgb(250,252,255)},RowTemplate={Height=43}};}
  /// <summary>
  /// Fill weights are relative: columns weighted 2 and 1 split the width about two to one. Sorting
  /// is turned off, so rows stay in the order they were added.
  /// </summary>
  protected static void Column(DataGridView grid,string name,string title,float weight){grid.Columns.Add(new DataGridViewTextBoxColumn{Name=name,HeaderText=title,FillWeight=weight,ReadOnly=true,SortMode=DataGridViewColumnSortMode.NotSortable});}
  protected static TextBox Details(){return new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Theme.Muted,ScrollBars=ScrollBars.Vertical,Font=Theme.Font(9F,FontStyle.Regular),Margin=new Padding(0,10,0,0),AccessibleName="详情与操作说明"};}
  /// <summary>
  /// The status message depends on the disk flag. On any exception, a warning is shown over the
  /// page's form and the status text is left unchanged.
  /// </summary>
  protected void OpenSystem(bool disk){try{SystemMaintenance.OpenTool(disk);Status.Text=disk?"已打开 Windows 优化驱动器。请选择驱动器，再由 Windows 分析或优化。":"已打开 Windows 程序和功能。请找到软件，查看卸载向导后自行决定。";}catch(Exception ex){MessageBox.Show(FindForm(),"无法打开系统工具："+ex.Message,"轻清",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
 }
}
