/*
 * Builds a fixed-size wizard window whose pages are groups of ordinary controls placed on the
 * form, all hidden until Go shows the ones of the current page. Callers create pages with NewPage
 * and fill them through Label, Check, Button, Memo, Edit and Progress using 96 DPI coordinates
 * that S scales, then call RunWizard, which shows page 0 and runs the message loop. Navigation is
 * left to the caller: Next and Back only report the current index through OnNext and OnBack, and
 * the caller picks the page to Go to. Every way of closing passes through TryClose, which Busy and
 * OnCancel can block. The side panel, header banner and button bar are painted in OnPaint rather
 * than built from controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Belrevex.Tools
{
    /// <summary>
    /// Sihirbaz iskeleti. Sayfalar bu iskeletin üstüne eklenir:
    /// gövde + buton satırı çift tamponlu boyanır. Form istemci alanı 96 DPI'da 520x390.
    /// </summary>
    public sealed class Wizard : Form
    {
        // İstemci alanı boyutu (96 DPI).
        private const int ClientW = 520;
        private const int ClientH = 390;
        /// <summary>
        /// Top of the button bar; the buttons sit at 350 with height 26, so they end at 376, inside
        /// the 390 client height.
        /// </summary>
        private const int BarTop = 336;
        private const int HeaderH = 62;     // yan şeritsiz sayfalarda üst şerit
        private const int SidebarW = 172;   // yan şerit genişliği

        static readonly Color ColBar = Color.FromArgb(243, 244, 246);
        static readonly Color ColLine = Color.FromArgb(214, 218, 224);
        static readonly Color ColNavy = Color.FromArgb(35, 31, 99);
        static readonly Color ColOrange = Color.FromArgb(232, 80, 34);
        static readonly Color ColText = Color.FromArgb(28, 30, 40);
        static readonly Color ColGrey = Color.FromArgb(110, 114, 124);
        static readonly Color ColSide = Color.FromArgb(205, 208, 235);

        /// <summary>
        /// OnPaint reads these fields, so a change made after the window is shown appears only
        /// after the next repaint.
        /// </summary>
        public string Footer = "";       // alt şerit (yayıncı imzası)
        public string SideTitle = "";    // yan şerit başlığı
        public string SideLines = "";    // yan şerit satırları

        /// <summary>
        /// A page's position in this list is the index used by Go, Current and the navigation
        /// callbacks.
        /// </summary>
        public readonly System.Collections.Generic.List<WizardPage> Pages = new System.Collections.Generic.List<WizardPage>();

        readonly Button btnBack;
        readonly Button btnNext;
        readonly Button btnCancel;
        readonly Font fNormal;
        readonly Font fBold;
        readonly Font fTitle;
        readonly Font fSide;
        readonly Font fSmall;
        readonly float dpi;
        Image logo;
        /// <summary>
        /// -1 means no page has been shown yet; OnPaint then draws only the bar and footer.
        /// </summary>
        int cur = -1;
        /// <summary>
        /// Set only by CloseNow; OnFormClosing lets a close through only while this is true.
        /// </summary>
        bool closing;

        /// <summary>
        /// These receive the current page index and must call Go themselves for the page to change.
        /// </summary>
        public System.Action<int> OnNext;
        public System.Action<int> OnBack;
        /// <summary>
        /// Returning true allows the close; when this is null, closing needs no confirmation.
        /// </summary>
        public System.Func<int, bool> OnCancel;
        /// <summary>
        /// While true, TryClose ignores Cancel, Escape and the frame's close box.
        /// </summary>
        public bool Busy;

        public Wizard(string caption, byte[] logoPng)
        {
            // The DPI is never taken below 96, so S never shrinks the design sizes.
            using (var g = CreateGraphics()) dpi = Math.Max(96f, g.DpiY);
            // AutoScaleMode=None: kontrol konumları/ebatları S() ile DPI'a oransal.
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Set to None so WinForms does not scale again on top of the scaling already done by
            // S.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(ClientW), S(ClientH));
            BackColor = Color.White;
            DoubleBuffered = true;
            fNormal = new Font("Segoe UI", 9f);
            fBold = new Font("Segoe UI", 9f, FontStyle.Bold);
            fTitle = new Font("Segoe UI", 13f, FontStyle.Bold);
            fSide = new Font("Segoe UI", 16f, FontStyle.Bold);
            fSmall = new Font("Segoe UI", 8f);
            Font = fNormal;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            if (logoPng != null && logoPng.Length > 0)
                try { logo = Image.FromStream(new System.IO.MemoryStream(logoPng)); } catch { }
            // At 144 DPI these buttons land at y = S(350) = 525 with height 39.
            int by = 350;   // buton konumları istemci-alanı koordinatı sabit (S() layout); buton yüksekliği S(26)
            btnBack = MakeButton("< Geri", 230, by);
            btnNext = MakeButton("İleri >", 316, by);
            btnCancel = MakeButton("İptal", 414, by);
            btnNext.Click += (s, e) => { if (btnNext.Enabled && btnNext.Visible && OnNext != null) OnNext(cur); };
            btnBack.Click += (s, e) => { if (btnBack.Enabled && btnBack.Visible && OnBack != null) OnBack(cur); };
            btnCancel.Click += (s, e) => TryClose();
            AcceptButton = btnNext;
            // The form sees Escape before the focused control does.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; TryClose(); } };
            // Reading Handle creates the window now; without a handle, BeginInvoke in Post would
            // throw before the form is shown.
            var h = Handle; // pencere tutamacı hemen oluşturulur: ilerleme mesajları arka plan iş parçacığından gelebilmeli
        }

        /// <summary>96 DPI'a göre verilen değeri geçerli DPI'a ölçekler.</summary>
        public int S(int v) { return (int)Math.Round((double)(v * dpi / 96f)); }

        private Button MakeButton(string text, int x, int y)
        {
            // These buttons belong to no page, so Go never hides them.
            var b = new Button { Text = text, Location = new Point(S(x), S(y)), Size = new Size(S(86), S(26)), Font = fNormal, UseVisualStyleBackColor = true };
            Controls.Add(b);
            return b;
        }

        // ---- sayfa / bileşen kurucuları ----

        public WizardPage NewPage(bool sidebar, string title, string subtitle)
        {
            var p = new WizardPage { Sidebar = sidebar, Title = title, Subtitle = subtitle };
            Pages.Add(p);
            return p;
        }

        /// <summary>Sayfanın içerik alanını (96 DPI koordinatlarıyla) verir:
        /// yan şeritli sayfada sağ taraf, diğerlerinde başlık şeridinin altı.</summary>
        public void Origin(WizardPage p, out int x, out int y, out int w, out int h)
        {
            // Sidebar content starts 22 units right of the 172-wide strip and ends at 500 by 322;
            // header pages start 16 below the 62-high banner. Both end at 322, above the bar at
            // 336. The values are unscaled and go straight into the builders.
            if (p.Sidebar) { x = 194; y = 20; w = 306; h = 302; return; }
            x = 28; y = 78; w = 464; h = 244;
        }

        /// <summary>
        /// Controls start hidden and are shown only by Go; with a null page the control belongs to
        /// no page and stays hidden unless the caller shows it.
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
            // Size 1 is bold, 2 the 13 pt title, 3 the 8 pt small font; any other value is the
            // normal font.
            Font f = size == 1 ? fBold : (size == 2 ? fTitle : (size == 3 ? fSmall : fNormal));
            // With UseMnemonic off, an ampersand shows literally instead of underlining a letter.
            return Add(p, new Label { Text = text, Font = f, BackColor = Color.White, ForeColor = ColText, UseMnemonic = false, AutoSize = false }, x, y, w, h);
        }

        public CheckBox Check(WizardPage p, int x, int y, int w, int h, string text, bool on)
        {
            return Add(p, new CheckBox { Text = text, Checked = on, Font = fNormal, BackColor = Color.White, UseMnemonic = false }, x, y, w, h);
        }

        public Button Button(WizardPage p, int x, int y, int w, int h, string text, Action onClick)
        {
            var b = Add(p, new Button { Text = text, Font = fNormal, UseVisualStyleBackColor = true }, x, y, w, h);
            b.Click += (s, e) => { if (onClick != null) onClick(); };
            return b;
        }

        public TextBox Memo(WizardPage p, int x, int y, int w, int h, string text)
        {
            return Add(p, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text, Font = fNormal, BackColor = Color.White, WordWrap = true }, x, y, w, h);
        }

        public TextBox Edit(WizardPage p, int x, int y, int w, int h, string text)
        {
            return Add(p, new TextBox { ReadOnly = true, Text = text, Font = fNormal, BackColor = Color.White }, x, y, w, h);
        }

        public ProgressBar Progress(WizardPage p, int x, int y, int w, int h)
        {
            // The range is per mille, so 1000 means complete.
            return Add(p, new ProgressBar { Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous }, x, y, w, h);
        }

        // ---- ortak yardımcılar ----

        public static void SetProgress(ProgressBar b, int permille)
        {
            // Clamped because a Value outside Minimum..Maximum throws; 1250 becomes 1000 and -5
            // becomes 0.
            b.Value = Math.Max(0, Math.Min(1000, permille));
        }

        public static void AppendText(TextBox t, string line)
        {
            // Moving the caret to the end and scrolling keeps the newest line visible; from a
            // background thread this must go through Post.
            t.AppendText(line + "\r\n");
            t.SelectionStart = t.TextLength;
            t.ScrollToCaret();
        }

        // ---- gezinti ----

        public Button BackButton { get { return btnBack; } }
        public Button NextButton { get { return btnNext; } }
        public Button CancelBtn { get { return btnCancel; } }
        public int Current { get { return cur; } }

        /// <summary>
        /// A null or empty label hides that button; any other text shows it and re-enables it even
        /// if it was disabled before.
        /// </summary>
        public void SetButtons(string back, string next, string cancel)
        {
            Set(btnBack, back);
            Set(btnNext, next);
            Set(btnCancel, cancel);
        }

        private static void Set(Button b, string t)
        {
            if (String.IsNullOrEmpty(t)) { b.Visible = false; return; }
            b.Text = t; b.Visible = true; b.Enabled = true;
        }

        public void Go(int i)
        {
            // The range check covers the first call, when cur is still -1.
            if (cur >= 0 && cur < Pages.Count) foreach (Control c in Pages[cur].Ctrls) c.Visible = false;
            cur = i;
            foreach (Control c in Pages[i].Ctrls) c.Visible = true;
            // The banner or sidebar depends on the current page, so the form must repaint.
            Invalidate();
            // OnEnter runs after the page's controls are visible, and before focus moves to Next,
            // so Enter then advances.
            if (Pages[i].OnEnter != null) Pages[i].OnEnter();
            if (btnNext.Visible && btnNext.Enabled) btnNext.Focus();
        }

        public void Post(Action a)
        {
            // BeginInvoke queues the action on the UI thread and returns at once; if the window is
            // disposed between the check and the call, the action is dropped.
            if (IsDisposed) return;
            try { BeginInvoke(a); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Skips OnCancel and Busy entirely.
        /// </summary>
        public void CloseNow() { closing = true; Close(); }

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
            if (closing || Busy) return;
            if (OnCancel == null || OnCancel(cur)) CloseNow();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!closing)
            {
                e.Cancel = true;
                // A system shutdown or a close from Task Manager is let through without asking;
                // any other close is cancelled and routed to TryClose, which calls CloseNow if
                // allowed, re-entering here with closing set.
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) { e.Cancel = false; return; }
                TryClose();
                return;
            }
            base.OnFormClosing(e);
        }

        public void RunWizard()
        {
            // Shows the first page before the loop starts, so at least one page must exist.
            Go(0);
            Shown += (s, e) => Activate();
            Application.Run(this);
        }

        // ---- çizim (çift tamponlu = titremesiz) ----

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int CW = S(ClientW), CH = S(ClientH), bt = S(BarTop);
            g.Clear(Color.White);
            // Buton şeridi zemini ve üstündeki ayırıcı çizgi
            using (var bb = new SolidBrush(ColBar)) g.FillRectangle(bb, 0, bt, CW, CH - bt);
            // A one-pixel separator, not scaled, along the top of the bar.
            using (var lb = new SolidBrush(ColLine)) g.FillRectangle(lb, 0, bt, CW, 1);
            // Alt şerit: silik yayıncı imzası
            TextRenderer.DrawText(g, Footer, fSmall, new Rectangle(S(16), bt, S(224), CH - bt), ColGrey, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            if (cur < 0) return;
            var p = Pages[cur];
            if (p.Sidebar)
            {
                // Sol şerit: logo + turuncu çizgi + lacivert başlık alanı.
                int SW = S(SidebarW), hh = S(178);
                if (logo != null) DrawLogo(g, new Rectangle((SW - S(116)) / 2, S(28), S(116), S(122)));
                using (var ob = new SolidBrush(ColOrange)) g.FillRectangle(ob, 0, hh, SW, S(4));
                // At 96 DPI the navy area runs from 182 down to the bar at 336, 154 units high.
                using (var nb = new SolidBrush(ColNavy)) g.FillRectangle(nb, 0, hh + S(4), SW, bt - hh - S(4));
                TextRenderer.DrawText(g, SideTitle, fSide, new Rectangle(S(16), hh + S(20), SW - S(26), S(32)), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // This text box starts at 232 and is 336 - 178 - 62 = 96 high at 96 DPI, ending at
                // 328.
                TextRenderer.DrawText(g, SideLines, fNormal, new Rectangle(S(16), hh + S(54), SW - S(26), bt - hh - S(HeaderH)), ColSide, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                using (var lb = new SolidBrush(ColLine)) g.FillRectangle(lb, SW, 0, 1, bt);
            }
            else
            {
                // Başlık şeridi: sayfa başlığı + altyazı + sağ üstte küçük logo
                TextRenderer.DrawText(g, p.Title, fBold, new Rectangle(S(20), S(13), CW - S(100), S(19)), ColText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, p.Subtitle, fNormal, new Rectangle(S(34), S(33), CW - S(114), S(23)), ColGrey, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // The small logo sits 16 units in from the right edge: at 96 DPI its box spans x
                // 462 to 504.
                if (logo != null) DrawLogo(g, new Rectangle(CW - S(16) - S(42), S(9), S(42), S(44)));
                // Başlık şeridinin alt sınırı: kısa turuncu sekme + açık gri çizgi
                using (var ob = new SolidBrush(ColOrange)) g.FillRectangle(ob, 0, S(HeaderH) - S(2), S(64), S(2));
                using (var lb = new SolidBrush(ColLine)) g.FillRectangle(lb, S(64), S(HeaderH) - 1, CW - S(64), 1);
            }
        }

        private void DrawLogo(Graphics g, Rectangle box)
        {
            // The smaller of the two ratios keeps the aspect ratio. A 200x100 logo in a 116x122
            // box gives k = 0.58, so it is drawn at 116x58, offset 29 down to centre it. Smaller
            // logos are enlarged the same way.
            float k = Math.Min((float)box.Width / logo.Width, (float)box.Height / logo.Height);
            int w = (int)(logo.Width * k), hgt = (int)(logo.Height * k);
            g.DrawImage(logo, box.X + (box.Width - w) / 2, box.Y + (box.Height - hgt) / 2, w, hgt);
        }
    }
}
