/*
 * Lists the current user's Run startup entries in a grid and lets the user remove only those
 * flagged as removable, after a confirmation dialog and a chosen .reg backup file. Scan and Remove
 * both run StartupInspector work on a background task against a fresh CurrentUserStartupStore,
 * passing StartupInspector.DefinitelyMissing as the check. During that work they lock the grid and
 * buttons. Each grid row carries its StartupEntry in Tag, and the checkbox column decides what
 * Selected returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace OblaZa {
 public sealed class RegistryPage : MaintenancePage {
  /// <summary>
  /// lastBackup holds the path reported by the most recent removal that wrote a backup; the folder
  /// button does nothing while it is null.
  /// </summary>
  readonly DataGridView grid=ListGrid(); readonly TextBox detail=Details(); readonly Button scan=Theme.Button("开始体检",true), remove=Theme.Button("备份并移除所选",false), folder=Theme.Button("查看备份",false); string lastBackup;
  public RegistryPage():base("注册表体检，先确认再处理。","核对当前用户的开机启动项，保留无法确定的条目。","检查范围：当前用户 HKCU 的 Run 启动项。仅当明确的 C 盘 EXE 目标不存在、且父目录可核实时允许移除。\r\n注册表清理通常不能明显提速；本页不处理 COM、文件关联或系统注册表键。"){
   Tools.Controls.AddRange(new Control[]{scan,remove,folder}); remove.Enabled=folder.Enabled=false;
   grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="pick",HeaderText="选",Width=46,AutoSizeMode=DataGridViewAutoSizeColumnMode.None});
   Column(grid,"name","启动项",26); Column(grid,"target","目标程序",43); Column(grid,"state","核实结果",31);
   Body.Controls.Add(grid,0,2); Body.Controls.Add(detail,0,3); detail.Text="体检只读取注册表，不会更改启动项。\r\n移除前会再次核对原值、文件状态，并保存可恢复的 .reg 备份。每个条目都需手动勾选。"; Status.Text="准备就绪。点击“开始体检”。";
   // Commits a checkbox edit as soon as it is made, so CellValueChanged fires on the click instead
   // of only when the cell loses focus.
   grid.CurrentCellDirtyStateChanged+=delegate{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
   grid.CellValueChanged+=delegate{SelectionChanged();};
   // Blocks ticking a row while work is running or when its entry cannot be removed; this relies
   // on every row having a StartupEntry in Tag.
   grid.CellBeginEdit+=delegate(object sender,DataGridViewCellCancelEventArgs e){ if(e.ColumnIndex==0 && (Working || !((StartupEntry)grid.Rows[e.RowIndex].Tag).CanRemove)) e.Cancel=true; };
   grid.SelectionChanged+=delegate{ if(grid.CurrentRow!=null&&grid.CurrentRow.Tag!=null){StartupEntry selected=(StartupEntry)grid.CurrentRow.Tag;detail.Text="名称："+selected.Name+"\r\n位置：HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\r\n原始命令："+(selected.Command ?? "（非文本值，保留）")+"\r\n结果："+selected.Status;}};
   scan.Click+=async delegate{await Scan();}; remove.Click+=async delegate{await Remove();};
   // Starts Explorer from the Windows folder with /select so the backup file is highlighted; if
   // that fails, the path is shown in the status text instead.
   folder.Click+=delegate{ if(lastBackup==null)return; try{Process.Start(new ProcessStartInfo{FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),Arguments="/select,\""+lastBackup+"\"",UseShellExecute=false});}catch(Exception ex){Status.Text="备份位置："+lastBackup+"；"+ex.Message;}};
  }
  /// <summary>
  /// Checks CanRemove again instead of trusting the checkbox alone; unchecked cells may hold a null
  /// Value, which the bool test excludes.
  /// </summary>
  List<StartupEntry> Selected(){
   return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
    System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<DataGridViewRow>(grid.Rows),
     r=>r.Tag is StartupEntry && r.Cells[0].Value is bool && (bool)r.Cells[0].Value && ((StartupEntry)r.Tag).CanRemove),
    r=>(StartupEntry)r.Tag));
  }
  void SelectionChanged(){ remove.Enabled=!Working && Selected().Count>0; }
  async Task Scan(){if(Working)return;Activity(true);scan.Enabled=remove.Enabled=false;grid.ReadOnly=true;Status.Text="正在核对当前用户启动项，不会修改注册表…";try{List<StartupEntry> found=await Task.Run(()=>StartupInspector.Scan(new CurrentUserStartupStore(),StartupInspector.DefinitelyMissing));grid.Rows.Clear();
   // New rows start unticked; entries that cannot be removed get a read-only checkbox and muted
   // text.
   foreach(StartupEntry e in found){int n=grid.Rows.Add(false,e.Name,e.Target??"无法可靠解析",e.Status);grid.Rows[n].Tag=e;grid.Rows[n].Cells[0].ReadOnly=!e.CanRemove;if(!e.CanRemove)grid.Rows[n].DefaultCellStyle.ForeColor=Theme.Muted;}
   // Clearing the selection and current cell leaves nothing preselected for removal.
   grid.ClearSelection();grid.CurrentCell=null;Status.Text="体检完成："+found.Count+" 项启动记录，"+System.Linq.Enumerable.Count(found,e=>e.CanRemove)+" 项已确认目标不存在。未自动选择。";
   detail.Text="仅显示当前用户的 Run 启动项，不代表完整开机启动清单。\r\n无法解析的命令、其他磁盘、目录缺失、解释器启动项及权限不足的条目均保留。\r\n备份可通过 Windows 注册表编辑器导入；只建议在需要恢复刚移除的条目时使用。";
  }catch(Exception ex){grid.Rows.Clear();Status.Text="体检未完成："+ex.Message;}
  finally{scan.Enabled=true;grid.ReadOnly=false;Working=false;SelectionChanged();Activity(false);}}
  /// <summary>
  /// Takes the ticked entries before any dialog, so the confirmation lists exactly what will be
  /// passed to removal.
  /// </summary>
  async Task Remove(){List<StartupEntry> chosen=Selected();if(Working||chosen.Count==0)return;
  using(var confirm=new MaintenanceConfirmForm("备份并移除启动项","将移除 "+chosen.Count+" 项当前用户启动记录","只会移除启动值，不会删除程序文件。先保存 .reg 备份，再执行修改。",string.Join("\r\n\r\n",System.Linq.Enumerable.Select(chosen,e=>e.Name+"\r\n"+e.Command)),"我已核对启动项，了解其会停止随当前用户登录启动。","选择备份位置"))
  if(confirm.ShowDialog(FindForm())!=DialogResult.OK)return;string backupPath;using(var save=new SaveFileDialog{Title="保存启动项恢复备份（必须是新文件）",Filter="注册表备份 (*.reg)|*.reg",FileName="轻清_启动项备份_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,6)+".reg",AddExtension=true,DefaultExt="reg",OverwritePrompt=true}){if(save.ShowDialog(FindForm())!=DialogResult.OK)return;backupPath=save.FileName;}
  Activity(true);scan.Enabled=remove.Enabled=false;grid.ReadOnly=true;Status.Text="正在重新核对并写入备份…";try{
   // The removal runs on a background task and receives the missing-target check and the backup
   // writer as arguments.
   StartupRemovalResult result=await Task.Run(()=>StartupInspector.Remove(chosen,new CurrentUserStartupStore(),StartupInspector.DefinitelyMissing,backupPath,StartupInspector.WriteBackup));
   // A null BackupPath means no backup was written. The grid is cleared so stale rows cannot be
   // removed twice, which forces a new scan.
   if(result.BackupPath!=null){lastBackup=result.BackupPath;folder.Enabled=true;}grid.Rows.Clear();Status.Text="已移除 "+result.Removed+" 项，保留 "+result.Skipped+" 项。再次操作前请重新体检。";detail.Text=(result.BackupPath==null?"没有符合条件的条目，未写入备份。":"恢复备份："+result.BackupPath+"\r\n如需恢复，可使用 Windows 注册表编辑器导入此文件。")+(result.Notes.Count==0?"":"\r\n"+string.Join("\r\n",result.Notes));
  }catch(Exception ex){Status.Text="操作未完成："+ex.Message;detail.Text="备份写入失败时不会尝试移除任何启动项。请重新体检。\r\n若备份文件已生成，请保留并查看当前启动项状态。";grid.Rows.Clear();}
  finally{scan.Enabled=true;grid.ReadOnly=false;Working=false;SelectionChanged();Activity(false);}}
 }
}
