/*
 * Runs a background worker that posts the oldest queued stamp from the shared store to an HTTPS
 * endpoint as JSON. It removes the stamp only after the service returns success with the same
 * event id. The queue and settings are touched only under store.Gate, so other code can add stamps
 * while a send is in flight. On success it saves the store, reports through the accepted and
 * status callbacks, and moves straight to the next stamp. On failure it logs the exception type,
 * shows a readable message and waits up to five seconds, or until Wake or Stop signals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SyreVex
{
    public sealed class CloudSender
    {
        private readonly Store store;
        private readonly Action<string> status;
        /// <summary>
        /// Receives the stamp, the confirmed direction, the name to show, and whether the service
        /// reported the stamp as a suppressed duplicate.
        /// </summary>
        private readonly Action<Stamp, string, string, bool> accepted;
        private Thread thread;
        /// <summary>
        /// Volatile so the worker sees Stop's write without a lock.
        /// </summary>
        private volatile bool stop;
        /// <summary>
        /// An auto-reset event keeps a Set made while a send is running, so that Wake releases the
        /// next wait at once instead of being lost.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        public CloudSender(Store s, Action<string> a, Action<Stamp, string, string, bool> done) { store = s; status = a; accepted = done; }
        public void Start() { thread = new Thread(Run); thread.IsBackground = true; thread.Start(); }
        /// <summary>
        /// Setting the event after the flag lets a worker sleeping in its wait exit at once; a send
        /// already in progress still finishes.
        /// </summary>
        public void Stop() { stop = true; wake.Set(); }
        public void Wake() { wake.Set(); }
        /// <summary>
        /// Non-web exceptions pass their own message through. Web errors with a body map known
        /// "error" codes from its JSON to specific messages. Anything else, including bodies that
        /// fail to parse, falls through to the generic connection message.
        /// </summary>
        private string ErrorMessage(Exception e)
        {
            WebException w = e as WebException;
            if (w == null) return e.Message;
            if (w.Response != null)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(w.Response.GetResponseStream()))
                    {
                        char[] buffer = new char[4096];
                        int n = reader.Read(buffer, 0, buffer.Length);
                        Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new string(buffer, 0, n));
                        string code = json.ContainsKey("error") ? Convert.ToString(json["error"]) : "";
                        if (code == "out_of_order_offline_event") return "รายการออฟไลน์เก่ากว่าประวัติ Cloud กรุณาให้ผู้ดูแลตรวจสอบคิว";
                        if (code == "employee_not_active") return "ไม่พบพนักงานที่เปิดใช้งานใน Cloud กรุณาตรวจรหัสพนักงาน";
                        if (code == "unauthorized") return "Device ID หรือ API Token ไม่ถูกต้อง";
                        if (code == "branch_not_allowed") return "รหัสสาขาไม่ตรงกับเครื่องที่ตั้งใน Cloud";
                        if (code == "server_not_configured") return "Cloud ยังไม่ได้ตั้งค่าการเชื่อมต่อฐานข้อมูล";
                        if (code == "event_id_conflict") return "รหัสรายการซ้ำแต่ข้อมูลไม่ตรง กรุณาให้ผู้ดูแลตรวจสอบ";
                    }
                }
                catch { }
            }
            return "ติดต่อ API ไม่สำเร็จ กรุณาตรวจ URL/Token/อินเทอร์เน็ต";
        }
        private void Run()
        {
            // A process-wide setting, applied when the worker starts, that limits outgoing HTTPS
            // to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            while (!stop)
            {
                bool acknowledged = false;
                Stamp stamp = null;
                string url;
                string token;
                // Copying the head stamp and settings under the lock keeps the network call
                // outside it; the stamp stays queued until confirmed.
                lock (store.Gate)
                {
                    if (store.Data.Pending.Count > 0) stamp = store.Data.Pending[0];
                    url = store.Data.Url;
                    token = store.Data.Token;
                }
                // A missing URL or token leaves acknowledged false, so the loop just waits and
                // checks again.
                if (stamp != null && url.Length > 0 && token.Length > 0)
                {
                    try
                    {
                        Uri endpoint;
                        // Together with disabling redirects, the request and its bearer token go
                        // only to the configured https URL.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out endpoint) || endpoint.Scheme != "https") throw new Exception("URL API ต้องเป็น HTTPS");
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        request.Headers["Authorization"] = "Bearer " + token;
                        request.Timeout = 15000;
                        request.ReadWriteTimeout = 15000;
                        request.AllowAutoRedirect = false;
                        string json = new JavaScriptSerializer().Serialize(stamp);
                        byte[] payload = Encoding.UTF8.GetBytes(json);
                        request.ContentLength = payload.Length;
                        using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                        string response;
                        using (WebResponse raw = request.GetResponse())
                        using (StreamReader reader = new StreamReader(raw.GetResponseStream()))
                        {
                            // The buffer has one spare slot: reading stops at 16385 chars, so a
                            // total above 16384 shows the body is over the limit without reading
                            // the rest.
                            char[] buffer = new char[16385];
                            int total = 0;
                            int n;
                            while (total < buffer.Length && (n = reader.Read(buffer, total, buffer.Length - total)) > 0) total += n;
                            if (total > 16384) throw new Exception("API ตอบกลับใหญ่เกินกำหนด");
                            response = new string(buffer, 0, total);
                        }
                        Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
                        // Only a boolean true plus a matching event_id counts as confirmation;
                        // anything else throws, and the stamp is retried.
                        if (!result.ContainsKey("success") || !(result["success"] is bool) || !(bool)result["success"] || !result.ContainsKey("event_id") || Convert.ToString(result["event_id"]) != stamp.event_id) throw new Exception("API ยังไม่ยืนยันรหัสรายการ");
                        string direction = result.ContainsKey("direction") ? Convert.ToString(result["direction"]) : stamp.direction;
                        if (direction != "IN" && direction != "OUT") throw new Exception("กรุณาอัปเดต PHP API รุ่น 2 เพื่อใช้เข้า–ออกอัตโนมัติ");
                        string employeeName = result.ContainsKey("employee_name") ? Convert.ToString(result["employee_name"]) : stamp.employee_code;
                        lock (store.Gate)
                        {
                            // If saving fails, the stamp goes back to the head and the error is
                            // rethrown, so it is sent again.
                            store.Data.Pending.Remove(stamp);
                            try { store.Save(); }
                            catch { store.Data.Pending.Insert(0, stamp); throw; }
                        }
                        bool suppressedDuplicate = result.ContainsKey("suppressed_duplicate") && result["suppressed_duplicate"] is bool && (bool)result["suppressed_duplicate"];
                        accepted(stamp, direction, employeeName, suppressedDuplicate);
                        acknowledged = true;
                        status((suppressedDuplicate ? "Cloud รับแล้ว • กันรายการซ้ำ • " : "Cloud รับแล้ว • ") + stamp.employee_code + " • " + (direction == "IN" ? "เข้างาน" : "ออกงาน"));
                    }
                    catch (Exception e)
                    {
                        store.Log("Cloud: " + e.GetType().Name);
                        status("รอส่ง Cloud • " + ErrorMessage(e));
                    }
                }
                // After a success there is no wait; otherwise the loop sleeps up to five seconds.
                if (!acknowledged && !stop) wake.WaitOne(5000);
            }
        }
    }
}
