/*
 * Database wraps the program's PostgreSQL access over ODBC. Each public method opens its own
 * connection through Open, builds positional parameterized commands through Command, and disposes
 * both when it returns. Login yields a LoginSession whose branch then limits which fingers are
 * loaded and which employees may be edited or stamped. Finger edits and stamp writes each run in
 * one transaction that first takes a transaction-scoped advisory lock keyed by employee code, so
 * concurrent writers for the same employee wait for each other until commit or rollback. Friendly
 * turns ODBC failures into user messages by SQLSTATE.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace SyreVex
{
    public sealed class Database
    {
        public readonly DbConfig Config;
        public Database(DbConfig c) { Config = c; }

        /// <summary>
        /// Returns every driver name under the HKLM ODBC Drivers key that contains both
        /// "PostgreSQL" and "Unicode", ignoring case, or an empty list when the key is absent; the
        /// registry view seen follows the process bitness, so a 32-bit process lists 32-bit
        /// drivers.
        /// </summary>
        public static List<string> InstalledDrivers()
        {
            var result = new List<string>();
            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
                if (root != null) foreach (var n in root.GetValueNames())
                    if (n.IndexOf("PostgreSQL", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Unicode", StringComparison.OrdinalIgnoreCase) >= 0) result.Add(n);
            return result;
        }

        /// <summary>
        /// A configured driver name wins; otherwise the first matching registry name in enumeration
        /// order is used, and none found throws with a message naming the current process bitness.
        /// </summary>
        string Driver()
        {
            if (!String.IsNullOrWhiteSpace(Config.driver)) return Config.driver;
            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
                if (root != null) foreach (var n in root.GetValueNames())
                    if (n.IndexOf("PostgreSQL", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Unicode", StringComparison.OrdinalIgnoreCase) >= 0) return n;
            throw new Exception("ยังไม่มี PostgreSQL Unicode ODBC Driver ที่ตรงกับโปรแกรม " + (Environment.Is64BitProcess ? "x64" : "x86"));
        }

        /// <summary>
        /// On success the caller owns the open connection; if Open throws, the connection is
        /// disposed before rethrowing. Both Timeout and LoginTimeout take connection_timeout.
        /// </summary>
        OdbcConnection Open()
        {
            var b = new OdbcConnectionStringBuilder();
            b["Driver"]=Driver(); b["Server"]=Config.host; b["Port"]=Config.port; b["Database"]=Config.database;
            b["Uid"]=Config.user; b["Pwd"]=Config.password; b["SSLmode"]=Config.sslmode; b["Timeout"]=Config.connection_timeout; b["LoginTimeout"]=Config.connection_timeout; b["UseServerSidePrepare"]=1;
            var c=new OdbcConnection(b.ConnectionString);
            try { c.Open(); return c; } catch { c.Dispose(); throw; }
        }

        /// <summary>
        /// ODBC binds "?" placeholders by position, so parameters are unnamed and must be passed in
        /// placeholder order; every value is bound as NVarChar text, and null becomes SQL NULL
        /// through DBNull.
        /// </summary>
        OdbcCommand Command(OdbcConnection c, OdbcTransaction tx, string sql, params object[] args)
        {
            var q=new OdbcCommand(sql,c,tx); q.CommandTimeout=Config.command_timeout;
            foreach(var a in args){var p=q.Parameters.Add("",OdbcType.NVarChar); p.Value=a??DBNull.Value;}
            return q;
        }

        /// <summary>
        /// Non-ODBC exceptions keep their own message; for ODBC errors the first error, in order,
        /// with a recognized SQLSTATE picks the message (driver not found or not loadable,
        /// authentication, undefined table, undefined function, insufficient privilege), else a
        /// generic connection message.
        /// </summary>
        public static string Friendly(Exception e)
        {
            var o=e as OdbcException; if(o==null) return e.Message;
            foreach(OdbcError r in o.Errors)
            {
                if(r.SQLState=="IM002"||r.SQLState=="IM003") return "ไม่พบ ODBC Driver ที่ตรงกับ x86/x64 กรุณาติดตั้ง PostgreSQL Unicode Driver";
                if(r.SQLState=="28000"||r.SQLState=="28P01") return "Username/Password ฐานข้อมูลไม่ถูกต้อง หรือเซิร์ฟเวอร์ยังไม่อนุญาตเครื่องนี้";
                if(r.SQLState=="42P01") return "ไม่พบตารางของระบบเดิม กรุณาตรวจชื่อฐานข้อมูลและ schema";
                if(r.SQLState=="42883") return "ไม่พบ sp_empfingerscan_py ที่มีรูปแบบพารามิเตอร์ตรงกับระบบเดิม";
                if(r.SQLState=="42501") return "บัญชีฐานข้อมูลไม่มีสิทธิ์เรียกฟังก์ชันหรือเข้าถึงตาราง";
            }
            return "เชื่อมต่อหรือบันทึก PostgreSQL ไม่สำเร็จ กรุณาตรวจ config, SSL, พอร์ต และเครือข่าย";
        }
        /// <summary>
        /// Each LIMIT 0 query reads no rows but fails if a listed table or column is missing, so
        /// names are validated without touching data. The pg_proc query then requires a function of
        /// that name with exactly five arguments visible on the search path.
        /// </summary>
        public void TestExistingSchema()
        {
            using(var c=Open())
            {
                string[] requiredColumns=new[]{
 "SELECT username,password,branchno FROM username LIMIT 0",
 "SELECT empno,handfinger,fingername,imagestring FROM employeefinger LIMIT 0",
 "SELECT empno,branchfinger FROM empbranchfinger LIMIT 0",
 "SELECT empno,prefix,empfname,emplname FROM employee LIMIT 0",
 "SELECT empno,fingertime,status FROM emptimerecord LIMIT 0"};
                foreach(var sql in requiredColumns)
                    using(var q=Command(c,null,sql)) q.ExecuteNonQuery();
                using(var q=Command(c,null,"SELECT 1 FROM pg_proc p WHERE proname='sp_empfingerscan_py' AND pronargs=5 AND pg_function_is_visible(p.oid) LIMIT 1"))
                    if(q.ExecuteScalar()==null) throw new Exception("ไม่พบฟังก์ชัน sp_empfingerscan_py แบบ 5 พารามิเตอร์ในฐานข้อมูลนี้");
            }
        }
        /// <summary>
        /// Proves connectivity and credentials with a trivial query.
        /// </summary>
        public void Test(){using(var c=Open()) using(var q=Command(c,null,"SELECT 1")) q.ExecuteScalar();}
        /// <summary>
        /// Matches the first username row whose username and password equal the inputs; a blank
        /// branch after trimming is rejected. FingerAdmin is set to the requested flag before the
        /// database check, so a failed check discards the session by throwing.
        /// </summary>
        public LoginSession Login(string username,string password,bool requireFingerAdmin=false)
        {
            using(var c=Open())
            {
                LoginSession s;
                using(var q=Command(c,null,"SELECT username,branchno FROM username WHERE username=? AND password=?",username,password))
                using(var r=q.ExecuteReader())
                {
                    if(!r.Read()) throw new Exception("Username หรือ Password ไม่ถูกต้อง");
                    var branch=Convert.ToString(r[1]).Trim(); if(branch.Length==0) throw new Exception("บัญชีนี้ไม่มีรหัสสาขา");
                    s=new LoginSession{Username=Convert.ToString(r[0]),Branch=branch,FingerAdmin=requireFingerAdmin};
                }
                if(requireFingerAdmin) RequireFingerPermission(c,null,s);
                return s;
            }
        }
        /// <summary>
        /// The local session check runs first, so a null, unflagged or incomplete session fails
        /// without opening a connection.
        /// </summary>
        public void RequireFingerPermission(LoginSession session)
        {
            CheckAdminSession(session);
            using(var c=Open()) RequireFingerPermission(c,null,session);
        }
        static void CheckAdminSession(LoginSession session)
        {
            if(session==null || !session.FingerAdmin || String.IsNullOrWhiteSpace(session.Username) || String.IsNullOrWhiteSpace(session.Branch)) throw new FingerPermissionException();
        }
        /// <summary>
        /// Runs inside the caller's transaction, so AddFinger and DeleteFinger re-read the
        /// finger='Y' flag on their own connection.
        /// </summary>
        void RequireFingerPermission(OdbcConnection c,OdbcTransaction tx,LoginSession session)
        {
            CheckAdminSession(session);
            using(var q=Command(c,tx,"SELECT 1 FROM username WHERE username=? AND branchno=? AND finger='Y' LIMIT 1",session.Username,session.Branch))
                if(q.ExecuteScalar()==null) throw new FingerPermissionException();
        }
        /// <summary>
        /// Only employees mapped to the session branch in empbranchfinger are returned. Rows are
        /// skipped without error when the template is not base64, decodes to fewer than 1 or more
        /// than 2048 bytes, the hand is not L or R, or the finger is not an integer 1 to 5.
        /// </summary>
        public List<Finger> LoadFingers(LoginSession session)
        {
            var list=new List<Finger>();
            using(var c=Open())
            using(var q=Command(c,null,"SELECT f.empno,f.handfinger,f.fingername,f.imagestring,concat_ws(' ',e.prefix,e.empfname,e.emplname) FROM employeefinger f JOIN employee e ON e.empno=f.empno WHERE EXISTS (SELECT 1 FROM empbranchfinger b WHERE b.empno=f.empno AND b.branchfinger=?) ORDER BY f.empno,f.handfinger,f.fingername",session.Branch))
            using(var r=q.ExecuteReader())
                while(r.Read())
                {
                    var template=Convert.ToString(r[3]);
                    byte[] raw;
                    try{raw=Convert.FromBase64String(template);}catch{continue;}
                    if(raw.Length<1 || raw.Length>2048)continue;
                    var hand=Convert.ToString(r[1]).Trim().ToUpperInvariant();
                    var finger=Convert.ToString(r[2]).Trim();
                    if(hand!="L" && hand!="R"){continue;}
                    int n; if(!Int32.TryParse(finger,out n) || n<1 || n>5){continue;}
                    // Slot puts left fingers at 1 to 5 and right at 6 to 10, e.g. hand R, finger
                    // "3" gives 8. Id is the 1-based position among kept rows, not a database key.
                    list.Add(new Finger{Id=list.Count+1,Code=Convert.ToString(r[0]).Trim(),Name=Convert.ToString(r[4]).Trim(),Hand=hand,FingerName=finger,Slot=(hand=="R"?5:0)+n,Template=template});
                }
            return list;
        }
        /// <summary>
        /// pg_advisory_xact_lock blocks until no other transaction holds the key from
        /// hashtext(scope) and releases it at commit or rollback.
        /// </summary>
        void Lock(OdbcConnection c,OdbcTransaction tx,string scope)
        {
            using(var q=Command(c,tx,"SELECT pg_advisory_xact_lock(hashtext(?))",scope))q.ExecuteNonQuery();
        }
        /// <summary>
        /// concat_ws skips NULL name parts, so a null result means no employee row.
        /// </summary>
        string EmployeeName(OdbcConnection c,OdbcTransaction tx,string code)
        {
            using(var q=Command(c,tx,"SELECT concat_ws(' ',prefix,empfname,emplname) FROM employee WHERE empno=?",code))
            { var v=q.ExecuteScalar(); if(v==null||v==DBNull.Value)throw new Exception("ไม่พบรหัสพนักงานในฐานข้อมูล"); return Convert.ToString(v);}
        }
        void Allowed(OdbcConnection c,OdbcTransaction tx,string code,string branch)
        {
            using(var q=Command(c,tx,"SELECT 1 FROM empbranchfinger WHERE empno=? AND branchfinger=? LIMIT 1",code,branch))
                if(q.ExecuteScalar()==null)throw new Exception("พนักงานยังไม่มีสิทธิ์สแกนที่สาขานี้ใน empbranchfinger");
        }
        /// <summary>
        /// Branch permission is checked before the name is read, on one connection without a
        /// transaction.
        /// </summary>
        public string EmployeeNameAllowed(string code,LoginSession session)
        {using(var c=Open()){Allowed(c,null,code,session.Branch);return EmployeeName(c,null,code);}}
        /// <summary>
        /// Permission is checked before the lock to fail fast, then again after waiting, since it
        /// may have changed meanwhile. The "ssfp-finger:" scope keeps finger edits from blocking
        /// stamps, which lock "ssfp-employee:". Any throw disposes the uncommitted transaction,
        /// rolling it back.
        /// </summary>
        public void AddFinger(Finger f,LoginSession session)
        {
            using(var c=Open())
            using(var t=c.BeginTransaction())
            {
                RequireFingerPermission(c,t,session);
                Lock(c,t,"ssfp-finger:"+f.Code);
                RequireFingerPermission(c,t,session);
                Allowed(c,t,f.Code,session.Branch); EmployeeName(c,t,f.Code);
                // Under the lock, a second AddFinger for the same employee sees the first's
                // committed row here.
                using(var q=Command(c,t,"SELECT 1 FROM employeefinger WHERE empno=? AND handfinger=? AND fingername=? LIMIT 1",f.Code,f.Hand,f.FingerName))
                    if(q.ExecuteScalar()!=null)throw new Exception("นิ้วนี้มีข้อมูลแล้ว กรุณาลบข้อมูลเดิมก่อนลงทะเบียนใหม่");
                using(var q=Command(c,t,"INSERT INTO employeefinger(empno,handfinger,fingername,imagestring) VALUES (?,?,?,?)",f.Code,f.Hand,f.FingerName,f.Template))
                    if(q.ExecuteNonQuery()!=1)throw new Exception("บันทึกนิ้วไม่สำเร็จ");
                t.Commit();
            }
        }
        public void DeleteFinger(Finger f,LoginSession session)
        {
            using(var c=Open())using(var t=c.BeginTransaction())
            {
                RequireFingerPermission(c,t,session);
                Lock(c,t,"ssfp-finger:"+f.Code);
                RequireFingerPermission(c,t,session);
                Allowed(c,t,f.Code,session.Branch);
                // Zero deleted rows means the caller's list is out of date.
                using(var q=Command(c,t,"DELETE FROM employeefinger WHERE empno=? AND handfinger=? AND fingername=?",f.Code,f.Hand,f.FingerName))
                    if(q.ExecuteNonQuery()<1)throw new Exception("ไม่พบลายนิ้วมือเดิม กรุณาโหลดข้อมูลใหม่");
                t.Commit();
            }
        }
        /// <summary>
        /// Uses the stamp's recorded login_user and is subject to the age check.
        /// </summary>
        public DbReceipt SaveStamp(Stamp s)
        {
            return WriteStamp(s,s.login_user,false);
        }
        /// <summary>
        /// Needs a login on the stamp's branch, writes under that login's username and skips the
        /// age check.
        /// </summary>
        public DbReceipt ResendStampAtCurrentTime(Stamp s,LoginSession login)
        {
            if(login==null || s.branch!=login.Branch) throw new Exception("ต้องเข้าสู่ระบบด้วยบัญชีสาขาเดียวกับรายการนี้ก่อนส่ง");
            return WriteStamp(s,login.Username,true);
        }
        DbReceipt WriteStamp(Stamp s,string username,bool manualCurrentTime)
        {
            // Age is now minus scanned_at parsed with invariant culture; with
            // max_replay_age_seconds 300, a scan 301 seconds old throws StaleStampException unless
            // allow_delayed_replay is set.
            if(!manualCurrentTime && !Config.allow_delayed_replay && DateTimeOffset.UtcNow-DateTimeOffset.Parse(s.scanned_at,System.Globalization.CultureInfo.InvariantCulture)>TimeSpan.FromSeconds(Config.max_replay_age_seconds))throw new StaleStampException();
            using(var c=Open())
            using(var t=c.BeginTransaction())
            {
                // Serializes stamp writes for one employee across clients until commit.
                Lock(c,t,"ssfp-employee:"+s.employee_code);
                using(var q=Command(c,t,"SELECT 1 FROM username WHERE username=? AND branchno=? LIMIT 1",username,s.branch))
                    if(q.ExecuteScalar()==null)throw new Exception("บัญชีผู้ใช้เปลี่ยนแปลง กรุณาเข้าสู่ระบบใหม่");
                Allowed(c,t,s.employee_code,s.branch);
                var name=EmployeeName(c,t,s.employee_code);
                // Arguments follow the five-parameter signature checked by TestExistingSchema, all
                // passed as text; the result is discarded.
                using(var q=Command(c,t,"SELECT sp_empfingerscan_py(?,?,?,?,?)",username,s.branch,"0",s.finger_name,s.employee_code))q.ExecuteScalar();
                t.Commit(); return new DbReceipt{Direction=null,Name=name,Duplicate=false};
            }
        }
    }
    /// <summary>
    /// A distinct type lets callers tell an over-age stamp apart from other write failures.
    /// </summary>
    public class StaleStampException:Exception{public StaleStampException():base("คิวเก่าเกินช่วงเวลาส่ง ต้องตรวจเวลาเดิมก่อนบันทึกย้อนหลัง"){}}
}
