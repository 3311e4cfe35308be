/*
 * The database counterpart of CloudSender: a background worker writes the oldest queued stamp that has
 * not been tried yet through Database.SaveStamp, outside store.Gate. On success the stamp leaves the
 * queue and accepted and status report it. A stamp the database refuses as too old, or whose result is
 * uncertain because the link broke mid-write, is marked for the pending dialog to review and no longer
 * blocks the queue. Any other failure is reported and retried after up to five seconds, or on Wake or Stop.
 */
using System;
using System.Data.Odbc;
using System.Threading;

namespace SyreVex
{
    public sealed class PostgresSender
    {
        private readonly Store store;
        private readonly Database database;
        private readonly Action<string> status;
        private readonly Action<Stamp, string, string, bool> accepted;
        private readonly Action<Stamp, string> failed;
        private Thread thread;
        private volatile bool stop;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        public PostgresSender(Store s, Database db, Action<string> a, Action<Stamp, string, string, bool> done, Action<Stamp, string> error) { store = s; database = db; status = a; accepted = done; failed = error; }
        public bool IsStopped { get { return thread == null || !thread.IsAlive; } }
        public void Start() { stop = false; thread = new Thread(Run); thread.IsBackground = true; thread.Start(); }
        public void Stop() { stop = true; wake.Set(); }
        public void Wake() { wake.Set(); }
        /// <summary>
        /// A broken link, an unknown transaction outcome or a timeout after the connection opened may
        /// hide a scan the database did record.
        /// </summary>
        private static bool Uncertain(Exception e)
        {
            OdbcException o = e as OdbcException;
            if (o != null) foreach (OdbcError r in o.Errors) if (r.SQLState == "08S01" || r.SQLState == "08006" || r.SQLState == "08007" || r.SQLState.StartsWith("HYT")) return true;
            return false;
        }
        private void Run()
        {
            while (!stop)
            {
                bool handled = false;
                Stamp stamp;
                lock (store.Gate) stamp = store.Data.Pending.Find(x => string.IsNullOrEmpty(x.delivery));
                if (stamp != null)
                {
                    try
                    {
                        DbReceipt receipt = database.SaveStamp(stamp);
                        store.StampConfirmed(stamp, receipt.Name);
                        accepted(stamp, receipt.Direction, receipt.Name, receipt.Duplicate);
                        status("ลงเวลาเรียบร้อยแล้ว");
                        handled = true;
                    }
                    catch (Exception e)
                    {
                        string message = Database.Friendly(e);
                        store.Log("Postgres: " + e.GetType().Name);
                        handled = e is StaleStampException || Uncertain(e);
                        if (handled) store.StampFailure(stamp, message);
                        failed(stamp, message);
                        status(message);
                    }
                }
                if (!handled && !stop) wake.WaitOne(5000);
            }
        }
    }
}
