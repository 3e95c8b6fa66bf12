/*
 * Handles back-office requests: it cancels sales, previews receipts, files licence applications,
 * makes and restores backups, and talks to online marketplaces. Cancelling a sale reverses stock,
 * customer debt, loyalty points, the cash-shift counters and, for restaurant payments, the paid
 * bill. It then saves once and replies with an optional e-invoice warning. Receipt preview
 * installs a settings copy as an override only while the rows are resolved. Backup and restore
 * both call Save before writing a full JSON snapshot. The marketplace code shares one HTTP helper,
 * a status-to-error mapper, product matching, and per-platform config objects that hold fetched
 * orders, imported ids and seen products.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        // ------------------------------------------------------------ cancel
        private void CancelSale(Ctx c)
        {
            var body = c.Obj();
            // Only the live "sales" array is searched, so an archived sale is not found and gets
            // the archive message.
            JObj sale = Arr("sales").Objs().FirstOrDefault(s => s.Str("id") == body.Str("id"));
            if (sale == null) throw new UserError("Satış bulunamadı ya da arşivde. Arşivdeki eski satışlar raporlarda görünür ama iptal edilemez veya yeniden yazdırılamaz.");
            // The sale must belong to the current business line: a sale with a restaurantOrderId
            // passes only in the restaurant sector, and one without it passes only outside it. A
            // sale carrying an s22Ref object skips this check. For example, a plain shop sale
            // opened under the "restaurant" sector is rejected.
            if (U.Eq(Settings.Str("businessSector"), "restaurant") != U.B(sale["restaurantOrderId"]) && sale.Obj("s22Ref") == null)
                throw new UserError("Bu satış farklı bir iş koluna aittir.");
            if (sale.Bool("cancelled")) throw new UserError("Bu satış daha önce iptal edilmiş.");
            // #11: once a sale has product returns, the whole-sale cancel would take the
            // full total but only restore stock for kept (not-returned) lines — the tax
            // document would never be cancelled either. Block until refunds are undone.
            if (sale.Num("returnTotal") > 0) throw new UserError("Bu satışta ürün iadesi yapılmış; fişin tamamı iptal edilemez. Kalan ürünleri “İade al” ile geri alın.");
            JObj paidOrder = null;
            // Partial payments of one bill must be undone newest first. This sale has to be the
            // last entry RestaurantPayments returns for its order, otherwise the running paid and
            // remaining figures would no longer add up.
            if (U.B(sale["restaurantPayment"]))
            {
                paidOrder = ROrders.Objs().FirstOrDefault(o => U.Eq(o.Str("id"), sale.Str("restaurantOrderId")));
                if (paidOrder == null) throw new UserError("Adisyon bulunamadı; ödeme iptal edilemedi.");
                List<JObj> payments = RestaurantPayments(paidOrder);
                if (payments.Count == 0 || !U.Eq(payments[payments.Count - 1].Str("id"), sale.Str("id")))
                    throw new UserError("Adisyon ödemelerini son ödemeden başlayarak iptal edin.");
                // Reopening a closed bill whose table already has another open bill would leave
                // two open bills on one table, so that case is refused.
                if (paidOrder.Bool("closed") && U.B(paidOrder["tableId"]) && ROrders.Objs().Any(o => !o.Bool("closed") && U.Eq(o.Str("tableId"), paidOrder.Str("tableId")) && !U.Eq(o.Str("id"), paidOrder.Str("id"))))
                    throw new UserError("Bu masada yeni bir adisyon var. Yeni adisyonu boş bir masaya taşıdıktan sonra ödemeyi iptal edin.");
            }
            // Each line's qty goes back into stock, rounded to 3 decimals, for example 2.5 + 0.75
            // = 3.25. Services and products that FindProduct no longer returns are skipped without
            // error.
            foreach (JObj it in (sale.Arr("items") ?? new JArr()).Objs())
            {
                JObj p = FindProduct(it.Str("productId"));
                if (p != null && !p.Bool("isService")) { p.Set("stock", Math.Round(p.Num("stock") + it.Num("qty"), 3)); AddStockMovement(p.Str("id"), it.Num("qty"), "İade", "Satış iptali ile stoğa iade", sale.Str("receiptNo")); }
            }
            // A "Veresiye" sale had added its full total to the customer's balance, so the same
            // total is taken off, rounded to 2 decimals: 350.40 - 120.15 = 230.25.
            if (sale.Str("payment") == "Veresiye" && !string.IsNullOrWhiteSpace(sale.Str("customerId")))
            {
                JObj cu = FindCustomer(sale.Str("customerId"));
                if (cu != null) cu.Set("balance", Math.Round(cu.Num("balance") - sale.Num("total"), 2));
            }
            // These three calls run while the sale's cancelled flag is still unset, because the
            // flag is written only further down.
            UndoF27CardSale(sale);
            UndoF91Sale(sale);
            UndoS22Sale(sale);
            // Earned points are taken back and redeemed points are returned, with the result
            // floored at zero. Example: 50 points, 80 earned, 0 redeemed gives max(0, -30) = 0.
            if (U.I(sale["pointsEarned"]) > 0 || U.I(sale["pointsRedeemed"]) > 0)
            {
                if (U.B(sale["customerId"]))
                {
                    JObj cu = FindCustomer(sale.Str("customerId"));
                    if (cu != null) cu.Set("points", (long)Math.Max(0, U.I(cu["points"]) - U.I(sale["pointsEarned"]) + U.I(sale["pointsRedeemed"])));
                }
            }
            if (!string.IsNullOrWhiteSpace(sale.Str("shiftId")))
            {
                JObj shift = Arr("cashShifts").Objs().FirstOrDefault(s => s.Str("id") == sale.Str("shiftId"));
                // If the sale's own shift is already closed, the reversal goes to the currently
                // active shift, and cancelShiftId records which one. If no shift is active, no
                // shift counter changes at all.
                if (shift != null && shift.Bool("closed")) { shift = ActiveShift(); if (shift != null) sale.Set("cancelShiftId", shift.Str("id")); }
                if (shift != null)
                {
                    // Each payment kind reverses only the counters it fed. Example: a "Karma" sale
                    // of 100 with mixedCash 40 and mixedCard 60 takes 40 off expectedCash and 60
                    // off cardTotal. Any other payment string changes no total but still updates
                    // the counts below.
                    string pay = sale.Str("payment");
                    if (pay == "Nakit") shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") - sale.Num("total"), 2));
                    if (pay == "Kart") shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") - sale.Num("total"), 2));
                    if (pay == "Karma") { shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") - sale.Num("mixedCash"), 2)); shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") - sale.Num("mixedCard"), 2)); }
                    if (pay == "Veresiye") shift.Set("creditTotal", Math.Round(shift.Num("creditTotal") - sale.Num("total"), 2));
                    if (pay == "Yemek kartı") MealShift106(shift, sale.Str("mealBrand"), -sale.Num("total"));
                    if (pay == "Hediye çeki") { shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") - sale.Num("mixedCash"), 2)); shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") - sale.Num("mixedCard"), 2)); shift.Set("giftTotal", Math.Round(shift.Num("giftTotal") - sale.Num("giftPaid"), 2)); }
                    // salesCount cannot drop below zero, while the full sale total is added to
                    // cancelTotal whatever the payment kind.
                    shift.Set("salesCount", (long)Math.Max(0, U.I(shift["salesCount"]) - 1)); shift.Set("cancelCount", (long)(U.I(shift["cancelCount"]) + 1)).Set("cancelTotal", Math.Round(shift.Num("cancelTotal") + sale.Num("total"), 2));
                }
            }
            JObj u = SessionUser(c);
            // cancelledBy stays empty when the request has no session user.
            sale.Set("cancelled", true).Set("cancelledAt", U.NowIso()).Set("cancelReason", body.Str("reason")).Set("cancelledBy", u != null ? u.Str("displayName") : "");
            // Audit failures are swallowed so the cancel still completes. The entry is added
            // before Save, so it is persisted with the same write.
            try { InitializeOperationsState(); AddOperationAudit("Satış iptal edildi", u != null ? u.Str("displayName") : "", U.O("fis", sale.Str("receiptNo"), "tutar", sale.Num("total"), "odeme", sale.Str("payment"), "neden", body.Str("reason"))); } catch { }
            if (paidOrder != null)
            {
                // The balance is computed after the sale is flagged cancelled. The bill goes back
                // to "Serviste", and its revision goes up by one so other holders of the bill can
                // tell it changed.
                var balance = RestaurantBalance(paidOrder);
                paidOrder.Set("closed", false).Set("closedAt", "").Set("status", "Serviste").Set("saleId", "").Set("revision", (long)(U.I(paidOrder["revision"]) + 1)).Set("paidTotal", Dbl(balance.Paid)).Set("remainingTotal", Dbl(balance.Remaining));
            }
            // One Save persists every change above together. Nothing before this line writes to
            // storage.
            Save();
            // e-Fatura/e-Arşiv uyarısı
            string elWarn = "";
            try
            {
                // The e-document check is only informational: any exception leaves the warning
                // empty and the cancel stands. The warning appears only when the invoice has a
                // numbered edoc that is not "cancelled". "efatura" gets the return-invoice
                // message, and every other kind gets the e-Arşiv message.
                JObj inv = sale.Str("invoiceId").Length > 0 ? InitializeF26().ArrOrNew("invoices").FindByIdCi(sale.Str("invoiceId")) : null;
                JObj ed = inv != null ? inv.Obj("edoc") : null;
                if (ed != null && ed.Str("number").Length > 0 && ed.Str("status") != "cancelled")
                    elWarn = ed.Str("kind") == "efatura" ? "Bu satışın e-Faturası (" + ed.Str("number") + ") var; e-Fatura iptal edilemez, iade faturası kesin." : "Bu satışın e-Arşiv faturası (" + ed.Str("number") + ") var; Muhasebe › Faturalar’dan e-Arşivi iptal edin.";
            }
            catch { }
            c.SendJson(U.O("ok", true, "sale", sale, "invoiceWarning", elWarn));
        }

        private void PrintPreview(Ctx c)
        {
            // options packet: overlay the submitted values as a settings OVERRIDE
            // (read ONLY, never saved).
            JObj body = c.Obj();
            // The overrides go into a shallow copy, so the live settings object is never touched.
            // Only keys listed in PreviewKeys that are present in the body are overlaid.
            JObj ov = Settings.ShallowCopy();
            foreach (string k in PreviewKeys) if (body[k] != null) ov.SetRaw(k, body[k]);
            // #73: the preview ends the same way as a real print — a non-numeric width must
            // NOT silently preview 42 columns the cashier would never print.
            AssertReceiptSettings(ov);
            // The override exists only for the two calls below. The finally clears it even when
            // resolving throws, so it never outlives this preview.
            _settingsOverride = ov;
            BelrevexReceiptRow76[] rows;
            int cols;
            try { rows = ResolveRows76(TestReceipt()); cols = ReceiptColumns(); }
            finally { _settingsOverride = null; }
            // "lines" is the plain-text view, where QR rows are prefixed with "[QR] ". "rows"
            // carries every field of each row.
            JArr lineList = new JArr(rows.Select(r => r.Kind == "qr" ? (object)("[QR] " + r.Text) : (object)r.Text));
            JArr rowList = new JArr(rows.Select(r => {
                JObj o = ReceiptRowJson(r);
                // If encoding or rendering the QR fails, the row is still sent, just without a
                // QrPng image.
                if (r.Kind == "qr") try { o.Set("QrPng", "data:image/png;base64," + Convert.ToBase64String(BelrevexQr18.Png(BelrevexQr18.Encode(r.Text, -1), 4, 2))); } catch { }
                return (object)o;
            }));
            c.SendJson(U.O("ok", true, "lines", lineList, "rows", rowList, "columns", (long)cols));
        }

        // Flattens a row's public fields and readable properties into JSON for the UI.
        static JObj ReceiptRowJson(BelrevexReceiptRow76 r)
        {
            JObj o = new JObj();
            // Properties with index parameters are excluded because GetValue with a null index
            // array would throw for them.
            foreach (var f in typeof(BelrevexReceiptRow76).GetFields()) o.Set(f.Name, f.GetValue(r));
            foreach (var pr in typeof(BelrevexReceiptRow76).GetProperties())
                if (pr.CanRead && pr.GetIndexParameters().Length == 0) o.Set(pr.Name, pr.GetValue(r, null));
            return o;
        }
        private void LicenseApply(Ctx c)
        {
            JObj b = c.Obj();
            // An application is refused while a valid licence already exists.
            if (LicenseStatus().Bool("valid")) throw new UserError("Bu bilgisayarda zaten aktif bir lisans var.");
            // #50: the application is stored as data under state.license.application.
            Func<object, int, string> clean = (v, max) =>
            {
                // Input is trimmed, then control characters become spaces, so "Ali\tVeli" becomes
                // "Ali Veli". Text over the limit throws instead of being cut.
                string s = Regex.Replace(Json.ToStr(v).Trim(), "[\\x00-\\x1F]", " ");
                if (s.Length > max) throw new UserError("Girilen bilgi çok uzun.");
                return s;
            };
            string business = clean(b["business"], 80), owner = clean(b["owner"], 80), phone = clean(b["phone"], 30);
            string taxOffice = clean(b["taxOffice"], 60), taxNumber = clean(b["taxNumber"], 20), address = clean(b["address"], 200);
            string email = clean(b["email"], 80);
            // The sector skips the length cleaning, but it is lower-cased before IsKind22
            // validates it.
            string sector = b.Str("sector").Trim().ToLowerInvariant();
            if (business.Length == 0) throw new UserError("İşyeri adını girin.");
            if (owner.Length == 0) throw new UserError("Yetkili adını soyadını girin.");
            // Only digits count toward the phone check: "(0532) 123 45 67" has 11 digits and
            // passes, "123-45" fails.
            if (Regex.Replace(phone, @"\D", "").Length < 10) throw new UserError("Telefon numarasını girin.");
            if (!IsKind22(sector)) throw new UserError("İş kolunu seçin.");
            // The licence code is derived from this machine's code, so an application belongs to
            // the computer it was filed on.
            string code = AutoLicenseCode(MachineCode());
            JObj lic = State.ObjOrNew("license");
            Settings.Set("licenseNameApplied", business);
            lic.Set("code", code).Set("customer", business).Set("application", U.O("business", business, "owner", owner, "phone", phone, "taxOffice", taxOffice, "taxNumber", taxNumber, "address", address, "email", email, "sector", sector, "at", U.NowIso()));
            // Settings are overwritten only by non-empty fields, so a blank form field keeps the
            // stored value. Email and sector are stored only inside the application object.
            foreach (string[] m in new[] { new[] { "businessName", business }, new[] { "ownerName", owner }, new[] { "phone", phone }, new[] { "taxOffice", taxOffice }, new[] { "taxNumber", taxNumber }, new[] { "address", address } })
                if (m[1].Length > 0) Settings.Set(m[0], m[1]);
            Save();
            RequestLicenseStatus = null;
            // Any failure of the online status lookup falls back to the local LicenseStatus, so
            // the reply is sent even when offline.
            JObj st; try { st = OnlineLicenseStatus(code); } catch { st = LicenseStatus(); }
            c.SendJson(U.O("ok", true, "machineCode", MachineCode(), "license", LicenseForUi98(st)));
        }

        // ------------------------------------------------------------ backups
        string NewLocalBackup()
        {
            Directory.CreateDirectory(BackupDir);
            // The name combines millisecond local time with 8 hex characters of a new GUID, so two
            // backups made in the same millisecond still get different files.
            string name = "BelvaTor_Yedek_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", U.Inv) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
            string file = Path.Combine(BkManual, name);
            // Save runs first so the stored state is current when the snapshot is written.
            Save();
            WriteFullJson(file, false);
            FileInfo fi = new FileInfo(file);
            // Anything of 2 bytes or less cannot be a JSON object with content and fails at once.
            bool good = fi.Exists && fi.Length > 2;
            if (good)
            {
                // integrity probe: BOM-tolerant head scan + tail '{' '}'
                using (FileStream pr = File.OpenRead(file))
                {
                    int g = pr.ReadByte();
                    // A leading 0xEF is taken as a UTF-8 byte-order mark: two more bytes are
                    // skipped and the fourth byte must be '{'. The last byte of the file must be
                    // '}'.
                    if (g == 0xEF) { pr.ReadByte(); pr.ReadByte(); g = pr.ReadByte(); }
                    pr.Seek(-1, SeekOrigin.End); good = g == '{' && pr.ReadByte() == '}';
                }
            }
            // A file that fails the probe is deleted (delete errors ignored) before the error is
            // raised, so no half-written backup is left behind.
            if (!good) { try { File.Delete(file); } catch { } throw new UserError("Yedek doğrulanamadı. Lütfen tekrar deneyin."); }
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
            return file;
        }
        void Restore(Ctx c)
        {
            JObj b = c.ObjOrNull();
            // The payload must have products, sales and users arrays and a settings object, or
            // nothing is touched.
            if (b == null || !(b["products"] is JArr) || !(b["sales"] is JArr) || !(b["settings"] is JObj) || !(b["users"] is JArr)) throw new UserError("Geçersiz veya eksik yedek dosyası.");
            // At least one active "Yönetici" user with a password hash is required, so a restore
            // cannot leave the shop without a usable administrator.
            if (!b.Arr("users").Objs().Any(u => u.Bool("active") && U.Eq(u.Str("role"), "Yönetici") && u.Str("passwordHash").Length > 0)) throw new UserError("Yedek dosyasında etkin yönetici kullanıcı yok. Geri yükleme yapılmadı.");
            // A snapshot of the current state is written first, named to the second, so the
            // previous data can be brought back.
            string bfile = Path.Combine(BkBefore, "before_restore_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", U.Inv) + ".json");
            Save();
            WriteFullJson(bfile, false);
            // #15: archive months are split off the payload first; then the state is
            // replaced via Store.ReplaceWith BEFORE Migrate runs or the audit is written.
            List<JObj> payloadMonths = new List<JObj>();
            JObj arsiv = b.Obj("belrevexArsiv");
            if (arsiv != null)
            {
                // Only keys shaped like "2024-05" with object values are taken as archive months.
                // Other keys under belrevexArsiv are dropped.
                foreach (KeyValuePair<string, object> kv in arsiv) if (U.Match(kv.Key, @"^\d{4}-\d{2}$") && kv.Value is JObj) payloadMonths.Add((JObj)kv.Value);
                b.Remove("belrevexArsiv");   // payload no longer carries archive state
            }
            if (b["stockMovements"] == null) b.Set("stockMovements", new JArr());
            // The restoring user's name is read before the state is replaced, because the audit
            // entry is written afterwards.
            JObj ru = SessionUser(c); string rname = ru != null ? ru.Str("displayName") : "";
            // If replacing or migrating throws, the state is reloaded from the store so memory
            // matches disk, and the error is rethrown.
            try { Store.ReplaceWith(b, payloadMonths); State = Store.Load(); if (MigrateState()) Save(); }
            catch { State = Store.Load(); throw; }
            // Auditing is best-effort: a failure here does not undo a restore that has already
            // succeeded.
            try { AddOperationAudit("Yedekten geri yükleme yapıldı", rname, U.O("before", Path.GetFileName(bfile))); Save(); } catch { }
            c.SendJson(U.O("ok", true));
        }

        // ------------------------------------------------------------ marketplaces
        MpResponse MpHttp(string platform, string label, string method, string url,
            IDictionary<string, string> headers, string body, string contentType = "application/json; charset=utf-8", int timeoutMs = 30000)
        {
            MpResponse out0 = new MpResponse { Status = 200 };
            // With a test transport set, no network call is made. A reply like "404|{...}" yields
            // status 404 and text "{...}". A reply without a 1 to 3 character numeric prefix keeps
            // status 200 and uses the whole string as text.
            if (TestMarketTransport != null)
            {
                var r = TestMarketTransport(platform, method, url, body ?? "") ?? "";
                int sep = r.IndexOf('|');
                int ts;
                if (sep > 0 && sep <= 3 && int.TryParse(r.Substring(0, sep), out ts)) { out0.Status = ts; out0.Text = r.Substring(sep + 1); }
                else out0.Text = r;
                return out0;
            }
            // TLS 1.2 is OR-ed in, so protocols already enabled stay enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Accept = contentType.StartsWith("text/xml", StringComparison.Ordinal) ? "text/xml" : "application/json";
            // Redirects are not followed, so a 3xx status and its body reach the caller as is.
            req.AllowAutoRedirect = false;
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            // User-Agent and Accept go through their properties because HttpWebRequest rejects
            // them in the Headers collection. A Content-Type header replaces the argument and is
            // used only when a body is sent.
            if (headers != null) foreach (KeyValuePair<string, string> kv in headers)
                {
                    if (kv.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) req.UserAgent = kv.Value;
                    else if (kv.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) req.Accept = kv.Value;
                    else if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = kv.Value;
                    else req.Headers[kv.Key] = kv.Value;
                }
            try
            {
                if (body != null)
                {
                    req.ContentType = contentType;
                    // The body is sent as UTF-8 with an explicit ContentLength.
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = b.Length;
                    using (Stream rs = req.GetRequestStream()) rs.Write(b, 0, b.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    out0.Status = (int)resp.StatusCode;
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) out0.Text = rd.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Failures with no response (DNS, timeout, refused connection) become a connection
                // error. HTTP error statuses are returned with their body, not thrown, so MpJson
                // can map them.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) throw new UserError(label + " sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.");
                out0.Status = (int)resp.StatusCode;
                try { using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) out0.Text = rd.ReadToEnd(); } catch { out0.Text = ""; }
            }
            return out0;
        }
        object MpJson(string label, MpResponse r, string authHint)
        {
            // 401, 403 and 429 throw before any parsing. 401 appends the platform-specific
            // authHint.
            if (r.Status == 401) throw new UserError(label + " kimlik doğrulaması başarısız: " + authHint);
            if (r.Status == 403) throw new UserError(label + " isteği reddetti (403). Hesap bilgilerini ve yetkileri kontrol edin.");
            if (r.Status == 429) throw new UserError(label + " çok sık istek nedeniyle bekletiyor. Birkaç dakika sonra deneyin.");
            object data = null;
            // An empty body gives null data, which a success status turns into an empty object.
            if (r.Text.Trim().Length > 0)
            {
                try { data = Json.Parse(r.Text); }
                catch { if (r.Status < 400) throw new UserError(label + "'dan anlaşılmayan yanıt geldi (" + r.Status + ")."); }
            }
            // Example: a 500 with no readable message throws "… hatası (500): işlem yapılamadı."
            if (r.Status >= 400) { string msg = MpErrorText(data); throw new UserError(label + " hatası (" + r.Status + "): " + (msg.Length > 0 ? msg : "işlem yapılamadı.")); }
            return data ?? new JObj();
        }
        static string MpErrorText(object o)
        {
            JObj r = o as JObj;
            // An array reply is read through its first element when that element is an object.
            if (r == null && o is JArr a0 && a0.Count > 0) r = a0[0] as JObj;
            if (r == null) return "";
            // The first listed key holding a non-empty, non-object value wins. An "error" object
            // is skipped here and read further down.
            foreach (string k in new[] { "message", "errorMessage", "error_description", "detail", "title", "exception", "error" })
            {
                string s = Json.ToStr(r[k]);
                if (s.Length > 0 && !(r[k] is JObj)) return Clip98(s, 300);
            }
            JArr er = r.Arr("errors");
            // From an errors array, the first entry's message is used, otherwise that entry as
            // JSON, otherwise its plain string value.
            if (er != null && er.Count > 0) { JObj e0 = er[0] as JObj; return Clip98(e0 != null ? (e0.Str("message").Length > 0 ? e0.Str("message") : Json.Write(e0)) : Json.ToStr(er[0]), 300); }
            JObj err = r.Obj("error");
            if (err != null) return Clip98(err.Str("message"), 300);
            return "";
        }
        static string Clip98(string s, int max)
        {
            // Null becomes empty, and the text is trimmed before it is cut to max characters.
            s = (s ?? "").Trim(); return s.Length <= max ? s : s.Substring(0, max);
        }

        // ------------------------------------------------------------ marketplaces — shared plumbing
        static string Basic98(string a, string b) { return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a + ":" + b)); }
        JObj MpConf(string key) { return Acc69().ObjOrNew("integrations").ObjOrNew(key); }

        // barcode → sku(ERP code) → exact trimmed name
        JObj MpFindProduct(string barcode, string sku, string name)
        {
            JArr prods = Arr("products");
            // The first product in list order wins at each step, and a later step runs only when
            // the earlier ones found nothing.
            if (barcode.Length > 0) foreach (JObj p in prods.Objs()) if (U.Eq(p.Str("barcode"), barcode)) return p;
            // The SKU is compared against barcode, code, sku and id, so an ERP code stored in any
            // of these fields matches.
            if (sku.Length > 0) foreach (JObj p in prods.Objs()) if (U.Eq(p.Str("barcode"), sku) || U.Eq(p.Str("code"), sku) || U.Eq(p.Str("sku"), sku) || U.Eq(p.Str("id"), sku)) return p;
            if (name.Length > 0) foreach (JObj p in prods.Objs()) if (U.Eq(p.Str("name").Trim(), name.Trim())) return p;
            return null;
        }
        JObj MpLine(string barcode, string sku, string name, double qty, double unitPrice)
        {
            // Null inputs are stored as empty strings. An unmatched line gets an empty productId
            // and matched false.
            JObj p = MpFindProduct(barcode ?? "", sku ?? "", name ?? "");
            return U.O("barcode", barcode ?? "", "sku", sku ?? "", "name", name ?? "", "qty", qty, "unitPrice", unitPrice, "productId", p != null ? p.Str("id") : "", "matched", p != null);
        }

        // ------------------------------------------------------------ marketplaces — stock/price push
        List<JObj> MpPushItems(JObj b)
        {
            // The price level is clamped to 1–3: priceLevel 5 becomes 3, and 0 or missing becomes
            // 1.
            int level = Math.Max(1, Math.Min(3, (int)(b.Num("priceLevel") > 0 ? b.Num("priceLevel") : 1)));
            double markup = b.Num("markup");  // percent added on top
            double reserve = Math.Max(0, b.Num("reserve"));
            List<JObj> items = new List<JObj>();
            foreach (JObj p in Arr("products").Objs())
            {
                string barcode = p.Str("barcode").Trim();
                // Products with barcodes shorter than 4 characters or a non-positive price are
                // left out of the push.
                if (barcode.Length < 4) continue;
                // A missing level-2 or level-3 price falls back to salePrice.
                double price = level == 3 && p.Num("salePrice3") > 0 ? p.Num("salePrice3") : level == 2 && p.Num("salePrice2") > 0 ? p.Num("salePrice2") : p.Num("salePrice");
                if (price <= 0) continue;
                // Example: price 100 with markup 10 becomes 110 before AccR rounding. A negative
                // markup lowers the price.
                price = AccR(price * (1 + markup / 100.0));
                // Stock is floored after the reserve is removed and never goes below zero: stock
                // 7.6 with reserve 2 sends 5.
                long qty = (long)Math.Max(0, Math.Floor(p.Num("stock") - reserve));
                items.Add(U.O("barcode", barcode, "code", p.Str("code"), "quantity", qty, "price", price, "productId", p.Str("id")));
            }
            if (items.Count == 0) throw new UserError("Gönderilecek barkodlu ve fiyatlı ürün yok.");
            return items;
        }

        // ------------------------------------------------------------ marketplaces — order lists
        void MpStoreOrders(JObj t, JArr list)
        {
            // Each fetched order's imported flag is recomputed from the imported id list, so
            // re-fetching never loses it.
            HashSet<string> imported = new HashSet<string>((t.Arr("imported") ?? new JArr()).Select(x => Json.ToStr(x)));
            Dictionary<string, JObj> kept = new Dictionary<string, JObj>();
            foreach (JObj o in (t.Arr("orders") ?? new JArr()).Objs()) kept[o.Str("id")] = o;
            foreach (JObj o in list.Objs())
            {
                o.Set("imported", imported.Contains(o.Str("id")));
                JObj was;
                // invoiceNo, invoiceId, invoiceUpload and shipment come from the previously stored
                // copy with the same id, because fresh platform data lacks them.
                if (kept.TryGetValue(o.Str("id"), out was) && was.Str("invoiceNo").Length > 0) o.Set("invoiceNo", was.Str("invoiceNo"));
                if (kept.TryGetValue(o.Str("id"), out was) && was.Str("invoiceId").Length > 0) o.Set("invoiceId", was.Str("invoiceId"));
                if (kept.TryGetValue(o.Str("id"), out was) && was.Obj("invoiceUpload") != null) o.Set("invoiceUpload", was["invoiceUpload"]);
                if (kept.TryGetValue(o.Str("id"), out was) && was.Obj("shipment") != null) o.Set("shipment", was["shipment"]);
            }
            // Only the newest 300 orders by ordinal date string are kept. Orders missing from the
            // fetched list are dropped.
            t.Set("orders", new JArr(list.Objs().OrderByDescending(x => x.Str("date"), StringComparer.Ordinal).Take(300).Cast<object>())).Set("ordersAt", U.NowIso());
        }

        // ------------------------------------------------------------ marketplaces — invoice import
        // Turns a marketplace order into an ordinary sales invoice via the F26 document engine,
        // optionally deducting stock; the order is then marked as imported.
        JObj MpImport(JObj t, string source, string label, JObj b, string uname)
        {
            string id = b.Str("id");
            JObj o = (t.Arr("orders") ?? new JArr()).Objs().FirstOrDefault(x => x.Str("id") == id);
            if (o == null) throw new UserError("Sipariş bulunamadı. Siparişleri yeniden çekin.");
            JArr imported = t.ArrOrNew("imported");
            // Each order can be imported once, and the check uses the separate imported list, not
            // the order's flag.
            if (imported.Any(x => Json.ToStr(x) == id)) throw new UserError("Bu sipariş daha önce aktarıldı.");
            JArr lines = new JArr();
            foreach (JObj l in o.Arr("lines").Objs())
            {
                JObj p = U.B(l["productId"]) ? FindProduct(l.Str("productId")) : null;
                // Unmatched lines default to 20% VAT. Marketplace prices are gross, so 120 at 20%
                // becomes a net unit price of 100.
                double vat = p != null ? p.Num("vat") : 20;
                double unit = vat > 0 ? l.Num("unitPrice") / (1 + vat / 100.0) : l.Num("unitPrice");
                // Quantities are floored at 0.001 so a zero or negative quantity still makes a
                // valid invoice line.
                lines.Add(U.O("desc", p != null ? p.Str("name") : l.Str("name"), "qty", Math.Max(0.001, l.Num("qty")), "unit", p != null ? p.Str("unit") : "Adet", "price", Math.Round(unit, 4), "vat", vat, "productId", p != null ? p.Str("id") : ""));
            }
            if (lines.Count == 0) throw new UserError("Siparişte ürün satırı yok.");
            // Stock is deducted unless the request explicitly sends stock false.
            bool stock = b["stock"] == null || b.Bool("stock");
            string party = o.Str("company").Length > 0 ? o.Str("company") : o.Str("customer");
            // The party falls back from company to customer to "<label> müşterisi".
            if (party.Length == 0) party = label + " müşterisi";
            JObj inv = SaveF26Invoice(InitializeF26(), U.O("type", "sales", "partyType", "other", "partyName", party, "partyTax", o.Str("taxNumber"), "partyAddress", o.Str("address"),
                "date", AccToday(), "lines", lines, "note", label + " sipariş " + o.Str("orderNumber") + (o.Str("orderNumber") != id ? " · paket " + id : ""), "post", false, "stock", stock), uname);
            inv.Set("source", source).Set("externalId", id).Set("orderNumber", o.Str("orderNumber")).Set("partyCity", o.Str("city")).Set("partyDistrict", o.Str("district")).Set("orderDate", o.Str("date")).Set("cargo", o.Str("cargo"));
            // The order is marked imported only after SaveF26Invoice returns, so a failed save
            // leaves it importable. This method does not call Save itself.
            imported.Add(id); o.Set("imported", true).Set("invoiceNo", inv.Str("no")).Set("invoiceId", inv.Str("id"));
            return U.O("message", "Sipariş " + o.Str("orderNumber") + " satış faturası " + inv.Str("no") + " olarak kaydedildi" + (stock ? " ve stoktan düşüldü." : "."), "invoice", inv);
        }

        // ------------------------------------------------------------ marketplaces — seen products
        // Remembers the last seen name and price of a platform product under productSeen.
        void MenuSeen99(string mk, string id, string name, double price)
        {
            if (string.IsNullOrEmpty(id)) return;
            JObj conf = MpConf(mk);
            JObj seen = conf.ObjOrNew("productSeen");
            // The key is lower-cased, so ids that differ only in letter case share one row.
            string key = id.ToLowerInvariant();
            JObj row = seen.Obj(key) ?? new JObj();
            row.Set("id", id).Set("name", Clip98(name, 120));
            // A price of zero or less keeps the previously stored price, while the name is always
            // updated and clipped to 120 characters.
            if (price > 0) row.Set("price", Math.Round(price, 2));
            seen.Set(key, row);
        }
    }
}
