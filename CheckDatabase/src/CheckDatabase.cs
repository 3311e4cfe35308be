/*
 * Keeps per-user program state, including a pending queue of stamp items, as JSON encrypted with
 * Windows DPAPI under the local application data folder, and runs a console check of the
 * PostgreSQL setup. Each Store method that changes state takes the Gate lock, edits the in-memory
 * Data and then calls Save. Several of them put the old values back and rethrow when Save throws,
 * so memory keeps matching disk. The clearing methods first write an encrypted copy of the whole
 * state to a uniquely named backup file. Main tests the database and reports the result through
 * its exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SyreVex {
 public sealed class Store {
  /// <summary>
  /// Gate guards Data and the files under Root; Log also locks it, which is fine inside other
  /// locked methods because C# locks are reentrant.
  /// </summary>
  public State Data; public readonly object Gate=new object(); public readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyreVex","FingerprintPostgresV3");
  /// <summary>
  /// A missing state.dat gives an empty State, but a file that cannot be decrypted for this user or
  /// parsed makes the constructor throw.
  /// </summary>
  public Store(){Directory.CreateDirectory(Root);string p=Path.Combine(Root,"state.dat");Data=File.Exists(p)?new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<State>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser))):new State();}
  /// <summary>
  /// Writes to a .tmp file and flushes it to disk, then swaps it in with File.Replace, keeping the
  /// previous file as .bak; the first save uses Move instead. Save takes no lock, so callers hold
  /// Gate.
  /// </summary>
  public void Save(){string p=Path.Combine(Root,"state.dat"),t=p+".tmp";var raw=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data));var protectedBytes=ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser);using(var fs=new FileStream(t,FileMode.Create,FileAccess.Write,FileShare.None)){fs.Write(protectedBytes,0,protectedBytes.Length);fs.Flush(true);}if(File.Exists(p))File.Replace(t,p,p+".bak");else File.Move(t,p);}
  /// <summary>
  /// With an empty queue nothing is backed up and 0 is returned; with 3 items the backup holds all
  /// 3, the queue is emptied and 3 is returned. CreateNew plus the GUID keeps backups from
  /// overwriting each other.
  /// </summary>
  public int ClearPendingWithBackup(){lock(Gate){int removed=Data.Pending.Count;if(removed==0)return 0;string backup=Path.Combine(Root,"queue_before_clear_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss",CultureInfo.InvariantCulture)+"_"+Guid.NewGuid().ToString("N")+".dat");var raw=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data));var protectedBytes=ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser);using(var fs=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(protectedBytes,0,protectedBytes.Length);fs.Flush(true);}var backupPending=Data.Pending;Data.Pending=new List<Stamp>();try{Save();}catch{Data.Pending=backupPending;throw;}Log("Cleared pending queue with backup: "+removed);return removed;}}
  public void BackupBeforeManualSend(){lock(Gate){string backup=Path.Combine(Root,"queue_before_send_"+Guid.NewGuid().ToString("N")+".dat");var raw=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data));var protectedBytes=ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser);using(var fs=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(protectedBytes,0,protectedBytes.Length);fs.Flush(true);}}}
  /// <summary>
  /// Records the attempt on disk before the caller sends, so a crash still leaves it marked
  /// attempted; confirmed items are refused to prevent a duplicate send.
  /// </summary>
  public void BeginStampAttempt(Stamp item,string username){lock(Gate){
   if(!Data.Pending.Contains(item))throw new Exception("ไม่พบรายการนี้ในคิวแล้ว กรุณาโหลดรายการใหม่");
   if(item.delivery=="confirmed")throw new Exception("รายการนี้บันทึกสำเร็จแล้ว ให้เคลียร์คิวโดยไม่ส่งซ้ำ");
   string oldDelivery=item.delivery,oldAt=item.last_attempt_at,oldUser=item.last_attempt_user;int oldAttempts=item.attempts;
   // attempts goes up by one, for example 2 becomes 3, and the time keeps microseconds and the UTC
   // offset.
   item.delivery="attempted";item.last_attempt_at=DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",CultureInfo.InvariantCulture);item.last_attempt_user=username;item.attempts=item.attempts+1;
   try{Save();}catch{item.delivery=oldDelivery;item.last_attempt_at=oldAt;item.last_attempt_user=oldUser;item.attempts=oldAttempts;throw;}
  }}
  /// <summary>
  /// The result of the send is uncertain, so the item is marked unknown; a failed save is only
  /// logged.
  /// </summary>
  public void StampFailure(Stamp item,string error){lock(Gate){item.delivery="unknown";item.last_error=error;try{Save();}catch(Exception ex){Log("Cannot persist scan failure: "+ex.GetType().Name);}}}
  /// <summary>
  /// The first save records confirmed while the item is still queued; if the removal save fails,
  /// the item returns to the front, still confirmed, so BeginStampAttempt refuses to resend it.
  /// </summary>
  public void StampConfirmed(Stamp item,string name){lock(Gate){item.delivery="confirmed";item.employee_name=name;item.last_error="";try{Save();}catch(Exception ex){Log("Cannot persist confirmed scan: "+ex.GetType().Name);}Data.Pending.Remove(item);try{Save();}catch(Exception ex){Data.Pending.Insert(0,item);Log("Confirmed scan cleanup: "+ex.GetType().Name);}}}
  /// <summary>
  /// The index is kept so a failed Save restores the item to its old position.
  /// </summary>
  public void ClearSelectedWithBackup(Stamp item){lock(Gate){int index=Data.Pending.IndexOf(item);if(index<0)throw new Exception("ไม่พบรายการนี้ในคิวแล้ว");string backup=Path.Combine(Root,"queue_before_clear_"+Guid.NewGuid().ToString("N")+".dat");var raw=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Serialize(Data));var protectedBytes=ProtectedData.Protect(raw,null,DataProtectionScope.CurrentUser);using(var fs=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(protectedBytes,0,protectedBytes.Length);fs.Flush(true);}Data.Pending.RemoveAt(index);try{Save();}catch{Data.Pending.Insert(index,item);throw;}}}
  /// <summary>
  /// All errors are swallowed so logging never breaks the caller.
  /// </summary>
  public void Log(string message){try{lock(Gate)File.AppendAllText(Path.Combine(Root,"diagnostic.log"),DateTimeOffset.Now.ToString("o")+" "+message+Environment.NewLine);}catch{}}
 }

 public static class CheckDatabase {
  public static int Main() {
   try {
    // Only reads are made; any failure goes to the catch, prints a friendly message and returns
    // exit code 1.
    var db=new Database(DbConfig.Load());
    db.Test();
    Console.WriteLine("PostgreSQL connection: OK");
    db.TestExistingSchema();
    Console.WriteLine("Existing Python tables and 5-argument function: OK");
    Console.WriteLine("Direct scan mode: no auxiliary table required.");
    Console.WriteLine("No attendance record was written.");
    return 0;
   } catch(Exception ex) { Console.WriteLine(Database.Friendly(ex)); return 1; }
  }
 }
}
