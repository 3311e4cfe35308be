/*
 * A modal form collects PostgreSQL connection settings, runs a connection and schema test on a
 * thread-pool thread, and only then lets the user save. The test result is remembered as a JSON
 * signature of the tested config, and any later edit clears it, so the save button works only for
 * the exact values that passed. On save, the config is validated, encrypted for the current
 * Windows user, written to disk through a temporary file, and the per-user Run registry entry is
 * added or removed to match the checkbox. DbConfig holds the settings and loads them from the
 * encrypted file first, falling back to a plain config.json.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace SyreVex {
  public sealed class ConnectionDialog : Form {
    /// <summary>
    /// Set on a successful apply, or to the emptied config after a reset.
    /// </summary>
    public DbConfig SelectedConfig;
    /// <summary>
    /// Stays true after a reset even if the dialog is then closed without applying, so the caller
    /// can tell that the stored settings were wiped.
    /// </summary>
    public bool ConfigCleared;
    /// <summary>
    /// Supplies the tuning values that the form does not show (timeouts, threshold, cooldown,
    /// replay settings). Read copies them into every config, and a reset replaces them with
    /// defaults.
    /// </summary>
    DbConfig seed;
    /// <summary>
    /// Optional. When null, apply skips the check. When it returns false, nothing is saved.
    /// </summary>
    readonly Func<DbConfig,bool> canApply;
    /// <summary>
    /// The queue callbacks may be null; RefreshQueue then shows a count of 0 and keeps the matching
    /// buttons disabled.
    /// </summary>
    readonly Func<int> pendingCount;
    readonly Action clearPending;
    readonly Action viewPending;
    ModernButton view=new ModernButton{Text="ดูรายการค้าง",Width=150};
    Label queueInfo=new Label();
    ModernButton clear=new ModernButton{Text="เคลียร์รายการค้าง",Width=190};
    ModernButton reset=new ModernButton{Text="ล้างค่าการเชื่อมต่อที่จำไว้",Width=230};
    TextBox host=new TextBox(), dbname=new TextBox(), user=new TextBox(), password=new TextBox();
    NumericUpDown port=new NumericUpDown();
    ComboBox driver=new ComboBox(), ssl=new ComboBox();
    Label result=new Label();
    ModernButton test=new ModernButton{Text="ทดสอบการเชื่อมต่อ",Width=200};
    ModernButton apply=new ModernButton{Text="บันทึกและเชื่อมต่อ",Width=220,Primary=true};
    CheckBox startup=new CheckBox{Text="เปิดโปรแกรมพร้อมเข้าสู่ Windows",AutoSize=true};
    /// <summary>
    /// True while a background test runs. It blocks the buttons, the field invalidation and closing
    /// the form.
    /// </summary>
    bool busy;
    /// <summary>
    /// JSON signature of the last config that passed the test, or null when there is no valid test.
    /// </summary>
    string tested;

    public ConnectionDialog(DbConfig initial,Func<DbConfig,bool> guard,Func<int> count=null,Action clearQueue=null,Action viewQueue=null){
      seed=initial; canApply=guard; pendingCount=count; clearPending=clearQueue; viewPending=viewQueue;
      Icon=Theme.ScanIcon;
      Text="ตั้งค่า PostgreSQL • SyreVex";
      Size=new Size(800,710);
      MinimumSize=new Size(760,690);
      StartPosition=FormStartPosition.CenterParent;
      Font=new Font("Tahoma",12);
      BackColor=Theme.Canvas;
      var main=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(30),ColumnCount=2,RowCount=12};
      main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));
      main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
      Controls.Add(main);
      var heading=new Label{Text="เชื่อมต่อฐานข้อมูล PostgreSQL",Font=new Font("Tahoma",21,FontStyle.Bold),ForeColor=Theme.Ink,AutoSize=true};
      main.Controls.Add(heading,0,0);main.SetColumnSpan(heading,2);
      main.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
      host.Text=initial.host;
      dbname.Text=initial.database; user.Text=initial.user; password.Text=initial.password;
      password.UseSystemPasswordChar=true;
      // Setting a NumericUpDown Value outside Minimum..Maximum throws, so the stored port is
      // clamped first: 0 becomes 1 and 70000 becomes 65535.
      port.Minimum=1; port.Maximum=65535; port.Value=Math.Max(1,Math.Min(65535,initial.port));
      var boxes=new Control[]{host,port,dbname,user,password,driver,ssl};
      var labels=new[]{"Host / IP","Port","Database / dbname","User ฐานข้อมูล","Password ฐานข้อมูล","PostgreSQL Driver","SSL"};
      driver.DropDownStyle=ComboBoxStyle.DropDownList;
      driver.Items.Add("เลือกอัตโนมัติ");
      // Index 0 means automatic choice. A stored driver that is no longer installed finds no
      // match, leaves index 0, and Read then stores an empty driver.
      foreach(var d in Database.InstalledDrivers())driver.Items.Add(d);
      driver.SelectedIndex=0;
      for(int i=1;i<driver.Items.Count;i++)if(Convert.ToString(driver.Items[i])==initial.driver)driver.SelectedIndex=i;
      ssl.DropDownStyle=ComboBoxStyle.DropDownList;
      ssl.Items.AddRange(new object[]{"prefer","require","verify-full","verify-ca","disable","allow"});
      // An sslmode not in the list leaves no selection, so it falls back to prefer.
      ssl.SelectedItem=initial.sslmode; if(ssl.SelectedIndex<0)ssl.SelectedItem="prefer";
      // The seven fields fill rows 1 to 7; rows 8 to 11 hold the startup, queue, result and button
      // rows added below.
      for(int i=0;i<boxes.Length;i++){
        main.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
        main.Controls.Add(new Label{Text=labels[i],AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(0,6,0,0)},0,i+1);
        boxes[i].Dock=DockStyle.Fill; boxes[i].Margin=new Padding(0,4,0,4); main.Controls.Add(boxes[i],1,i+1);
        boxes[i].TextChanged+=delegate{InvalidateTest();};
      }
      // These cover selection and value changes, which TextChanged alone may not report for combo
      // boxes and the numeric box.
      driver.SelectedIndexChanged+=delegate{InvalidateTest();};
      ssl.SelectedIndexChanged+=delegate{InvalidateTest();};
      port.ValueChanged+=delegate{InvalidateTest();};
      result.Text="กรอกข้อมูลการเชื่อมต่อ แล้วกดทดสอบ";
      result.Dock=DockStyle.Fill; result.ForeColor=Theme.Muted; result.Font=new Font("Tahoma",12);
      using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){
        // OpenSubKey returns null if the Run key is missing, so the checkbox is ticked only when
        // the value exists.
        startup.Checked=run!=null&&run.GetValue("EvdeLorV1")!=null;
      }
      var boot=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
      startup.Margin=new Padding(0,12,14,0);
      boot.Controls.Add(startup);
      reset.Height=42;
      boot.Controls.Add(reset);
      main.Controls.Add(boot,0,8);main.SetColumnSpan(boot,2);main.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
      var queue=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
      queueInfo.AutoSize=true;queueInfo.ForeColor=Theme.Muted;queueInfo.Margin=new Padding(0,12,16,0);
      queue.Controls.Add(queueInfo);queue.Controls.Add(view);queue.Controls.Add(clear);
      view.Click+=delegate{
        if(busy||viewPending==null)return;
        try{viewPending();RefreshQueue();}catch(Exception ex){result.Text=ex.Message;result.ForeColor=Color.FromArgb(181,76,48);}
      };
      main.Controls.Add(queue,0,9);main.SetColumnSpan(queue,2);main.RowStyles.Add(new RowStyle(SizeType.Absolute,56));
      RefreshQueue();
      clear.Click+=delegate{
        if(busy||clearPending==null)return;
        try{
          // The count is taken before clearing so the success message appears only when items
          // existed and the queue is now empty.
          int beforeCount=pendingCount==null?0:pendingCount();
          clearPending();
          RefreshQueue();
          if(beforeCount>0&&pendingCount!=null&&pendingCount()==0){
            result.Text="เคลียร์รายการค้างแล้ว • สำรองข้อมูลเดิมไว้เรียบร้อย\nกดปิดหน้าตั้งค่าเพื่อกลับไปเข้าสู่ระบบได้เลย";
            result.ForeColor=Theme.Green;
          }
        }catch(Exception ex){result.Text=ex.Message;result.ForeColor=Color.FromArgb(181,76,48);RefreshQueue();}
      };
      main.Controls.Add(result,0,10);main.SetColumnSpan(result,2);main.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      reset.Click+=delegate(object sender, EventArgs args) {
                if (busy)
                    return;
                if (MessageBox.Show(this, "ล้าง Host, Database, User และ Password ที่โปรแกรมจำไว้หรือไม่?\nต้องตั้งค่าการเชื่อมต่อใหม่ก่อนใช้งานครั้งถัดไป\nรายการค้างและลายนิ้วมือจะยังอยู่เหมือนเดิม",
                        "SyreVex • ล้างค่าการเชื่อมต่อ", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                try {
                    // Writes an empty config to the encrypted file and returns a fresh default one
                    // (port 5432, sslmode require), which then becomes the new seed.
                    seed = DbConfig.ClearRemembered();
                    SelectedConfig = seed;
                    ConfigCleared = true;
                    host.Clear();
                    dbname.Clear();
                    user.Clear();
                    password.Clear();
                    port.Value = seed.port;
                    // Index 0 is the automatic driver entry; require is in the SSL list, so the
                    // next selection succeeds.
                    driver.SelectedIndex = 0;
                    ssl.SelectedItem = seed.sslmode;
                    // Clears any earlier passed test; its status text is then overwritten by the
                    // success message below.
                    InvalidateTest();
                    result.ForeColor = Theme.Green;
                    result.Text = "ล้างค่าที่จำไว้แล้ว • กรอกค่าฐานข้อมูลใหม่ แล้วทดสอบและบันทึก";
                } catch (Exception ex) {
                    result.ForeColor = Color.FromArgb(181, 76, 48);
                    result.Text = ex.Message;
                }
            };
      var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
      buttons.Controls.Add(test);buttons.Controls.Add(apply);
      var driverButton=new ModernButton{Text="ดาวน์โหลด Driver",Width=180};
      driverButton.Click+=delegate{System.Diagnostics.Process.Start("https://odbc.postgresql.org/");};
      buttons.Controls.Add(driverButton);
      main.Controls.Add(buttons,0,11);main.SetColumnSpan(buttons,2);main.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
      // Stays disabled until a test passes.
      apply.Enabled=false;
      test.Click+=delegate(object sender, EventArgs args) {
                if (busy)
                    return;
                DbConfig candidate;
                try {
                    // Reading and validating on the UI thread means incomplete input is reported
                    // at once without starting background work.
                    candidate = Read();
                    candidate.Validate();
                } catch (Exception ex) {
                    result.ForeColor = Color.FromArgb(181, 76, 48);
                    result.Text = ex.Message;
                    return;
                }
                // Disables the inputs so the form cannot drift from the candidate while the test
                // runs.
                SetBusy(true);
                result.ForeColor = Theme.Muted;
                result.Text = "กำลังทดสอบการเชื่อมต่อและตรวจตารางนิ้ว…";
                // The test runs off the UI thread; every control update is routed back through
                // Finish.
                ThreadPool.QueueUserWorkItem(delegate(object state) {
                    try {
                        Database db = new Database(candidate);
                        db.Test();
                        db.TestExistingSchema();
                        Finish(delegate() {
                            // The signature comes from the same candidate object that was tested,
                            // not from the current form.
                            tested = Signature(candidate);
                            SetBusy(false);
                            apply.Enabled = true;
                            result.ForeColor = Theme.Green;
                            result.Text =
                                "เชื่อมต่อสำเร็จ • พบตารางพนักงานและลายนิ้วมือ\nกดบันทึกและเชื่อมต่อ เพื่อเข้าสู่ระบบสาขาและโหลดนิ้ว";
                        });
                    } catch (Exception ex) {
                        Finish(delegate() {
                            tested = null;
                            SetBusy(false);
                            apply.Enabled = false;
                            result.ForeColor = Color.FromArgb(181, 76, 48);
                            result.Text = Database.Friendly(ex);
                        });
                    }
                });
            };
      apply.Click+=delegate(object sender, EventArgs args) {
                try {
                    DbConfig cfg = Read();
                    // Apply re-reads the form and compares its JSON with the tested signature. Any
                    // difference, including the password or seed values changed by a reset, drops
                    // the test and requires a new one.
                    if (tested != Signature(cfg)) {
                        InvalidateTest();
                        return;
                    }
                    // The caller's guard can refuse a config. The message shown assumes the
                    // refusal is about queued time entries for the old host or database.
                    if (canApply != null && !canApply(cfg)) {
                        result.ForeColor = Color.FromArgb(181, 76, 48);
                        result.Text =
                            "ยังมีคิวลงเวลาของฐานข้อมูลเดิม กรุณาจัดการคิวก่อนเปลี่ยน Host หรือ Database";
                        return;
                    }
                    // Validates again and throws on bad values, which the catch below shows.
                    cfg.SaveProtected();
                    // CreateSubKey opens the key or creates it if missing. The value quotes the
                    // executable path and adds a /tray argument; DeleteValue with false does not
                    // throw if the value is absent.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Run")) {
                        if (startup.Checked)
                            key.SetValue("EvdeLorV1",
                                "\"" + Application.ExecutablePath + "\" /tray");
                        else
                            key.DeleteValue("EvdeLorV1", false);
                    }
                    SelectedConfig = cfg;
                    // Setting DialogResult on a modal form ends it with OK.
                    DialogResult = DialogResult.OK;
                    Close();
                } catch (Exception ex) {
                    result.ForeColor = Color.FromArgb(181, 76, 48);
                    result.Text = ex.Message;
                }
            };
      // Closing is refused during a test, so the dialog stays open until the background result
      // arrives.
      FormClosing+=delegate(object sender, FormClosingEventArgs e) {
                    if (busy) {
                        e.Cancel = true;
                        result.Text = "กำลังทดสอบ กรุณารอจนเสร็จ หรือครบเวลารอการเชื่อมต่อ";
                    }
                };
    }

    /// <summary>
    /// Trims every text field except the password. The automatic driver entry becomes an empty
    /// string, and the non-form settings come from seed.
    /// </summary>
    DbConfig Read(){return new DbConfig{host=host.Text.Trim(),port=(int)port.Value,database=dbname.Text.Trim(),
      user=user.Text.Trim(),password=password.Text,driver=driver.SelectedIndex>0?Convert.ToString(driver.SelectedItem):"",
      sslmode=Convert.ToString(ssl.SelectedItem),connection_timeout=seed.connection_timeout,
      command_timeout=seed.command_timeout,match_threshold=seed.match_threshold,cooldown_seconds=seed.cooldown_seconds,
      max_replay_age_seconds=seed.max_replay_age_seconds,allow_delayed_replay=seed.allow_delayed_replay};}
    /// <summary>
    /// Serializes all public fields, so equal strings mean identical values, password included.
    /// </summary>
    string Signature(DbConfig c){
      return new JavaScriptSerializer().Serialize(c);}
    /// <summary>
    /// Ignored while busy, so disabling the controls cannot wipe a test that is still running; the
    /// Finish callback sets the outcome instead.
    /// </summary>
    void InvalidateTest(){if(busy)return;tested=null;apply.Enabled=false;result.ForeColor=Theme.Muted;
      result.Text="ข้อมูลเปลี่ยนแล้ว กรุณาทดสอบการเชื่อมต่ออีกครั้ง";}
    /// <summary>
    /// Leaving busy never turns apply back on; only the success callback does that.
    /// </summary>
    void SetBusy(bool b){busy=b;foreach(var c in new Control[]{host,port,dbname,user,password,driver,ssl,test,reset})c.Enabled=!b;if(b)apply.Enabled=false;RefreshQueue();}
    void RefreshQueue(){
      int count=pendingCount==null?0:pendingCount();
      queueInfo.Text="รายการค้างในเครื่อง: "+count+" รายการ";
      // Clearing needs a callback and at least one pending item; viewing needs only the callback.
      clear.Enabled=!busy&&clearPending!=null&&count>0;
      view.Enabled=!busy&&viewPending!=null;
    }
    /// <summary>
    /// BeginInvoke posts the action to the UI thread. If the window handle is gone it throws
    /// InvalidOperationException, which is swallowed. IsDisposed is checked again when the action
    /// runs, because the form may close while it is queued.
    /// </summary>
    void Finish(Action a){if(IsDisposed)return;try{MethodInvoker next=delegate{if(!IsDisposed)a();};BeginInvoke(next);}catch(InvalidOperationException){}}
  }

  public class DbConfig {
    /// <summary>
    /// These defaults are what an empty or unreadable file produces; host, database and user stay
    /// empty, so Validate rejects them.
    /// </summary>
    public string host="", database="", user="", password="", driver="", sslmode="require";
    public int port=5432,connection_timeout=10,command_timeout=15,match_threshold=60,cooldown_seconds=5,max_replay_age_seconds=30;
    public bool allow_delayed_replay=false;
    /// <summary>
    /// Prefers a config.json two directory levels above the executable folder (for example, a
    /// project folder above bin\Debug) when one exists, otherwise the file next to the executable.
    /// </summary>
    public static string Path{get{
      string app=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"config.json");
      DirectoryInfo bin=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      if(bin.Parent!=null&&bin.Parent.Parent!=null){
        string project=System.IO.Path.Combine(bin.Parent.Parent.FullName,"config.json");
        if(File.Exists(project))return project;
      }
      return app;
    }}
    public static string SavedPath{get{
      return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyreVex","FingerprintPostgresV3","db_config.dat");
    }}
    /// <summary>
    /// The encrypted file takes priority over the plain JSON. Any read, decrypt or parse failure
    /// returns defaults together with a notice, and neither file is deleted. A null deserialization
    /// result also becomes a default config.
    /// </summary>
    public static DbConfig LoadOptional(out string notice){
      notice="";
      try{
        if(File.Exists(SavedPath)){
          byte[] decrypted=ProtectedData.Unprotect(File.ReadAllBytes(SavedPath),null,DataProtectionScope.CurrentUser);
          return new JavaScriptSerializer().Deserialize<DbConfig>(Encoding.UTF8.GetString(decrypted))??new DbConfig();
        }
        if(File.Exists(Path))return new JavaScriptSerializer().Deserialize<DbConfig>(File.ReadAllText(Path))??new DbConfig();
      }catch{notice="อ่านค่าที่บันทึกไว้ไม่ได้ กรุณากรอกใหม่ ข้อมูลเดิมยังไม่ถูกลบ";}
      return new DbConfig();
    }
    /// <summary>
    /// Unlike LoadOptional, this turns a read failure into an exception and then validates, so an
    /// empty remembered config throws too.
    /// </summary>
    public static DbConfig Load(){string notice;var c=LoadOptional(out notice);if(notice.Length>0)throw new Exception(notice);c.Validate();return c;}
    public void Validate(){
      if(string.IsNullOrWhiteSpace(host)||string.IsNullOrWhiteSpace(database)||string.IsNullOrWhiteSpace(user))throw new Exception("กรุณากรอก Host, Database และ User ของ PostgreSQL");
      // match_threshold must lie between 60 and 100; the timeout, cooldown and replay-age settings
      // must be at least 1.
      if(port<1||port>65535||match_threshold<60||match_threshold>100||cooldown_seconds<1||connection_timeout<1||command_timeout<1||max_replay_age_seconds<1)throw new Exception("ค่า port/threshold/timeout ไม่ถูกต้อง");
    }
    public bool HasConnectionSettings{get{try{Validate();return true;}catch{return false;}}}
    /// <summary>
    /// Host is trimmed and lowercased, database only trimmed: host " DB.Local ", port 5432 and
    /// database "hr" give "db.local:5432/hr".
    /// </summary>
    public string Target{get{return host.Trim().ToLowerInvariant()+":"+port+"/"+database.Trim();}}
    public void SaveProtected(){Validate();WriteProtected();}
    /// <summary>
    /// Bypasses Validate, which would reject the empty host, database and user.
    /// </summary>
    public static DbConfig ClearRemembered(){var empty=new DbConfig();empty.WriteProtected();return empty;}
    /// <summary>
    /// The data is encrypted with CurrentUser scope, so only the same Windows account can decrypt
    /// it. It is written and flushed to a temporary file first, then File.Replace swaps it in and
    /// keeps the previous file as .bak; a first save simply moves the temporary file into place.
    /// </summary>
    void WriteProtected(){
      string path=SavedPath;
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
      string json=new JavaScriptSerializer().Serialize(this);
      byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(json),null,DataProtectionScope.CurrentUser);
      using(var stream=new FileStream(path+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){
        stream.Write(encrypted,0,encrypted.Length);stream.Flush(true);
      }
      if(File.Exists(path))File.Replace(path+".tmp",path,path+".bak");
      else File.Move(path+".tmp",path);
    }
  }

  public class LoginSession{public string Username,Branch;public bool FingerAdmin;}
  public class FingerPermissionException:Exception{
    /// <summary>
    /// Carries a fixed message stating that the account lacks fingerprint management rights.
    /// </summary>
    public FingerPermissionException():base("บัญชีนี้ไม่มีสิทธิ์จัดการลายนิ้วมือ ต้องเปิด SyreVex Admin และใช้บัญชีที่ finger = 'Y'"){}}
  public class DbReceipt{public string Direction,Name;public bool Duplicate;}
}
