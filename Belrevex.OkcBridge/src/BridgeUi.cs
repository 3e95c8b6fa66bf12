/*
 * Runs the setup window and the tray icon on one UI thread and connects both to the Bridge. Run
 * builds a single MainForm and hands Bridge two callbacks that post work onto that thread with
 * BeginInvoke. It then keeps a message loop going with no main form, so closing the window only
 * hides it, and the program ends only through the tray exit item. MainForm reads Bridge.Config
 * into its fields and writes them back through Collect before pairing, testing or reports. Each
 * device call goes through Run, which logs the outcome and refreshes the status strip and the log
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Belrevex.OkcBridge {
    // Windows'a yerleşik WinForms arayüzü. Bu ekran yalnız kurulum ve eşleştirme içindir.
    public static class BridgeUi {
        /// <summary>
        /// The single form instance, shared by the tray handlers and the Bridge callbacks; it is
        /// set once at the start of Run.
        /// </summary>
        static MainForm _form;

        public static int Run(bool showWindow) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _form = new MainForm();
            // Bridge may call ShowUi from another thread, so the call is posted to the form's
            // thread; any exception from posting is swallowed.
            Bridge.ShowUi = new Action(delegate { try { _form.BeginInvoke((Action)(delegate { _form.ShowFront(); })); } catch { } });
            // Status changes are posted only once the form has a window handle and are otherwise
            // dropped; ShowFront calls RefreshStatus anyway when the window opens.
            Bridge.Changed += delegate { try { if (_form.IsHandleCreated) _form.BeginInvoke((Action)(delegate { _form.RefreshStatus(); })); } catch { } };

            var tray = new NotifyIcon { Text = "BelvaTor Yazarkasa Bağlantısı", Visible = true };
            // Uses the executable's own icon and falls back to the generic application icon if
            // extraction fails.
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { tray.Icon = SystemIcons.Application; }
            var menu = new ContextMenuStrip();
            menu.Items.Add("Ayarlar ve eşleştirme", null, delegate { _form.ShowFront(); });
            menu.Items.Add("Kayıt klasörünü aç", null, delegate { OpenLogs(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Programı kapat", null, delegate {
                // Exiting stops receipt sending, so only a Yes answer hides the icon, stops Bridge
                // and ends the message loop.
                if (MessageBox.Show("Bu program kapatılırsa BelvaTor yazarkasaya fiş gönderemez. Kapatılsın mı?",
                        "BelvaTor Yazarkasa Bağlantısı", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) {
                    tray.Visible = false; Bridge.Stop(); Application.Exit();
                }
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { _form.ShowFront(); };

            // Reading Handle creates the window handle while the form stays hidden, so the
            // BeginInvoke calls above also work when the program starts in the tray only.
            if (showWindow) _form.ShowFront(); else { var h = _form.Handle; }
            // The loop has no main form, so it returns only after Application.Exit; the
            // FormClosing handler keeps the window's close button from ending it.
            Application.Run();
            // Hides the icon after the loop ends so it does not linger in the tray.
            tray.Visible = false;
            return 0;
        }

        public static void OpenLogs() {
            try {
                // The folder is created first so Explorer always opens an existing "kayitlar"
                // folder under Bridge.Dir; any failure is ignored.
                string d = System.IO.Path.Combine(Bridge.Dir, "kayitlar");
                System.IO.Directory.CreateDirectory(d);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\"");
            } catch { }
        }
    }

    /// <summary>
    /// Setup window with a status strip across the top, device fields and action buttons on the
    /// left, and recent log lines on the right. Its fields mirror Bridge.Config and are written
    /// back only by Collect.
    /// </summary>
    internal sealed class MainForm : Form {
        static readonly Color Navy = Color.FromArgb(20, 36, 58), Sub = Color.FromArgb(70, 86, 106),
            Green = Color.FromArgb(18, 128, 92), Blue = Color.FromArgb(31, 90, 166),
            Amber = Color.FromArgb(181, 71, 8), Red = Color.FromArgb(180, 35, 24);

        // Markalar: desteklenen (id, ad) · bağlantı yalnız ID'ye göre çözülür (Adapters.Get).
        static readonly string[][] Vendors = new[] { new[] { "hugin", "Hugin (PC Link)" }, new[] { "token", "Beko / Token (300TR, X30TR)" }, new[] { "simulator", "Deneme cihazı (fiş kesmez)" } };

        readonly Label lStatus = new Label(), lDetail = new Label(), lLast = new Label(), lHelp = new Label(), lMsg = new Label();
        readonly ComboBox cVendor = new ComboBox(), cMode = new ComboBox();
        readonly TextBox tHost = new TextBox(), tVkn = new TextBox(), tGw = new TextBox(), tTsm = new TextBox(), tSerial = new TextBox();
        readonly ListBox lstLog = new ListBox();
        readonly Button bPair = new Button(), bTest = new Button(), bX = new Button(), bZ = new Button();
        Label lVkn;
        /// <summary>
        /// pLocal and pGw sit at the same spot inside pHugin, and SyncView shows at most one of
        /// them.
        /// </summary>
        readonly Panel pHugin = new Panel(), pLocal = new Panel(), pGw = new Panel();

        public MainForm() {
            Text = "BelvaTor Yazarkasa Bağlantısı 2.7.0";
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(243, 246, 250);
            // Yalnız DPI ile ölçek.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 640); MinimumSize = new Size(820, 600);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Üst şerit
            var head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Navy };
            head.Controls.Add(new Label { Text = "BelvaTor Yazarkasa Bağlantısı", ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 15F), AutoSize = true, Location = new Point(18, 8) });
            head.Controls.Add(new Label { Text = "BelvaTor ile yazarkasa POS cihazı arasındaki bağlantı programı · Destek: 0555 000 00 00",
                ForeColor = Color.FromArgb(200, 210, 225), AutoSize = true, Location = new Point(20, 37) });

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
                Padding = new Padding(12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Durum şeridi
            var stat = Box(); stat.Height = 96;
            root.Controls.Add(stat, 0, 0); root.SetColumnSpan(stat, 2);
            lStatus.Font = new Font("Segoe UI Semibold", 12.5F); lStatus.AutoSize = true; lStatus.Location = new Point(14, 10);
            lDetail.ForeColor = Sub; lDetail.Location = new Point(16, 38); lDetail.Size = new Size(840, 24);
            lDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lLast.ForeColor = Sub; lLast.AutoSize = true; lLast.Location = new Point(16, 64);
            stat.Controls.AddRange(new Control[] { lStatus, lDetail, lLast });

            // Sol: cihaz ayarları
            var left = Box(); left.Dock = DockStyle.Fill;
            root.Controls.Add(left, 0, 1);
            // y tracks the next free row in the left panel. Worked: it starts at 10, becomes 42
            // after the title, and reaches 78 after the vendor row, which is where pHugin starts.
            int y = 10;
            left.Controls.Add(Title("Cihaz", 12, y)); y += 32;
            Row(left, "Yazarkasa", cVendor, ref y);
            foreach (var p in Vendors) cVendor.Items.Add(p[1]);

            // The fixed 230-pixel height matches the y += 230 below, which reserves this room
            // above the buttons.
            pHugin.Location = new Point(0, y); pHugin.Size = new Size(470, 230);
            pHugin.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            left.Controls.Add(pHugin);
            int hy = 0;
            Row(pHugin, "Bağlantı", cMode, ref hy);
            cMode.Items.Add("Aynı ağ (Wi‑Fi / kablo)"); cMode.Items.Add("Cihazın 4G hattı (Hugin Gateway)");

            // pLocal and pGw both start at hy (36, right under the mode row), so they overlap and
            // only one is visible at a time.
            pLocal.Location = new Point(0, hy); pLocal.Size = new Size(470, 36);
            pHugin.Controls.Add(pLocal);
            int ly = 0;
            Row(pLocal, "Cihaz IP adresi", tHost, ref ly);

            pGw.Location = new Point(0, hy); pGw.Size = new Size(470, 108);
            pHugin.Controls.Add(pGw);
            int gy = 0;
            Row(pGw, "Gateway adresi", tGw, ref gy);
            Row(pGw, "TSM anahtarı", tTsm, ref gy);
            Row(pGw, "Cihaz sicil no", tSerial, ref gy);
            tTsm.UseSystemPasswordChar = true;
            tSerial.CharacterCasing = CharacterCasing.Upper;
            // tVkn is not placed here; SyncView adds its row to pHugin on its first call and moves
            // it below whichever sub-panel is visible.
            tVkn.MaxLength = 11;

            // Hugin bloğunun altına düğmeler ve mesaj.
            y += 230;
            // With the numbers above, btnTop is 78 + 230 = 308, the button row when pHugin is
            // visible.
            int btnTop = y;
            foreach (var b in new Button[] { bPair, bTest, bX, bZ }) left.Controls.Add(b);
            bPair.Text = "Eşleştir"; Btn(bPair, true);
            bTest.Text = "Bağlantıyı test et"; Btn(bTest, false); bTest.Width = 150;
            bX.Text = "X raporu"; Btn(bX, false);
            bZ.Text = "Z raporu"; Btn(bZ, false);
            lMsg.Location = new Point(14, btnTop + 46); lMsg.Size = new Size(460, 44);
            lMsg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            left.Controls.Add(lMsg);
            lHelp.ForeColor = Sub; lHelp.Location = new Point(14, btnTop + 94); lHelp.Size = new Size(460, 110);
            lHelp.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            left.Controls.Add(lHelp);
            // The boxed int lets SyncView find the button row without recomputing the layout;
            // SyncView casts it back to int.
            pHugin.Tag = btnTop; // SyncView düğmelerin konumunu buradan hesaplar

            // Sağ: kayıtlar
            var right = Box(); right.Dock = DockStyle.Fill;
            root.Controls.Add(right, 1, 1);
            right.Controls.Add(Title("İşlem kayıtları", 12, 10));
            lstLog.Location = new Point(12, 42); lstLog.Size = new Size(340, 380);
            lstLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstLog.Font = new Font("Consolas", 9F); lstLog.BorderStyle = BorderStyle.None; lstLog.HorizontalScrollbar = true;
            right.Controls.Add(lstLog);
            var bLog = new Button { Text = "Kayıt klasörü" }; Btn(bLog, false); bLog.Width = 130;
            bLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            bLog.Location = new Point(12, right.Height - 48);
            bLog.Click += delegate { BridgeUi.OpenLogs(); };
            right.Controls.Add(bLog);
            // The panel has its real size only once the form is laid out, so the list is fitted
            // above the button then and follows the panel from there.
            Load += delegate { lstLog.Size = new Size(right.ClientSize.Width - 24, right.ClientSize.Height - 98); };

            Controls.Add(root);
            Controls.Add(head);

            cVendor.DropDownStyle = cMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cVendor.SelectedIndexChanged += delegate { SyncView(); };
            cMode.SelectedIndexChanged += delegate { SyncView(); };
            bPair.Click += delegate { Pair(); };
            // Test and X report go straight to the adapter; Z asks first because it closes the day
            // on the device.
            bTest.Click += delegate { Run(a => a.Check(Bridge.Config), bTest); };
            bX.Click += delegate { Run(a => a.Report("X", Bridge.Config), bX); };
            bZ.Click += delegate {
                if (MessageBox.Show(this, "Z raporu alınınca cihazda gün kapanır. Devam edilsin mi?",
                        "BelvaTor Yazarkasa Bağlantısı", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    Run(a => a.Report("Z", Bridge.Config), bZ);
            };
            // Only a close by the user becomes a hide; other close reasons, such as
            // Application.Exit or a Windows shutdown, go through.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };

            // A Windows Forms timer ticks on the UI thread, so RefreshLog runs every 4 seconds
            // without marshalling and is skipped while the window is hidden.
            var ticker = new Timer { Interval = 4000 }; ticker.Tick += delegate { if (Visible) RefreshLog(); }; ticker.Start();
            // LoadFields calls SyncView, which creates the VKN row and sets lVkn, so it has to run
            // before anything reads lVkn.
            LoadFields(); RefreshStatus();
        }

        static Panel Box() { return new Panel { BackColor = Color.White, Margin = new Padding(6), Padding = new Padding(8), Dock = DockStyle.Top }; }
        static Label Title(string t, int x, int y) { return new Label { Text = t, Font = new Font("Segoe UI Semibold", 11.5F), ForeColor = Navy, AutoSize = true, Location = new Point(x, y) }; }
        /// <summary>
        /// Puts a label at x 14 and the input at x 160 on the same line, then moves y down 36
        /// pixels for the next row.
        /// </summary>
        static void Row(Control parent, string label, Control input, ref int y) {
            parent.Controls.Add(new Label { Text = label, ForeColor = Sub, Location = new Point(14, y + 5), Size = new Size(140, 24) });
            input.Location = new Point(160, y); input.Size = new Size(290, 28);
            input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            parent.Controls.Add(input);
            y += 36;
        }
        static void Btn(Button b, bool primary) {
            b.FlatStyle = FlatStyle.Flat; b.Size = new Size(110, 38);
            b.Font = new Font("Segoe UI Semibold", 10F); b.Cursor = Cursors.Hand;
            b.BackColor = primary ? Blue : Color.White; b.ForeColor = primary ? Color.White : Navy;
            b.FlatAppearance.BorderColor = primary ? Blue : Color.FromArgb(201, 211, 222);
        }

        /// <summary>
        /// Maps the combobox position to a vendor id, which works because the items were added in
        /// Vendors order; returns an empty string when nothing is selected.
        /// </summary>
        string VendorId() { return cVendor.SelectedIndex < 0 ? "" : Vendors[cVendor.SelectedIndex][0]; }

        void Msg(string m, bool ok) { lMsg.Text = m ?? ""; lMsg.ForeColor = ok ? Green : Red; }

        void LoadFields() {
            var c = Bridge.Config;
            // An unknown or empty stored vendor makes FindIndex return -1, and Math.Max turns that
            // into 0, the first entry.
            cVendor.SelectedIndex = Math.Max(0, Array.FindIndex(Vendors, v => v[0] == c.Vendor));
            cMode.SelectedIndex = (c.HgMode == "gateway") ? 1 : 0;
            tHost.Text = c.HgHost; tVkn.Text = c.HgVkn; tGw.Text = c.HgGateway;
            // The serial is shown only in gateway mode. The TSM key is never loaded back into its
            // box, so the box stays blank and is cleared again after every device action.
            tSerial.Text = (c.HgMode == "gateway") ? c.HgSerial : "";
            tTsm.Text = "";
            SyncView();
        }

        // Bağlantı yöntemine göre hangi kontrollerin görüneceği ve düğmelerin nereye oturacağı.
        // Aynı ağ: IP yeterli. Gateway: token + sicil.
        void SyncView() {
            string v = VendorId();
            bool hugin = v == "hugin";
            bool gw = cMode.SelectedIndex == 1;
            pHugin.Visible = hugin;
            pLocal.Visible = hugin && !gw;
            pGw.Visible = hugin && gw;
            // The VKN row is created lazily on the first call. Row adds the label and then the
            // box, so the label is the second-to-last control of pHugin.
            if (!pHugin.Controls.Contains(tVkn)) {
                int vy = 0; Row(pHugin, "Yazılım firması VKN", tVkn, ref vy);
                lVkn = (Label)pHugin.Controls[pHugin.Controls.Count - 2];
            }
            // Places the VKN row just below the visible sub-panel: pLocal spans 36 to 72, and pGw
            // spans 36 to 144.
            int vknAt = gw ? 144 : 72;
            tVkn.Top = vknAt; lVkn.Top = vknAt + 5;
            int btnTop = (int)pHugin.Tag;
            // When pHugin is hidden, the buttons move up by its 230-pixel height, for example from
            // 308 to 78, into the space the panel leaves.
            int bt = hugin ? btnTop : btnTop - 230;
            bPair.Width = 100; bTest.Width = 140; bX.Width = 90; bZ.Width = 90;
            bPair.Location = new Point(14, bt + 4);
            bTest.Location = new Point(120, bt + 4);
            bX.Location = new Point(266, bt + 4);
            bZ.Location = new Point(362, bt + 4);
            // X and Z reports are offered only for the vendor that shows pHugin.
            bX.Visible = bZ.Visible = hugin;
            lMsg.Top = bt + 50; lHelp.Top = bt + 98;
            lHelp.Text = hugin
                ? (gw
                    ? "Gateway adresi ve TSM anahtarını Hugin destek hattından isteyin. Sicil no cihazın etiketinde ve fiş altında yazar."
                    : "Cihazda Uygulama Merkezi → Entegrasyon ekranına VKN'yi yazın. Ekranda çıkan adresteki IP'yi (ör. 192.168.1.50) buraya yazıp Eşleştir'e basın. Cihaza modemden sabit IP verin.")
                : (v == "token"
                    ? "Cihazı USB kabloyla bilgisayara takın (300TR'de cihazı yuvasına oturtun), cihaz satış ekranında açık olsun, cihazda çıkan bağlantı iznini onaylayın. Token bağlantı kütüphanesi şu klasörde olmalı: "
                      + Belrevex.OkcBridge.Adapters.VendorDir("token")
                    : "Deneme cihazı gerçek bir yazarkasaya bağlanmaz; satış akışını denemek içindir.");
        }

        /// <summary>
        /// Copies the form into Bridge.Config and returns false only when no vendor is selected.
        /// Choosing a different vendor clears Paired, PairedAt and DeviceSerial.
        /// </summary>
        bool Collect() {
            var c = Bridge.Config;
            string v = VendorId();
            if (v.Length == 0) { Msg("Yazarkasa markasını seçin.", false); return false; }
            if (v != c.Vendor) { c.Vendor = v; c.Paired = false; c.PairedAt = ""; c.DeviceSerial = ""; }
            if (v == "hugin") {
                // The port keeps the stored value when it is positive and otherwise uses 4443; the
                // other values are trimmed text from the boxes.
                var p = MiniJson.O("mode", cMode.SelectedIndex == 1 ? "gateway" : "local", "host", tHost.Text.Trim(),
                    "port", (double)(c.HgPort > 0 ? c.HgPort : HuginAdapter.DefaultPort), "softwareId", tVkn.Text.Trim(),
                    "gatewayUrl", tGw.Text.Trim(), "tsmToken", tTsm.Text.Trim(), "serialNo", tSerial.Text.Trim());
                c.Apply(p);
            }
            return true;
        }

        void Pair() {
            if (!Collect()) return;
            // Saves before the pairing call, and Run saves again afterwards because save is set,
            // so both the entered settings and any change made to Config during the call are kept.
            Bridge.SaveConfig();
            Run(a => a.Pair(Bridge.Config), bPair, save: true);
        }

        /// <summary>
        /// Every button action goes through here: the adapter is resolved, the button is disabled
        /// during the call, an exception becomes a "failed" SaleResult, and the outcome is logged
        /// and shown.
        /// </summary>
        void Run(Func<IOkcAdapter, SaleResult> f, Button b, bool save = false) {
            var a = Adapters.Get(Bridge.Config.Vendor);
            // If the stored vendor's adapter does not match the selected vendor, the form is
            // collected and saved first, so the action runs against the selected device.
            if (a == null || a.Id != VendorId()) { if (!Collect()) return; Bridge.SaveConfig(); a = Adapters.Get(Bridge.Config.Vendor); }
            if (a == null) { Msg("Yazarkasa markasını seçin.", false); return; }
            // DoEvents lets the wait cursor, the disabled button and the message paint before the
            // call blocks the UI thread.
            UseWaitCursor = true; b.Enabled = false; Msg("Lütfen bekleyin…", true); Application.DoEvents();
            SaleResult r;
            // The finally block re-enables the button and clears the wait cursor even when the
            // call throws.
            try { r = f(a); } catch (Exception x) { r = SaleResult.Of("failed", x.Message); } finally { UseWaitCursor = false; b.Enabled = true; }
            if (save) Bridge.SaveConfig();
            Bridge.Log(b.Text + " (" + a.Name + "): " + Bridge.StatusText(r.Status) + " · " + r.Message);
            // Only an "approved" status is shown in green; every other status is shown in red.
            Msg(r.Message, r.Status == "approved");
            tTsm.Text = "";
            RefreshStatus();
        }

        public void RefreshStatus() {
            var st = Bridge.Status();
            bool impl = MiniJson.B(st, "implemented"), paired = MiniJson.B(st, "paired");
            // Shows three states: setup incomplete when not implemented, otherwise paired or not
            // paired. The text is green only when both flags are true.
            lStatus.Text = MiniJson.S(st, "vendorName") + " · " + (!impl ? "kurulum eksik" : paired ? "eşleşti, hazır" : "eşleştirilmedi");
            lStatus.ForeColor = impl && paired ? Green : Amber;
            // The last error is appended only when it is non-empty.
            lDetail.Text = MiniJson.S(st, "detail") + (MiniJson.S(st, "lastError").Length > 0 ? "  Son hata: " + MiniJson.S(st, "lastError") : "");
            var tx = Bridge.LastTx;
            lLast.Text = tx != null ? "Son işlem: fiş " + MiniJson.S(tx, "receiptNo") + " · " + Bridge.StatusText(MiniJson.S(tx, "status"))
                + (MiniJson.S(tx, "fiscalNo").Length > 0 ? " · mali fiş " + MiniJson.S(tx, "fiscalNo") : "") : "Henüz işlem yok.";
            RefreshLog();
        }

        void RefreshLog() {
            // BeginUpdate and EndUpdate stop the list from repainting for every line; the whole
            // list is rebuilt from Bridge.RecentLog(200) on each call.
            lstLog.BeginUpdate(); lstLog.Items.Clear();
            foreach (string line in Bridge.RecentLog(200)) lstLog.Items.Add(line);
            lstLog.EndUpdate();
        }

        public void ShowFront() {
            // Reloads the fields from Bridge.Config, so unsaved edits made in the hidden window
            // are discarded when it is shown again.
            LoadFields(); RefreshStatus();
            Show();
            // Restores a minimized window before Activate so the window actually appears.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); BringToFront();
        }
    }
}
