/*
 * Handles the extra product card fields, validates the business details in settings, logs auth
 * events, and serves the /api/k17/ routes. These routes cover bulk product edits, stock on a past
 * date, the security log, balance transfers, monthly BA/BS totals and a party contact list.
 * HandleK17 resolves the session user once, and the admin-only routes check isAdmin. The routes
 * that write data check their input first, then change the in-memory arrays, record an audit entry
 * whose failures are ignored, and call Save. A path under the prefix that matches no route throws
 * a UserError, while a known path called with the wrong method returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // ---------------------------- 17. Stok katmanı --------------------------------
        void K17ProductFields(JObj body, JObj p)
        {
            // Only fields present in the body are touched, so a partial update leaves the other
            // fields unchanged. "gtip" may have up to 20 characters and every other text field up
            // to 60.
            foreach (string f in K17TextFields)
            {
                if (body[f] == null) continue;
                string v = body.Str(f).Trim();
                int max = f == "gtip" ? 20 : 60;
                if (v.Length > max) throw new UserError("Ürün kartındaki \"" + K17Label(f) + "\" en fazla " + max + " karakter olabilir.");
                p.Set(f, v);
            }
            // Dots are removed before the digit check, so "0702.00.00.00.00" becomes 12 digits and
            // passes. The check runs only when the body carried a non-empty gtip.
            if (body["gtip"] != null && p.Str("gtip").Length > 0 && !U.Match(p.Str("gtip").Replace(".", ""), @"^\d{6,12}$")) throw new UserError("GTİP 6–12 haneli sayı olmalıdır (ör. 0702.00.00.00.00).");
            if (body["stockCode"] != null && p.Str("stockCode").Length > 0)
            {
                // The product being edited is excluded by id, so saving a product with its own
                // stock code is not reported as a duplicate.
                JObj dup = Arr("products").Objs().FirstOrDefault(x => !U.Eq(x.Str("id"), p.Str("id")) && U.Eq(x.Str("stockCode"), p.Str("stockCode")));
                if (dup != null) throw new UserError("Bu stok kodu başka bir üründe kullanılıyor: " + dup.Str("name"));
            }
            if (body["maxStock"] != null)
            {
                // An empty value becomes 0 inside K17Num. Anything else must lie between 0 and
                // 1e8.
                double m = K17Num(body["maxStock"], 0, 1e8, "Azami stok");
                p.Set("maxStock", m);
            }
            if (body["warrantyMonths"] != null)
            {
                double m = K17Num(body["warrantyMonths"], 0, 600, "Garanti süresi");
                // Warranty must be a whole number of months, so 12.5 is rejected even though it is
                // inside 0–600.
                if (m != Math.Floor(m)) throw new UserError("Garanti süresi ay olarak tam sayı olmalıdır.");
                p.Set("warrantyMonths", (long)m);
            }
        }
        static string K17Label(string n)
        {
            // Any field name not listed here, including the origin field, gets the "Menşei" label.
            switch (n) { case "brand": return "Marka"; case "stockCode": return "Stok kodu"; case "oemCode": return "Üretici kodu"; case "subGroup": return "Reyon / alt grup"; case "gtip": return "GTİP"; default: return "Menşei"; }
        }
        static double K17Num(object v, double min, double max, string label)
        {
            // A comma is accepted as the decimal point, so "1,5" is read as 1.5. Empty input
            // returns 0 without the range check.
            string s = Json.ToStr(v).Trim().Replace(',', '.');
            if (s.Length == 0) return 0;
            double d;
            // The error text prints max with format "0", so 1e8 appears as 100000000.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, U.Inv, out d) || d < min || d > max) throw new UserError(label + " " + min.ToString(U.Inv) + "–" + max.ToString("0", U.Inv) + " arasında olmalıdır.");
            // The result is rounded to 3 decimals, so 2.12345 is stored as 2.123.
            return Math.Round(d, 3);
        }
        void K17CheckSettings(JObj s)
        {
            // Each business detail that is present is trimmed and limited to 120 characters before
            // the format checks below read it.
            foreach (string f in new[] { "mersisNo", "tradeRegistryNo", "chamberNo", "companyEmail", "companyWebsite", "companyCity", "companyDistrict", "companyType" })
                if (s.Has(f))
                {
                    string v = s.Str(f).Trim();
                    if (v.Length > 120) throw new UserError("İşletme bilgileri en fazla 120 karakter olabilir.");
                    s.Set(f, v);
                }
            // The MERSİS number must be exactly 16 digits, with no separators allowed. An empty
            // value skips this check and the e-mail check.
            if (s.Str("mersisNo").Length > 0 && !U.Match(s.Str("mersisNo"), @"^\d{16}$")) throw new UserError("MERSİS numarası 16 haneli olmalıdır.");
            if (s.Str("companyEmail").Length > 0 && !U.Match(s.Str("companyEmail"), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new UserError("İşletme e-posta adresi geçersiz.");
            if (s.Has("companyType") && !U.In(s.Str("companyType"), "", "Şahıs", "Limited", "Anonim", "Diğer")) throw new UserError("Şirket türü geçersiz.");
        }

        /// <summary>
        /// Appends one auth event to securityLog36. When no user object is given, the raw username
        /// fills the "user" field. Any exception is swallowed, so logging cannot interrupt the
        /// caller.
        /// </summary>
        void K17LogAuth(string action, JObj user, string username)
        {
            try
            {
                JArr a = Arr("securityLog36");
                a.Add(U.O("id", U.NewId(), "date", U.NowIso(), "user", user != null ? user.Str("displayName") : username,
                    "userId", user != null ? user.Str("id") : "", "action", action, "detail", username));
                // One oldest entry is removed for each add, which keeps the log at 5000 entries
                // once it reaches that size.
                if (a.Count > 5000) a.RemoveAt(0);
            }
            catch { }
        }

        /// <summary>
        /// Sums the signed amounts of the ledger lines that match the supplier id and rounds the
        /// total to 2 decimals. The carilist route below reads the sign of this total.
        /// </summary>
        double K17SupplierBalance(string sid)
        {
            double b = 0;
            foreach (JObj l in Arr("supplierLedger").Objs()) if (U.Eq(l.Str("supplierId"), sid)) b += l.Num("amount");
            return Math.Round(b, 2);
        }

        bool HandleK17(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/k17/", StringComparison.Ordinal)) return false;
            JObj user = SessionUser(c);
            string cashier = user != null ? user.Str("displayName") : "";
            // isAdmin is also true when SessionUser returns null, not only for the "Yönetici"
            // role.
            bool isAdmin = user == null || U.Eq(user.Str("role"), "Yönetici");

            // ---- Toplu ürün güncelleme ----
            if (path == "/api/k17/products/bulk")
            {
                if (method != "POST") return false;
                if (!isAdmin) throw new UserError("Toplu güncelleme için yönetici yetkisi gerekir.");
                JObj b = c.Obj();
                JArr ids = b.Arr("ids");
                JObj set = b.Obj("set");
                // Between 1 and 20,000 ids are allowed, and at least one field must be set.
                if (ids == null || ids.Count == 0 || ids.Count > 20000) throw new UserError("1–20.000 ürün seçin.");
                if (set == null || set.Count == 0) throw new UserError("Değiştirilecek alanı seçin.");
                // Only fields on this list can be set in bulk, and any other key rejects the whole
                // request before anything changes.
                foreach (string k in set.Keys)
                    if (!U.In(k, "vat", "unit", "category", "subGroup", "brand", "criticalStock", "maxStock", "warrantyMonths", "origin")) throw new UserError("Bu alan toplu değiştirilemez: " + k);
                if (set.Has("vat"))
                {
                    double t = U.D(set["vat"]);
                    // The rate is compared as invariant text, so 10.0 becomes "10" and passes,
                    // while 8 or 18 fail.
                    if (!U.In(t.ToString(U.Inv), "0", "1", "10", "20")) throw new UserError("KDV oranı 0, 1, 10 veya 20 olmalıdır.");
                }
                if (set.Has("unit") && !U.In(set.Str("unit"), "Adet", "Kg", "Gram", "Litre", "Metre", "Paket", "Koli")) throw new UserError("Birim geçersiz.");
                if (set.Has("category") && set.Str("category").Trim().Length == 0) throw new UserError("Grup adı boş olamaz.");
                // Doğrula
                List<JObj> targets = new List<JObj>();
                // All ids are resolved before any change, so a missing product stops the request
                // with no product modified.
                foreach (object o in ids)
                {
                    JObj p = FindProduct(Json.ToStr(o));
                    if (p == null) throw new UserError("Seçilen ürün artık bulunamıyor. Listeyi yenileyin.");
                    targets.Add(p);
                }
                // A backup is taken after the checks above and before the first product is
                // written.
                BackupBeforeOperation("before_bulk17");
                foreach (JObj p in targets)
                {
                    foreach (string k in set.Keys)
                    {
                        switch (k)
                        {
                            case "vat": p.Set("vat", U.D(set["vat"])); break;
                            case "unit":
                                p.Set("unit", set.Str("unit"));
                                // isWeighed is derived from the new unit and is true only for Kg
                                // and Gram.
                                p.Set("isWeighed", U.In(set.Str("unit"), "Kg", "Gram"));
                                break;
                            case "criticalStock": p.Set("criticalStock", K17Num(set["criticalStock"], 0, 1e8, "Kritik stok")); break;
                            case "maxStock": p.Set("maxStock", K17Num(set["maxStock"], 0, 1e8, "Azami stok")); break;
                            case "warrantyMonths": p.Set("warrantyMonths", (long)K17Num(set["warrantyMonths"], 0, 600, "Garanti süresi")); break;
                            // The fields that reach this branch are category, subGroup, brand and
                            // origin, each trimmed to 60 characters.
                            default: p.Set(k, U.TrimMax(set.Str(k), 60)); break;
                        }
                    }
                }
                if (set.Has("category"))
                {
                    string cat = U.TrimMax(set.Str("category"), 80);
                    JArr cats = Arr("categories");
                    // A new category name is added to the category list unless U.Eq finds it there
                    // already.
                    if (!cats.Any(x => U.Eq(Json.ToStr(x), cat))) cats.Add(cat);
                }
                try { InitializeOperationsState(); AddOperationAudit("Toplu ürün güncelleme", cashier, U.O("urun", (long)targets.Count, "alanlar", string.Join(", ", set.Keys))); } catch { }
                Save();
                c.SendJson(U.O("ok", true, "count", (long)targets.Count), 200);
                return true;
            }

            // ---- Satılanlar stokta var mı? ----
            if (path == "/api/k17/stockat")
            {
                if (method != "GET") return false;
                string date = c.Q("date");
                DateTime d;
                // Only the exact yyyy-MM-dd form is accepted, and this form is also what makes the
                // ordinal string comparisons below order by date.
                if (!DateTime.TryParseExact(date, "yyyy-MM-dd", U.Inv, System.Globalization.DateTimeStyles.None, out d)) throw new UserError("Tarih seçin.");
                // Seçilen tarihten sonra gelen hareketleri geri al: o anki stok
                Dictionary<string, double> change = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (JObj m in Arr("stockMovements").Objs())
                {
                    // Movements on or before the chosen day are skipped. Later movements are
                    // summed per product so they can be undone from the current stock.
                    if (string.CompareOrdinal(U.DateKey(m["date"]), date) <= 0) continue;
                    string pk = m.Str("productId");
                    change[pk] = (change.ContainsKey(pk) ? change[pk] : 0) + m.Num("quantity");
                }
                JArr rows = new JArr();
                double valueNow = 0, valueThen = 0;
                foreach (JObj p in Arr("products").Objs())
                {
                    double now = p.Num("stock");
                    // For example, with current stock 10 and later movements of -3 and +5, the
                    // change is 2 and the stock on that date is 8.
                    double then = Math.Round(now - (change.ContainsKey(p.Str("id")) ? change[p.Str("id")] : 0), 3);
                    double cost = p.Num("purchasePrice");
                    // Negative stock counts as zero in both totals. A product with zero stock then
                    // and now adds nothing to the totals and is left out of the rows.
                    valueThen += Math.Max(0, then) * cost;
                    valueNow += Math.Max(0, now) * cost;
                    if (then == 0 && now == 0) continue;
                    rows.Add(U.O("id", p["id"], "name", p["name"], "barcode", p.Str("barcode"), "category", p.Str("category"), "unit", p.Str("unit"), "stock", then, "now", now, "cost", cost, "value", Math.Round(Math.Max(0, then) * cost, 2)));
                }
                // The earliest movement date is returned, or "" when there are none, so the client
                // can see how far back the movement history goes.
                string oldest = Arr("stockMovements").Objs().Select(m => U.DateKey(m["date"])).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.Ordinal).DefaultIfEmpty("").First();
                c.SendJson(U.O("ok", true, "date", date, "rows", rows, "value", Math.Round(valueThen, 2), "valueNow", Math.Round(valueNow, 2), "oldestMovement", oldest), 200);
                return true;
            }

            // ---- Güvenlik kaydı ----
            if (path == "/api/k17/security")
            {
                if (method != "GET") return false;
                if (!isAdmin) throw new UserError("Güvenlik kaydını yalnız yönetici görebilir.");
                string from = c.Q("from"), to = c.Q("to");
                // The date keys are compared as strings, so both from and to are inclusive and are
                // expected in yyyy-MM-dd form.
                List<object> rows = Arr("securityLog36").Objs().Where(x =>
                    string.CompareOrdinal(U.DateKey(x["date"]), from) >= 0 && string.CompareOrdinal(U.DateKey(x["date"]), to) <= 0).Cast<object>().ToList();
                c.SendJson(U.O("ok", true, "rows", new JArr(rows)), 200);
                return true;
            }

            // ---- Cari virman (müşteriden müşteriye, toptancıdan toptancıya, mahsup) ----
            if (path == "/api/k17/virman")
            {
                if (method != "POST") return false;
                if (!isAdmin) throw new UserError("Cari virman için yönetici yetkisi gerekir.");
                JObj b = c.Obj();
                string kind = b.Str("kind");
                if (!U.In(kind, "customer", "supplier", "mahsup")) throw new UserError("Virman türünü seçin.");
                // The amount must be between 0.01 and 1e8 and is rounded to 2 decimals. refId
                // links all the records written by one transfer.
                double amount = Math.Round(OperationNumber(b["amount"], 0.01, 1e8, "Tutar"), 2);
                string note = U.TrimMax(b.Str("note"), 160);
                string refId = U.NewId();
                InitializeOperationsState();
                if (kind == "customer")
                {
                    JObj from = FindCustomer(b.Str("fromId")), to = FindCustomer(b.Str("toId"));
                    if (from == null || to == null || U.Eq(from.Str("id"), to.Str("id"))) throw new UserError("İki farklı müşteri seçin.");
                    double bf = from.Num("balance"), bt = to.Num("balance");
                    // For example, with balances 100 and 20 and an amount of 30, the sender ends
                    // at 70 and the receiver at 50. The receiver's payment row records the amount
                    // as negative.
                    from.Set("balance", Math.Round(bf - amount, 2));
                    to.Set("balance", Math.Round(bt + amount, 2));
                    Arr("customerPayments").Add(U.O("id", U.NewId(), "date", U.NowIso(), "customerId", from["id"], "customerName", from["name"], "amount", amount, "method", "Virman", "balanceBefore", bf, "balanceAfter", from.Num("balance"), "user", cashier, "source", "k17", "ref", refId, "note", "Virman → " + to.Str("name") + (note.Length > 0 ? " · " + note : "")));
                    Arr("customerPayments").Add(U.O("id", U.NewId(), "date", U.NowIso(), "customerId", to["id"], "customerName", to["name"], "amount", -amount, "method", "Virman", "balanceBefore", bt, "balanceAfter", to.Num("balance"), "user", cashier, "source", "k17", "ref", refId, "note", "Virman ← " + from.Str("name") + (note.Length > 0 ? " · " + note : "")));
                }
                else if (kind == "supplier")
                {
                    JObj from = JArrExt.FindByIdCi(Arr("suppliers"), b.Str("fromId")), to = JArrExt.FindByIdCi(Arr("suppliers"), b.Str("toId"));
                    if (from == null || to == null || U.Eq(from.Str("id"), to.Str("id"))) throw new UserError("İki farklı toptancı seçin.");
                    // The sending supplier gets a -amount entry and the receiving supplier a
                    // +amount entry, both with the same refId.
                    K16SupplierEntry(from.Str("id"), -amount, "Virman", "Virman", "Virman → " + to.Str("name") + (note.Length > 0 ? " · " + note : ""), cashier, refId);
                    K16SupplierEntry(to.Str("id"), amount, "Virman", "Virman", "Virman ← " + from.Str("name") + (note.Length > 0 ? " · " + note : ""), cashier, refId);
                }
                else
                {
                    JObj cust = FindCustomer(b.Str("fromId")), sup = JArrExt.FindByIdCi(Arr("suppliers"), b.Str("toId"));
                    if (cust == null || sup == null) throw new UserError("Müşteri ve toptancıyı seçin.");
                    double bc = cust.Num("balance");
                    // An offset lowers the customer's balance by the amount and records a -amount
                    // "Ödeme" entry for the supplier, both under the same refId.
                    cust.Set("balance", Math.Round(bc - amount, 2));
                    Arr("customerPayments").Add(U.O("id", U.NewId(), "date", U.NowIso(), "customerId", cust["id"], "customerName", cust["name"], "amount", amount, "method", "Mahsup", "balanceBefore", bc, "balanceAfter", cust.Num("balance"), "user", cashier, "source", "k17", "ref", refId, "note", "Mahsup · " + sup.Str("name") + (note.Length > 0 ? " · " + note : "")));
                    K16SupplierEntry(sup.Str("id"), -amount, "Ödeme", "Mahsup", "Mahsup · " + cust.Str("name") + (note.Length > 0 ? " · " + note : ""), cashier, refId);
                }
                // The audit call is wrapped in a try/catch so that a failing audit still lets Save
                // run.
                try { AddOperationAudit("Cari virman", cashier, U.O("tur", kind, "tutar", amount)); } catch { }
                Save();
                c.SendJson(U.O("ok", true, "ref", refId), 200);
                return true;
            }

            // ---- e-Defter belge sayısı (5.000 belge sınırı) ----
            if (path == "/api/k17/babs")
            {
                if (method != "GET") return false;
                string m = c.Q("month");
                if (!U.Match(m, @"^\d{4}-\d{2}$")) throw new UserError("Ay seçin.");
                double limit = U.D(c.Q("limit"));
                // A missing, invalid or non-positive limit falls back to 5000.
                if (U.Bad(limit) || limit <= 0) limit = 5000;
                Dictionary<string, JObj> map = new Dictionary<string, JObj>(StringComparer.Ordinal);
                foreach (JObj inv in InitializeF26().ArrOrNew("invoices").Objs())
                {
                    // Only invoices whose date starts with the chosen month are counted. A "sales"
                    // invoice goes to the BS form and a "purchase" invoice to BA.
                    if (inv.Str("date").StartsWith(m, StringComparison.Ordinal) && U.In(inv.Str("type"), "sales", "purchase"))
                    {
                        string form = inv.Str("type") == "sales" ? "BS" : "BA";
                        string party = Regex.Replace(inv.Str("partyTax"), @"\D", "");
                        // A tax number with fewer than 10 digits is replaced with the digits from
                        // the linked customer or supplier record, when the invoice has a partyId.
                        if (party.Length < 10 && U.B(inv["partyId"]))
                        {
                            JObj p = inv.Str("partyType") == "customer" ? FindCustomer(inv.Str("partyId")) : JArrExt.FindByIdCi(Arr("suppliers"), inv.Str("partyId"));
                            if (p != null) party = Regex.Replace(p.Str("taxNumber"), @"\D", "");
                        }
                        // Invoices are grouped by form and tax number, for example
                        // "BS|1234567890". Without any digits, the lower-cased party name is used
                        // instead.
                        string key = form + "|" + (party.Length > 0 ? party : inv.Str("partyName").ToLowerInvariant());
                        if (!map.ContainsKey(key)) map[key] = U.O("form", form, "partyName", inv.Str("partyName"), "taxNumber", party, "count", 0L, "net", 0d);
                        map[key].Set("count", (long)(U.I(map[key]["count"]) + 1)).Set("net", Math.Round(map[key].Num("net") + inv.Num("net"), 2));
                    }
                }
                JArr rows = new JArr();
                // Rows are sorted by form and then by net amount, largest first. A row is flagged
                // as reportable when its net amount is at least the limit.
                foreach (JObj r in map.Values.OrderBy(x => x.Str("form")).ThenByDescending(x => x.Num("net")))
                {
                    r.Set("reportable", r.Num("net") >= limit);
                    rows.Add(r);
                }
                c.SendJson(U.O("ok", true, "month", m, "limit", limit, "rows", rows), 200);
                return true;
            }

            // ---- Cari listesi (telefon aramayı besler) ----
            if (path == "/api/k17/carilist")
            {
                if (method != "GET") return false;
                // These maps keep the latest business-day key and the kind of activity for each
                // party. Supplier ids get an "s:" prefix so they cannot collide with customer ids.
                Dictionary<string, string> last = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> lastKind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                System.Action<string, object, string> note = (partyId, dateValue, kind) =>
                {
                    string d = BizKey(dateValue);
                    if (d.Length == 0) return;
                    string ex;
                    // Since BizKey is used, activity before the day's end hour counts toward the
                    // previous day. A later key replaces the stored one, and on a tie the first
                    // one seen is kept.
                    if (!last.TryGetValue(partyId, out ex) || string.CompareOrdinal(d, ex) > 0) { last[partyId] = d; lastKind[partyId] = kind; }
                };
                // Cancelled sales and sales without a customer are skipped. Credit sales are
                // labelled separately from other sales.
                foreach (JObj s in Arr("sales").Objs())
                    if (!s.Bool("cancelled") && s.Str("customerId").Length > 0) note(s.Str("customerId"), s["date"], s.Str("payment") == "Veresiye" ? "Veresiye satış" : "Satış");
                foreach (JObj r in Arr("customerPayments").Objs()) note(r.Str("customerId"), r["date"], "Tahsilat");
                InitializeOperationsState();
                foreach (JObj r in Arr("supplierLedger").Objs()) note("s:" + r.Str("supplierId"), r["date"], r.Str("type"));
                // Days are counted from the last key to today, and -1 means the party has no
                // recorded activity.
                Func<string, long> days = (dk) => { DateTime d0; return dk.Length > 0 && DateTime.TryParseExact(dk, "yyyy-MM-dd", U.Inv, System.Globalization.DateTimeStyles.None, out d0) ? (long)(DateTime.Today - d0).TotalDays : -1L; };
                JArr rows = new JArr();
                foreach (JObj c2 in Arr("customers").Objs())
                {
                    string d, kk; last.TryGetValue(c2.Str("id"), out d); d = d ?? ""; lastKind.TryGetValue(c2.Str("id"), out kk);
                    double bal = c2.Num("balance");
                    // A positive customer balance is reported as debt and a negative one as
                    // credit. overLimit is set only when a limit greater than zero is exceeded.
                    rows.Add(U.O("type", "customer", "id", c2["id"], "name", c2["name"], "code", c2.Str("code"), "group", c2.Str("group"), "phone", c2.Str("phone"), "debt", bal > 0 ? bal : 0.0, "credit", bal < 0 ? -bal : 0.0, "limit", c2.Num("limit"), "overLimit", c2.Num("limit") > 0 && bal > c2.Num("limit"), "lastDate", d, "lastKind", kk ?? "", "days", days(d), "blacklist", c2.Bool("blacklist")));
                }
                foreach (JObj s in Arr("suppliers").Objs())
                {
                    string key = "s:" + s.Str("id");
                    string d, kk; last.TryGetValue(key, out d); d = d ?? ""; lastKind.TryGetValue(key, out kk);
                    double bal = K17SupplierBalance(s.Str("id"));
                    // The signs are reversed compared with customers: a negative ledger total is
                    // reported as debt and a positive one as credit.
                    rows.Add(U.O("type", "supplier", "id", s["id"], "name", s["name"], "code", "", "group", "Toptancı", "phone", s.Str("phone"), "debt", bal < 0 ? -bal : 0.0, "credit", bal > 0 ? bal : 0.0, "limit", 0.0, "overLimit", false, "lastDate", d, "lastKind", kk ?? "", "days", days(d), "blacklist", false));
                }
                c.SendJson(U.O("ok", true, "rows", rows), 200);
                return true;
            }

            // Reached only for paths under /api/k17/ that match none of the routes above.
            throw new UserError("İşlem bulunamadı.");
        }
    }
}
