/*
 * The reader loop. A background thread opens the Live20R and keeps reading; every read goes to preview.
 * In attendance a read is matched against the branch's fingers in the store, and a match outside the
 * employee's cooldown becomes a Stamp queued in the store. Between BeginManagement and EndManagement
 * reads only serve enrolment: Enroll checks the employee, takes three reads of one finger, merges them
 * and saves the template. A reader failure ends the loop with a "หยุดการสแกน:" status and is written to
 * diagnostic.log and sdk_last_operation.txt in the store's folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SyreVex {
 /// <summary>
 /// The UI thread and the reader thread share this object: Enroll, Cancel, BeginManagement and Stop
 /// only set volatile fields, and the Run loop acts on them at the top of its next pass.
 /// </summary>
 public sealed class Scanner {
  readonly Store store;readonly Action<string> status;readonly Action<Bitmap> preview;readonly Action changed;readonly Action<Finger,Stamp> matched;readonly Database database;readonly LoginSession session;
  /// <summary>
  /// lastStamp maps an employee code to the UTC time of that employee's last queued stamp and lives
  /// only in memory. reads holds the templates of the enrolment in progress; both are touched only
  /// on the reader thread.
  /// </summary>
  readonly Dictionary<string,DateTime> lastStamp=new Dictionary<string,DateTime>();readonly List<byte[]> reads=new List<byte[]>();
  Thread thread;volatile bool stop,managing,cancel,verified;volatile Finger enrolling;
  public Scanner(Store s,Action<string> text,Action<Bitmap> image,Action refresh,Action<Finger,Stamp> found,Database db,LoginSession login){store=s;status=text;preview=image;changed=refresh;matched=found;database=db;session=login;}
  public bool IsStopped{get{return thread==null||!thread.IsAlive;}}
  public bool IsEnrolling{get{return enrolling!=null;}}
  public void Start(){stop=false;thread=new Thread(Run){IsBackground=true};thread.Start();}
  public void Stop(){stop=true;}
  public void BeginManagement(){managing=true;}
  public void EndManagement(){Cancel();managing=false;}
  public void Cancel(){if(enrolling!=null)cancel=true;}
  /// <summary>
  /// Slots 1 to 5 give hand L and slots 6 to 10 give R, and the finger name is the place within the
  /// hand: Slot 7 gives (6%5)+1 = 2 on R. cancel and verified are reset before enrolling is
  /// published, so the loop never sees an old flag for the new finger.
  /// </summary>
  public void Enroll(Finger f){if(enrolling!=null||IsStopped)return;f.Hand=f.Slot<=5?"L":"R";f.FingerName=((f.Slot-1)%5+1).ToString(CultureInfo.InvariantCulture);cancel=false;verified=false;enrolling=f;}
  public void Delete(int id){Finger f;lock(store.Gate)f=store.Data.Fingers.Find(x=>x.Id==id);try{if(f==null)throw new Exception("ไม่พบลายนิ้วมือเดิม กรุณาโหลดข้อมูลใหม่");database.DeleteFinger(f,session);Reload();status("ลบ "+FingerManagerDialog.FingerLabel(f.Slot)+" ของ "+f.Code+" แล้ว");}catch(Exception ex){status(Database.Friendly(ex));}}
  /// <summary>
  /// The database call runs outside store.Gate; only the swap of the whole list and the save hold
  /// it. A load failure propagates to the caller.
  /// </summary>
  public void Reload(){List<Finger> list=database.LoadFingers(session);lock(store.Gate){store.Data.Fingers=list;store.Save();}status("โหลดข้อมูลนิ้วแล้ว "+list.Count+" นิ้ว");changed();}
  void Run(){
   Live20R reader=new Live20R();string op="Open";
   try{
    reader.Open();status("พร้อมสแกน • กรุณาวางนิ้ว");
    while(!stop){
     if(cancel){cancel=false;enrolling=null;reads.Clear();status("ยกเลิกการสแกนแล้ว");}
     // enrolling is read once, so the rest of the pass uses one value even if another thread
     // clears it.
     Finger e=enrolling;
     // The employee is checked before any read is taken. A failed check clears enrolling, so the
     // loop returns to normal reads.
     if(e!=null&&!verified){Verify(e);continue;}
     op="Capture";byte[] template;Bitmap image=reader.Capture(out template);
     if(image==null){Thread.Sleep(100);continue;}
     preview(image);
     if(e!=null)Enrolled(e,template);else if(!managing)Attend(template);
    }
   }catch(Exception ex){store.Log("Scanner "+op+": "+ex.GetType().Name+" "+ex.Message);try{File.WriteAllText(Path.Combine(store.Root,"sdk_last_operation.txt"),DateTimeOffset.Now.ToString("o")+" "+op+": "+ex.Message);}catch{}status("หยุดการสแกน: "+ex.Message);}
   finally{reader.Close();enrolling=null;}
  }
  void Verify(Finger e){try{e.Name=database.EmployeeNameAllowed(e.Code,session);reads.Clear();verified=true;status(e.Name+" • "+FingerManagerDialog.FingerLabel(e.Slot)+" • วางนิ้วครั้งที่ 1/3");}catch(Exception ex){enrolling=null;status(Database.Friendly(ex));}}
  void Enrolled(Finger e,byte[] template){
   reads.Add(template);
   // reads.Count+1 is the next read, so after the first read the prompt says 2/3.
   if(reads.Count<3){status("ยกนิ้วแล้ววางนิ้วเดิมอีกครั้ง • ครั้งที่ "+(reads.Count+1)+"/3");return;}
   int threshold=database.Config.match_threshold;
   // Both later reads are compared only with the first. A mismatch restarts at read 1 while the
   // enrolment stays active.
   if(Live20R.Match(reads[0],reads[1])<threshold||Live20R.Match(reads[0],reads[2])<threshold){reads.Clear();status("สแกนสามครั้งไม่ใช่นิ้วเดียวกัน • วางนิ้วใหม่ครั้งที่ 1/3");return;}
   try{e.Template=Convert.ToBase64String(Live20R.Merge(reads[0],reads[1],reads[2]));database.AddFinger(e,session);enrolling=null;Reload();status("บันทึก "+FingerManagerDialog.FingerLabel(e.Slot)+" ของ "+e.Code+" แล้ว");}
   catch(Exception ex){enrolling=null;status(Database.Friendly(ex));}
   finally{reads.Clear();}
  }
  void Attend(byte[] template){
   // Matching runs on a copy, so the lock is not held while every template is decoded and scored.
   List<Finger> fingers;lock(store.Gate)fingers=new List<Finger>(store.Data.Fingers);
   // top starts at 0, so a finger scoring 0 never wins. When two fingers score the same, the
   // earlier one is kept.
   Finger best=null;int top=0;foreach(Finger f in fingers){int score=Live20R.Match(Convert.FromBase64String(f.Template),template);if(score>top){top=score;best=f;}}
   if(best==null||top<database.Config.match_threshold){status("ไม่พบลายนิ้วมือในสาขานี้ • กรุณาวางนิ้วใหม่");return;}
   DateTime now=DateTime.UtcNow,last;
   // With a 60 second cooldown and the last stamp at 10:00:00 UTC, a match at 10:00:30 is refused.
   // A refusal does not update lastStamp, so the window runs from the last queued stamp.
   if(lastStamp.TryGetValue(best.Code,out last)&&now-last<TimeSpan.FromSeconds(database.Config.cooldown_seconds)){status(best.Name+" • สแกนแล้ว กรุณารอสักครู่");return;}
   Stamp stamp=new Stamp{event_id=Guid.NewGuid().ToString(),employee_code=best.Code,scanned_at=DateTimeOffset.Now.ToString("o"),branch=session.Branch,login_user=session.Username,finger_name=best.FingerName,hand=best.Hand};
   // If the save fails, the stamp is taken back out so memory matches the file. The rethrow
   // reaches the catch that reports the error and skips the cooldown record.
   try{lock(store.Gate){stamp.device_id=store.Data.Device;store.Data.Pending.Add(stamp);try{store.Save();}catch{store.Data.Pending.Remove(stamp);throw;}}}catch(Exception ex){status(Database.Friendly(ex));return;}
   lastStamp[best.Code]=now;status(best.Name+" • "+best.Code+" • กำลังบันทึกเวลา");matched(best,stamp);changed();
  }
 }
}
