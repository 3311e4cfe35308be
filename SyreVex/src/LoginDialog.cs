/*
 * Signs a user in for either the scanning or the admin mode and loads their fingerprints before
 * closing with OK. The Database calls run on a thread-pool thread so the form stays responsive,
 * and their results or error text come back to the UI thread through BeginInvoke. The caller reads
 * Session, Fingers and SelectedDatabase after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SyreVex {
    public sealed class LoginDialog : Form {
        /// <summary>
        /// Set only on success, on the UI thread, just before DialogResult becomes OK.
        /// </summary>
        public LoginSession Session;
        public List<Finger> Fingers;
        private Database database;
        private readonly TextBox user, password;
        private readonly Label message;
        private readonly ModernButton submit;
        /// <summary>
        /// Blocks a second submit, including one from Enter through AcceptButton, until the current
        /// attempt finishes or fails.
        /// </summary>
        private bool busy;
        public Database SelectedDatabase { get { return database; } }

        public LoginDialog(Database db, bool admin = false) {
            database = db;
            Icon = admin ? Theme.AdminIcon : Theme.ScanIcon;
            Text = admin ? "เข้าสู่ระบบ • SyreVex Admin" : "เข้าสู่ระบบ • SyreVex Scan";
            Size = new Size(580, 450); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Canvas; Font = new Font("Tahoma", 12F);
            user = new TextBox(); password = new TextBox(); message = new Label(); submit = new ModernButton { Text = "เข้าสู่ระบบ", Primary = true };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30), ColumnCount = 1, RowCount = 7 };
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = admin ? "เข้าสู่ระบบจัดการลายนิ้วมือ" : "เข้าสู่ระบบลงเวลา", Font = new Font("Tahoma", 21F, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true });
            layout.Controls.Add(new Label { Text = "กรอก Username และ Password เพื่อเข้าสู่ระบบ", ForeColor = Theme.Muted, AutoSize = true });
            layout.Controls.Add(new Label { Text = "Username", AutoSize = true });
            user.Dock = DockStyle.Fill; layout.Controls.Add(user);
            layout.Controls.Add(new Label { Text = "Password", AutoSize = true });
            password.UseSystemPasswordChar = true; password.Dock = DockStyle.Fill; layout.Controls.Add(password);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 55 };
            actions.Controls.Add(submit);
            layout.Controls.Add(actions);
            message.Dock = DockStyle.Bottom; message.Height = 62; message.ForeColor = Theme.Muted; Controls.Add(message);
            AcceptButton = submit;
            // Username is trimmed but password is used as typed; an empty value for either stops
            // the attempt before any database call.
            submit.Click += (o, e) => {
                if (busy) return;
                string u = user.Text.Trim(), pw = password.Text;
                if (u.Length == 0 || pw.Length == 0) { message.Text = "กรุณากรอก Username และ Password"; return; }
                busy = true; submit.Enabled = false; message.Text = "กำลังเชื่อมต่อฐานข้อมูลและโหลดลายนิ้วมือ…";
                // Login and LoadFingers run in this order off the UI thread, and the fingerprint
                // load receives the session that Login returned.
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        var login = database.Login(u, pw, admin);
                        var fingers = database.LoadFingers(login);
                        // If the form was closed while waiting, the results are dropped.
                        if (IsDisposed) return;
                        BeginInvoke((MethodInvoker)(() => { Session = login; Fingers = fingers; password.Clear(); DialogResult = DialogResult.OK; Close(); }));
                    } catch (Exception ex) {
                        if (IsDisposed) return;
                        // BeginInvoke can throw InvalidOperationException once the window handle
                        // is gone, so that case is swallowed; otherwise busy and the button are
                        // reset for another try.
                        try { BeginInvoke((MethodInvoker)(() => { message.Text = Database.Friendly(ex); busy = false; submit.Enabled = true; })); } catch (InvalidOperationException) {}
                    }
                });
            };
        }
    }
}
