/*
 * Builds the administrator window for enrolling and deleting stored fingerprints of one employee,
 * keyed by employee code and a finger slot from 1 to 10. Typing a code or clicking a grid row
 * rebuilds the grid and repaints the ten finger buttons from store.Data.Fingers, always read under
 * store.Gate. Enrolment, cancel, delete and reload are handed to the Scanner, which can report
 * back through UpdateStatus, UpdatePreview and RefreshFingers. A 100 ms timer enables or disables
 * the inputs from the scanner state, so no new choice can be made while a scan is running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyreVex {
    public sealed class FingerManagerDialog : Form {
        /// <summary>
        /// Five finger names shared by both hands, indexed by (slot - 1) % 5 for labels and by i %
        /// 5 for button text.
        /// </summary>
        private static readonly string[] Names = { "นิ้วโป้ง", "นิ้วชี้", "นิ้วกลาง", "นิ้วนาง", "นิ้วก้อย" };
        private readonly Store store;
        private readonly Scanner scanner;
        private readonly TextBox code = new TextBox();
        private readonly Label employee = new Label(), selection = new Label(), status = new Label();
        private readonly FingerCanvas preview = new FingerCanvas();
        /// <summary>
        /// Buttons indexed by slot - 1: indexes 0–4 are the left-hand column and 5–9 the right-hand
        /// column.
        /// </summary>
        private readonly Button[] fingers = new Button[10];
        private readonly DataGridView grid = new DataGridView();
        private readonly ModernButton register = new ModernButton(), remove = new ModernButton();
        private readonly Timer timer = new Timer();
        /// <summary>
        /// Slot of the finger currently chosen; the default 2 is the second left-hand finger,
        /// Names[1].
        /// </summary>
        private int selectedSlot = 2;
        /// <summary>
        /// True while RefreshFingers is rebuilding the grid, so the CellClick handler ignores
        /// events raised by the rows being replaced.
        /// </summary>
        private bool filling;
        /// <summary>
        /// Slots 1–5 get the left-hand prefix and 6–10 the right-hand one; for example slot 7 gives
        /// the right-hand prefix plus Names[(7 - 1) % 5] = Names[1]. A slot below 1 makes the index
        /// negative and throws.
        /// </summary>
        public static string FingerLabel(int slot) { return (slot <= 5 ? "มือซ้าย • " : "มือขวา • ") + Names[(slot - 1) % 5]; }
        public FingerManagerDialog(Store data, Scanner device) {
            Icon = Theme.AdminIcon;
            store = data; scanner = device; Text = "จัดการลายนิ้วมือ • SyreVex"; Size = new Size(1080, 800); MinimumSize = new Size(1010, 740);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Tahoma", 11F); BackColor = Theme.Canvas; AutoScaleMode = AutoScaleMode.Dpi;
            ShowInTaskbar = false; MinimizeBox = false;
            // Rows from top to bottom: code entry, hand and preview cards, action buttons, the
            // grid that takes the remaining height, and the selection line.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5 };
            Controls.Add(root);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

            var topGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250)); topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); topGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(topGrid, 0, 0);
            topGrid.Controls.Add(MakeLabel("รหัสพนักงาน", 12, true), 0, 0);
            topGrid.Controls.Add(MakeLabel("เลือกนิ้วที่ต้องการเพิ่ม แล้วสแกนนิ้วเดิม 3 ครั้ง", 12, true), 1, 0);
            code.Dock = DockStyle.Top; code.MaxLength = 50; code.Font = new Font("Tahoma", 16F); code.Margin = new Padding(0, 0, 18, 0);
            topGrid.Controls.Add(code, 0, 1);
            employee.Dock = DockStyle.Fill; employee.ForeColor = Theme.Muted; employee.AutoEllipsis = true;
            employee.Text = "ระบบตรวจสอบชื่อและสิทธิ์พนักงานจาก PostgreSQL เมื่อกดเพิ่มนิ้ว";
            topGrid.Controls.Add(employee, 1, 1);

            // Three columns: left hand, right hand, then the scan preview.
            var modeGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            root.Controls.Add(modeGrid, 0, 1);
            for (int hand = 0; hand < 2; ++hand) {
                var box = new Card { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 8), Padding = new Padding(16) };
                modeGrid.Controls.Add(box, hand, 0);
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Color.White };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); box.Controls.Add(layout);
                layout.Controls.Add(MakeLabel(hand == 0 ? "มือซ้าย" : "มือขวา", 17, true), 0, 0);
                for (int finger = 0; finger < 5; ++finger) {
                    // Slot number for this button, for example hand 1 and finger 2 give 1 * 5 + 2
                    // + 1 = 8.
                    int position = hand * 5 + finger + 1;
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
                    var button = new Button { Dock = DockStyle.Fill, Text = Names[finger], Font = new Font("Tahoma", 12F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(0, 3, 0, 3) };
                    button.FlatAppearance.BorderSize = 1; fingers[position - 1] = button;
                    // position is declared inside the loop, so each lambda keeps its own slot
                    // rather than the last one.
                    button.Click += (o, e) => { selectedSlot = position; RefreshFingers(); };
                    layout.Controls.Add(button, 0, finger + 1);
                }
            }
            var previewBox = new Card { Dock = DockStyle.Fill, Surface = Theme.Navy, BorderColor = Theme.Navy, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            modeGrid.Controls.Add(previewBox, 2, 0);
            var previewLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Navy };
            previewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); previewLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            previewBox.Controls.Add(previewLayout);
            var previewTitle = MakeLabel("ตัวอย่างลายนิ้วมือ", 13, true); previewTitle.ForeColor = Color.White; previewLayout.Controls.Add(previewTitle, 0, 0);
            preview.Dock = DockStyle.Fill; previewLayout.Controls.Add(preview, 0, 1);
            status.Dock = DockStyle.Fill; status.Text = "เลือกพนักงานและนิ้ว • พักการลงเวลาแล้ว"; status.ForeColor = Color.FromArgb(183, 221, 216);
            status.TextAlign = ContentAlignment.MiddleCenter; previewLayout.Controls.Add(status, 0, 2);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 10, 0, 0) };
            root.Controls.Add(actions, 0, 2);
            register.Text = "เพิ่มนิ้วที่เลือก"; register.Width = 170; register.Primary = true;
            register.Click += (o, e) => Enroll(); actions.Controls.Add(register);
            // Cancel and reload go through ActionButton, so an exception they throw appears in a
            // message box instead of escaping the click.
            actions.Controls.Add(ActionButton("ยกเลิกการสแกน", () => scanner.Cancel(), 170));
            remove.Text = "ลบนิ้วที่เลือก"; remove.Width = 160; remove.Click += (o, e) => DeleteSelected(); actions.Controls.Add(remove);
            actions.Controls.Add(ActionButton("โหลดข้อมูลใหม่", () => scanner.Reload(), 160));
            actions.Controls.Add(ActionButton("ปิดหน้าต่าง", Close, 140));

            grid.Dock = DockStyle.Fill; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.ReadOnly = true;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 38; grid.RowTemplate.Height = 34;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(227, 241, 238); grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(211, 239, 231); grid.DefaultCellStyle.SelectionForeColor = Theme.Ink;
            // The hidden Id column keeps the record id in each row; the handlers read the Finger
            // object from the row Tag instead.
            grid.GridColor = Color.FromArgb(236, 241, 243); grid.Columns.Add("Id", "ID"); grid.Columns[0].Visible = false;
            grid.Columns.Add("Code", "รหัสพนักงาน"); grid.Columns.Add("Name", "ชื่อพนักงาน"); grid.Columns.Add("Finger", "นิ้วที่บันทึกแล้ว");
            root.Controls.Add(grid, 0, 3);
            // Clicking a stored fingerprint selects its code and slot, unless a refresh is filling
            // the grid, the header row was clicked, or an enrolment is running.
            grid.CellClick += (o, e) => {
                if (filling || e.RowIndex < 0 || scanner.IsEnrolling) return;
                var finger = grid.Rows[e.RowIndex].Tag as Finger;
                if (finger == null) return;
                selectedSlot = finger.Slot;
                // Changing the code fires TextChanged, which runs RefreshFingers and repaints;
                // when the code is already the same, only the button colours need repainting.
                if (code.Text != finger.Code) code.Text = finger.Code; else PaintSelection();
            };
            selection.Dock = DockStyle.Fill; selection.ForeColor = Theme.Muted; selection.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(selection, 0, 4);
            // Each edit of the code re-filters the grid and the buttons at once, so they always
            // match the typed code.
            code.TextChanged += (o, e) => RefreshFingers();
            timer.Interval = 100;
            // Polled state: the scanner flags decide whether input is allowed, because nothing in
            // this dialog is notified when they change.
            timer.Tick += (o, e) => {
                preview.Animate();
                bool idle = !scanner.IsEnrolling && !scanner.IsStopped;
                code.Enabled = idle;
                foreach (var button in fingers) button.Enabled = idle;
                // Adding is offered only for an empty slot and removing only for a filled one,
                // matching the checks in Enroll and DeleteSelected.
                register.Enabled = idle && code.Text.Trim().Length > 0 && ExistingSelected() == null;
                remove.Enabled = idle && ExistingSelected() != null;
            };
            Shown += (o, e) => { timer.Start(); code.Focus(); };
            // The timer is stopped before the dialog goes away, and the preview copy made in
            // UpdatePreview is disposed here because the dialog owns it.
            FormClosed += (o, e) => { timer.Stop(); timer.Dispose(); if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; } };
            RefreshFingers();
        }
        private Label MakeLabel(string text, float size, bool bold) {
            return new Label { Text = text, Font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Theme.Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }
        /// <summary>
        /// Wraps an action in a ModernButton whose click shows Database.Friendly(ex) for any
        /// exception instead of letting it escape.
        /// </summary>
        private Button ActionButton(string text, Action action, int width) {
            var button = new ModernButton { Text = text, Width = width };
            button.Click += (o, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, Database.Friendly(ex), "SyreVex"); } };
            return button;
        }
        /// <summary>
        /// Returns the first stored fingerprint whose code equals the trimmed text and whose slot
        /// is selectedSlot, or null; it reads under store.Gate like every other read of store.Data
        /// here.
        /// </summary>
        private Finger ExistingSelected() {
            lock (store.Gate) return store.Data.Fingers.Find(f => f.Code == code.Text.Trim() && f.Slot == selectedSlot);
        }
        /// <summary>
        /// Rejects an empty code or a slot that is already filled, then passes a Finger carrying
        /// only the code and the slot to scanner.Enroll.
        /// </summary>
        private void Enroll() {
            string value = code.Text.Trim();
            if (value.Length == 0) { MessageBox.Show(this, "กรุณากรอกรหัสพนักงาน", "SyreVex"); code.Focus(); return; }
            if (ExistingSelected() != null) { MessageBox.Show(this, "นิ้วตำแหน่งนี้มีข้อมูลแล้ว เลือกนิ้วอื่น หรือกดลบนิ้วที่เลือกก่อน", "SyreVex"); return; }
            status.Text = "กำลังตรวจสอบพนักงาน • " + FingerLabel(selectedSlot);
            scanner.Enroll(new Finger { Code = value, Slot = selectedSlot });
        }
        /// <summary>
        /// Removes by record Id, and only after the user confirms with Yes in the warning box.
        /// </summary>
        private void DeleteSelected() {
            Finger finger = ExistingSelected(); if (finger == null) return;
            if (MessageBox.Show(this, "ลบ " + FingerLabel(finger.Slot) + " ของ " + finger.Code + " • " + finger.Name + "?", "ยืนยันลบลายนิ้วมือ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                scanner.Delete(finger.Id);
        }
        /// <summary>
        /// Public update hooks return once the form is disposed, so calls that arrive after the
        /// dialog has closed are ignored.
        /// </summary>
        public void UpdateStatus(string text) { if (!IsDisposed) status.Text = text; }
        /// <summary>
        /// The dialog shows its own clone, so the caller keeps ownership of bitmap, and the image
        /// it replaces is disposed only after the new one is in place.
        /// </summary>
        public void UpdatePreview(Bitmap bitmap) {
            if (IsDisposed) return;
            Image old = preview.Image; preview.Image = (Bitmap)bitmap.Clone(); if (old != null) old.Dispose();
        }
        /// <summary>
        /// Rebuilds the grid from store.Data.Fingers: an empty code lists every stored fingerprint,
        /// otherwise only exact code matches, and each row's Tag holds its Finger for CellClick.
        /// </summary>
        public void RefreshFingers() {
            if (IsDisposed) return;
            filling = true;
            try {
                grid.Rows.Clear();
                lock (store.Gate) {
                    string search = code.Text.Trim();
                    foreach (var finger in store.Data.Fingers) {
                        if (search.Length != 0 && finger.Code != search) continue;
                        int index = grid.Rows.Add(finger.Id, finger.Code, finger.Name, FingerLabel(finger.Slot));
                        grid.Rows[index].Tag = finger;
                    }
                    // The name comes from any stored fingerprint with this code; if none exists,
                    // the placeholder text is shown again.
                    Finger owner = store.Data.Fingers.Find(f => f.Code == search);
                    employee.Text = owner == null ? "ระบบตรวจสอบชื่อและสิทธิ์พนักงานจาก PostgreSQL เมื่อกดเพิ่มนิ้ว" : owner.Code + " • " + owner.Name;
                }
                // Clearing the selection and current cell stops the grid from looking as if a row
                // were chosen after the rebuild.
                grid.ClearSelection(); grid.CurrentCell = null; PaintSelection();
            } finally { filling = false; }
        }
        /// <summary>
        /// Blue marks the selected slot and wins over green, which marks slots that already have a
        /// fingerprint for the typed code; the rest are grey.
        /// </summary>
        private void PaintSelection() {
            lock (store.Gate) {
                for (int i = 0; i < 10; ++i) {
                    bool exists = store.Data.Fingers.Exists(f => f.Code == code.Text.Trim() && f.Slot == i + 1);
                    bool selected = i + 1 == selectedSlot;
                    fingers[i].Text = Names[i % 5] + (exists ? "  • มีข้อมูลแล้ว" : "");
                    // For example, if slot 3 is selected and already stored, it is painted blue,
                    // not green.
                    fingers[i].BackColor = selected ? Color.FromArgb(31, 107, 191) : exists ? Color.FromArgb(211, 239, 231) : Color.FromArgb(240, 245, 248);
                    fingers[i].ForeColor = selected ? Color.White : Theme.Ink;
                    fingers[i].FlatAppearance.BorderColor = selected ? Color.FromArgb(31, 107, 191) : Color.FromArgb(215, 228, 236);
                }
            }
            selection.Text = "เลือก: " + FingerLabel(selectedSlot) + "   •   สีน้ำเงิน = นิ้วที่เลือก / สีเขียว = มีข้อมูลแล้ว";
        }
    }
}
