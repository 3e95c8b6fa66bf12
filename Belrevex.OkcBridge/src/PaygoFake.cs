/*
 * Simulates the device side of the register protocol in memory. Call dispatches on the method
 * name, reads the scenario from the mode file on every call, and appends notable calls to
 * log.jsonl. The fields carry one session's state across calls: open and the sale/admin flags gate
 * later calls, while doc, total and paid follow the current receipt from OpenDocument through
 * batch items and payments to CloseDocument. A connection must be opened before pairing or
 * pinging, or those calls return -6.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Belrevex.OkcBridge
{
    // ---------------------------------------------------------------
    // Yerel sahte cihaz. 0062 protokolünün cihaz tarafını taklit eder;
    // davranış, dizindeki "mode" dosyasından okunur, her çağrı
    // log.jsonl dosyasına yazılır.
    //
    // Modlar: ok | noport | com5 | pairfail | leftover | admin |
    //         vatadmin | vat10only | deplist | nopaper | decline |
    //         timeout-pay | noreply-pay
    // ---------------------------------------------------------------
    public sealed class PaygoFake : IPaygoApi
    {
        /// <summary>
        /// Holds the mode file and the log; it is created in the constructor so Log can append
        /// without checking.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// CashierLogin sets both flags, and ChangeEcrMode sets at most one of them; Ping and
        /// GetVatRates check them in the admin and vatadmin scenarios.
        /// </summary>
        private bool saleMode;
        private bool adminMode;
        /// <summary>
        /// Running receipt total in the same integer units as item prices: reset by OpenDocument,
        /// raised by A2 items and lowered by A4 lines.
        /// </summary>
        private long total;
        /// <summary>
        /// Sum of payments accepted since the last OpenDocument.
        /// </summary>
        private long paid;
        private bool open;
        private bool paired;
        /// <summary>
        /// Pre-incremented on each OpenDocument, so the first receipt reports 0042.
        /// </summary>
        private int receipt = 41;
        private int z = 7;
        /// <summary>
        /// Echoed as TranStatus in every Rsp: 1 after close, 3 while a receipt is open, 4 once
        /// payments cover the total, and 2 after an AA transaction.
        /// </summary>
        private int doc = PaygoCodes.DocClosed;

        public PaygoFake(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
        }

        private string Mode
        {
            // Read fresh on every access, so editing the file switches scenarios without a
            // restart; a missing or unreadable file means "ok", and Trim drops a trailing newline.
            get { try { return File.ReadAllText(Path.Combine(dir, "mode")).Trim(); } catch { return "ok"; } }
        }

        /// <summary>
        /// Writes one JSON object per line, with keys f and a.
        /// </summary>
        private void Log(string f, string a)
        {
            File.AppendAllText(Path.Combine(dir, "log.jsonl"),
                MiniJson.Write(MiniJson.O("f", f, "a", a)) + "\n");
        }

        /// <summary>
        /// Returns a positional argument as an invariant-culture string, or "" when the index is
        /// out of range or the value is null, so comparisons never throw.
        /// </summary>
        private static string A(object[] a, int i) =>
            i < a.Length && a[i] != null ? Convert.ToString(a[i], CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Looks up a field in the dictionary passed as the first argument; any other shape or a
        /// missing key gives "".
        /// </summary>
        private static string F(object[] a, string k)
        {
            if (a.Length > 0 && a[0] is Dictionary<string, string> d && d.TryGetValue(k, out var v))
                return v;
            return "";
        }

        /// <summary>
        /// Builds the base response and then adds key/value pairs; an odd trailing key is ignored.
        /// For example, Rsp(0, "ZNum", "0007") with doc 1 gives InternalErrNum 0, TranStatus 1,
        /// ZNum 0007.
        /// </summary>
        private Dictionary<string, string> Rsp(int err, params string[] kv)
        {
            var r = new Dictionary<string, string> { ["InternalErrNum"] = err.ToString(), ["TranStatus"] = doc.ToString() };
            for (int i = 0; i + 1 < kv.Length; i += 2) r[kv[i]] = kv[i + 1];
            return r;
        }

        /// <summary>
        /// Returns the protocol return code and always assigns rsp, which starts as a plain success
        /// response.
        /// </summary>
        public int Call(string m, object[] a, out Dictionary<string, string> rsp)
        {
            var mode = Mode;
            rsp = Rsp(PaygoCodes.Ok);

            // Configuration calls are only logged; Substring(6) strips the "paygo_" prefix,
            // leaving for example "SetLogStatus".
            if (m == "paygo_SetLogStatus" || m == "paygo_SetDeviceInfo" || m == "paygo_SetCommunicateConfig")
            {
                Log(m.Substring(6), string.Join("|", a.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))));
                return 0;
            }
            if (m == "paygo_CloseComm") { open = false; Log("close", ""); return 0; }

            if (m == "paygo_OpenSerialPortAndGMP3Echo_ToDevice")
            {
                Log("open", "com|" + A(a, 0));
                // noport fails every serial open; com5 fails unless the first argument is exactly
                // "COM5".
                if (mode == "noport" || (mode == "com5" && A(a, 0) != "COM5"))
                    return -8; // bağlantı yok
                open = true; rsp = Rsp(PaygoCodes.Ok);
                return 0;
            }
            if (m == "paygo_OpenCommEx_ToDevice")
            {
                Log("openex", $"{A(a, 0)}|{A(a, 1)}"); open = true; return 0;
            }
            if (m == "paygo_OpenTcpIpAndGMP3Echo_ToDevice")
            {
                Log("open", $"tcp|{A(a, 1)}|{A(a, 2)}"); open = true; return 0;
            }
            if (m == "paygo_GMP3Pair_ToDevice")
            {
                if (!open) return -6;
                if (mode == "pairfail")
                {
                    // Failed pairing still returns 0 and reports only ErrRespCode 61, while
                    // success returns 1.
                    rsp = new Dictionary<string, string> { ["InternalErrNum"] = "", ["groupDF6F.ErrRespCode"] = "61" };
                    return 0;
                }
                paired = true; Log("pair", "");
                rsp = new Dictionary<string, string>
                {
                    ["InternalErrNum"] = "",
                    ["groupDF6F.ErrRespCode"] = "00",
                    ["groupDF41.EcrSerial"] = "PG0012345678"
                };
                return 1;
            }
            if (m == "paygo_GMP3Echo_ToDevice")
            {
                Log("echo", "");
                rsp = new Dictionary<string, string>
                {
                    ["InternalErrNum"] = "",
                    ["groupDF6F.ErrRespCode"] = "00",
                    ["groupDF41.EcrSerial"] = "PG0012345678"
                };
                // In pairfail, echo also reports 61 even while the port is open.
                if (mode == "pairfail") rsp["groupDF6F.ErrRespCode"] = "61";
                return open ? 0 : -6;
            }
            if (m == "paygo_Ping_ToDevice")
            {
                if (!open) return -6;
                // Fires only while idle (doc 1): it fakes an open receipt with 1000 unpaid, which
                // CloseDocument refuses until an AA transaction clears it.
                if (mode == "leftover" && doc == PaygoCodes.DocClosed) { doc = PaygoCodes.DocOpened; total = 1000; paid = 0; } // kesilmemiş fiş
                // Until login or ChangeEcrMode "02" sets saleMode, ping fails with return 61 and
                // error 4.
                if (mode == "admin" && !saleMode) { rsp = Rsp(PaygoCodes.InAdminMode); return 61; } // ECR modu
                rsp = Rsp(PaygoCodes.Ok, "FiscalId", "PG0012345678", "ZNum", z.ToString("0000"),
                             "ReceiptNum", receipt.ToString("0000"));
                return 0;
            }
            if (m == "paygo_CashierLogin_ToDevice")
            {
                Log("login", $"{A(a, 0)}|{A(a, 1)}");
                // Password 1234 works for any cashier, and 0000 works only for cashier 00; a wrong
                // login returns 0 with error 203 in rsp.
                if (A(a, 1) == "1234" || (A(a, 0) == "00" && A(a, 1) == "0000"))
                { saleMode = true; adminMode = true; rsp = Rsp(PaygoCodes.Ok); }
                else rsp = Rsp(PaygoCodes.Password);
                return 0;
            }
            if (m == "paygo_ChangeEcrMode_ToDevice")
            {
                Log("mode", A(a, 0));
                // Any value other than "02" or "03" clears both flags.
                saleMode = A(a, 0) == "02"; adminMode = A(a, 0) == "03";
                return 0;
            }
            if (m == "paygo_GetVatRates_ToDevice")
            {
                if (mode == "admin" && !saleMode) { rsp = Rsp(PaygoCodes.InAdminMode); return 61; }
                if (mode == "vatadmin" && !adminMode) { rsp = Rsp(4); return 61; }
                // vat10only swaps in a different fixed rate string.
                var vats = mode != "vat10only"
                    ? "00010010002000000000000000000000"
                    : "00000010000000000000000000000000";
                rsp = Rsp(PaygoCodes.Ok,
                    "VatRates", vats);
                Log("vat", "");
                return 0;
            }
            if (m == "paygo_GetDepList_ToDevice")
            {
                // Gives the placeholder "fake" unless the deplist scenario asks for a five-line
                // department list.
                rsp = Rsp(PaygoCodes.Ok, "DepartmentInfo",
                    mode != "deplist"
                        ? "fake"
                        : "1. T.GIDA 15,00 %1\n2. TEKEL 1,15 %20\n3. ELEKTRONİK 4,32 %0\n4. MANAV 26,72 %10\n5. KASAP 5,21 %-1\n");
                return 0;
            }
            if (m == "paygo_OpenDocument_ToDevice")
            {
                // Fails before any state changes, so the receipt counter does not advance.
                if (mode == "nopaper") { rsp = Rsp(PaygoCodes.NoPaper); return 0; }
                // For example, the first call reports ReceiptNum 0042 and ReceiptUniqueNumber U42.
                receipt++; doc = PaygoCodes.DocOpened; total = 0; paid = 0;
                // Only the lengths of the date and time are logged.
                Log("opendoc", $"{F(a,"DocumentType")}|{F(a,"TranDate").Length}|{F(a,"TranTime").Length}");
                rsp = Rsp(PaygoCodes.Ok, "ZNum", z.ToString("0000"), "ReceiptNum", receipt.ToString("0000"),
                              "ReceiptUniqueNumber", "U" + receipt);
                return 0;
            }
            if (m == "paygo_DoBatchTran_ToDevice")
            {
                var items = F(a, "strBatchTranItems");
                int n = int.Parse(F(a, "BatchItemCnt"));
                // Items are split on '\r', and only pieces containing ProType count; a count
                // mismatch returns error 1 before anything is added to the total.
                var stor = items.Split('\r').Where(x => x.Contains("ProType:")).ToList();
                if (stor.Count != n) { rsp = Rsp(PaygoCodes.Fail); return 0; }
                foreach (var it in stor)
                {
                    // Fields within an item are split on '\n': the key comes before the first
                    // colon and the value after it.
                    var kv = it.Split('\n').Where(x => x.Contains(':'))
                        .ToDictionary(x => x.Substring(0, x.IndexOf(':')), x => x.Substring(x.IndexOf(':') + 1));
                    var tp = kv["ProType"];
                    if (tp == "A2")
                    {
                        long q = long.Parse(kv["Quantity"]), u = long.Parse(kv["UnitPrice"]);
                        // Quantity is scaled by 1000, so Quantity 1500 at UnitPrice 250 adds 375;
                        // a half rounds away from zero, so 1500 at 1 adds 2.
                        total += (long)Math.Round(u * q / 1000.0, MidpointRounding.AwayFromZero);
                    }
                    if (tp == "A4") total -= long.Parse(kv["Amount"]);
                    var name = kv["ItemName"];
                    // ItemName arrives as hex pairs; an odd trailing character is dropped by the
                    // halving.
                    var b = new byte[name.Length / 2];
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(name.Substring(i * 2, 2), 16);
                    // isim hex olarak geliyor, UTF-8 çözülüyor
                    Log("item", $"{tp}|{kv["DepId"]}|{kv["Quantity"]}|{kv["UnitPrice"]}|{Encoding.UTF8.GetString(b)}|{kv["Amount"]}|{kv["Barcode"]}");
                }
                rsp = Rsp(PaygoCodes.Ok, "ReceiptNum", receipt.ToString("0000"));
                return 0;
            }
            if (m == "paygo_GetReceiptTotal_ToDevice")
            {
                // Amount is zero-padded to 12 digits, while RemainAmount is unpadded and goes
                // negative on overpayment, e.g. total 375 and paid 500 give -125.
                rsp = Rsp(PaygoCodes.Ok, "Amount", total.ToString("000000000000"),
                              "RemainAmount", $"{total - paid}");
                return 0;
            }
            if (m == "paygo_DoPayment_ToDevice")
            {
                var pty = F(a, "PaymentType"); var paid2 = long.Parse(F(a, "Amount"));
                // Payment types starting with "02" are treated as card payments and all others as
                // cash; only the first two characters are logged.
                Log("pay", $"{pty.Substring(0, 2)}|{paid2}");
                // The card failure scenarios never add to paid. A timeout returns -4 with the
                // default success rsp, and noreply returns an empty dictionary.
                if (pty.StartsWith("02") && mode == "decline") { rsp = Rsp(PaygoCodes.Fail, "RemainAmount", $"{total - paid}"); return 0; }
                if (pty.StartsWith("02") && mode == "timeout-pay") return -4;
                if (pty.StartsWith("02") && mode == "noreply-pay") { rsp = new Dictionary<string, string>(); return 0; }
                paid += paid2;
                // With total 0, any payment moves the receipt to doc 4.
                if (paid >= total) doc = PaygoCodes.DocWaitClose;
                rsp = Rsp(PaygoCodes.Ok, "RemainAmount", $"{total - paid}",
                    "PaymentName", pty.StartsWith("02") ? "KREDI KARTI" : "NAKIT",
                    "AcquirerId", pty.StartsWith("02") ? "0062" : "");
                return 0;
            }
            if (m == "paygo_DoTran_ToDevice")
            {
                Log("tran", F(a, "ProcessType").Substring(0, 2));
                // An AA process type zeroes the total, which clears a leftover receipt.
                if (F(a, "ProcessType").StartsWith("AA")) { doc = PaygoCodes.DocVoided; total = 0; }
                return 0;
            }
            if (m == "paygo_CloseDocument_ToDevice")
            {
                Log("closedoc", "");
                // Refused only while doc is 3 with a positive total; once payments reach the
                // total, doc becomes 4 and the receipt closes.
                if (doc == PaygoCodes.DocOpened && total > 0) { rsp = Rsp(PaygoCodes.RemainAmount); return 0; } // ödenmemiş fiş kapanmaz
                doc = PaygoCodes.DocClosed;
                rsp = Rsp(PaygoCodes.Ok);
                return 0;
            }
            if (m == "paygo_PrintReport_ToDevice")
            {
                Log("report", F(a, "ReportType"));
                return 0;
            }

            // Unknown methods are logged with a "?" prefix and still succeed.
            Log("?" + m, "");
            return 0;
        }
    }
}
