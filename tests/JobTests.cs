/*
 * Runs end-to-end tests against the live PostgreSQL tables and the reader folder that Fixture sets
 * up. The tests cover the CheckDatabase tool run as a separate process, saving and clearing
 * connection settings, login rights, scanning into the queue, the sender writing time records,
 * enrolment and deletion, and clearing or resending pending stamps. Each class inherits Fixture,
 * so each test starts from fresh test rows and an empty store. Background threads are awaited
 * through Until on the status texts they report, and each is stopped and seen stopped before the
 * database or disk is checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SyreVex.Tests {
 public class CheckDatabaseTests : Fixture {
  static string Run(string exe, out int code) {
   // Standard output is read to the end before waiting, so a full pipe cannot stall the child. A
   // run longer than 60 seconds fails the test.
   var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
   string output = p.StandardOutput.ReadToEnd();
   Assert.True(p.WaitForExit(60000));
   code = p.ExitCode; return output;
  }

  [Fact]
  public void ReportsConnectionAndSchemaOk() {
   int code; string output = Run(Path.Combine(Repo, "CheckDatabase", "bin", "Release", "CheckDatabase.exe"), out code);
   Assert.Equal(0, code);
   Assert.Contains("PostgreSQL connection: OK", output);
   Assert.Contains("5-argument function: OK", output);
  }

  [Fact]
  public void BadPasswordGivesReadableMessage() {
   string folder = Path.Combine(Path.GetTempPath(), "syrevex-check-" + Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(folder);
   // The copy gets its own config.json with the password value replaced. The test then expects
   // exit code 1 and only the readable message on output.
   File.Copy(Path.Combine(Repo, "CheckDatabase", "bin", "Release", "CheckDatabase.exe"), Path.Combine(folder, "CheckDatabase.exe"));
   File.WriteAllText(Path.Combine(folder, "config.json"), File.ReadAllText(Path.Combine(Repo, "CheckDatabase", "config.json")).Replace("\"password\":\"syrevex\"", "\"password\":\"wrong\""));
   int code; string output = Run(Path.Combine(folder, "CheckDatabase.exe"), out code);
   Directory.Delete(folder, true);
   Assert.Equal(1, code);
   Assert.Equal("เชื่อมต่อหรือบันทึก PostgreSQL ไม่สำเร็จ กรุณาตรวจ config, SSL, พอร์ต และเครือข่าย", output.Trim());
  }
 }

 public class ConnectionTests : Fixture {
  [Fact]
  public void SavedSettingsOnFirstDriverChoiceLogInUntilCleared() {
   // With a blank driver, the settings must pass both checks before SaveProtected stores them.
   // Load then logs in from the stored settings, and after ClearRemembered Load fails with the
   // required-fields message.
   config.driver = "";
   var tested = new Database(config); tested.Test(); tested.TestExistingSchema();
   config.SaveProtected();
   Assert.Equal("T01", new Database(DbConfig.Load()).Login("t_clerk", "pw").Branch);
   DbConfig.ClearRemembered();
   Assert.Equal("กรุณากรอก Host, Database และ User ของ PostgreSQL", Assert.Throws<Exception>(() => DbConfig.Load()).Message);
  }

  // After a green message (the queue was cleared), a refused test is shown in the error colour.
  [Fact]
  public void RefusalAfterClearedQueueIsNotShownAsSuccess() {
   int queued = 1;
   using (var dialog = new ConnectionDialog(new DbConfig(), c => true, () => queued, () => queued = 0)) {
    // Private fields are reached by reflection, and OnClick is invoked directly to raise Click
    // without showing the form. clear is clicked first, then test runs on an empty DbConfig.
    Func<string, object> field = name => typeof(ConnectionDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
    var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
    click.Invoke(field("clear"), new object[] { EventArgs.Empty });
    click.Invoke(field("test"), new object[] { EventArgs.Empty });
    var result = (Label)field("result");
    Assert.Equal("กรุณากรอก Host, Database และ User ของ PostgreSQL", result.Text);
    Assert.NotEqual(Theme.Green, result.ForeColor);
   }
  }
 }

 public class LoginTests : Fixture {
  [Fact]
  public void ChecksPasswordAndFingerRight() {
   var session = db.Login("t_clerk", "pw");
   Assert.Equal("T01", session.Branch);
   Assert.False(session.FingerAdmin);
   Assert.Equal("Username หรือ Password ไม่ถูกต้อง", Assert.Throws<Exception>(() => db.Login("t_clerk", "bad")).Message);
   Assert.Throws<FingerPermissionException>(() => db.Login("t_clerk", "pw", true));
   Assert.True(db.Login("t_admin", "pw", true).FingerAdmin);
  }
 }

 public class ScanTests : Fixture {
  string Template(int seed) {
   Put(seed);
   var reader = new Live20R(); reader.Open(); byte[] template; reader.Capture(out template).Dispose(); reader.Close();
   return Convert.ToBase64String(template);
  }

  [Fact]
  public void EnrolledFingerQueuesOneStampPerCooldown() {
   Sql("INSERT INTO employeefinger(empno,handfinger,fingername,imagestring) VALUES (?,?,?,?)", "T001", "L", "2", Template(1));
   // A 60 second cooldown puts the second read of seed 1 inside the window.
   config.cooldown_seconds = 60;
   var session = db.Login("t_clerk", "pw");
   Finger matched = null;
   var scanner = new Scanner(store, Status, image => image.Dispose(), () => { }, (f, s) => matched = f, db, session);
   // Reload fills store.Data.Fingers from the database before scanning starts.
   scanner.Reload();
   scanner.Start();
   Put(1);
   Until(() => matched != null);
   Stamp stamp;
   lock (store.Gate) stamp = store.Data.Pending.Single();
   Assert.Equal("T001", stamp.employee_code);
   Assert.Equal("T01", stamp.branch);
   Assert.Equal("t_clerk", stamp.login_user);
   Assert.Equal("2", stamp.finger_name);
   Assert.Equal("นาย ทดสอบ หนึ่ง", matched.Name);
   // Seed 2 is unrelated noise and is expected to find no finger.
   Put(2);
   Until(() => Said("ไม่พบลายนิ้วมือ"));
   Put(1);
   Until(() => Said("สแกนแล้ว กรุณารอสักครู่"));
   scanner.Stop();
   Until(() => scanner.IsStopped);
   lock (store.Gate) Assert.Single(store.Data.Pending);
   // A fresh Store reads the saved file, which shows the single stamp reached disk.
   Assert.Single(new Store().Data.Pending);
  }
 }

 public class SenderTests : Fixture {
  PostgresSender Sender() { var sender = new PostgresSender(store, db, Status, (s, d, name, duplicate) => Status("accepted " + name), (s, message) => { }); sender.Start(); return sender; }

  [Fact]
  public void QueuedStampBecomesRowAndLeavesQueue() {
   Queued("T001", DateTimeOffset.Now);
   var sender = Sender();
   Until(() => Said("ลงเวลาเรียบร้อยแล้ว"));
   sender.Stop();
   Until(() => sender.IsStopped);
   Assert.True(Said("accepted นาย ทดสอบ หนึ่ง"));
   Assert.Equal(1, Records("T001"));
   lock (store.Gate) Assert.Empty(store.Data.Pending);
  }

  [Fact]
  public void StaleStampIsLeftForReviewWithoutBlockingQueue() {
   // The stale stamp is queued first, so it is tried first. It is expected to be left for review
   // with delivery "unknown" while the newer stamp is still written.
   var stale = Queued("T001", DateTimeOffset.Now.AddHours(-1));
   Queued("T001", DateTimeOffset.Now);
   var sender = Sender();
   Until(() => Said("ลงเวลาเรียบร้อยแล้ว"));
   sender.Stop();
   Until(() => sender.IsStopped);
   Assert.Equal(1, Records("T001"));
   lock (store.Gate) Assert.Same(stale, store.Data.Pending.Single());
   Assert.Equal("unknown", stale.delivery);
  }
 }

 public class AdminTests : Fixture {
  /// <summary>
  /// t_admin logs in with finger right, and BeginManagement keeps reads from becoming stamps.
  /// </summary>
  Scanner Manager() { var scanner = new Scanner(store, Status, image => image.Dispose(), () => { }, (f, s) => { }, db, db.Login("t_admin", "pw", true)); scanner.Start(); scanner.BeginManagement(); return scanner; }

  [Fact]
  public void EnrolsFromThreeReadsThenDeletes() {
   var scanner = Manager();
   // Slot 7 maps to hand R, finger 2, which the row count below checks.
   scanner.Enroll(new Finger { Code = "T001", Slot = 7 });
   Until(() => Said("วางนิ้วครั้งที่ 1/3"));
   // Three identical reads score 100 against each other, so the merged template is saved.
   Put(3); Put(3); Put(3);
   Until(() => Said("ของ T001 แล้ว"));
   Assert.Equal(1L, Convert.ToInt64(Sql("SELECT count(*) FROM employeefinger WHERE empno=? AND handfinger=? AND fingername=?", "T001", "R", "2")));
   Finger finger;
   lock (store.Gate) finger = store.Data.Fingers.Single();
   Assert.Equal(7, finger.Slot);
   scanner.Delete(finger.Id);
   scanner.Stop();
   Until(() => scanner.IsStopped);
   Assert.Equal(0L, Convert.ToInt64(Sql("SELECT count(*) FROM employeefinger WHERE empno=?", "T001")));
   lock (store.Gate) Assert.Empty(store.Data.Fingers);
  }

  [Fact]
  public void RefusesEmployeeWithoutBranchRight() {
   var scanner = Manager();
   scanner.Enroll(new Finger { Code = "T002", Slot = 1 });
   Until(() => Said("empbranchfinger"));
   Assert.False(scanner.IsEnrolling);
   scanner.Stop();
   Until(() => scanner.IsStopped);
   Assert.Equal(0L, Convert.ToInt64(Sql("SELECT count(*) FROM employeefinger WHERE empno=?", "T002")));
  }
 }

 public class PendingTests : Fixture {
  [Fact]
  public void ClearSelectedAndClearAllBackUpFirst() {
   var first = Queued("T001", DateTimeOffset.Now);
   Queued("T001", DateTimeOffset.Now); Queued("T001", DateTimeOffset.Now);
   store.ClearSelectedWithBackup(first);
   Assert.Single(Directory.GetFiles(store.Root, "queue_before_clear_*.dat"));
   Assert.DoesNotContain(first, store.Data.Pending);
   // ClearPendingWithBackup returns how many stamps it removed and writes a second backup file. No
   // stamp reaches emptimerecord.
   Assert.Equal(2, store.ClearPendingWithBackup());
   Assert.Equal(2, Directory.GetFiles(store.Root, "queue_before_clear_*.dat").Length);
   Assert.Empty(new Store().Data.Pending);
   Assert.Equal(0, Records("T001"));
  }

  [Fact]
  public void ResendAtCurrentTimeWritesRowForSameBranchOnly() {
   var stale = Queued("T001", DateTimeOffset.Now.AddHours(-1));
   // A session on another branch is refused with this message.
   Assert.Equal("ต้องเข้าสู่ระบบด้วยบัญชีสาขาเดียวกับรายการนี้ก่อนส่ง", Assert.Throws<Exception>(() => db.ResendStampAtCurrentTime(stale, new LoginSession { Username = "admin", Branch = "001" })).Message);
   var login = db.Login("t_clerk", "pw");
   // The attempt is marked, resent at the current time, then confirmed with the returned name.
   // This writes one row and leaves the saved queue empty.
   store.BeginStampAttempt(stale, login.Username);
   store.StampConfirmed(stale, db.ResendStampAtCurrentTime(stale, login).Name);
   Assert.Equal(1, Records("T001"));
   Assert.Empty(new Store().Data.Pending);
  }
 }
}
