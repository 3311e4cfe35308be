/*
 * Loads PostgreSQL connection settings and uses them to read and write fingerprint and time-stamp
 * data over ODBC. Settings come from a per-user file encrypted with Windows DPAPI, or else from a
 * plain config.json. Database opens a fresh connection for each public call and binds every
 * argument as a positional NVarChar parameter. Writes run in transactions that take PostgreSQL
 * advisory locks keyed by employee code. Login returns a LoginSession whose Branch decides which
 * fingers are loaded and which employees may be enrolled, deleted or stamped, and each finger
 * write checks the finger='Y' right again inside its transaction.
 */
using System;
using System.IO;
using System.Text;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SyreVex {
/// <summary>
/// Fields are public and lower-case so JavaScriptSerializer maps them by name to and from JSON;
/// keys missing from the JSON keep these defaults.
/// </summary>
public class DbConfig {
    public string host=""; public int port=5432; public string database=""; public string user=""; public string password="";
    public string driver=""; public string sslmode="require"; public int connection_timeout=10; public int command_timeout=15;
    public int match_threshold=60; public int cooldown_seconds=5;
    public int max_replay_age_seconds=30; public bool allow_delayed_replay=false;
    /// <summary>
    /// Prefers a config.json in the grandparent of the base directory when that file exists, and
    /// otherwise uses the one in the base directory itself; if the base directory has no
    /// grandparent, only the local path is possible.
    /// </summary>
    public static string Path { get { string app=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"config.json"); DirectoryInfo parent=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent; string shared=(parent==null||parent.Parent==null)?null:System.IO.Path.Combine(parent.Parent.FullName,"config.json"); return shared!=null && File.Exists(shared)?shared:app; } }
    /// <summary>
    /// Sits under the current user's LocalApplicationData, so each Windows user has their own
    /// remembered settings.
    /// </summary>
    public static string SavedPath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyreVex","FingerprintPostgresV3","db_config.dat"); } }
    public static DbConfig LoadOptional(out string notice) {
        // The protected file wins over config.json. Only the same Windows user can decrypt it. A
        // failure to read, decrypt or parse either file returns defaults plus a notice and deletes
        // nothing. If neither file exists, the result is defaults with an empty notice.
        notice=""; try { if(File.Exists(SavedPath)) { byte[] d=ProtectedData.Unprotect(File.ReadAllBytes(SavedPath),null,DataProtectionScope.CurrentUser); return new JavaScriptSerializer().Deserialize<DbConfig>(Encoding.UTF8.GetString(d)) ?? new DbConfig(); } if(File.Exists(Path)) return new JavaScriptSerializer().Deserialize<DbConfig>(File.ReadAllText(Path)) ?? new DbConfig(); } catch { notice="อ่านค่าที่บันทึกไว้ไม่ได้ กรุณากรอกใหม่ ข้อมูลเดิมยังไม่ถูกลบ"; } return new DbConfig();
    }
    /// <summary>
    /// Turns a load notice into an exception and requires complete settings, so callers get either
    /// a usable config or a throw.
    /// </summary>
    public static DbConfig Load() { string notice; DbConfig c=LoadOptional(out notice); if(notice.Length>0) throw new Exception(notice); c.Validate(); return c; }
    /// <summary>
    /// Password and driver are not checked. Ranges enforced: port 1–65535, match_threshold 60–100,
    /// and cooldown, both timeouts and replay age at least 1.
    /// </summary>
    public void Validate() { if(string.IsNullOrWhiteSpace(host)||string.IsNullOrWhiteSpace(database)||string.IsNullOrWhiteSpace(user)) throw new Exception("กรุณากรอก Host, Database และ User ของ PostgreSQL"); if(port<1||port>65535||match_threshold<60||match_threshold>100||cooldown_seconds<1||connection_timeout<1||command_timeout<1||max_replay_age_seconds<1) throw new Exception("ค่า port/threshold/timeout ไม่ถูกต้อง"); }
    /// <summary>
    /// Reuses Validate and maps its exception to false.
    /// </summary>
    public bool HasConnectionSettings { get { try { Validate(); return true; } catch { return false; } } }
    /// <summary>
    /// Host is trimmed and lower-cased, database only trimmed. Example: host " DB.Local ", port
    /// 5432, database "hr" gives "db.local:5432/hr".
    /// </summary>
    public string Target { get { return host.Trim().ToLowerInvariant()+":"+port+"/"+database.Trim(); } }
    /// <summary>
    /// Validation comes first, so an incomplete form throws before the saved file is touched.
    /// </summary>
    public void SaveProtected() { Validate(); WriteProtected(); }
    // Clear only the credential file, independent of whether the current form is valid.
    public static DbConfig ClearRemembered() { DbConfig c=new DbConfig(); c.WriteProtected(); return c; }
    /// <summary>
    /// Serializes the whole object, password included, encrypts it for the current user, and writes
    /// it to a .tmp file flushed to disk. File.Replace then swaps it in and keeps the previous file
    /// as .bak, while the first save just moves the .tmp into place.
    /// </summary>
    private void WriteProtected() { string p=SavedPath; Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)); byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this)),null,DataProtectionScope.CurrentUser); using(FileStream f=new FileStream(p+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)) { f.Write(data,0,data.Length); f.Flush(true); } if(File.Exists(p)) File.Replace(p+".tmp",p,p+".bak"); else File.Move(p+".tmp",p); }
}
/// <summary>
/// FingerAdmin is true only when Login was asked for admin rights and the finger='Y' query
/// succeeded.
/// </summary>
public class LoginSession { public string Username,Branch; public bool FingerAdmin; }
public class FingerPermissionException : Exception {
    public FingerPermissionException():base("บัญชีนี้ไม่มีสิทธิ์จัดการลายนิ้วมือ ต้องเปิด SyreVex Admin และใช้บัญชีที่ finger = 'Y'") {}
}

/// <summary>
/// WriteStamp always fills Direction with null and Duplicate with false.
/// </summary>
public class DbReceipt { public string Direction,Name; public bool Duplicate; }
public sealed class Database {
    public readonly DbConfig Config; public Database(DbConfig c){Config=c;}
    /// <summary>
    /// Lists driver names under HKLM that contain both "PostgreSQL" and "Unicode", ignoring case.
    /// Windows registry redirection means a 32-bit process sees the 32-bit driver list.
    /// </summary>
    public static List<string> InstalledDrivers() { List<string> names=new List<string>(); using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers")){ if(key!=null) foreach(string n in key.GetValueNames()) if(n.IndexOf("PostgreSQL",StringComparison.OrdinalIgnoreCase)>=0 && n.IndexOf("Unicode",StringComparison.OrdinalIgnoreCase)>=0) names.Add(n); } return names; }
    /// <summary>
    /// A configured driver name is used as-is. Otherwise the first matching registry name is
    /// chosen, and the error names the process bitness because drivers must match it.
    /// </summary>
    private string Driver(){
        if(!string.IsNullOrWhiteSpace(Config.driver)) return Config.driver;
        using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers")){ if(key!=null) foreach(string n in key.GetValueNames()) if(n.IndexOf("PostgreSQL",StringComparison.OrdinalIgnoreCase)>=0 && n.IndexOf("Unicode",StringComparison.OrdinalIgnoreCase)>=0) return n; }
        throw new Exception("ยังไม่มี PostgreSQL Unicode ODBC Driver ที่ตรงกับโปรแกรม "+(Environment.Is64BitProcess?"x64":"x86"));
    }
    private OdbcConnection Open(){
        OdbcConnectionStringBuilder b=new OdbcConnectionStringBuilder();
        // The builder quotes values, so a password containing ';' or '=' does not break the
        // connection string.
        b["Driver"]=Driver(); b["Server"]=Config.host; b["Port"]=Config.port; b["Database"]=Config.database; b["Uid"]=Config.user; b["Pwd"]=Config.password;
        // connection_timeout feeds both Timeout and LoginTimeout.
        b["SSLmode"]=Config.sslmode; b["Timeout"]=Config.connection_timeout; b["LoginTimeout"]=Config.connection_timeout; b["UseServerSidePrepare"]=1;
        OdbcConnection c=new OdbcConnection(b.ConnectionString);
        // The caller owns the returned open connection. On a failed Open the connection is
        // disposed before the exception is rethrown.
        try { c.Open(); return c; } catch { c.Dispose(); throw; }
    }
    private OdbcCommand Command(OdbcConnection c,OdbcTransaction tx,string sql,params object[] args){
        OdbcCommand cmd=new OdbcCommand(sql,c,tx); cmd.CommandTimeout=Config.command_timeout;
        // Parameters are unnamed and bound in the order of args to the '?' markers, so argument
        // order must match the SQL. Every value is sent as NVarChar and null becomes DBNull.
        foreach(object a in args){ OdbcParameter p=cmd.Parameters.Add("",OdbcType.NVarChar); p.Value=a==null?DBNull.Value:a; }
        return cmd;
    }
    /// <summary>
    /// Returns the message for the first recognized SQLState in the error list. A non-ODBC
    /// exception passes its own message through, and an unrecognized ODBC error gets a generic
    /// connection message.
    /// </summary>
    public static string Friendly(Exception e){
        OdbcException oe=e as OdbcException; if(oe==null) return e.Message;
        foreach(OdbcError er in oe.Errors){
            if(er.SQLState=="IM002" || er.SQLState=="IM003") return "ไม่พบ ODBC Driver ที่ตรงกับ x86/x64 กรุณาติดตั้ง PostgreSQL Unicode Driver";
            if(er.SQLState=="28000" || er.SQLState=="28P01") return "Username/Password ฐานข้อมูลไม่ถูกต้อง หรือเซิร์ฟเวอร์ยังไม่อนุญาตเครื่องนี้";
            if(er.SQLState=="42P01") return "ไม่พบตารางของระบบเดิม กรุณาตรวจชื่อฐานข้อมูลและ schema";
            if(er.SQLState=="42883") return "ไม่พบ sp_empfingerscan_py ที่มีรูปแบบพารามิเตอร์ตรงกับระบบเดิม";
            if(er.SQLState=="42501") return "บัญชีฐานข้อมูลไม่มีสิทธิ์เรียกฟังก์ชันหรือเข้าถึงตาราง";
        }
        return "เชื่อมต่อหรือบันทึก PostgreSQL ไม่สำเร็จ กรุณาตรวจ config, SSL, พอร์ต และเครือข่าย";
    }
    public void TestExistingSchema(){
        using(OdbcConnection c=Open()){
            // LIMIT 0 queries prove that each table and column exists without reading rows; a
            // missing table surfaces as SQLState 42P01.
            foreach(string sql in new string[]{"SELECT username,password,branchno FROM username LIMIT 0","SELECT empno,handfinger,fingername,imagestring FROM employeefinger LIMIT 0","SELECT empno,branchfinger FROM empbranchfinger LIMIT 0","SELECT empno,prefix,empfname,emplname FROM employee LIMIT 0","SELECT empno,fingertime,status FROM emptimerecord LIMIT 0"}) using(OdbcCommand x=Command(c,null,sql)) x.ExecuteNonQuery();
            // Looks for a five-argument sp_empfingerscan_py visible on the current search path.
            using(OdbcCommand x=Command(c,null,"SELECT 1 FROM pg_proc p WHERE proname='sp_empfingerscan_py' AND pronargs=5 AND pg_function_is_visible(p.oid) LIMIT 1")) if(x.ExecuteScalar()==null) throw new Exception("ไม่พบฟังก์ชัน sp_empfingerscan_py แบบ 5 พารามิเตอร์ในฐานข้อมูลนี้");
        }
    }
    public void Test(){ using(OdbcConnection c=Open()) using(OdbcCommand x=Command(c,null,"SELECT 1")) x.ExecuteScalar(); }
    /// <summary>
    /// Credentials are matched in SQL as parameters and only the first row is read. The trimmed
    /// branch must be non-empty. When admin is required and the finger check throws, no session is
    /// returned.
    /// </summary>
    public LoginSession Login(string username,string password,bool requireFingerAdmin=false){ using(OdbcConnection c=Open()) { LoginSession s; using(OdbcCommand x=Command(c,null,"SELECT username,branchno FROM username WHERE username=? AND password=?",username,password)) using(OdbcDataReader r=x.ExecuteReader()) { if(!r.Read()) throw new Exception("Username หรือ Password ไม่ถูกต้อง"); string b=Convert.ToString(r[1]).Trim(); if(b.Length==0) throw new Exception("บัญชีนี้ไม่มีรหัสสาขา"); s=new LoginSession(); s.Username=Convert.ToString(r[0]); s.Branch=b; s.FingerAdmin=requireFingerAdmin; } if(requireFingerAdmin) RequireFingerPermission(c,null,s); return s; } }
    public void RequireFingerPermission(LoginSession session){ CheckAdminSession(session); using(OdbcConnection c=Open()) RequireFingerPermission(c,null,session); }
    /// <summary>
    /// Rejects a session before any query unless it claims admin and has both username and branch.
    /// </summary>
    private static void CheckAdminSession(LoginSession session){ if(!(session!=null && session.FingerAdmin && !string.IsNullOrWhiteSpace(session.Username) && !string.IsNullOrWhiteSpace(session.Branch))) throw new FingerPermissionException(); }
    /// <summary>
    /// Passing tx runs the check inside the caller's transaction, so it sees the same snapshot as
    /// the write that follows.
    /// </summary>
    private void RequireFingerPermission(OdbcConnection c,OdbcTransaction tx,LoginSession session){ CheckAdminSession(session); using(OdbcCommand x=Command(c,tx,"SELECT 1 FROM username WHERE username=? AND branchno=? AND finger='Y' LIMIT 1",session.Username,session.Branch)) if(x.ExecuteScalar()==null) throw new FingerPermissionException(); }
    public List<Finger> LoadFingers(LoginSession session)
    {
        List<Finger> r=new List<Finger>();
        using(OdbcConnection c=Open())
        using(OdbcCommand x=Command(c,null,"SELECT f.empno,f.handfinger,f.fingername,f.imagestring,concat_ws(' ',e.prefix,e.empfname,e.emplname) FROM employeefinger f JOIN employee e ON e.empno=f.empno WHERE EXISTS (SELECT 1 FROM empbranchfinger b WHERE b.empno=f.empno AND b.branchfinger=?) ORDER BY f.empno,f.handfinger,f.fingername",session.Branch))
        using(OdbcDataReader o=x.ExecuteReader()) while(o.Read()){ string img=Convert.ToString(o[3]); byte[] raw; try{raw=Convert.FromBase64String(img);}catch{continue;} if(raw.Length<1||raw.Length>2048)continue; string hand=Convert.ToString(o[1]).Trim().ToUpperInvariant(); string fingerName=Convert.ToString(o[2]).Trim(); int number; if(hand!="L"&&hand!="R")continue; if(!int.TryParse(fingerName,out number)||number<1||number>5)continue; r.Add(new Finger{Id=r.Count+1,Code=Convert.ToString(o[0]).Trim(),Name=Convert.ToString(o[4]).Trim(),Hand=hand,FingerName=fingerName,Slot=(hand=="R"?5:0)+number,Template=img}); }
        return r;
    }
    /// <summary>
    /// The lock is transaction-scoped and is released at commit or rollback. Concurrent
    /// transactions using the same scope string wait for each other.
    /// </summary>
    private void Lock(OdbcConnection c,OdbcTransaction tx,string scope){ using(OdbcCommand x=Command(c,tx,"SELECT pg_advisory_xact_lock(hashtext(?))",scope)) x.ExecuteNonQuery(); }
    /// <summary>
    /// A missing employee or a null name both throw.
    /// </summary>
    private string EmployeeName(OdbcConnection c,OdbcTransaction tx,string code){ using(OdbcCommand x=Command(c,tx,"SELECT concat_ws(' ',prefix,empfname,emplname) FROM employee WHERE empno=?",code)){ object o=x.ExecuteScalar(); if(o==null||o==DBNull.Value) throw new Exception("ไม่พบรหัสพนักงานในฐานข้อมูล"); return Convert.ToString(o); } }
    private void Allowed(OdbcConnection c,OdbcTransaction tx,string code,string branch){ using(OdbcCommand x=Command(c,tx,"SELECT 1 FROM empbranchfinger WHERE empno=? AND branchfinger=? LIMIT 1",code,branch)) if(x.ExecuteScalar()==null) throw new Exception("พนักงานยังไม่มีสิทธิ์สแกนที่สาขานี้ใน empbranchfinger"); }
    /// <summary>
    /// Checks branch assignment only, with no admin check and no transaction.
    /// </summary>
    public string EmployeeNameAllowed(string code,LoginSession session){ using(OdbcConnection c=Open()){ Allowed(c,null,code,session.Branch); return EmployeeName(c,null,code); } }
    /// <summary>
    /// Permission is checked again after waiting for the lock, so a right revoked meanwhile is
    /// seen. The existence check and the insert both run under the per-employee lock, so two
    /// enrolments of the same finger cannot both pass. Any throw disposes the uncommitted
    /// transaction, and the insert must affect exactly one row.
    /// </summary>
    public void AddFinger(Finger f,LoginSession session){ using(OdbcConnection c=Open()) using(OdbcTransaction tx=c.BeginTransaction()){ RequireFingerPermission(c,tx,session); Lock(c,tx,"ssfp-finger:"+f.Code); RequireFingerPermission(c,tx,session); Allowed(c,tx,f.Code,session.Branch); EmployeeName(c,tx,f.Code); using(OdbcCommand x=Command(c,tx,"SELECT 1 FROM employeefinger WHERE empno=? AND handfinger=? AND fingername=? LIMIT 1",f.Code,f.Hand,f.FingerName)) if(x.ExecuteScalar()!=null) throw new Exception("นิ้วนี้มีข้อมูลแล้ว กรุณาลบข้อมูลเดิมก่อนลงทะเบียนใหม่"); using(OdbcCommand i=Command(c,tx,"INSERT INTO employeefinger(empno,handfinger,fingername,imagestring) VALUES (?,?,?,?)",f.Code,f.Hand,f.FingerName,f.Template)) if(i.ExecuteNonQuery()!=1) throw new Exception("บันทึกนิ้วไม่สำเร็จ"); tx.Commit(); } }
    /// <summary>
    /// Uses the same lock scope as AddFinger. It removes every row matching employee, hand and
    /// finger name, and throws when none matched.
    /// </summary>
    public void DeleteFinger(Finger f,LoginSession session){ using(OdbcConnection c=Open()) using(OdbcTransaction tx=c.BeginTransaction()){ RequireFingerPermission(c,tx,session); Lock(c,tx,"ssfp-finger:"+f.Code); RequireFingerPermission(c,tx,session); Allowed(c,tx,f.Code,session.Branch); using(OdbcCommand d=Command(c,tx,"DELETE FROM employeefinger WHERE empno=? AND handfinger=? AND fingername=?",f.Code,f.Hand,f.FingerName)) if(d.ExecuteNonQuery()<1) throw new Exception("ไม่พบลายนิ้วมือเดิม กรุณาโหลดข้อมูลใหม่"); tx.Commit(); } }
    public DbReceipt SaveStamp(Stamp s)
    { return WriteStamp(s,s.login_user,false); }
    public DbReceipt ResendStampAtCurrentTime(Stamp s,LoginSession login)
    { if(login==null || s.branch!=login.Branch) throw new Exception("ต้องเข้าสู่ระบบด้วยบัญชีสาขาเดียวกับรายการนี้ก่อนส่ง"); return WriteStamp(s,login.Username,true); }
    private DbReceipt WriteStamp(Stamp s,string username,bool manualCurrentTime)
    {
        // Age is now minus scanned_at, parsed with invariant culture. With max_replay_age_seconds
        // 30, a scan 45 seconds old throws StaleStampException unless delayed replay is allowed.
        if(!manualCurrentTime && !Config.allow_delayed_replay && DateTimeOffset.UtcNow-DateTimeOffset.Parse(s.scanned_at,System.Globalization.CultureInfo.InvariantCulture)>TimeSpan.FromSeconds(Config.max_replay_age_seconds)) throw new StaleStampException();
        using(OdbcConnection c=Open())
        using(OdbcTransaction tx=c.BeginTransaction())
        {
            // The per-employee lock serializes stamps for the same employee across clients.
            Lock(c,tx,"ssfp-employee:"+s.employee_code);
            // The user must still exist for the stamp's branch at write time.
            using(OdbcCommand x=Command(c,tx,"SELECT 1 FROM username WHERE username=? AND branchno=? LIMIT 1",username,s.branch)) if(x.ExecuteScalar()==null) throw new Exception("บัญชีผู้ใช้เปลี่ยนแปลง กรุณาเข้าสู่ระบบใหม่");
            Allowed(c,tx,s.employee_code,s.branch); string name=EmployeeName(c,tx,s.employee_code);
            // The function's return value is ignored, and the commit happens only if every check
            // above passed.
            using(OdbcCommand x=Command(c,tx,"SELECT sp_empfingerscan_py(?,?,?,?,?)",username,s.branch,"0",s.finger_name,s.employee_code)) x.ExecuteScalar(); tx.Commit();
            return new DbReceipt{Direction=null,Name=name,Duplicate=false};
        }
    }
}
/// <summary>
/// A distinct type lets callers tell an expired queue entry apart from other failures.
/// </summary>
public class StaleStampException:Exception { public StaleStampException():base("คิวเก่าเกินช่วงเวลาส่ง ต้องตรวจเวลาเดิมก่อนบันทึกย้อนหลัง") {} }

/// <summary>
/// Slot runs from 1 to 10 as computed in LoadFingers.
/// </summary>
public class Finger { public int Id,Slot; public string Code,Name,Hand,FingerName,Template; }
/// <summary>
/// Field names match JSON keys, and scanned_at must parse as a DateTimeOffset.
/// </summary>
public class Stamp { public string delivery,event_id,employee_code,device_id,direction,scanned_at,branch,login_user,finger_name,hand,employee_name,last_error,last_attempt_at,last_attempt_user; public int attempts; }
/// <summary>
/// Defaults give an empty target, device "PC01", branch "000" and empty finger and pending lists.
/// </summary>
public class State { public string DbTarget="",Url="",Token="",Device="PC01",Branch="000"; public List<Finger> Fingers=new List<Finger>(); public List<Stamp> Pending=new List<Stamp>(); }
}
