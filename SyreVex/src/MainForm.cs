/*
 * The main attendance window. It builds the layout, creates the scanner and the sender, and
 * coordinates the connect, login, logout, settings, pending-queue and exit flows. The scanner and
 * sender report back through callbacks that Ui marshals onto the UI thread. The shared store is
 * always touched under store.Gate, and the connecting, switching and exiting flags keep the flows
 * from overlapping. On Shown, the timer starts and ConnectFlow runs; that flow shows the settings
 * dialog if needed, then logs in and calls StartServices. Stopping is asynchronous: the next step
 * runs only after both services report IsStopped.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SyreVex {
 /// <summary>
 /// lastEvent and lastConfirmed tie sender results to the scan currently on screen, so late or
 /// stale results are dropped. manageRequested defers opening the finger manager until no other
 /// flow is running.
 /// </summary>
 public sealed class MainForm:Form{readonly bool admin;readonly bool trayStart;FingerManagerDialog manager;bool switching,manageRequested;readonly Store store=new Store();Database database;LoginSession session,queueLogin;Scanner scanner;PostgresSender sender;Label status=new Label()
, sendStatus=new Label(),pending=new Label(),person=new Label(),personCode=new Label(),outcome=new Label(),scanTime=new Label();FingerCanvas picture=new FingerCanvas();NotifyIcon tray;Card resultCard;readonly ToolTip tip=new ToolTip();bool exiting,connecting;string lastEvent;bool lastConfirmed;Timer timer=new Timer();
  public MainForm(bool isAdmin,bool startTray){string err;database=new Database(DbConfig.LoadOptional(out err));admin=isAdmin;trayStart=startTray;Icon=admin?Theme.AdminIcon:Theme.ScanIcon;Text=admin?"SyreVex Admin • จัดการลายนิ้วมือ":"SyreVex Scan • ลงเวลาด้วยลายนิ้วมือ";Size=new Size(1120,760);MinimumSize=new Size(1020,680);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Tahoma",12);BackColor=Theme.Canvas;AutoScaleMode=AutoScaleMode.Dpi;
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(26),ColumnCount=1,RowCount=3,BackColor=Theme.Canvas};Controls.Add(root);root.RowStyles.Add(new RowStyle(SizeType.Absolute,84));root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));root.Controls.Add(header,0,0);
   var left=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};left.Controls.Add(Label(admin?"จัดการลายนิ้วมือ":"ระบบลงเวลาด้วยลายนิ้วมือ",23,Theme.Ink,true));left.Controls.Add(Label("SyreVex  •  แตะนิ้วเพื่อลงเวลาทันที",11,Theme.Muted,false));header.Controls.Add(left,0,0);
   // The reload button reloads fingers only when a running scanner exists; otherwise it falls
   // through to Settings, which reconnects and logs in again.
   var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};root.Controls.Add(actions,0,1);if(admin)actions.Controls.Add(Button("จัดการนิ้ว",ShowManager));actions.Controls.Add(Button("ตั้งค่า PostgreSQL",Settings,false));actions.Controls.Add(Button("โหลดข้อมูลนิ้ว",delegate{if(!switching&&scanner!=null&&!scanner.IsStopped)scanner.Reload();else if(!switching)Settings();},false));actions.Controls.Add(Button("ดูรายการค้าง",ShowPending,false));actions.Controls.Add(Button("ออกจากระบบ",Logout,false));actions.Controls.Add(Button("ปิดโปรแกรม",Exit,false));actions.Controls.Add(Button("ซ่อนหน้าจอ",delegate{Hide();},false));
   var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,310));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.Controls.Add(body,0,2);
   var scannerCard=new Card{Dock=DockStyle.Fill,Surface=Theme.Navy,BorderColor=Theme.Navy,Margin=new Padding(0,0,18,12),Padding=new Padding(22)};body.Controls.Add(scannerCard,0,0);
   var stage=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Theme.Navy};stage.RowStyles.Add(new RowStyle(SizeType.Absolute,45));stage.RowStyles.Add(new RowStyle(SizeType.Percent,100));stage.RowStyles.Add(new RowStyle(SizeType.Absolute,110));scannerCard.Controls.Add(stage);stage.Controls.Add(Label("ZKTeco Live20R",16,Color.White,true),0,0);picture.Dock=DockStyle.Fill;picture.Margin=new Padding(10);stage.Controls.Add(picture,0,1);status.Dock=DockStyle.Fill;status.Text="กรุณาเชื่อมต่อ PostgreSQL ก่อนเริ่มสแกน";status.Font=new Font("Tahoma",12);status.ForeColor=Color.FromArgb(183,221,216);status.TextAlign=ContentAlignment.MiddleCenter;status.BackColor=Theme.Navy;stage.Controls.Add(status,0,2);
   resultCard=new Card{Dock=DockStyle.Fill,Margin=new Padding(0,0,0,12),Padding=new Padding(28)};body.Controls.Add(resultCard,1,0);var result=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,BackColor=Color.White};result.RowStyles.Add(new RowStyle(SizeType.Absolute,admin?28:36));result.RowStyles.Add(new RowStyle(SizeType.Percent,100));result.RowStyles.Add(new RowStyle(SizeType.Absolute,admin?32:40));result.RowStyles.Add(new RowStyle(SizeType.Absolute,admin?46:56));result.RowStyles.Add(new RowStyle(SizeType.Absolute,admin?32:40));result.RowStyles.Add(new RowStyle(SizeType.Absolute,admin?48:62));resultCard.Controls.Add(result);result.Controls.Add(Label("ลงเวลาทำงาน",12,Theme.Green,true),0,0);person.Text="เชื่อมต่อฐานข้อมูล";person.Font=new Font("Tahoma",admin?24:28,FontStyle.Bold);person.ForeColor=Theme.Ink;person.Dock=DockStyle.Fill;person.TextAlign=ContentAlignment.MiddleLeft;person.AutoEllipsis=true;result.Controls.Add(person,0,1);personCode.Text="ระบบจะตรวจว่าเป็นพนักงานคนใด";personCode.Font=new Font("Tahoma",13);personCode.ForeColor=Theme.Muted;personCode.Dock=DockStyle.Fill;result.Controls.Add(personCode,0,2);outcome.Text="กดตั้งค่า PostgreSQL";outcome.Font=new Font("Tahoma",21,FontStyle.Bold);outcome.ForeColor=Theme.Green;outcome.Dock=DockStyle.Fill;result.Controls.Add(outcome,0,3);scanTime.Font=new Font("Tahoma",14);scanTime.ForeColor=Theme.Muted;scanTime.Dock=DockStyle.Fill;scanTime.Text="ยกนิ้วออกก่อนสแกนครั้งถัดไป";result.Controls.Add(scanTime,0,4);
   // AutoSize is off for sendStatus so AutoEllipsis can truncate, which means its width must follow the
   // result panel by hand: the panel width minus 8, but never below 100.
   var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};sendStatus.Text="กรุณาตั้งค่าการเชื่อมต่อ";sendStatus.Font=new Font("Tahoma",11);sendStatus.ForeColor=Theme.Muted;sendStatus.AutoSize=false;sendStatus.AutoEllipsis=true;sendStatus.Height=24;sendStatus.Margin=new Padding(0);sendStatus.Width=500;result.Resize+=delegate{sendStatus.Width=Math.Max(100,result.ClientSize.Width-8);};pending.Font=new Font("Tahoma",11);pending.ForeColor=Theme.Muted;pending.AutoSize=true;pending.Margin=new Padding(0);footer.Controls.Add(sendStatus);footer.Controls.Add(pending);result.Controls.Add(footer,0,5);
   var menu=new ContextMenuStrip();menu.Items.Add("เปิดหน้าจอ",null,delegate{Show();WindowState=FormWindowState.Normal;Activate();});if(admin)menu.Items.Add("จัดการนิ้ว",null,delegate{ShowManager();});menu.Items.Add("ออกจากระบบ",null,delegate{Logout();});menu.Items.Add("ออกจากโปรแกรม",null,delegate{Exit();});tray=new NotifyIcon{Text="EvdeLor",Icon=Icon,Visible=true,ContextMenuStrip=menu};tray.DoubleClick+=delegate{Show();Activate();};
   // Closing hides to the tray unless Exit set exiting. Even then, the close is cancelled until
   // both services have stopped, and the timer retries Close on a later tick.
   FormClosing+=delegate(object o,FormClosingEventArgs e){if(!exiting){e.Cancel=true;Hide();}else if(!ServicesStopped()){e.Cancel=true;status.Text="กำลังหยุดการอ่านนิ้ว กรุณารอ…";}};FormClosed+=delegate{timer.Stop();tray.Dispose();tip.Dispose();if(picture.Image!=null)picture.Image.Dispose();};timer.Interval=100;int tick=0;timer.Tick+=delegate{picture.Animate();
    // Every fifth 100 ms tick (every 500 ms) the queue is recounted under the lock. An item needs
    // review if delivery is set, or if delayed replay is off and its parsed age exceeds
    // max_replay_age_seconds. For example, with a 300-second limit, a scan from 10 minutes ago
    // counts as review. An unparseable timestamp with no delivery counts as waiting.
    if(++tick%5==0){lock(store.Gate){int live=0,manual=0;foreach(Stamp q in store.Data.Pending){DateTimeOffset when;if(!database.Config.allow_delayed_replay&&DateTimeOffset.TryParse(q.scanned_at,CultureInfo.InvariantCulture,DateTimeStyles.None,out when)&&DateTimeOffset.UtcNow-when>TimeSpan.FromSeconds(database.Config.max_replay_age_seconds)||!String.IsNullOrEmpty(q.delivery))manual++;else live++;}pending.Text=live>0?"รายการรอส่ง "+live+" รายการ":"";if(manual>0)pending.Text=pending.Text+(live>0?" • ":"")+"รายการที่ต้องตรวจสอบ "+manual+" รายการ";}}
    // WaitOne(0) polls the request without blocking the UI thread. An open manager is brought
    // forward; otherwise the request is kept for the next check.
    if(admin&&Program.ManageRequest!=null&&Program.ManageRequest.WaitOne(0)){if(manager!=null&&!manager.IsDisposed)manager.Activate();else manageRequested=true;Show();WindowState=FormWindowState.Normal;Activate();}
    if(admin&&manageRequested&&!connecting&&!switching&&manager==null&&session!=null){manageRequested=false;ShowManager();}
    // manageRequested starts as admin, so an admin window opens the manager on its own once login
    // succeeds.
    if(exiting&&ServicesStopped())Close();};Shown+=delegate{timer.Start();manageRequested=admin;ConnectFlow();};}
  /// <summary>
  /// A status that starts with the stop prefix clears lastEvent, so any later sender result for the
  /// old scan is ignored. The bitmap is passed to Ui as its resource so it is disposed if the form
  /// is gone; the previous image is disposed only after the swap. A match resets lastConfirmed, the
  /// sender's success callback sets it, and the failure callback then leaves a confirmed scan
  /// alone.
  /// </summary>
  void StartServices(){scanner=new Scanner(store,delegate(string s){Ui(delegate{status.Text=s;if(manager!=null&&!manager.IsDisposed)manager.UpdateStatus(s);if(s.StartsWith("หยุดการสแกน:")){lastEvent=null;person.Text="หยุดการสแกนชั่วคราว";personCode.Text="กดโหลดข้อมูลนิ้วเพื่อเชื่อมต่อใหม่";outcome.Text="ยังไม่บันทึกเวลา";scanTime.Text="";sendStatus.Text="ตรวจ diagnostic.log และ sdk_last_operation.txt";tip.SetToolTip(status,s);MessageBox.Show(manager==null?(IWin32Window)this:manager,s,"SyreVex • ข้อผิดพลาดการสแกน",MessageBoxButtons.OK,MessageBoxIcon.Error);}if(s.StartsWith("ไม่พบลายนิ้วมือ")){lastEvent=null;person.Text="ไม่พบลายนิ้วมือ";personCode.Text="กรุณาลงทะเบียน หรือยกนิ้วแล้วลองใหม่";outcome.Text="ยังไม่บันทึกเวลา";outcome.ForeColor=Color.FromArgb(181,112,26);scanTime.Text="";}});},delegate(Bitmap b){Ui(delegate{if(manager!=null&&!manager.IsDisposed)manager.UpdatePreview(b);Image old=picture.Image;picture.Image=b;if(old!=null)old.Dispose();},b);},delegate{if(sender!=null)sender.Wake();Ui(RefreshRows);},delegate(Finger f,Stamp stamp){Ui(delegate{lastEvent=stamp.event_id;lastConfirmed=false;person.Text=f.Name;personCode.Text="รหัสพนักงาน  "+f.Code;outcome.Text="กำลังบันทึกเวลา…";outcome.ForeColor=Theme.Green;scanTime.Text=DateTimeOffset.Parse(stamp.scanned_at,CultureInfo.InvariantCulture).ToString("dd/MM/yyyy  HH:mm:ss",CultureInfo.GetCultureInfo("th-TH"));resultCard.BorderColor=Theme.Green;resultCard.Invalidate();});},database,session);sender=new PostgresSender(store,database,delegate(string s){Ui(delegate{sendStatus.Text=s=="ลงเวลาเรียบร้อยแล้ว"?"พร้อมรับการลงเวลาครั้งถัดไป":s;tip.SetToolTip(sendStatus,s);});},delegate(Stamp stamp,string dir,string employeeName,bool duplicate){Ui(delegate{if(lastEvent!=stamp.event_id)return;lastConfirmed=true;person.Text=employeeName;outcome.Text="ลงเวลาเรียบร้อยแล้ว";outcome.ForeColor=Theme.Green;personCode.Text="รหัสพนักงาน  "+stamp.employee_code;});},delegate(Stamp stamp,string message){Ui(delegate{if(lastEvent!=stamp.event_id||lastConfirmed)return;outcome.Text="บันทึกเวลาไม่สำเร็จ";outcome.ForeColor=Color.FromArgb(181,112,26);sendStatus.Text=message;tip.SetToolTip(outcome,message);tip.SetToolTip(sendStatus,message);});});sender.Start();scanner.Start();}
  Label Label(string text,float size,Color color,bool bold){return new Label{Text=text,Font=new Font("Tahoma",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color,BackColor=Color.Transparent,AutoSize=true,Margin=new Padding(0,0,0,6)};}
  /// <summary>
  /// The button width is chosen from the label text, so the two longer labels get 170 and 150 and
  /// every other button gets 130.
  /// </summary>
  Button Button(string text,Action action,bool primary=true)
  {
   var b=new ModernButton
   {
    Text=text,
    Primary=primary,
    Width=text=="ตั้งค่า PostgreSQL"?170:
          text=="โหลดข้อมูลนิ้ว"?150:130
   };
   // Any exception from an action is shown in a message box instead of escaping the Click handler.
   b.Click+=delegate{try{action();}catch(Exception e){MessageBox.Show(e.Message,"SyreVex");}};
   return b;
  }
  void Ui(Action a)
  {
   Ui(a,null);
  }

  /// <summary>
  /// The disposed and exiting checks run both before queuing and inside the queued delegate,
  /// because the form can close in between. On every path where the action does not run, the
  /// resource is disposed.
  /// </summary>
  void Ui(Action a,IDisposable resource)
  {
   if(IsDisposed||!IsHandleCreated||exiting)
   {
    if(resource!=null)resource.Dispose();
    return;
   }

   try
   {
    BeginInvoke((MethodInvoker)delegate{if(IsDisposed||exiting){if(resource!=null)resource.Dispose();}else a();});
   }
   catch(InvalidOperationException)
   {
    if(resource!=null)resource.Dispose();
   }
  }
  void RefreshRows()
  {
   if(manager!=null&&!manager.IsDisposed)
    manager.RefreshFingers();
  }

  bool ServicesStopped()
  {
   // A service that was never created counts as stopped.
   return (scanner==null||scanner.IsStopped)&&(sender==null||sender.IsStopped);
  }

  /// <summary>
  /// Stop only signals the services; the Close below is cancelled by FormClosing until they finish,
  /// and the timer retries it.
  /// </summary>
  void Exit()
  {
   if(exiting)
    return;

   exiting=true;

   if(manager!=null)
    manager.Close();

   if(scanner!=null)scanner.Stop();
   if(sender!=null)sender.Stop();

   Close();
  }
  /// <summary>
  /// While another flow runs, the request is only recorded, and the timer opens the manager once
  /// that flow ends.
  /// </summary>
  void ShowManager(){if(!admin)return;Show();WindowState=FormWindowState.Normal;Activate();if(manager!=null&&!manager.IsDisposed){manager.Activate();return;}if(exiting||switching||connecting){manageRequested=true;return;}
   // If the login succeeds, the manager is not opened here; it is left for the timer.
   if(session==null){LoginFlow();if(session!=null)manageRequested=true;return;}
   if(scanner==null||scanner.IsStopped){MessageBox.Show("กรุณาเข้าสู่ระบบและเชื่อมต่อเครื่องสแกนก่อนจัดการนิ้ว","SyreVex");return;}
   try{database.RequireFingerPermission(session);}catch(Exception e){MessageBox.Show(Database.Friendly(e),"SyreVex Admin",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
   // BeginManagement is paired with EndManagement in the finally block, so the scanner leaves
   // management mode however the dialog ends, unless the app is exiting.
   scanner.BeginManagement();
   try{using(FingerManagerDialog d=new FingerManagerDialog(store,scanner)){manager=d;d.ShowDialog(this);}}
   finally{manager=null;if(!exiting&&scanner!=null)scanner.EndManagement();}}

  /// <summary>
  /// If another flow is already running, this returns without calling next. The 100 ms poll waits
  /// for both services to stop, then clears scanner, sender and session before running next.
  /// Exiting abandons the poll.
  /// </summary>
  void StopServices(Action next){if(exiting||connecting||switching)return;if(manager!=null)manager.Close();switching=true;status.Text="กำลังหยุดการสแกน กรุณารอ…";if(scanner!=null)scanner.Stop();if(sender!=null)sender.Stop();Timer wait=new Timer{Interval=100};wait.Tick+=delegate{if(exiting){wait.Stop();wait.Dispose();return;}if(ServicesStopped()){wait.Stop();wait.Dispose();scanner=null;sender=null;session=null;switching=false;next();}};wait.Start();}
  void Logout(){if(session==null||connecting||switching)return;StopServices(delegate{lastEvent=null;person.Text="ออกจากระบบแล้ว";personCode.Text="กรุณาเข้าสู่ระบบเพื่อเริ่มสแกน";outcome.Text="ยังไม่บันทึกเวลา";scanTime.Text="";sendStatus.Text="หยุดการสแกนแล้ว";status.Text="ออกจากระบบแล้ว";if(picture.Image!=null){picture.Image.Dispose();picture.Image=null;}LoginFlow();});}
  void LoginFlow(){if(exiting||connecting)return;connecting=true;try{try{if(LoginCurrentDatabase())StartServices();}catch(Exception e){MessageBox.Show(Database.Friendly(e),"SyreVex");}}finally{connecting=false;}}
  /// <summary>
  /// database takes the dialog's selection even when the login is cancelled. On success, fingers,
  /// branch and DB target are saved together under the lock; the target is what CanApply later
  /// compares against.
  /// </summary>
  bool LoginCurrentDatabase(){using(LoginDialog login=new LoginDialog(database,admin)){DialogResult r=login.ShowDialog(this);database=login.SelectedDatabase;if(r!=DialogResult.OK){person.Text="ยังไม่ได้เข้าสู่ระบบ";outcome.Text="กดตั้งค่า เพื่อเข้าสู่ระบบอีกครั้ง";return false;}session=login.Session;lastEvent=null;lock(store.Gate){store.Data.Fingers=login.Fingers;store.Data.Branch=session.Branch;store.Data.DbTarget=database.Config.Target;store.Save();}RefreshRows();person.Text="กรุณาวางนิ้ว";outcome.Text="พร้อมบันทึกเวลา";personCode.Text="สาขา "+session.Branch+" • โหลดแล้ว "+login.Fingers.Count+" นิ้ว";scanTime.Text="ยกนิ้วออกก่อนสแกนครั้งถัดไป";sendStatus.Text="พร้อมลงเวลา";return true;}}
  /// <summary>
  /// With queued items, only a config whose Target matches the one the queue was recorded for is
  /// accepted, falling back to the current config when none was stored. For example, a queue saved
  /// against target A rejects a new config for target B. An empty queue accepts any config.
  /// </summary>
  bool CanApply(DbConfig config){lock(store.Gate){if(store.Data.Pending.Count>0){string target=store.Data.DbTarget;if(target.Length==0)target=database.Config.Target;return target==config.Target;}} return true;}
  /// <summary>
  /// The connection dialog calls this, and it falls back to queueLogin because Settings has already
  /// cleared session while it is open.
  /// </summary>
  void ViewPendingStopped(){if(!ServicesStopped())throw new Exception("กรุณารอให้การสแกนและการส่งหยุดก่อนดูรายการค้าง");using(PendingDialog pd=new PendingDialog(store,database,session??queueLogin)){pd.ShowDialog(Form.ActiveForm??this);}}
  /// <summary>
  /// The session is captured before StopServices clears it, and scanning restarts with it after the
  /// pending dialog closes.
  /// </summary>
  void ShowPending(){if(exiting||connecting||switching)return;LoginSession previous=session;Action open=delegate{try{ViewPendingForSession(previous);}finally{if(!exiting&&previous!=null){session=previous;StartServices();}}};if(ServicesStopped())open();else StopServices(open);}
  void ViewPendingForSession(LoginSession login){if(!ServicesStopped())throw new Exception("กรุณารอให้การสแกนและการส่งหยุดก่อนดูรายการค้าง");using(PendingDialog pd=new PendingDialog(store,database,login)){pd.ShowDialog(this);}}
  int PendingCount(){lock(store.Gate)return store.Data.Pending.Count;}
  /// <summary>
  /// The confirmation defaults to the second button, so pressing Enter does not clear the queue.
  /// </summary>
  void ClearPending(){if(!ServicesStopped())throw new Exception("กรุณารอให้เครื่องสแกนและการส่งข้อมูลหยุดก่อนเคลียร์คิว");int count=PendingCount();if(count==0)return;if(MessageBox.Show(Form.ActiveForm??this,"เคลียร์รายการค้างในเครื่องทั้งหมด "+count+" รายการหรือไม่?\n\nกรุณาตรวจรายการบน dashboard ก่อน โปรแกรมจะสำรองคิวเดิมไว้\nไม่ลบประวัติบนฐานข้อมูล และไม่บันทึกรายการเหล่านี้ย้อนหลัง","SyreVex • เคลียร์รายการค้าง",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;int cleared=store.ClearPendingWithBackup();pending.Text="";sendStatus.Text="เคลียร์รายการค้างแล้ว "+cleared+" รายการ";}
  /// <summary>
  /// The setup dialog appears when it is forced or when no connection settings exist. A new
  /// Database is built when the dialog returns OK or the config was cleared. A tray start hides
  /// only the scan window, never the admin one.
  /// </summary>
  void ConnectFlow(){ConnectFlow(false);}void ConnectFlow(bool forceSetup){if(exiting||connecting)return;connecting=true;try{try{if(forceSetup||!database.Config.HasConnectionSettings){using(ConnectionDialog d=new ConnectionDialog(database.Config,CanApply,PendingCount,ClearPending,ViewPendingStopped)){DialogResult r=d.ShowDialog(this);if(r==DialogResult.OK||d.ConfigCleared)database=new Database(d.SelectedConfig);if(!database.Config.HasConnectionSettings){person.Text="ยังไม่ได้เชื่อมต่อ";outcome.Text="กดตั้งค่า PostgreSQL เพื่อเริ่ม";return;}}}if(LoginCurrentDatabase()){StartServices();if(trayStart&&!admin)Hide();}}catch(Exception e){person.Text="ยังไม่พร้อมเริ่มสแกน";outcome.Text="ตรวจการเชื่อมต่ออีกครั้ง";sendStatus.Text=Database.Friendly(e);MessageBox.Show(Database.Friendly(e),"SyreVex");}}finally{connecting=false;}}
  /// <summary>
  /// The authenticated session is captured first because StopServices sets session to null.
  /// queueLogin exposes it to the pending viewer only while the settings dialog is open.
  /// </summary>
  void Settings(){if(connecting||switching||exiting)return;LoginSession authenticated=session;Action open=delegate{queueLogin=authenticated;try{ConnectFlow(true);}finally{queueLogin=null;}};if(scanner==null&&sender==null)open();else StopServices(open);}
 }
}
