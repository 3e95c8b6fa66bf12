/*
 * Receipt text and printer helpers. The classic sale receipt is built as text rows sized to the
 * receipt width, each row tagged with the field it shows; ResolveRows76 then applies the receipt
 * font settings. SendReceipt prints rows through Windows (OsPrintRows76) or as raw ESC/POS bytes
 * (K18EscPosBytes), the same two ways SendTextReceipt prints plain lines. RawSend hands bytes to
 * the Windows spooler unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Installed printer names, or TestPrinters when set, with the Windows default flagged.
        /// </summary>
        JObj GetPrinters()
        {
            List<string> names = TestPrinters != null ? new List<string>(TestPrinters) : InstalledPrinters37();
            string def = "";
            try { var ps = new System.Drawing.Printing.PrinterSettings(); if (ps.IsValid) def = ps.PrinterName; } catch { }
            return U.O("printers", new JArr(names.Select(n => (object)U.O("name", n, "default", n == def))), "selected", Settings.Str("printerName"));
        }

        /// <summary>
        /// The receipt printer from settings, else the Windows default printer. While an extra
        /// till's jobs are captured the name is empty, so CapturePrint37 takes the job.
        /// </summary>
        string SelectedPrinter()
        {
            if (_printCapture37 != null) return "";
            string p = Settings.Str("printerName").Trim();
            if (p.Length > 0) return p;
            foreach (JObj o in GetPrinters().Arr("printers").Objs()) if (o.Bool("default")) return o.Str("name");
            throw new UserError("Fiş yazıcısı seçilmemiş. Ayarlar → Cihazlar → Yazıcı bölümünden yazıcı seçin.");
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class RawDocInfo { public string Name; public string Output; public string DataType; }
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool StartDocPrinter(IntPtr handle, int level, [In, MarshalAs(UnmanagedType.LPStruct)] RawDocInfo doc);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

        /// <summary>
        /// Sends bytes to the printer as a RAW spooler job. Captured jobs and TestRawSink take the
        /// bytes instead.
        /// </summary>
        void RawSend(string printer, byte[] data, string doc)
        {
            if (CapturePrint37(printer, U.O("kind", "raw", "bytes", Convert.ToBase64String(data), "doc", doc))) return;
            if (TestRawSink != null) { TestRawSink(printer, data, doc); return; }
            if (string.IsNullOrWhiteSpace(printer)) throw new UserError("Yazıcı seçilmemiş.");
            IntPtr h = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                if (!OpenPrinter(printer, out h, IntPtr.Zero)) throw new UserError("Yazıcı açılamadı: " + printer);
                if (!StartDocPrinter(h, 1, new RawDocInfo { Name = doc, DataType = "RAW" })) throw new UserError("Yazıcı işi başlatılamadı: " + printer);
                StartPagePrinter(h);
                buf = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, buf, data.Length);
                int written;
                bool ok = WritePrinter(h, buf, data.Length, out written);
                EndPagePrinter(h); EndDocPrinter(h);
                if (!ok || written != data.Length) throw new UserError("Yazıcıya gönderilemedi: " + printer);
            }
            catch (Exception ex) when (!(ex is UserError)) { throw new UserError("Yazıcıya gönderilemedi: " + ex.Message); }
            finally { if (buf != IntPtr.Zero) Marshal.FreeCoTaskMem(buf); if (h != IntPtr.Zero) ClosePrinter(h); }
        }

        /// <summary>
        /// Prints receipt rows the way SendTextReceipt prints lines: through Windows with the copy
        /// count, or as raw bytes once per copy with the drawer kick in the first copy.
        /// </summary>
        public void SendReceipt(BelrevexReceiptRow76[] rows, string doc, bool drawer)
        {
            rows = ResolveRows76(rows);
            string printer = SelectedPrinter(); short copies = (short)Math.Max(1, U.I(SettingText("receiptCopies", "1")));
            if (SettingText("receiptPrintMethod", "windows") == "windows")
            {
                if (TestReceiptSink != null) TestReceiptSink(printer, rows, doc);
                else OsPrintRows76(printer, rows, doc, U.I(SettingText("paperWidth", "80")), (float)U.D(SettingText("receiptMargin", "3")), (float)U.D(SettingText("receiptLineSpacing", "1.2")), copies);
                if (drawer) RawSend(printer, new byte[] { 27, 112, 0, 25, 250 }, "BelvaTor Çekmece");
            }
            else for (int i = 0; i < copies; i++) RawSend(printer, K18EscPosBytes(rows, drawer && i == 0), doc);
        }

        byte[] ConvertReceiptBytes(string[] lines, bool openDrawer)
        {
            var rows = new BelrevexReceiptRows76();
            foreach (string l in lines) rows.Add(l);
            return K18EscPosBytes(rows.ToArray(), openDrawer);
        }

        /// <summary>
        /// Applies the receipt font settings to every row. The rows are edited in place and
        /// returned.
        /// </summary>
        BelrevexReceiptRow76[] ResolveRows76(BelrevexReceiptRow76[] rows)
        {
            string font = ReceiptFont54();
            float size = (float)U.D(SettingText("receiptFontSize", "9"));
            if (U.Bad(size) || size <= 0) size = 9;
            bool bold = SettingBool("receiptBold", true), italic = SettingBool("receiptItalic", false), underline = SettingBool("receiptUnderline", false);
            foreach (var r in rows)
            {
                r.FontFamily = font; r.FontSize = size; r.Bold = bold; r.Italic = italic; r.Underline = underline;
            }
            return rows;
        }

        BelrevexReceiptRow76[] TestReceipt() { return SaleReceipt(F34SampleSale()); }

        /// <summary>
        /// The classic sale receipt: header, sale details, items, totals with VAT, payment, footer,
        /// the optional QR block and the legal text.
        /// </summary>
        BelrevexReceiptRow76[] SaleReceipt(JObj sale)
        {
            int w = ReceiptColumns();
            string divider = Rep(ReceiptLineChar(), w);
            var r = new BelrevexReceiptRows76();
            var s = Settings;
            r.Field = "businessName"; AddCentered(r, s.Str("businessName").ToUpper(U.Tr), w);
            if (SettingBool("receiptShowBranch", true) && s.Str("branchName").Trim().Length > 0) { r.Field = "branch"; AddCentered(r, s.Str("branchName"), w); }
            if (SettingBool("receiptShowAddress", true) && s.Str("address").Trim().Length > 0) { r.Field = "address"; AddCentered(r, s.Str("address"), w); }
            if (SettingBool("receiptShowPhone", true) && s.Str("phone").Trim().Length > 0) { r.Field = "phone"; AddCentered(r, "Tel: " + s.Str("phone"), w); }
            if (SettingBool("receiptShowTax", true) && (s.Str("taxOffice") + s.Str("taxNumber")).Trim().Length > 0) { r.Field = "tax"; AddCentered(r, (s.Str("taxOffice") + " V.D. " + s.Str("taxNumber")).Trim(), w); }
            if (SettingText("receiptTopText", "").Trim().Length > 0) { r.Field = "topText"; AddCentered(r, SettingText("receiptTopText", ""), w); }
            r.Field = "divider"; r.Add(divider);
            DateTime d = U.ParseDate(sale["date"], DateTime.Now);
            r.Field = "date"; AddPair(r, "TARİH", d.ToString("dd.MM.yyyy HH:mm", U.Inv), w);
            r.Field = "receiptNo"; AddPair(r, "FİŞ NO", sale.Str("receiptNo"), w);
            if (sale.Str("cashierName").Length > 0) { r.Field = "cashier"; foreach (var l in WrapReceiptText("KASİYER: " + sale.Str("cashierName"), w)) r.Add(l); }
            if (sale.Str("customerName").Length > 0) { r.Field = "customer"; foreach (var l in WrapReceiptText("MÜŞTERİ: " + sale.Str("customerName"), w)) r.Add(l); }
            r.Field = "divider"; r.Add(divider);
            foreach (JObj it in (sale.Arr("items") ?? new JArr()).Objs())
            {
                r.Field = "itemName"; foreach (var l in WrapReceiptText(it.Str("name"), w)) r.Add(l);
                r.Field = "itemDetail"; AddPair(r, Tf("{0:0.###} {1} x {2:0.00}", it.Num("qty"), it.Str("unit"), it.Num("unitPrice")), Tf("{0:0.00} TL", it.Num("total")), w);
            }
            r.Field = "divider"; r.Add(divider);
            double disc = sale.Num("discountAmount") + sale.Num("campaignDiscount") + sale.Num("pointsDiscount");
            if (disc > 0)
            {
                r.Field = "subtotal"; AddPair(r, "ARA TOPLAM", Tf("{0:0.00} TL", sale.Num("subtotal")), w);
                r.Field = "discount"; AddPair(r, "İNDİRİM", Tf("-{0:0.00} TL", disc), w);
            }
            r.Field = "total"; AddPair(r, "TOPLAM", Tf("{0:0.00} TL", sale.Num("total")), w);
            r.Field = "vat";
            foreach (JObj g in SaleVat36(sale).Objs().Where(x => x.Num("rate") > 0)) AddPair(r, Tf("KDV %{0:0.##}", g.Num("rate")), Tf("{0:0.00} TL", g.Num("vat")), w);
            r.Field = "payment"; AddPair(r, "ÖDEME", sale.Str("payment"), w);
            if (sale.Str("payment") == "Karma") { AddPair(r, "  Nakit", Tf("{0:0.00} TL", sale.Num("mixedCash")), w); AddPair(r, "  Kart", Tf("{0:0.00} TL", sale.Num("mixedCard")), w); }
            if (SettingBool("receiptShowCashDetail", true) && sale.Num("received") > 0)
            {
                r.Field = "cashDetail"; AddPair(r, "ALINAN", Tf("{0:0.00} TL", sale.Num("received")), w);
                AddPair(r, "PARA ÜSTÜ", Tf("{0:0.00} TL", sale.Num("change")), w);
            }
            if (SettingBool("receiptShowFooter", true) && s.Str("receiptFooter").Trim().Length > 0) { r.Field = "divider"; r.Add(divider); r.Field = "footer"; AddCentered(r, s.Str("receiptFooter"), w); }
            K18AddQr(r, sale, w);
            r.Field = "legal"; AddCentered(r, LegalReceiptText, w);
            return r.ToArray();
        }

        /// <summary>
        /// Characters per line: 32 on 58 mm paper, 42 on any other width.
        /// </summary>
        int ReceiptColumns() { return U.I(SettingText("paperWidth", "80")) == 58 ? 32 : 42; }

        /// <summary>
        /// The receipt font from settings when it is one of ReceiptFonts, else Arial.
        /// </summary>
        string ReceiptFont54()
        {
            string f = SettingText("receiptFontFamily", "Arial");
            return U.In(f, ReceiptFonts) ? f : "Arial";
        }

        /// <summary>
        /// The divider character from receiptLineStyle; a blank setting gives "-".
        /// </summary>
        string ReceiptLineChar()
        {
            string c = SettingText("receiptLineStyle", "-").Trim();
            return c.Length > 0 ? c.Substring(0, 1) : "-";
        }

        /// <summary>
        /// Repeats s until the text is exactly n characters long.
        /// </summary>
        static string Rep(string s, int n)
        {
            if (string.IsNullOrEmpty(s) || n <= 0) return "";
            var b = new StringBuilder(n + s.Length);
            while (b.Length < n) b.Append(s);
            return b.ToString(0, n);
        }

        static void AddCentered(BelrevexReceiptRows76 rows, string text, int width)
        {
            foreach (var l in WrapReceiptText(text, width)) rows.Add(CenterLine(l, width));
        }

        static void AddPair(BelrevexReceiptRows76 rows, string left, string right, int width)
        {
            rows.AddPair(left, right, PairLine(left, right, width));
        }

        /// <summary>
        /// Word-wraps text to width columns. Words longer than a line are cut, line breaks in the
        /// text are kept, and an empty text gives one empty line.
        /// </summary>
        static string[] WrapReceiptText(string text, int width)
        {
            width = Math.Max(1, width);
            var lines = new List<string>();
            foreach (string para in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word0 in para.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string word = word0;
                    while (word.Length > width)
                    {
                        if (line.Length > 0) { lines.Add(line); line = ""; }
                        lines.Add(word.Substring(0, width)); word = word.Substring(width);
                    }
                    if (word.Length == 0) continue;
                    if (line.Length == 0) line = word;
                    else if (line.Length + 1 + word.Length <= width) line += " " + word;
                    else { lines.Add(line); line = word; }
                }
                lines.Add(line);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Left text and right text on one line, the right one flush right. A left text that does
        /// not fit is cut so the right text stays whole.
        /// </summary>
        static string PairLine(string left, string right, int width)
        {
            left = left ?? ""; right = right ?? "";
            int room = Math.Max(1, width - right.Length - 1);
            if (left.Length > room) left = left.Substring(0, room);
            return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
        }

        static string CenterLine(string text, int width)
        {
            text = (text ?? "").Trim();
            if (text.Length >= width) return text;
            return new string(' ', (width - text.Length) / 2) + text;
        }
    }
}
