// Shared set-up: the test rows in PostgreSQL (branch T01), an empty station store, and a reader folder for the Live20R stand-in.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreVex.Tests {
 /// <summary>
 /// xUnit builds a new instance for each test, so this constructor resets the rows and the store
 /// before every test. Parallel runs are turned off, so no two tests use these rows or the store at
 /// the same time.
 /// </summary>
 public abstract class Fixture : IDisposable {
  public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Fixture).Assembly.Location), "..", "..", ".."));
  protected readonly DbConfig config = new JavaScriptSerializer().Deserialize<DbConfig>(File.ReadAllText(Path.Combine(Repo, "SyreVex", "config.json")));
  protected readonly Database db;
  protected readonly Store store;
  protected readonly string reader = Path.Combine(Path.GetTempPath(), "syrevex-reader-" + Guid.NewGuid().ToString("N"));
  protected readonly List<string> said = new List<string>();
  int images;

  protected Fixture() {
   db = new Database(config);
   // Every row the tests create has an empno starting with T0 or one of the two test usernames, so
   // these deletes leave other data alone.
   foreach (var sql in new[] { "DELETE FROM emptimerecord WHERE empno LIKE 'T0%'", "DELETE FROM employeefinger WHERE empno LIKE 'T0%'", "DELETE FROM empbranchfinger WHERE empno LIKE 'T0%'", "DELETE FROM employee WHERE empno LIKE 'T0%'", "DELETE FROM username WHERE username IN ('t_admin','t_clerk')" }) Sql(sql);
   // t_admin has finger right Y and t_clerk has N, both on branch T01.
   Sql("INSERT INTO username(username,password,branchno,finger) VALUES (?,?,?,?),(?,?,?,?)", "t_admin", "pw", "T01", "Y", "t_clerk", "pw", "T01", "N");
   Sql("INSERT INTO employee(empno,prefix,empfname,emplname) VALUES (?,?,?,?),(?,?,?,?)", "T001", "นาย", "ทดสอบ", "หนึ่ง", "T002", "นาง", "ทดสอบ", "สอง");
   // Only T001 is given branch T01. T002 has no empbranchfinger row, and the enrolment refusal
   // test depends on that.
   Sql("INSERT INTO empbranchfinger(empno,branchfinger) VALUES (?,?)", "T001", "T01");
   // A throwaway Store supplies the folder to delete, so the Store made next starts with no saved
   // file.
   Directory.Delete(new Store().Root, true);
   store = new Store();
   Directory.CreateDirectory(reader);
   // This is set for the whole process, and Live20R.Open reads it.
   Environment.SetEnvironmentVariable("SYREVEX_READER_DIR", reader);
  }

  public void Dispose() { Directory.Delete(reader, true); }

  /// <summary>
  /// Each call opens its own connection and fills the ? placeholders in the order of args. The
  /// result is the first column of the first row, which the count helpers use.
  /// </summary>
  protected object Sql(string sql, params object[] args) {
   var b = new OdbcConnectionStringBuilder();
   b["Driver"] = config.driver; b["Server"] = config.host; b["Port"] = config.port; b["Database"] = config.database; b["Uid"] = config.user; b["Pwd"] = config.password; b["SSLmode"] = config.sslmode;
   using (var c = new OdbcConnection(b.ConnectionString)) {
    c.Open();
    using (var q = new OdbcCommand(sql, c)) { foreach (var a in args) q.Parameters.AddWithValue("", a); return q.ExecuteScalar(); }
   }
  }

  protected long Records(string empno) { return Convert.ToInt64(Sql("SELECT count(*) FROM emptimerecord WHERE empno=?", empno)); }

  /// <summary>
  /// Status callbacks arrive on the scanner and sender threads, so said is locked on every access.
  /// </summary>
  protected void Status(string text) { lock (said) said.Add(text); }

  protected bool Said(string part) { lock (said) return said.Exists(s => s.Contains(part)); }

  // One read for the reader stand-in: a noise image that only the same seed repeats, aged past the stand-in's copy guard.
  protected void Put(int seed) {
   var random = new Random(seed);
   string path = Path.Combine(reader, (++images).ToString("D4") + ".png");
   using (var image = new Bitmap(64, 64)) {
    for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { int v = random.Next(256); image.SetPixel(x, y, Color.FromArgb(v, v, v)); }
    image.Save(path, ImageFormat.Png);
   }
   File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-2));
  }

  protected static void Until(Func<bool> done) {
   // Polls at most 300 times, 50 ms apart, for about 15 seconds in all. The assert then fails the
   // test if the condition still does not hold.
   for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(50);
   Assert.True(done());
  }

  protected Stamp Queued(string empno, DateTimeOffset at) {
   var s = new Stamp { event_id = Guid.NewGuid().ToString(), employee_code = empno, device_id = "PC01", scanned_at = at.ToString("o"), branch = "T01", login_user = "t_clerk", finger_name = "1", hand = "L" };
   lock (store.Gate) { store.Data.Pending.Add(s); store.Save(); }
   return s;
  }
 }
}
