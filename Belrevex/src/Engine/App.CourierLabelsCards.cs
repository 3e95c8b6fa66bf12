/*
 * Backs the courier delivery screen, the shelf and barcode label queue, the prepaid card and other
 * back-office operations reached under /api/f27/, a support-tool launcher that checks the
 * download's signature, and field-sales sync data with its log. Each area first obtains its state
 * object through its InitializeF26, InitializeF27 or InitializeF28 call and then reads or changes
 * arrays inside it. The shared customers array holds the card fields, so card work changes
 * customer records directly. Changes are written only when Save runs, which InvokeF27 and
 * AddF27LabelRequest do after a mutating step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Builds the courier screen from one of two sources, chosen by the businessSector setting:
        /// restaurant deliveries from F26Public, or the deliveries array in the F26 state. Both are
        /// reshaped into one common row form, with "rest" marking the source. It returns this
        /// courier's open orders ("mine"), open orders with no courier ("pool"), and today's
        /// finished count and cash total.
        /// </summary>
        public JObj F27CourierView(JObj user)
        {
            JObj st = InitializeF26();
            JObj courier = F27CourierFor(user);
            JObj pub = F26Public();
            bool restaurant = U.Eq(Settings.Str("businessSector"), "restaurant");
            var orders = new List<JObj>();
            if (restaurant)
            {
                // Restaurant rows take their id from orderId and always carry payment "Adisyon",
                // so they never add to cashToday, which sums only "Nakit" rows.
                foreach (JObj r in pub.Arr("restaurantDeliveries").Objs())
                    orders.Add(U.O("id", r.Str("orderId"), "no", r.Str("no"), "createdAt", r["createdAt"], "customerName", r["customerName"], "phone", r["phone"], "address", r["address"], "note", r["note"], "total", r.Num("total"), "payment", "Adisyon", "status", r.Str("status"), "courierId", r.Str("courierId"), "items", r["items"], "rest", true));
            }
            else
            {
                foreach (JObj d in st.ArrOrNew("deliveries").Objs())
                {
                    // Items are reduced to name and qty, and a delivery without an items array
                    // yields an empty list.
                    var items = new JArr();
                    foreach (JObj it in (d.Arr("items") ?? new JArr()).Objs())
                        items.Add(U.O("name", it["name"], "qty", it["qty"]));
                    orders.Add(U.O("id", d.Str("id"), "no", d.Str("no"), "createdAt", d["createdAt"], "customerName", d["customerName"], "phone", d["phone"], "address", d["address"], "note", d["note"], "total", d.Num("total"), "payment", d.Str("payment"), "status", d.Str("status"), "courierId", d.Str("courierId"), "items", items, "rest", false));
                }
            }
            // 'Ödeme bekliyor' is kept out of the open list but is counted as done below, so such
            // orders leave both courier lists yet still count toward today's tally.
            var open = orders.Where(x => !U.In(x.Str("status"), new[] { "Teslim edildi", "İptal", "Ödeme bekliyor" })).ToList();
            // With no linked courier the id "-" is used, so "mine" and "done" can match only
            // orders whose courierId is literally "-".
            string cid = courier != null ? courier.Str("id") : "-";
            string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
            // The day comes from createdAt, not from the delivery time, so an order created
            // yesterday and delivered today is not counted in doneToday.
            var done = orders.Where(x => U.Eq(x.Str("courierId"), cid) && U.In(x.Str("status"), new[] { "Teslim edildi", "Ödeme bekliyor" }) && F27DateKey(x["createdAt"]) == today).ToList();
            return U.O("ok", true, "courier", courier != null ? U.O("id", courier["id"], "name", courier["name"]) : null, "mine", ArrOf(open.Where(x => U.Eq(x.Str("courierId"), cid))), "pool", ArrOf(open.Where(x => !U.B(x["courierId"]))), "doneToday", (long)done.Count, "cashToday", F26Money(done.Where(x => x.Str("payment") == "Nakit").Sum(x => x.Num("total"))), "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"));
        }

        /// <summary>
        /// "list" is answered before the courier check, so a user without a linked courier still
        /// gets the view. Every other op needs a linked courier, looks the order up in the same
        /// source as the view, and finishes by returning a freshly built view.
        /// </summary>
        public JObj InvokeF27Courier(JObj user, string op, JObj b)
        {
            JObj courier = F27CourierFor(user);
            if (op == "list") return F27CourierView(user);
            if (courier == null) throw new UserError("Bu kullanıcı bir kuryeye bağlı değil. Kasada Paket servis → Kuryeler ekranından kuryeye bu kullanıcıyı seçin.");
            JObj st = InitializeF26();
            bool rest = U.Eq(Settings.Str("businessSector"), "restaurant");
            string id = b.Str("id");
            JObj d = rest ? F26Public().Arr("restaurantDeliveries").Objs().FirstOrDefault(x => x.Str("orderId") == id) : JArrExt.FindByIdCi(st.ArrOrNew("deliveries"), id);
            if (d == null) throw new UserError("Sipariş bulunamadı.");
            // Only 'Teslim edildi' and 'İptal' are treated as finished here, so an order in 'Ödeme
            // bekliyor' can still be acted on.
            if (U.In(d.Str("status"), new[] { "Teslim edildi", "İptal" })) throw new UserError("Bu sipariş tamamlanmış.");
            // An order with an empty courierId can be claimed by any linked courier, while an
            // order held by another courier is refused.
            if (U.B(d["courierId"]) && d.Str("courierId") != courier.Str("id")) throw new UserError("Bu sipariş başka bir kuryede.");
            string actorName = "Kurye · " + courier.Str("name");
            // The actor passed to InvokeF26 carries the cashier role and a display name built from
            // the courier's name, so status changes are recorded under that name.
            JObj actor = U.O("displayName", actorName, "role", "Kasiyer");
            // Restaurant bodies are keyed by orderId and delivery bodies by id, and both carry
            // this courier's id with every status change.
            Func<string, JObj> statusBody = status => rest
                ? U.O("orderId", id, "status", status, "courierId", courier["id"])
                : U.O("id", id, "status", status, "courierId", courier["id"]);
            switch (op)
            {
                case "take":
                    // "take" sends the order's current status unchanged together with this
                    // courier's id.
                    InvokeF26("delivery/status", statusBody(d.Str("status")), actor);
                    break;
                case "onway":
                    InvokeF26("delivery/status", statusBody("Yolda"), actor);
                    break;
                case "deliver":
                    if (rest)
                    {
                        JObj body = statusBody("Teslim edildi");
                        // A payment other than "Nakit" or "Kart" is sent as an empty string.
                        body.Set("payment", U.In(b.Str("payment"), new[] { "Nakit", "Kart" }) ? b.Str("payment") : "");
                        InvokeF26("delivery/status", body, actor);
                    }
                    else
                    {
                        string payment = b.Str("payment");
                        // Example: a request payment of "Havale" falls back to the stored payment,
                        // which gives "Kart" if the stored value is "Kart" and "Nakit" otherwise.
                        // A stored "Ödendi" then forces "Kart" whatever was chosen.
                        if (!U.In(payment, new[] { "Nakit", "Kart" })) payment = d.Str("payment") == "Kart" ? "Kart" : "Nakit";
                        if (d.Str("payment") == "Ödendi") payment = "Kart";
                        // This path does not go through delivery/status, so the courier is written
                        // onto the stored delivery directly before completion.
                        d.Set("courierId", courier["id"]);
                        // The terminal user's id and username are the app user's values prefixed
                        // with "kurye-", and the F26Internal flag marks the request as internal.
                        var ctx = new Ctx
                        {
                            Method = "POST",
                            TerminalCapture = true,
                            F26Internal = true,
                            TerminalUser = U.O("id", "kurye-" + user.Str("id"), "displayName", actorName, "role", "Kasiyer", "username", "kurye-" + user.Str("username")),
                        };
                        // The request passes print as false.
                        CompleteF26Delivery(ctx, U.O("id", id, "payment", payment, "print", false));
                    }
                    break;
                default: throw new UserError("İşlem desteklenmiyor. Uygulamayı güncelleyin.");
            }
            return F27CourierView(user);
        }

        /// <summary>
        /// Queues a label request for an existing product. Any kind other than "barcode" becomes
        /// "shelf", and qty is clamped to 1..100, so 0 becomes 1 and 250 becomes 100.
        /// </summary>
        public JObj AddF27LabelRequest(JObj b, JObj user)
        {
            JObj st = InitializeF27();
            JObj p = FindProduct(b.Str("productId"));
            if (p == null) throw new UserError("Ürün bulunamadı.");
            string kind = b.Str("kind") == "barcode" ? "barcode" : "shelf";
            int qty = Math.Max(1, Math.Min(100, U.I(b["qty"])));
            // The counter is stored before the row is built so the row takes the new value; a
            // labelSeq of 41 gives a row id of 42.
            st.Set("labelSeq", (long)(U.I(st["labelSeq"]) + 1));
            JObj row = U.O("id", (long)U.I(st["labelSeq"]), "date", U.NowIso(), "productId", p.Str("id"), "productName", p.Str("name"), "kind", kind, "qty", (long)qty, "user", user != null ? user.Str("displayName") : "");
            JArr queue = st.ArrOrNew("labelQueue");
            queue.Add(row);
            // After each add the queue is passed to KeepLast with 500, and then the change is
            // saved.
            KeepLast(queue, 500);
            Save();
            return U.O("ok", true, "queued", (long)queue.Count, "message", "Etiket isteği kasaya gönderildi: " + p.Str("name"));
        }

        /// <summary>
        /// Card holders are customers with a non-empty cardNo, and cardTotal is the sum of their
        /// cardBalance values.
        /// </summary>
        public JObj F27Public()
        {
            JObj st = InitializeF27();
            var holders = Arr("customers").Objs().Where(c => U.B(c["cardNo"])).ToList();
            // LINQ ToList makes a new list, so taking only the last 500 entries leaves the stored
            // cardTx untouched. With 620 entries, items 120..619 are returned.
            List<object> tx = st.ArrOrNew("cardTx").ToList();
            if (tx.Count > 500) tx = tx.GetRange(tx.Count - 500, 500);
            return U.O("card", st["card"], "cardHolders", (long)holders.Count, "cardTotal", F26Money(holders.Sum(h => h.Num("cardBalance"))), "cardTx", new JArr(tx), "reports", st.ArrOrNew("reports"), "labelQueue", st.ArrOrNew("labelQueue"));
        }

        /// <summary>
        /// Checks the Authenticode signature through WinVerifyTrust with the generic verify action,
        /// using structures placed in unmanaged memory. It then matches the signer subject against
        /// subjectMatch as a case-insensitive regex, anywhere in the subject. Any nonzero result or
        /// any exception returns false, and both buffers are freed in every case.
        /// </summary>
        private static bool AuthenticodeValid(string path, string subjectMatch)
        {
            var file = new WtFile { cbStruct = Marshal.SizeOf(typeof(WtFile)), path = path };
            IntPtr fptr = Marshal.AllocHGlobal(Marshal.SizeOf(file));
            // The file structure is marshalled first because the WINTRUST_DATA block must hold its
            // pointer.
            Marshal.StructureToPtr(file, fptr, false);
            var data = new WtData
            {
                cbStruct = Marshal.SizeOf(typeof(WtData)),
                ui = 2,
                revoke = 0,
                choice = 1,
                file = fptr,
                stateAction = 0,
                prov = 16,
            };
            IntPtr dptr = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, dptr, false);
            try
            {
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                int hr = WinVerifyTrust(new IntPtr(-1), new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), dptr);
                // Any nonzero HRESULT, such as an unsigned or untrusted file, fails the check
                // before the certificate is read.
                if (hr != 0) return false;
                var cert = X509Certificate.CreateFromSignedFile(path);
                // A null subject is matched as an empty string.
                return Regex.IsMatch(cert.Subject ?? "", subjectMatch, RegexOptions.IgnoreCase);
            }
            catch
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(dptr);
                Marshal.FreeHGlobal(fptr);
            }
        }

        /// <summary>
        /// Starts the first AnyDesk.exe found, searching ProgramFiles(x86), then ProgramFiles, then
        /// the local support folder. If none exists, it downloads a copy, checks its size and
        /// signature, and only then moves it into place and starts it. The returned "downloaded"
        /// flag tells which path ran.
        /// </summary>
        private JObj StartF27AnyDesk()
        {
            string localApp = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // If LOCALAPPDATA is missing, the support folder is placed under the temp path.
            if (string.IsNullOrEmpty(localApp)) localApp = Path.GetTempPath();
            string dir = Path.Combine(localApp, "BelvaTor V9", "Destek");
            var roots = new List<string>();
            // Unset variables are skipped, for example ProgramFiles(x86) on 32-bit Windows.
            foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
            {
                if (!string.IsNullOrEmpty(pf)) roots.Add(Path.Combine(pf, "AnyDesk", "AnyDesk.exe"));
            }
            // The local copy is checked last, so an installed copy wins.
            roots.Add(Path.Combine(dir, "AnyDesk.exe"));
            foreach (string candidate in roots)
            {
                if (File.Exists(candidate))
                {
                    Process.Start(new ProcessStartInfo(candidate) { UseShellExecute = true });
                    return U.O("started", true, "downloaded", false);
                }
            }
            Directory.CreateDirectory(dir);
            // The download goes to a separate name so that an incomplete file never sits at the
            // AnyDesk.exe path.
            string temp = Path.Combine(dir, "AnyDesk.download");
            try
            {
                // OR-ing adds TLS 1.2 for the whole process without dropping protocols already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.DownloadFile("https://download.anydesk.com/AnyDesk.exe", temp);
                }
            }
            catch
            {
                // Cleanup runs in its own try so a failed delete cannot hide the UserError.
                try { File.Delete(temp); } catch { }
                throw new UserError("AnyDesk indirilemedi. İnternet bağlantısını kontrol edin ya da \"AnyDesk indirme sayfasını aç\" ile elle indirin.");
            }
            // Downloads under 1,000,000 bytes are discarded as incomplete.
            if (new FileInfo(temp).Length < 1000000L)
            {
                try { File.Delete(temp); } catch { }
                throw new UserError("AnyDesk dosyası eksik indi. Tekrar deneyin.");
            }
            if (!AuthenticodeValid(temp, "AnyDesk"))
            {
                try { File.Delete(temp); } catch { }
                throw new UserError("İndirilen AnyDesk dosyasının imzası doğrulanamadı; güvenlik için açılmadı.");
            }
            string dest = Path.Combine(dir, "AnyDesk.exe");
            // File.Move fails when the target exists, so any old copy is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(temp, dest);
            Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
            return U.O("started", true, "downloaded", true);
        }

        /// <summary>
        /// Dispatches one card, report, label, export, import or support op by name. Read-only
        /// cases clear the mutates flag; every other case is audited and saved afterwards. Every
        /// response carries a fresh F27Public snapshot.
        /// </summary>
        private JObj InvokeF27(string op, JObj b, JObj user)
        {
            JObj st = InitializeF27();
            // A missing user is recorded as "Yönetici" in card transactions and audits.
            string by = user != null ? user.Str("displayName") : "Yönetici";
            // The label list is answered before the role check and without an audit or Save.
            if (op == "labels/list") return U.O("ok", true, "labels", st.ArrOrNew("labelQueue"));
            // Manager means the role string is exactly "Yönetici", so a null user never qualifies
            // for the ops listed next.
            bool manager = user != null && user.Str("role") == "Yönetici";
            if (U.In(op, new[] { "card/settings", "card/remove", "card/refund", "import/run" }) && !manager) throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
            object result = null;
            bool mutates = true;
            switch (op)
            {
                case "state": mutates = false; break;
                case "card/settings":
                    st.Set("card", U.O("enabled", b.Bool("enabled")));
                    break;
                case "card/lookup":
                {
                    mutates = false;
                    JObj cc = FindF27Card(b.Str("cardNo"));
                    if (cc == null) throw new UserError("Bu kart tanımlı değil.");
                    // A customer without a cardActive field is reported as active.
                    result = U.O("id", cc["id"], "name", cc["name"], "phone", cc["phone"], "cardNo", cc["cardNo"], "balance", cc.Num("cardBalance"), "dailyLimit", cc.Num("cardDailyLimit"), "todaySpent", F27TodaySpent(cc), "active", cc.Has("cardActive") ? cc.Bool("cardActive") : true);
                    break;
                }
                case "card/assign":
                {
                    string cardNo = F27CardKey(b.Str("cardNo"));
                    // The key from F27CardKey must be 3–40 characters of digits, uppercase
                    // letters, dot, underscore or hyphen, with \A and \z anchoring the whole
                    // string. "AB" fails on length.
                    if (cardNo.Length < 3 || cardNo.Length > 40 || !U.Match(cardNo, @"\A[0-9A-Z._-]+\z")) throw new UserError("Kart numarası 3–40 karakter olmalı (rakam, harf). Kartı okuyucuya okutun.");
                    JObj c;
                    if (U.B(b["customerId"]))
                    {
                        c = FindCustomer(b.Str("customerId"));
                        if (c == null) throw new UserError("Müşteri bulunamadı.");
                    }
                    else
                    {
                        // Without a customerId, a new customer is built from the request text and
                        // appended to customers before the card is checked.
                        string nm = ReadRestaurantText(b["name"], 80, true);
                        c = U.O("id", U.NewId(), "name", nm, "phone", ReadRestaurantText(b["phone"], 30, false), "note", ReadRestaurantText(b["note"], 200, false), "balance", 0.0, "wholesale", false, "defaultPriceLevel", 1L);
                        Arr("customers").Add(c);
                    }
                    JObj usedBy = FindF27Card(cardNo);
                    // Giving a card to the customer who already holds it is allowed, while a card
                    // held by someone else is refused with that holder's name.
                    if (usedBy != null && !U.Eq(usedBy.Str("id"), c.Str("id"))) throw new UserError("Bu kart başka bir kişiye tanımlı: " + usedBy.Str("name"));
                    string before = c.Str("cardNo");
                    c.Set("cardNo", cardNo);
                    // An existing balance is kept when the card number changes, and only a
                    // customer without cardBalance starts at 0.
                    if (!c.Has("cardBalance")) c.Set("cardBalance", 0.0);
                    c.Set("cardActive", true);
                    // Every assign sets the card active and writes the daily limit again, using
                    // the request's dailyLimit with the bounds 0 and 1000000.
                    c.Set("cardDailyLimit", F26Number(b["dailyLimit"], 0.0, 1000000, "Günlük limit", 0.0));
                    if (U.B(b["note"])) c.Set("note", ReadRestaurantText(b["note"], 200, false));
                    // With an old card "A1" and a new card "B2", the note reads "Kart değişti: A1
                    // → B2". An empty or unchanged card gives "Kart tanımlandı".
                    AddF27CardTx(c, "assign", 0, "", "", by, before.Length > 0 && before != cardNo ? "Kart değişti: " + before + " → " + cardNo : "Kart tanımlandı");
                    result = c;
                    break;
                }
                case "card/load":
                {
                    JObj c = FindCustomer(b.Str("customerId"));
                    if (c == null || !U.B(c["cardNo"])) throw new UserError("Kart bulunamadı.");
                    double amount = OperationNumber(b["amount"], 0.01, 1000000, "Yükleme tutarı");
                    // Any method other than "Kart" is treated as cash.
                    string method = b.Str("method") == "Kart" ? "Kart" : "Nakit";
                    c.Set("cardBalance", F26Money(c.Num("cardBalance") + amount));
                    JObj tx = AddF27CardTx(c, "load", amount, method, "", by, ReadRestaurantText(b["note"], 160, false));
                    string warning = "";
                    // Only cash loads reach the cash drawer, as income. If AddCashOperation
                    // throws, the balance change still stands and is saved, and only a warning is
                    // returned.
                    if (method == "Nakit") { try { AddCashOperation("Gelir", amount, "Kart bakiye yükleme", c.Str("name") + " · " + c.Str("cardNo"), by, tx.Str("id")); } catch { warning = "Kasa vardiyası açık olmadığı için yükleme kasaya işlenmedi."; } }
                    result = U.O("customer", c, "tx", tx, "warning", warning);
                    break;
                }
                case "card/refund":
                {
                    JObj c = FindCustomer(b.Str("customerId"));
                    if (c == null || !U.B(c["cardNo"])) throw new UserError("Kart bulunamadı.");
                    double amount = OperationNumber(b["amount"], 0.01, 1000000, "İade tutarı");
                    // The refund cannot exceed the balance: with a balance of 50, a refund of 60
                    // is refused and a refund of 50 leaves 0.
                    if (amount > c.Num("cardBalance")) throw new UserError("İade tutarı kart bakiyesinden fazla olamaz.");
                    c.Set("cardBalance", F26Money(c.Num("cardBalance") - amount));
                    // Refunds are always recorded as cash and posted to the drawer as an expense,
                    // with the same warning fallback as loads.
                    JObj tx = AddF27CardTx(c, "refund", amount, "Nakit", "", by, ReadRestaurantText(b["note"], 160, false));
                    string warning = "";
                    try { AddCashOperation("Gider", amount, "Kart bakiye iadesi", c.Str("name") + " · " + c.Str("cardNo"), by, tx.Str("id")); } catch { warning = "Kasa vardiyası açık olmadığı için iade kasaya işlenmedi."; }
                    result = U.O("customer", c, "tx", tx, "warning", warning);
                    break;
                }
                case "card/update":
                {
                    JObj c = FindCustomer(b.Str("customerId"));
                    if (c == null || !U.B(c["cardNo"])) throw new UserError("Kart bulunamadı.");
                    // Only fields present in the request change. Toggling active logs an open or
                    // block transaction, while a limit change logs none.
                    if (b["active"] != null)
                    {
                        bool act = b.Bool("active");
                        c.Set("cardActive", act);
                        AddF27CardTx(c, act ? "open" : "block", 0, "", "", by, act ? "Kart açıldı" : "Kart kapatıldı");
                    }
                    if (b["dailyLimit"] != null) c.Set("cardDailyLimit", F26Number(b["dailyLimit"], 0.0, 1000000, "Günlük limit", 0.0));
                    result = c;
                    break;
                }
                case "card/remove":
                {
                    JObj c = FindCustomer(b.Str("customerId"));
                    if (c == null || !U.B(c["cardNo"])) throw new UserError("Kart bulunamadı.");
                    // Only a positive balance blocks removal.
                    if (c.Num("cardBalance") > 0) throw new UserError("Kartta bakiye var. Önce bakiyeyi iade edin.");
                    // The transaction is written while the customer still has its card number.
                    // Clearing the card afterwards leaves cardBalance on the record.
                    AddF27CardTx(c, "remove", 0, "", "", by, "Kart kaldırıldı");
                    c.Set("cardNo", "").Set("cardActive", false);
                    break;
                }
                case "report/save":
                {
                    string nm = ReadRestaurantText(b["name"], 80, true);
                    object cfg = b["config"];
                    // The config must be a JNode or a value for which the U.B check returns true.
                    if (!U.B(cfg) && !(cfg is JNode)) throw new UserError("Rapor ayarı eksik.");
                    // The length cap of 4000 characters applies to the serialized text. The stored
                    // config is parsed back from that text, not the request object itself.
                    string raw = Json.Write(cfg);
                    if (raw.Length > 4000) throw new UserError("Rapor ayarı çok uzun.");
                    // An unknown id falls through to creating a report with a newly generated id,
                    // and the cap of 100 applies only to new reports.
                    JObj r = U.B(b["id"]) ? JArrExt.FindByIdCi(st.ArrOrNew("reports"), b.Str("id")) : null;
                    if (r == null)
                    {
                        if (st.ArrOrNew("reports").Count >= 100) throw new UserError("En fazla 100 rapor kaydedilebilir.");
                        r = U.O("id", U.NewId(), "name", "", "config", null, "createdAt", U.NowIso());
                        st.ArrOrNew("reports").Add(r);
                    }
                    r.Set("name", nm).Set("config", Json.Parse(raw));
                    result = r;
                    break;
                }
                case "report/delete":
                    RemoveById(st.ArrOrNew("reports"), b.Str("id"));
                    break;
                case "labels/clear":
                {
                    var ids = new HashSet<int>();
                    JArr del = b.Arr("ids");
                    // Ids are converted with U.I and compared against each row's converted id, and
                    // a missing ids array removes nothing.
                    if (del != null) foreach (object x in del) ids.Add(U.I(x));
                    st.ArrOrNew("labelQueue").RemoveAll(delegate(object o) { JObj x = (JObj)o; return ids.Contains(U.I(x["id"])); });
                    break;
                }
                case "support/anydesk":
                    mutates = false;
                    result = StartF27AnyDesk();
                    break;
                case "xlsx":
                {
                    mutates = false;
                    byte[] data = ExcelIO.NewXlsx((b.Arr("sheets") != null ? b.Arr("sheets") : new JArr()).Objs().ToList());
                    // Characters not allowed in Windows file names become underscores, so "a/b:c"
                    // becomes "a_b_c". The workbook is returned as base64.
                    result = U.O("fileName", Regex.Replace(b.Str("fileName"), "[\\\\/:*?\"<>|]", "_"), "dataBase64", Convert.ToBase64String(data));
                    break;
                }
                case "import/preview":
                    mutates = false;
                    result = F27ImportPreview(b);
                    break;
                case "import/run":
                {
                    // The run skips the general audit and Save and writes its own audit entry with
                    // the added and updated counts from the result.
                    mutates = false;
                    JObj r = InvokeF27Import(b, by);
                    result = r;
                    AddOperationAudit("Devir " + b.Str("kind"), by, U.O("added", r["added"], "updated", r["updated"]));
                    break;
                }
                default: throw new UserError("İşlem bulunamadı.");
            }
            if (mutates)
            {
                // The audit detail always records b's customerId, which report and label ops may
                // not supply.
                AddOperationAudit("F27 " + op, by, U.O("id", b.Str("customerId")));
                Save();
            }
            return U.O("ok", true, "result", result, "f27", F27Public());
        }

        /// <summary>
        /// Serves paths under /api/f27/ and returns false for any other path so other handlers can
        /// try. The op is the text after the 9-character prefix, so "/api/f27/card/load" becomes
        /// "card/load". A GET is handled with an empty body, and the result is sent with status
        /// 200.
        /// </summary>
        private bool HandleF27Api(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/f27/", StringComparison.Ordinal)) return false;
            // A terminal-captured request is refused unless it is marked F26Internal.
            if (c.TerminalCapture && !c.F26Internal) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
            JObj user = SessionUser(c);
            string op = path.Substring(9);
            JObj b = method == "POST" ? c.Obj() : new JObj();
            c.SendJson(InvokeF27(op, b, user), 200);
            return true;
        }

        /// <summary>
        /// Runs InitializeOperationsState first, then gets the "f28" object and replaces a missing
        /// or non-array log with an empty array.
        /// </summary>
        private JObj InitializeF28()
        {
            InitializeOperationsState();
            JObj st = State.ObjOrNew("f28");
            if (!(st["log"] is JArr)) st.Set("log", new JArr());
            return st;
        }

        /// <summary>
        /// Returns a sync snapshot of all customers and products under short keys, plus the calling
        /// user's last 40 log rows. Address falls back to the customer's note, and the price level
        /// is never below 1.
        /// </summary>
        public JObj F28Data(JObj user)
        {
            JObj st = InitializeF28();
            JArr customers = new JArr();
            foreach (JObj c in Arr("customers").Objs())
                customers.Add(U.O("id", c.Str("id"), "name", c.Str("name"), "phone", c.Str("phone"), "address", U.B(c["address"]) ? c.Str("address") : c.Str("note"), "balance", c.Num("balance"), "limit", c.Num("limit"), "level", (long)Math.Max(1, U.I(c["defaultPriceLevel"]))));
            JArr products = new JArr();
            foreach (JObj p in Arr("products").Objs())
                products.Add(U.O("id", p.Str("id"), "n", p.Str("name"), "b", p.Str("barcode"), "c", p.Str("category"), "u", p.Str("unit"), "p1", p.Num("salePrice"), "p2", p.Num("salePrice2"), "p3", p.Num("salePrice3"), "s", p.Num("stock"), "v", p.Num("vat")));
            var recent = st.ArrOrNew("log").Objs().Where(x => U.Eq(x.Str("userId"), user.Str("id"))).ToList();
            if (recent.Count > 40) recent = recent.GetRange(recent.Count - 40, 40);
            return U.O("ok", true, "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"), "syncedAt", U.NowIso(), "customers", customers, "products", products, "recent", ArrOf(recent));
        }

        /// <summary>
        /// Appends one sync result per entry, passes total through F26Money, and hands the log to
        /// KeepLast with 20000. It does not call Save.
        /// </summary>
        private JObj AddF28Log(JObj user, JObj e, string status, string message, string reference, double total)
        {
            JObj st = InitializeF28();
            JObj row = U.O("id", e.Str("id"), "type", e.Str("type"), "userId", user.Str("id"), "userName", user.Str("name"), "customerId", e.Str("customerId"), "customerName", e.Str("customerName"), "payment", e.Str("payment"), "total", F26Money(total), "createdAt", e.Str("createdAt"), "syncedAt", U.NowIso(), "status", status, "message", message, "ref", reference, "note", ReadRestaurantText(e["note"], 200, false));
            JArr log = st.ArrOrNew("log");
            log.Add(row);
            KeepLast(log, 20000);
            return row;
        }
    }
}
