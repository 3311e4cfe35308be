/*
 * Keeps this station's enrolled fingers, unsent scans and connection settings in one JSON file
 * encrypted with DPAPI for the current Windows user, and gives staff a dialog to resend or clear
 * those scans. Store owns the state and a Gate lock. Its queue-changing methods take Gate, change
 * the in-memory State, call Save, and most undo the change if Save throws. Clearing and sending
 * first write a full encrypted snapshot to a new uniquely named file. PendingDialog shows copies
 * of the queue and runs a send on a pool thread: backup, mark attempted, resend, then mark
 * confirmed or failed and refresh the grid on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SyreVex {
    public class Finger { public int Id; public string Code, Name; public int Slot; public string Hand, FingerName, Template; }
    /// <summary>
    /// delivery is empty until this dialog tries a send, then becomes "attempted" before the call,
    /// "unknown" after a failure or "confirmed" after success.
    /// </summary>
    public class Stamp { public string delivery,event_id,employee_code,device_id,direction,scanned_at,branch,login_user,finger_name,hand,employee_name,last_error,last_attempt_at,last_attempt_user; public int attempts; }
    public class State { public List<Finger> Fingers=new List<Finger>(); public List<Stamp> Pending=new List<Stamp>(); public string DbTarget="",Url="",Token="",Device="PC01",Branch="000"; }
    public sealed class Store {
        /// <summary>
        /// Gate guards Data; the dialog also takes it when reading fingers, the queue or DbTarget.
        /// </summary>
        public State Data; public readonly object Gate=new object();
        public readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyreVex","FingerprintPostgresV3");
        /// <summary>
        /// A state file written by another Windows user cannot be unprotected under CurrentUser, so
        /// the constructor then throws instead of starting with empty state.
        /// </summary>
        public Store(){Directory.CreateDirectory(Root);string p=Path.Combine(Root,"state.dat");Data=File.Exists(p)?new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<State>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser))):new State();}
        /// <summary>
        /// Save does not lock, so callers hold Gate. The bytes are flushed to disk in a .tmp file
        /// before File.Replace swaps it in and keeps the previous file as .bak; the first save has
        /// nothing to replace, so it moves the file.
        /// </summary>
        public void Save(){string p=Path.Combine(Root,"state.dat"),j=p+".tmp";byte[] b=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data)),null,DataProtectionScope.CurrentUser);using(FileStream f=new FileStream(j,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}if(File.Exists(p))File.Replace(j,p,p+".bak");else File.Move(j,p);}
        /// <summary>
        /// An empty queue returns 0 with no backup and no save. The name carries a UTC timestamp
        /// and a GUID, and CreateNew refuses to overwrite. Swapping in a new list keeps the old one
        /// intact, so a failed Save can restore it.
        /// </summary>
        public int ClearPendingWithBackup(){lock(Gate){int count=Data.Pending.Count;if(count==0)return 0;string path=Path.Combine(Root,"queue_before_clear_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss",CultureInfo.InvariantCulture)+"_"+Guid.NewGuid().ToString("N")+".dat");byte[] b=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data)),null,DataProtectionScope.CurrentUser);using(FileStream f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}var old=Data.Pending;Data.Pending=new List<Stamp>();try{Save();}catch{Data.Pending=old;throw;}Log("Cleared pending queue with backup: "+count);return count;}}
        /// <summary>
        /// Snapshots the whole state without changing it, so the copy shows the queue from before
        /// BeginStampAttempt marks the entry.
        /// </summary>
        public void BackupBeforeManualSend(){lock(Gate){string path=Path.Combine(Root,"queue_before_send_"+Guid.NewGuid().ToString("N")+".dat");byte[] b=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data)),null,DataProtectionScope.CurrentUser);using(FileStream f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}}}
        /// <summary>
        /// Contains compares references, so the Stamp must be the object stored in Pending. The
        /// attempt is saved before any network call, so a crash mid-send still leaves "attempted"
        /// on disk. If that save fails, all four fields are restored and the exception stops the
        /// send.
        /// </summary>
        public void BeginStampAttempt(Stamp item,string username){lock(Gate){if(!Data.Pending.Contains(item))throw new Exception("ไม่พบรายการนี้ในคิวแล้ว กรุณาโหลดรายการใหม่");if(item.delivery=="confirmed")throw new Exception("รายการนี้บันทึกสำเร็จแล้ว ให้เคลียร์คิวโดยไม่ส่งซ้ำ");string old=item.delivery,oldAt=item.last_attempt_at,oldUser=item.last_attempt_user;int oldAttempts=item.attempts;item.delivery="attempted";item.last_attempt_at=DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",CultureInfo.InvariantCulture);item.last_attempt_user=username;item.attempts++;try{Save();}catch{item.delivery=old;item.last_attempt_at=oldAt;item.last_attempt_user=oldUser;item.attempts=oldAttempts;throw;}}}
        /// <summary>
        /// A failure may mean the database did record the scan, hence "unknown". A save error is
        /// only logged, so the worker can still report the error.
        /// </summary>
        public void StampFailure(Stamp item,string error){lock(Gate){item.delivery="unknown";item.last_error=error;try{Save();}catch(Exception ex){Log("Cannot persist scan failure: "+ex.GetType().Name);}}}
        /// <summary>
        /// Saving "confirmed" before removing means that if the second save fails, the entry stays
        /// flagged, shows as recorded in the grid and cannot be resent. On that failure it goes
        /// back into memory at the head of the queue.
        /// </summary>
        public void StampConfirmed(Stamp item,string name){lock(Gate){item.delivery="confirmed";item.employee_name=name;item.last_error="";try{Save();}catch(Exception ex){Log("Cannot persist confirmed scan: "+ex.GetType().Name);}Data.Pending.Remove(item);try{Save();}catch(Exception ex){Data.Pending.Insert(0,item);Log("Confirmed scan cleanup: "+ex.GetType().Name);}}}
        /// <summary>
        /// The stored index puts the entry back in its old position if Save fails.
        /// </summary>
        public void ClearSelectedWithBackup(Stamp item){lock(Gate){int index=Data.Pending.IndexOf(item);if(index<0)throw new Exception("ไม่พบรายการนี้ในคิวแล้ว");string path=Path.Combine(Root,"queue_before_clear_"+Guid.NewGuid().ToString("N")+".dat");byte[] b=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data)),null,DataProtectionScope.CurrentUser);using(FileStream f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}Data.Pending.RemoveAt(index);try{Save();}catch{Data.Pending.Insert(index,item);throw;}}}
        /// <summary>
        /// Errors are swallowed so logging never breaks the caller; Monitor is reentrant, so calls
        /// from methods that already hold Gate do not block.
        /// </summary>
        public void Log(string message){try{lock(Gate)File.AppendAllText(Path.Combine(Root,"diagnostic.log"),DateTimeOffset.Now.ToString("o")+" "+message+Environment.NewLine);}catch{}}
    }
    public sealed class PendingDialog : Form {
        /// <summary>
        /// busy is true while a send runs and disables every action, including closing the window.
        /// </summary>
        readonly Store store; readonly Database database; readonly LoginSession login; readonly DataGridView grid=new DataGridView(); readonly TextBox details=new TextBox(); readonly Label notice=new Label(); readonly CheckBox checkedWeb=new CheckBox{Text="ตรวจ dashboard แล้ว ไม่พบว่ารายการที่เลือกบันทึกสำเร็จ",AutoSize=true}; readonly CheckBox useCurrentTime=new CheckBox{Text="ยอมรับให้ลงเวลาตอนส่งข้อมูล (เวลาในคิวเดิมไม่ถูกเขียนย้อนหลัง)",AutoSize=true}; readonly ModernButton send=new ModernButton{Text="ส่งรายการที่เลือก",Width=190,Primary=true}; readonly ModernButton clear=new ModernButton{Text="เคลียร์รายการที่เลือก",Width=220}; readonly ModernButton refresh=new ModernButton{Text="โหลดรายการใหม่",Width=175}; readonly ModernButton close=new ModernButton{Text="ปิด",Width=100}; bool busy;
        /// <summary>
        /// Changing the selection unticks both confirmation boxes, so they only count for the row
        /// they were ticked on. Closing is cancelled while busy, because the worker still has to
        /// report back into this form.
        /// </summary>
        public PendingDialog(Store s,Database db,LoginSession authenticated){store=s;database=db;login=authenticated;Icon=Theme.ScanIcon;Text="รายการค้าง • SyreVex";Size=new Size(1180,760);MinimumSize=new Size(1040,680);StartPosition=FormStartPosition.CenterParent;Font=new Font("Tahoma",12F);BackColor=Theme.Canvas;var main=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=6};Controls.Add(main);main.RowStyles.Add(new RowStyle(SizeType.Absolute,70));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,85));main.RowStyles.Add(new RowStyle(SizeType.Absolute,38));main.RowStyles.Add(new RowStyle(SizeType.Absolute,38));main.RowStyles.Add(new RowStyle(SizeType.Absolute,56));notice.Dock=DockStyle.Fill;notice.ForeColor=Theme.Muted;notice.AutoEllipsis=true;main.Controls.Add(notice,0,0);grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.MultiSelect=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.RowHeadersVisible=false;grid.BackgroundColor=Color.White;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.RowTemplate.Height=38;grid.ColumnHeadersHeight=42;grid.AllowUserToResizeRows=false;string[] headers={"รหัสพนักงาน","ชื่อพนักงาน","เวลาสแกนเดิม","สาขา","สถานะคิว","ผลการส่งล่าสุด"};for(int i=0;i<headers.Length;i++){grid.Columns.Add("c"+i,headers[i]);grid.Columns[i].SortMode=DataGridViewColumnSortMode.NotSortable;}grid.Columns[1].FillWeight=140;grid.Columns[2].FillWeight=125;grid.Columns[3].FillWeight=45;grid.Columns[5].FillWeight=160;main.Controls.Add(grid,0,1);details.Dock=DockStyle.Fill;details.Multiline=true;details.ReadOnly=true;details.ScrollBars=ScrollBars.Vertical;main.Controls.Add(details,0,2);main.Controls.Add(checkedWeb,0,3);main.Controls.Add(useCurrentTime,0,4);var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};buttons.Controls.Add(send);buttons.Controls.Add(clear);buttons.Controls.Add(refresh);buttons.Controls.Add(close);main.Controls.Add(buttons,0,5);grid.SelectionChanged+=delegate{checkedWeb.Checked=false;useCurrentTime.Checked=false;ShowDetails();UpdateButtons();};checkedWeb.CheckedChanged+=delegate{UpdateButtons();};useCurrentTime.CheckedChanged+=delegate{UpdateButtons();};refresh.Click+=delegate{if(!busy)Reload();};close.Click+=delegate{if(!busy)Close();};clear.Click+=delegate{ClearSelected();};send.Click+=delegate{SendSelected();};FormClosing+=delegate(object o,FormClosingEventArgs e){if(busy){e.Cancel=true;notice.Text="กำลังส่งข้อมูล กรุณารอจนทราบผลก่อนปิดหน้าต่าง";}};Reload();}
        Stamp Selected(){return grid.CurrentRow==null?null:grid.CurrentRow.Tag as Stamp;}
        /// <summary>
        /// Valid timestamps show in local time with th-TH formatting, which uses the Thai Buddhist
        /// year (2024 shows as 2567). Text that does not parse is shown as is; null or empty gets a
        /// placeholder.
        /// </summary>
        string DateText(string value){DateTimeOffset d;return DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?d.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss",CultureInfo.GetCultureInfo("th-TH")):string.IsNullOrEmpty(value)?"ไม่มีข้อมูล":value;}
        /// <summary>
        /// A stored employee_name wins; otherwise the code is looked up in this station's enrolled
        /// fingers under Gate.
        /// </summary>
        string EmployeeName(Stamp item){if(!string.IsNullOrEmpty(item.employee_name))return item.employee_name;lock(store.Gate){Finger f=store.Data.Fingers.Find(x=>x.Code==item.employee_code);return f==null?"ไม่มีชื่อในข้อมูลเครื่องนี้":f.Name;}}
        /// <summary>
        /// Checks run in order: confirmed, then any other delivery mark, then age. If
        /// max_replay_age_seconds were 600, a scan taken 15 minutes ago or with an unparsable time
        /// would show as an old entry to check on the dashboard.
        /// </summary>
        string QueueStatus(Stamp item){if(item.delivery=="confirmed")return "บันทึกสำเร็จ • คิวล้างไม่สำเร็จ";if(!string.IsNullOrEmpty(item.delivery))return "ต้องตรวจผลการส่ง";DateTimeOffset t;if(!DateTimeOffset.TryParse(item.scanned_at,CultureInfo.InvariantCulture,DateTimeStyles.None,out t)||DateTimeOffset.UtcNow-t>TimeSpan.FromSeconds(database.Config.max_replay_age_seconds))return "คิวเก่า • ต้องตรวจ dashboard";return "ค้างส่ง";}
        /// <summary>
        /// The copy is taken under Gate, but each row's Tag keeps the same Stamp object as the
        /// store, so Clear and Send act on the stored entry.
        /// </summary>
        void Reload(){List<Stamp> pending;lock(store.Gate)pending=new List<Stamp>(store.Data.Pending);grid.Rows.Clear();foreach(Stamp item in pending){int row=grid.Rows.Add(item.employee_code,EmployeeName(item),DateText(item.scanned_at),item.branch,QueueStatus(item),string.IsNullOrEmpty(item.last_error)?item.delivery=="confirmed"?"ลงเวลาเรียบร้อยแล้ว":"ไม่มีรายละเอียดจากรุ่นเดิม":item.last_error);grid.Rows[row].Tag=item;}notice.Text="รายการค้าง "+pending.Count+" รายการ • เลือกแถวเพื่อตรวจสอบกับประวัติบน dashboard\n"+(login==null?"เข้าสู่ระบบก่อน แล้วกดดูรายการค้างจากหน้าสแกนเพื่อส่งข้อมูล":"การส่งใช้เวลาปัจจุบันของฐานข้อมูล ต้องตรวจ dashboard ก่อนเพื่อป้องกันลงเวลาซ้ำ");ShowDetails();UpdateButtons();}
        void ShowDetails(){Stamp item=Selected();details.Text=item==null?"ไม่มีรายการค้าง":"รหัสรายการ: "+item.event_id+" • ผู้สแกนเดิม: "+item.login_user+" • นิ้ว: "+item.hand+" "+item.finger_name+Environment.NewLine+"สแกนเดิม: "+DateText(item.scanned_at)+" • ส่งล่าสุด: "+DateText(item.last_attempt_at)+" • ผู้ส่งล่าสุด: "+item.last_attempt_user+Environment.NewLine+"รายละเอียด: "+(string.IsNullOrEmpty(item.last_error)?(item.delivery=="confirmed"?"ฐานข้อมูลบันทึกสำเร็จแล้ว เคลียร์คิวได้โดยไม่ส่งซ้ำ":"คิวรุ่นเก่าอาจไม่มีข้อผิดพลาดเก็บไว้ กรุณาเทียบ dashboard"):item.last_error);}
        /// <summary>
        /// An empty saved target never matches, so sending stays off until the state records which
        /// database it belongs to.
        /// </summary>
        bool SameTarget(){lock(store.Gate)return !string.IsNullOrEmpty(store.Data.DbTarget)&&store.Data.DbTarget==database.Config.Target;}
        /// <summary>
        /// Clear needs only a selected row, so a confirmed entry whose removal failed can still be
        /// cleared. Sending also needs a login for the scan's branch, the same database target and
        /// both boxes ticked.
        /// </summary>
        void UpdateButtons(){Stamp item=Selected();bool ready=item!=null&&login!=null&&item.branch==login.Branch&&item.delivery!="confirmed"&&SameTarget();send.Enabled=!busy&&ready&&checkedWeb.Checked&&useCurrentTime.Checked;clear.Enabled=!busy&&item!=null;refresh.Enabled=!busy;close.Enabled=!busy;grid.Enabled=!busy;checkedWeb.Enabled=!busy&&ready;useCurrentTime.Enabled=!busy&&ready;}
        /// <summary>
        /// The default button is No, so pressing Enter does not clear. The backup is written inside
        /// the store call before removal.
        /// </summary>
        void ClearSelected(){Stamp item=Selected();if(busy||item==null)return;if(MessageBox.Show(this,"เคลียร์คิวของ "+item.employee_code+" เวลา "+DateText(item.scanned_at)+" หรือไม่?\nโปรแกรมจะสำรองไว้ก่อน ไม่ลบประวัติบนฐานข้อมูล","เคลียร์รายการที่เลือก",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;try{store.ClearSelectedWithBackup(item);Reload();notice.Text="เคลียร์รายการที่เลือกแล้ว • สำรองคิวเดิมไว้เรียบร้อย";}catch(Exception ex){MessageBox.Show(this,ex.Message,"เคลียร์คิวไม่สำเร็จ");}}
        /// <summary>
        /// The conditions are checked again because button state can be stale. started makes sure a
        /// failure is recorded only after the attempt mark was saved. The worker checks IsDisposed,
        /// and BeginInvoke's InvalidOperationException is caught, because the form can be gone when
        /// the result arrives.
        /// </summary>
        void SendSelected(){Stamp item=Selected();if(busy||item==null||login==null||item.branch!=login.Branch||item.delivery=="confirmed"||!SameTarget()||!checkedWeb.Checked||!useCurrentTime.Checked)return;if(MessageBox.Show(this,"ส่งข้อมูลของ "+item.employee_code+" ด้วยเวลาปัจจุบันของฐานข้อมูลหรือไม่?\n\nเวลาสแกนเดิม: "+DateText(item.scanned_at)+"\nฟังก์ชันของร้านไม่รับเวลาย้อนหลัง หากมีรายการบน dashboard แล้วให้เคลียร์คิวแทนส่งซ้ำ","ยืนยันส่งรายการค้าง",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;busy=true;UpdateButtons();notice.Text="กำลังส่งรายการ "+item.employee_code+"…";ThreadPool.QueueUserWorkItem(delegate{bool started=false;string message;try{store.BackupBeforeManualSend();store.BeginStampAttempt(item,login.Username);started=true;var receipt=database.ResendStampAtCurrentTime(item,login);store.StampConfirmed(item,receipt.Name);message="ลงเวลาเรียบร้อยแล้ว • "+item.employee_code+" • บันทึกด้วยเวลาตอนส่งข้อมูล";}catch(Exception ex){string error=Database.Friendly(ex);if(started)store.StampFailure(item,error);message="ส่งไม่สำเร็จหรือยังตรวจผลไม่ได้ • "+error;}if(IsDisposed)return;try{BeginInvoke((MethodInvoker)delegate{if(IsDisposed)return;busy=false;Reload();notice.Text=message;checkedWeb.Checked=false;useCurrentTime.Checked=false;UpdateButtons();});}catch(InvalidOperationException){}});}
    }
}
