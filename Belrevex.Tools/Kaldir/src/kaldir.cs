/*
 * Runs a three-page uninstall wizard: a Windows Forms form paints its own header, sidebar and
 * footer and shows each page's controls, while a static routine builds the pages and does the
 * removal. When it is started from inside the install directory, the routine first relaunches a
 * copy of itself from the temp folder with /temp, then exits. The removal runs on a worker thread
 * that reaches the form only through Post. The worker ends by moving the wizard to the final page,
 * which reads the shared failed list to pick its message. On close, a temp copy schedules its own
 * deletion through cmd.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Belrevex.Tools
{
    /* =====================================================================
     *  Arayüz sihirbazı (WinForms)
     * ===================================================================*/

    public sealed class Wizard : Form
    {
        /// <summary>
        /// Layout sizes in 96-dpi pixels; every use passes them through S so the form scales with
        /// the screen. BarTop is where the grey button bar begins, HeaderH is the header height on
        /// pages without a sidebar, and SidebarW is the width of the navy panel.
        /// </summary>
        private const int ClientW = 520, ClientH = 390, BarTop = 336, HeaderH = 62, SidebarW = 172;

        private static readonly Color ColBar = Color.FromArgb(243, 244, 246);
        private static readonly Color ColLine = Color.FromArgb(214, 218, 224);
        private static readonly Color ColNavy = Color.FromArgb(35, 31, 99);
        private static readonly Color ColOrange = Color.FromArgb(232, 80, 34);
        private static readonly Color ColText = Color.FromArgb(28, 30, 40);
        private static readonly Color ColGrey = Color.FromArgb(110, 114, 124);
        private static readonly Color ColSide = Color.FromArgb(205, 208, 235);

        /// <summary>
        /// The hooks receive the index of the current page. The form never changes page on Next or
        /// Back by itself, so the owner must call Go. OnCancel returning true lets the window
        /// close.
        /// </summary>
        public Action<int> OnNext, OnBack;
        public Func<int, bool> OnCancel;
        /// <summary>
        /// Text painted by OnPaint: Footer on every page, SideTitle and SideLines only on sidebar
        /// pages; changes show after the next repaint.
        /// </summary>
        public string Footer = "", SideTitle = "", SideLines = "";
        /// <summary>
        /// While true, Cancel, Escape and the close box are all ignored, so only a shutdown or a
        /// Task Manager close can end the window.
        /// </summary>
        public bool Busy;

        /// <summary>
        /// Each page's controls are created once on the form itself, hidden, and listed in their
        /// page; Go toggles their visibility instead of swapping panels.
        /// </summary>
        public readonly List<WizardPage> Pages = new List<WizardPage>();
        private readonly Button btnBack, btnNext, btnCancel;
        private readonly Font fNormal, fBold, fTitle, fSide, fSmall;
        private Image logo;
        /// <summary>
        /// Index of the shown page; it stays -1 until the first Go, and OnPaint then draws only the
        /// bar and footer.
        /// </summary>
        private int cur = -1;
        /// <summary>
        /// Set only by CloseNow; OnFormClosing lets a close through only when it is true.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Vertical DPI, never below 96, so S never shrinks a size.
        /// </summary>
        private readonly float dpi;

        public Wizard(string caption, byte[] logoPng)
        {
            // Reading the DPI needs a Graphics, and CreateGraphics creates the window handle
            // early.
            using (Graphics g = CreateGraphics()) dpi = Math.Max(96f, g.DpiY);

            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because S already scales every location and size by hand.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(ClientW), S(ClientH));
            BackColor = Color.White;
            DoubleBuffered = true;

            fNormal = new Font("Segoe UI", 9F);
            fBold = new Font("Segoe UI", 9F, FontStyle.Bold);
            fTitle = new Font("Segoe UI", 13F, FontStyle.Bold);
            fSide = new Font("Segoe UI", 16F, FontStyle.Bold);
            fSmall = new Font("Segoe UI", 8F);
            Font = fNormal;

            // Takes the icon from the running executable; on failure the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // A missing or undecodable logo leaves logo null, and OnPaint then skips drawing it.
            if (logoPng != null && logoPng.Length > 0)
                try { logo = Image.FromStream(new MemoryStream(logoPng)); } catch { }

            // The buttons sit at y 350, inside the bar that starts at BarTop 336.
            int by = 350;
            btnBack = MakeButton("< Geri", 230, by);
            btnNext = MakeButton("İleri >", 316, by);
            btnCancel = MakeButton("İptal", 414, by);
            // The handlers check Enabled and Visible again before passing the current page index
            // to the hooks, so a click that reaches a hidden or disabled button does nothing.
            btnNext.Click += delegate { if (btnNext.Enabled && btnNext.Visible && OnNext != null) OnNext(cur); };
            btnBack.Click += delegate { if (btnBack.Enabled && btnBack.Visible && OnBack != null) OnBack(cur); };
            btnCancel.Click += delegate { TryClose(); };
            AcceptButton = btnNext;
            // KeyPreview lets the form see Escape before the focused control does, sending it
            // through the same cancel path as the Cancel button.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { e.Handled = true; TryClose(); }
            };
            // Creating the handle here means BeginInvoke in Post has a window to post to even
            // before the form is shown.
            IntPtr h = Handle; // tanıtıcı ana thread'de yaratılsın
        }

        /// <summary>
        /// Scales a 96-dpi size to the screen with rounding: at 144 dpi, S(86) = round(86 * 144 /
        /// 96) = 129.
        /// </summary>
        public int S(int v) { return (int)Math.Round(v * dpi / 96f); }

        private Button MakeButton(string text, int x, int y)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(S(x), S(y));
            b.Size = new Size(S(86), S(26));
            b.Font = fNormal;
            b.UseVisualStyleBackColor = true;
            Controls.Add(b);
            return b;
        }

        /* ---- sayfa kurma ---- */

        public WizardPage NewPage(bool sidebar, string title, string subtitle)
        {
            // Pages are numbered in creation order, and that index is what Go and the navigation
            // hooks use.
            WizardPage p = new WizardPage();
            p.Sidebar = sidebar;
            p.Title = title;
            p.Subtitle = subtitle;
            Pages.Add(p);
            return p;
        }

        /// <summary>Sayfa içeriği orijini (sıfırdan hesaplanan koordinatlar, DPI'ye göre ölçeklenir).</summary>
        public void Origin(WizardPage p, out int x, out int y, out int w, out int h)
        {
            // Sidebar pages place content to the right of the 172-wide panel, and other pages
            // below the 62-high header. These values are unscaled; Add scales them through S.
            if (p.Sidebar) { x = 194; y = 20; w = 306; h = 302; }
            else { x = 28; y = 78; w = 464; h = 244; }
        }

        /// <summary>
        /// Every factory below ends here. It scales the box, adds the control hidden, and lists it
        /// under the page so that Go shows it only with that page. A null page leaves the control
        /// hidden and unlisted.
        /// </summary>
        private T Add<T>(WizardPage p, T c, int x, int y, int w, int h) where T : Control
        {
            c.Location = new Point(S(x), S(y));
            c.Size = new Size(S(w), S(h));
            c.Visible = false;
            Controls.Add(c);
            if (p != null) p.Ctrls.Add(c);
            return c;
        }

        public Label Label(WizardPage p, int x, int y, int w, int h, string text, int size)
        {
            // Size code: 1 is bold, 2 is title, 3 is small, and any other value is normal.
            Font f = size == 1 ? fBold : (size == 2 ? fTitle : (size == 3 ? fSmall : fNormal));
            Label l = new Label();
            l.Text = text;
            l.Font = f;
            l.BackColor = Color.White;
            l.ForeColor = ColText;
            // With UseMnemonic off, an ampersand in the text is shown as is instead of underlining
            // the next letter.
            l.UseMnemonic = false;
            l.AutoSize = false;
            return Add(p, l, x, y, w, h);
        }

        public CheckBox Check(WizardPage p, int x, int y, int w, int h, string text, bool on)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = on;
            c.Font = fNormal;
            c.BackColor = Color.White;
            c.UseMnemonic = false;
            return Add(p, c, x, y, w, h);
        }

        public Button Button(WizardPage p, int x, int y, int w, int h, string text, Action onClick)
        {
            Button b = Add(p, new Button(), x, y, w, h);
            b.Text = text;
            b.Font = fNormal;
            b.UseVisualStyleBackColor = true;
            b.Click += delegate { if (onClick != null) onClick(); };
            return b;
        }

        public TextBox Memo(WizardPage p, int x, int y, int w, int h, string text)
        {
            TextBox t = new TextBox();
            t.Multiline = true;
            t.ReadOnly = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.Text = text;
            t.Font = fNormal;
            t.BackColor = Color.White;
            t.WordWrap = true;
            return Add(p, t, x, y, w, h);
        }

        public TextBox Edit(WizardPage p, int x, int y, int w, int h, string text)
        {
            TextBox t = new TextBox();
            t.ReadOnly = true;
            t.Text = text;
            t.Font = fNormal;
            t.BackColor = Color.White;
            return Add(p, t, x, y, w, h);
        }

        public ProgressBar Progress(WizardPage p, int x, int y, int w, int h)
        {
            ProgressBar b = new ProgressBar();
            b.Minimum = 0;
            // The range is 0 to 1000, so callers work in thousandths.
            b.Maximum = 1000;
            b.Style = ProgressBarStyle.Continuous;
            return Add(p, b, x, y, w, h);
        }

        public static void SetProgress(ProgressBar b, int permille)
        {
            // Clamps the value so an out-of-range number never makes ProgressBar.Value throw.
            b.Value = Math.Max(0, Math.Min(1000, permille));
        }

        public static void AppendText(TextBox t, string line)
        {
            t.AppendText(line + "\r\n");
            // Moving the caret to the end lets ScrollToCaret keep the newest line in view.
            t.SelectionStart = t.TextLength;
            t.ScrollToCaret();
        }

        /* ---- gezinti ---- */

        public Button BackButton { get { return btnBack; } }
        public Button NextButton { get { return btnNext; } }
        public Button CancelBtn { get { return btnCancel; } }
        public int Current { get { return cur; } }

        /// <summary>
        /// An empty or null text hides that button. Otherwise the button is shown, relabelled and
        /// re-enabled, so a page must disable buttons after calling this.
        /// </summary>
        public void SetButtons(string back, string next, string cancel)
        {
            Set(btnBack, back);
            Set(btnNext, next);
            Set(btnCancel, cancel);
        }

        private static void Set(Button b, string t)
        {
            if (t == null || t.Length == 0) { b.Visible = false; return; }
            b.Text = t;
            b.Visible = true;
            b.Enabled = true;
        }

        /// <summary>
        /// The old page's controls are hidden only when cur is a valid index, which skips the first
        /// call where cur is -1. OnEnter runs after the new controls are shown, so it can set
        /// buttons and text. Invalidate repaints the header or sidebar for the new page.
        /// </summary>
        public void Go(int i)
        {
            if (cur >= 0 && cur < Pages.Count)
                foreach (Control c in Pages[cur].Ctrls) c.Visible = false;
            cur = i;
            foreach (Control c in Pages[i].Ctrls) c.Visible = true;
            Invalidate();
            if (Pages[i].OnEnter != null) Pages[i].OnEnter();
            if (btnNext.Visible && btnNext.Enabled) btnNext.Focus();
        }

        /// <summary>Arka plan iş parçacığından form iş parçacığına. Form kapalıysa sessizce yutar.</summary>
        public void Post(Action a)
        {
            if (IsDisposed) return;
            // BeginInvoke queues the action on the form's thread and returns at once. The two
            // exceptions raised when the form is disposed or has no handle are swallowed.
            try { BeginInvoke(a); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        public void CloseNow()
        {
            // Setting closing first is what lets OnFormClosing accept this Close.
            closing = true;
            Close();
        }

        public bool Ask(string text)
        {
            return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public void Error(string text)
        {
            MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void TryClose()
        {
            // Busy blocks every close the user asks for, and closing prevents asking a second
            // time.
            if (closing || Busy) return;
            if (OnCancel == null || OnCancel(cur)) CloseNow();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close not started by CloseNow, such as the title-bar box or Alt+F4, is cancelled
            // and turned into a TryClose request, which may then call CloseNow.
            if (!closing)
            {
                e.Cancel = true;
                // Shutdown and Task Manager closes are let through, even while Busy.
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
                { e.Cancel = false; return; }
                TryClose();
                return;
            }
            base.OnFormClosing(e);
        }

        public void RunWizard()
        {
            // The first page is entered before the message loop starts, so its OnEnter runs before
            // the form appears.
            Go(0);
            Shown += delegate { Activate(); };
            // Blocks until the form closes.
            Application.Run(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // All drawing uses the scaled client size, so it matches the ClientSize set in the
            // constructor.
            int W = S(ClientW), H = S(ClientH), bt = S(BarTop);
            g.Clear(Color.White);
            using (SolidBrush b = new SolidBrush(ColBar))
                g.FillRectangle(b, 0, bt, W, H - bt);
            using (SolidBrush b = new SolidBrush(ColLine))
                g.FillRectangle(b, 0, bt, W, 1);
            TextRenderer.DrawText(g, Footer, fSmall, new Rectangle(S(16), bt, S(224), H - bt), ColGrey,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (cur < 0) return;
            WizardPage pg = Pages[cur];
            if (pg.Sidebar)
            {
                // On sidebar pages the logo is drawn above a navy panel that starts at 178. A
                // 4-pixel orange stripe tops the panel, and the title and lines are drawn over it
                // down to the bar.
                int sw = S(SidebarW), top = S(178);
                if (logo != null) DrawLogo(g, new Rectangle((sw - S(116)) / 2, S(28), S(116), S(122)));
                using (SolidBrush b = new SolidBrush(ColOrange)) g.FillRectangle(b, 0, top, sw, S(4));
                using (SolidBrush b = new SolidBrush(ColNavy)) g.FillRectangle(b, 0, top + S(4), sw, bt - top - S(4));
                TextRenderer.DrawText(g, SideTitle, fSide, new Rectangle(S(16), top + S(20), sw - S(26), S(32)),
                    Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, SideLines, fNormal, new Rectangle(S(16), top + S(54), sw - S(26), bt - top - S(HeaderH)),
                    ColSide, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                using (SolidBrush b = new SolidBrush(ColLine)) g.FillRectangle(b, sw, 0, 1, bt);
            }
            else
            {
                // On header pages the title and subtitle sit at top left and a small logo at top
                // right. An underline runs along HeaderH, and its first 64 pixels are orange.
                TextRenderer.DrawText(g, pg.Title, fBold, new Rectangle(S(20), S(13), W - S(100), S(19)),
                    ColText, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, pg.Subtitle, fNormal, new Rectangle(S(34), S(33), W - S(114), S(23)),
                    ColGrey, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                if (logo != null) DrawLogo(g, new Rectangle(W - S(16) - S(42), S(9), S(42), S(44)));
                using (SolidBrush b = new SolidBrush(ColOrange)) g.FillRectangle(b, 0, S(HeaderH) - S(2), S(64), S(2));
                using (SolidBrush b = new SolidBrush(ColLine)) g.FillRectangle(b, S(64), S(HeaderH) - 1, W - S(64), 1);
            }
        }

        private void DrawLogo(Graphics g, Rectangle box)
        {
            // Fits the logo inside the box while keeping its aspect ratio, then centres it. For
            // example, a 200×100 logo in a 116×122 box gives r = min(0.58, 1.22) = 0.58, so it is
            // drawn 116×58 and moved down by (122 − 58) / 2 = 32.
            float r = Math.Min((float)box.Width / logo.Width, (float)box.Height / logo.Height);
            int w = (int)(logo.Width * r), h = (int)(logo.Height * r);
            g.DrawImage(logo, box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }
    }

    /* =====================================================================
     *  Kaldır
     * ===================================================================*/

    public static class Uninstall
    {
        /// <summary>
        /// The relaunch check, the process lookup and the file deletion all use this fixed install
        /// path.
        /// </summary>
        private const string InstallDir = @"C:\BelvaTor";
        /// <summary>
        /// The uninstall entry under the current user's hive, which is deleted at the end.
        /// </summary>
        private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelvaTorV9";

        private static Wizard wiz;
        private static Label lblStat, finTitle, finBody;
        private static ProgressBar bar;
        private static TextBox memo;
        /// <summary>
        /// Paths that could not be deleted. The list is cleared at the start of each run and read
        /// by the final page to choose its message; a non-empty list means a partial result.
        /// </summary>
        private static readonly List<string> failed = new List<string>();
        /// <summary>
        /// True when started with /temp, meaning this process is the relaunched copy and must
        /// delete itself on exit.
        /// </summary>
        private static bool tempCopy;

        [STAThread]
        public static void Main(string[] args)
        {
            // Matches /temp anywhere among the arguments, ignoring case.
            tempCopy = Array.Exists(args, delegate(string a)
            {
                return a.Equals("/temp", StringComparison.OrdinalIgnoreCase);
            });
            string self = Application.ExecutablePath;
            // Only a run from the install directory itself relaunches, and trailing backslashes
            // are trimmed before the comparison.
            if (!tempCopy && string.Equals(Path.GetDirectoryName(self).TrimEnd('\\'), InstallDir,
                StringComparison.OrdinalIgnoreCase))
            {
                // Dosyaları silebilmesi için Temp'e kopyalayıp oradan çalıştır (kurulum dizini kaldırılacak)
                try
                {
                    // Ticks give each copy its own file name in the temp folder.
                    string
                        cp = Path.Combine(Path.GetTempPath(),
                            "BelvaTor_Kaldir_" + DateTime.Now.Ticks + ".exe");
                    File.Copy(self, cp, true);
                    // The original exits right after starting the copy, which releases its file in
                    // the install directory. If copying or starting fails, execution falls through
                    // and the wizard runs from the original location.
                    Process.Start(new ProcessStartInfo(cp, "/temp") { UseShellExecute = false });
                    return;
                }
                catch
                { /* kopyalanamadıysa yerinden çalışmayı dene */
                }
            }
            // When this call returns false, the program exits without showing anything.
            if (!Win.SingleInstance("Local\\BelvaTorKaldir")) return;

            Application.EnableVisualStyles();
            wiz = new Wizard("BelvaTor Kaldır",
                Res.Bytes("logo.png"));
            wiz.Footer = "© Belrevex Bilişim Teknolojileri";
            wiz.SideTitle = "BelvaTor";
            wiz.SideLines = "Market • Restoran\r\n\r\nKaldırma Sihirbazı";

            int x, y, w, h;
            WizardPage p;

            /* 0 — giriş */
            p = wiz.NewPage(true, "", "");
            // Origin returns unscaled coordinates for the page's content area, and the factory
            // calls scale them.
            wiz.Origin(p, out x, out y, out w, out h);
            wiz.Label(p, x, y, w, 52, "BelvaTor Kaldırılacak", 2);
            wiz.Label(p, x, y + 64, w, 240,
                "BelvaTor bilgisayarınızdan kaldırılacaktır.\r\n\r\nKaldırılacak yer:  " +
                    InstallDir
                    +
                    "\r\n\r\nÜrünleriniz, satışlarınız, lisans bilgileriniz ve yedekleriniz C:\\BelvaTor\\Data klasöründe kalır, SİLİNMEZ. Programı yeniden kurduğunuzda kayıtlarınız kullanılmaya devam eder.\r\n\r\nDevam etmeden önce açık satışlarınızı tamamlayın.\r\n\r\nKaldırmayı başlatmak için Kaldır düğmesine tıklayın.",
                0);
            // On the first page Back is hidden, Next is relabelled, and Cancel closes the wizard.
            p.OnEnter = delegate { wiz.SetButtons("", "Kaldır", "İptal"); };

            /* 1 — ilerleme */
            p = wiz.NewPage(false, "Kaldırılıyor", "BelvaTor kaldırılırken lütfen bekleyin.");
            wiz.Origin(p, out x, out y, out w, out h);
            lblStat = wiz.Label(p, x, y, w, 18, "Hazırlanıyor…", 0);
            bar = wiz.Progress(p, x, y + 24, w, 20);
            memo = wiz.Memo(p, x, y + 56, w, h - 56, "");
            // All buttons are disabled and Busy is set before the worker starts, so the window
            // cannot be closed or navigated while files are deleted. Only DoUninstall's finally
            // block clears Busy.
            p.OnEnter = delegate
            {
                wiz.SetButtons("< Geri", "İleri >", "İptal");
                wiz.BackButton.Enabled = false;
                wiz.NextButton.Enabled = false;
                wiz.CancelBtn.Enabled = false;
                wiz.Busy = true;
                // Task.Run keeps the deletion off the UI thread, and everything the worker shows
                // goes through Post.
                Task.Run(delegate { DoUninstall(); });
            };

            /* 2 — bitti */
            p = wiz.NewPage(true, "", "");
            wiz.Origin(p, out x, out y, out w, out h);
            finTitle = wiz.Label(p, x, y, w, 52, "", 2);
            finBody = wiz.Label(p, x, y + 64, w, 230, "", 0);
            // This runs when the worker moves to page 2, after failed is final, so the count shown
            // matches the run.
            p.OnEnter = delegate
            {
                wiz.SetButtons("", "Bitti", "");
                if (failed.Count == 0)
                {
                    finTitle.Text = "Kaldırma Tamamlandı";
                    finBody.Text =
                        "BelvaTor bilgisayarınızdan başarıyla kaldırıldı.\r\n\r\nKayıtlarınız ve yedekleriniz şu klasörde duruyor:\r\nC:\\BelvaTor\\Data\r\n\r\nSihirbazı kapatmak için Bitti düğmesine tıklayın.";
                }
                else
                {
                    finTitle.Text = "Kaldırma Kısmen Tamamlandı";
                    finBody.Text = failed.Count +
                        " dosya veya klasör silinemedi (kullanımda olabilir).\r\n\r\nBilgisayarı yeniden başlatıp BelvaTor Kaldır'ı tekrar çalıştırabilir veya C:\\BelvaTor klasöründe Data dışındaki dosyaları elle silebilirsiniz.\r\n\r\nKayıtlarınız C:\\BelvaTor\\Data klasöründe korunmaktadır.";
                }
            };

            // Only pages 0 and 2 react, since Next is disabled on page 1. On page 0, if any
            // process from the install directory is running, the user must agree to close it.
            // Answering No keeps the wizard on that page.
            wiz.OnNext = delegate(int page)
            {
                if (page == 0)
                {
                    if (Win.OwnedProcesses(InstallDir).Count > 0 && !wiz.Ask(
                            "BelvaTor şu anda açık.\r\n\r\nAçık satışınız varsa önce tamamlayın. BelvaTor kapatılıp kaldırma işlemine devam edilsin mi?"))
                        return;
                    wiz.Go(1);
                }
                else if (page == 2)
                    wiz.CloseNow();
            };
            // Cancel is always allowed, but Busy still blocks it during page 1.
            wiz.OnCancel = delegate { return true; };
            // FormClosed fires after CloseNow and after a shutdown close, so the temp copy's
            // self-deletion is scheduled in both cases.
            wiz.FormClosed += delegate { CleanupSelf(); };
            wiz.RunWizard();
        }

        private static void Log(string line)
        {
            // Log and Status both go through Post, so the worker never touches controls directly,
            // and a closed form simply drops the update.
            wiz.Post(delegate { Wizard.AppendText(memo, line); });
        }

        private static void Status(string t, int pm)
        {
            wiz.Post(delegate { lblStat.Text = t; Wizard.SetProgress(bar, pm); });
        }

        private static void DoUninstall()
        {
            // An exception that escapes adds a placeholder to failed, so the final page reports a
            // partial result. The finally block always clears Busy and moves to page 2, even after
            // an error.
            try { DoUninstallCore(); }
            catch (Exception ex) { Log("Hata: " + ex.Message); failed.Add("?"); }
            finally { wiz.Post(delegate { wiz.Busy = false; wiz.Go(2); }); }
        }

        private static void DoUninstallCore()
        {
            // Clearing here means a rerun starts with an empty list.
            failed.Clear();

            Status("BelvaTor kapatılıyor…", 50);
            // Every process whose image lies in the install directory is ended, and only
            // successful kills are logged.
            foreach (ProcInfo pp in Win.OwnedProcesses(InstallDir))
                if (Win.Kill(pp.Pid))
                    Log("Kapatıldı: " + pp.Name);
            // This pause gives killed processes time to exit before their files are deleted.
            Thread.Sleep(1200);

            // Kısayollar
            Status("Kısayollar kaldırılıyor…", 150);
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string[] lnks = new string[]
            {
                Path.Combine(desk, "BelvaTor V9.lnk"), Path.Combine(desk, "BelvaTor.lnk"),
                Path.Combine(desk, "\u00A0.lnk"), Path.Combine(desk, "Alpemix - BelvaTor Destek.lnk")
            };
            // Each shortcut is deleted if it exists. Failures are ignored and are not added to
            // failed.
            foreach (string lnk in lnks)
                try
                {
                    if (File.Exists(lnk)) { File.Delete(lnk); Log("Silindi: " + lnk); }
                }
                catch { }
            // Both Start menu group folders under the user's Programs folder are removed
            // recursively if they exist, and failures are ignored.
            foreach (string grp in new string[] { "BelvaTor V9", "BelvaTor" })
            {
                string sg =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), grp);
                try
                {
                    if (Directory.Exists(sg)) { Directory.Delete(sg, true); Log("Başlat menüsü klasörü silindi."); }
                }
                catch { }
            }

            // Dosyalar — Data korunur
            Status("Program dosyaları siliniyor…", 250);
            // Top-level entries are collected first. Data, Yedekler, KURULUM_KULLANICISI.txt and
            // anything starting with Data_onceki_ or .Data_Aktarim are skipped, so they survive;
            // every other entry is deleted whole.
            List<string> entries = new List<string>();
            if (Directory.Exists(InstallDir))
                foreach (string e in Directory.GetFileSystemEntries(InstallDir))
                {
                    string name = Path.GetFileName(e);
                    if (!name.Equals("Data", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("Yedekler", StringComparison.OrdinalIgnoreCase)
                        && !name.Equals("KURULUM_KULLANICISI.txt", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("Data_onceki_", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith(".Data_Aktarim", StringComparison.OrdinalIgnoreCase))
                        entries.Add(e);
                }
            for (int i = 0; i < entries.Count; i++)
            {
                string ent = entries[i];
                string nm = Path.GetFileName(ent);
                if (RemoveWithRetry(ent))
                    Log("Silindi: " + nm);
                else
                {
                    failed.Add(ent);
                    Log("Silinemedi: " + nm);
                }
                // Progress moves from 250 to 950 in step with the entries done. With 4 entries it
                // is 250 + 700 * 1 / 4 = 425 after the first and 950 after the last, and integer
                // division truncates. When nothing matched the loop never runs, so there is no
                // division by zero.
                Status("Program dosyaları siliniyor…", 250 + 700 * (i + 1) / entries.Count);
            }

            // The false argument means a missing key raises no error, and any other failure is
            // swallowed.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); }
            catch { }
            Log("Windows program listesi kaydı kaldırıldı.");

            Status("Tamamlandı.", 1000);
            Thread.Sleep(500);
        }

        private static bool RemoveWithRetry(string p)
        {
            // Makes up to four attempts, waiting 700 ms after each failure, including the last one
            // before returning false. A path that no longer exists counts as success. A file's
            // attributes are reset first because File.Delete refuses read-only files.
            for (int i = 0; i < 4; i++)
                try
                {
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                    else if (File.Exists(p))
                    {
                        File.SetAttributes(p, FileAttributes.Normal);
                        File.Delete(p);
                    }
                    return true;
                }
                catch { Thread.Sleep(700); }
            return false;
        }

        private static void CleanupSelf()
        {
            if (!tempCopy) return; // yerinden çalıştı
            try
            {
                string self = Application.ExecutablePath;
                string cmd =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                // cmd waits about two seconds by pinging localhost so this process can exit and
                // free its file, then force-deletes the executable in a hidden window. If cmd
                // cannot be started, the copy stays in the temp folder.
                Process.Start(new ProcessStartInfo(cmd,
                    "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
        }
    }
}
