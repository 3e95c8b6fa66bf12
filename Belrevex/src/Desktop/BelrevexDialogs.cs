/*
 * Replaces the page's alert, confirm, prompt and beforeunload boxes with a borderless, DPI-scaled
 * Windows Forms dialog. Attach disables the built-in dialogs and handles ScriptDialogOpening by
 * taking a deferral and posting the work to the owner form's thread. Show builds the dialog, runs
 * it modally and reports whether OK was pressed, along with any prompt text. The handler calls
 * Accept only on OK, and every path completes the deferral, including when the owner is gone or
 * posting fails, so the page is never left waiting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Belrevex.Desktop
{
    // Replaces the browser's built-in alert/confirm/prompt/beforeunload boxes with dialogs
    // in the application's own style.
    internal static class BelrevexDialogs
    {
        /// <summary>
        /// Header background, OK button, text and border colors shared by every dialog.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(35, 31, 99);
        private static readonly Color Green = Color.FromArgb(18, 128, 92);
        private static readonly Color Ink = Color.FromArgb(21, 24, 41);
        private static readonly Color Line = Color.FromArgb(221, 225, 232);

        public static void Attach(CoreWebView2 core, Form owner)
        {
            // WebView2 raises ScriptDialogOpening only while default script dialogs are disabled,
            // so this line must come first.
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.ScriptDialogOpening += (s, e) =>
            {
                // Opening a modal window inside the event would block the WebView2 message pump.
                // Take a deferral, show the window later on the owner's thread, then complete it.
                var deferral = e.GetDeferral();
                // A closing or disposed owner cannot host a dialog, so the deferral completes
                // without Accept and the page takes its cancel path.
                if (owner.IsDisposed || owner.Disposing)
                {
                    deferral.Complete();
                    return;
                }
                try
                {
                    // BeginInvoke returns at once, so the event handler finishes. The lambda still
                    // reads e later, which the deferral keeps valid until Complete.
                    owner.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            string result;
                            if (Show(owner, e.Kind, e.Message, e.DefaultText, out result))
                            {
                                // Only prompts send text back; a null result becomes an empty
                                // string, so an accepted prompt never returns null.
                                if (e.Kind == CoreWebView2ScriptDialogKind.Prompt) e.ResultText = result ?? "";
                                // Skipping Accept is what delivers Cancel to the page.
                                e.Accept();
                            }
                        }
                        catch { }
                        finally
                        {
                            // Completing in finally releases the page even when Show throws.
                            try { deferral.Complete(); } catch { }
                        }
                    }));
                }
                catch
                {
                    // BeginInvoke throws when the owner's handle is gone; completing here keeps
                    // the page from waiting forever.
                    try { deferral.Complete(); } catch { }
                }
            };
        }

        // OK+Cancel for confirm/prompt/beforeunload, OK only for alert. Returns false when
        // the page must take the Cancel path (prompt returns null, confirm returns false).
        private static bool Show(Form owner, CoreWebView2ScriptDialogKind kind, string message, string defaultText, out string result)
        {
            result = null;
            // Only alerts lack a Cancel button; confirm, prompt and beforeunload all get both
            // buttons.
            bool cancellable = kind != CoreWebView2ScriptDialogKind.Alert;
            if (kind == CoreWebView2ScriptDialogKind.Beforeunload)
            {
                // The browser's beforeunload text is generic; make this one explicit.
                message = "Sayfadan çıkılsın mı? Kaydedilmemiş bilgiler kaybolabilir.";
            }
            using (var dlg = new Form())
            {
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = Color.White;
                dlg.Font = new Font("Segoe UI", 11F);
                // Laid out at 96 DPI and scaled with the screen's DPI.
                dlg.AutoScaleDimensions = new SizeF(96F, 96F);
                dlg.AutoScaleMode = AutoScaleMode.Dpi;
                dlg.KeyPreview = true;
                // Fixed client width in 96-DPI units. The X positions below are fixed offsets from
                // it, and each Y position adds up from the measured message height.
                int w = 460;

                var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Navy };
                var title = new Label {
                    Text = kind == CoreWebView2ScriptDialogKind.Alert ? "BelvaTor · Bilgi" : "BelvaTor · Onay",
                    ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
                    AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(18, 0, 0, 0)
                };
                header.Controls.Add(title);

                // Newlines become platform line breaks so the label shows them. MaximumSize wraps
                // long text to w - 44 = 416 pixels, leaving 22 on each side.
                var msg = new Label {
                    Text = (message ?? "").Replace("\n", Environment.NewLine), ForeColor = Ink,
                    AutoSize = true, MaximumSize = new Size(w - 44, 0), Location = new Point(22, 70)
                };
                dlg.Controls.Add(msg);
                dlg.Controls.Add(header);

                // The measured height sets y: a 40-pixel message gives y = 70 + 40 + 18 = 128,
                // where the prompt box or the buttons start.
                Size ms = msg.GetPreferredSize(new Size(w - 44, 0));
                int y = 70 + ms.Height + 18;
                TextBox box = null;
                if (kind == CoreWebView2ScriptDialogKind.Prompt)
                {
                    box = new TextBox { Text = defaultText ?? "", Location = new Point(22, y), Width = w - 44, BorderStyle = BorderStyle.FixedSingle };
                    dlg.Controls.Add(box);
                    // With a prompt, the buttons move down by the text box height plus 18.
                    y += box.Height + 18;
                }
                var ok = MakeButton("Tamam", Green, Color.White);
                ok.DialogResult = DialogResult.OK;
                Button cancel = null;
                if (cancellable)
                {
                    cancel = MakeButton("İptal", Color.FromArgb(238, 240, 244), Ink);
                    cancel.DialogResult = DialogResult.Cancel;
                    // Buttons are right-aligned: OK sits at 460 - 22 - 120 = 318 and Cancel 10
                    // pixels to its left at 188.
                    cancel.Location = new Point(w - 22 - 120 - 10 - 120, y);
                    dlg.Controls.Add(cancel);
                    dlg.CancelButton = cancel;
                }
                else dlg.CancelButton = ok;
                ok.Location = new Point(w - 22 - 120, y);
                dlg.Controls.Add(ok);
                dlg.AcceptButton = ok;
                // The height leaves 46 pixels for the buttons and a 20-pixel bottom margin.
                dlg.ClientSize = new Size(w, y + 46 + 20);
                dlg.Paint += (s, e) =>
                {
                    // FormBorderStyle.None removes the frame, so a one-pixel border is drawn along
                    // the client edge.
                    using (var pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, dlg.ClientSize.Width - 1, dlg.ClientSize.Height - 1);
                };
                // Focus is set once the window is shown; prompt text is preselected, so typing
                // replaces the default.
                dlg.Shown += (s, e) => { if (box != null) { box.Focus(); box.SelectAll(); } else ok.Focus(); };

                // Any close other than OK, such as Cancel or Escape when Cancel exists, returns
                // false and leaves result null.
                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                if (box != null) result = box.Text;
                return true;
            }
        }

        /// <summary>
        /// Flat, borderless 120 by 46 buttons; the size matches the offsets Show uses to place
        /// them.
        /// </summary>
        private static Button MakeButton(string text, Color back, Color fore)
        {
            return new Button
            {
                Text = text, Size = new Size(120, 46), FlatStyle = FlatStyle.Flat,
                BackColor = back, ForeColor = fore,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
                FlatAppearance = { BorderSize = 0 }
            };
        }
    }
}
