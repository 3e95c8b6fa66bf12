/*
 * Implements request handlers and rule checks for a sales back end, all working on one State tree
 * that is extended lazily and persisted through Save. HandleK14 and HandleK15 each claim a path
 * prefix. They return false when a path or method is not theirs, and throw UserError for rejected
 * input. K14Approval is the shared approval-password gate: when it returns true a 403 has already
 * been sent, and the caller must stop at once. The alcohol lock works in two steps: AlcoholGate37
 * must run first in a request to set _alcoholOk37, which AlcoholGuard37 later reads. K14LinePrice,
 * K15Perm and K15MaxDiscount together decide what a user may do to a sale line's price.
 */
using System;
using System.Collections.Generic;
using Belrevex.Core;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        // =================================================================
        //  28.5.1 / FX-3 — ürün düzenlemede uyarı barkodu mükerrer kontrolü
        // =================================================================
        private void K14AssertMainBarcode(JObj body)
        {
            // Barcodes are compared by their ProductBarcodeKey45 key rather than raw text, the
            // same key K15ProductUnits and K15UnitFactor use; an empty key means there is no
            // barcode to check.
            string key = ProductBarcodeKey45(body.Str("barcode"));
            if (key.Length == 0)
            {
                return;
            }
            // The product being edited is skipped by id so it cannot clash with itself; only the
            // keys from K14AltKeys of other products are searched here, not their main barcodes.
            JObj dup = Arr("products").Objs().FirstOrDefault(p => !U.Eq(p.Str("id"), body.Str("id")) && K14AltKeys(p).Contains(key));
            if (dup != null)
            {
                throw new UserError("Bu barkod başka bir ürünün ek barkodu: " + dup.Str("name"));
            }
        }

        // =================================================================
        //  40 — gece alkol satışı kilidi: parola / yönetici onayı
        // =================================================================
        private static bool AlcoholWindow37(string from, string to, DateTime now)
        {
            // Times are read as HH:MM by fixed position and turned into minutes since midnight;
            // AlcoholNow37 checks the format before calling. Example: "22:00" gives 1320 and
            // "06:00" gives 360.
            int start = int.Parse(from.Substring(0, 2)) * 60 + int.Parse(from.Substring(3, 2));
            int end = int.Parse(to.Substring(0, 2)) * 60 + int.Parse(to.Substring(3, 2));
            int cur = now.Hour * 60 + now.Minute;
            // Equal start and end is treated as an empty window, so the lock never applies rather
            // than applying all day.
            if (start == end)
            {
                return false;
            }
            // When start is after end the window crosses midnight and the test becomes an OR: with
            // 1320 and 360, 23:30 (1410) and 05:59 (359) are inside, while 06:00 (360) is not,
            // because end is exclusive.
            return start < end ? cur >= start && cur < end : cur >= start || cur < end;
        }
        private bool AlcoholNow37(out string from, out string to)
        {
            from = SettingText("alcoholFrom", "22:00");
            to = SettingText("alcoholTo", "06:00");
            // Any alcoholLock value other than "off" turns on the window check; a malformed from
            // or to time switches the lock off instead of throwing.
            if (SettingText("alcoholLock", "off") == "off" || !U.Match(from, "^\\d{2}:\\d{2}$") || !U.Match(to, "^\\d{2}:\\d{2}$"))
            {
                return false;
            }
            return AlcoholWindow37(from, to, DateTime.Now);
        }
        /// <summary>
        /// Must run before AlcoholGuard37 in a request. Only in "approve" mode, inside the window,
        /// and with at least one cart item whose product has the alcohol flag does it ask
        /// K14Approval. A true result means a 403 was already sent; false means carry on.
        /// </summary>
        private bool AlcoholGate37(Ctx c)
        {
            // Resetting first keeps an approval from an earlier call from carrying over to this
            // one.
            _alcoholOk37 = false;
            string from;
            string to;
            if (SettingText("alcoholLock", "off") != "approve" || !AlcoholNow37(out from, out to))
            {
                return false;
            }
            JArr items = c.Obj().Arr("items");
            // Items whose productId no longer resolves are ignored; if no resolved product is
            // flagged alcohol, no password is asked.
            if (items == null || !items.Objs().Any(i => { JObj p = FindProduct(i.Str("productId")); return p != null && p.Bool("alcohol"); }))
            {
                return false;
            }
            if (K14Approval(c, "Gece alkol satışı (" + from + "–" + to + ")"))
            {
                return true;
            }
            // Reaching here means the password was accepted, or approval was skipped for terminal
            // capture or internal calls, so AlcoholGuard37 lets lines through until the next
            // AlcoholGate37 call.
            _alcoholOk37 = true;
            return false;
        }
        private void AlcoholGuard37(Ctx c, JObj product, JObj body)
        {
            string from;
            string to;
            if (!AlcoholNow37(out from, out to) || _alcoholOk37)
            {
                return;
            }
            throw new UserError(product.Str("name") + ": alkollü içki " + from + "–" + to + " arasında satılamaz.");
        }

        // =================================================================
        //  FX-9.16 — satır fiyatı/iskonto doğrulaması
        // =================================================================
        private double K14LinePrice(Ctx c, JObj product, JObj ri, double listPrice, double qty, JObj info)
        {
            // A price override counts only when the field is present and not blank after trimming;
            // a blank value keeps the list price.
            bool hasPrice = ri["priceOverride"] != null && ri.Str("priceOverride").Trim().Length > 0;
            double pctReq = U.D(ri["lineDiscountPct"]);
            double amtReq = U.D(ri["lineDiscountAmount"]);
            // A discount value that U.Bad flags is treated as zero, not rejected.
            if (U.Bad(pctReq))
            {
                pctReq = 0;
            }
            if (U.Bad(amtReq))
            {
                amtReq = 0;
            }
            // With no override and no positive discount the list price is returned and info is
            // left untouched, so callers see no listPrice key in that case.
            if (!hasPrice && pctReq <= 0 && amtReq <= 0)
            {
                return listPrice;
            }

            // Open-price lines (askPrice flag, or no positive list price) skip the edit-mode
            // checks on price but must be given a positive price.
            bool isOpen = product.Bool("askPrice") || listPrice <= 0;
            JObj user = SessionUser(c);
            // No session user, the "Yönetici" role, or an F26Internal context all count as
            // privileged, bypassing edit mode "admin" and the cashier discount cap.
            bool discountPrivileged = user == null || U.Eq(user.Str("role"), "Yönetici") || c.F26Internal;
            string editMode = SettingText("lineEditMode", "all");
            // A non-privileged user without the lineEdit permission is handled as if the mode were
            // "admin", which rejects their edits below; modes "off" and "admin" stay as set.
            if (!discountPrivileged && !K15Perm(user, "lineEdit") && editMode == "all")
            {
                editMode = "admin";
            }

            double basePrice = listPrice;
            if (hasPrice)
            {
                double price = U.D(ri["priceOverride"]);
                // An override must lie between 0 and 10,000,000 inclusive.
                if (U.Bad(price) || price < 0 || price > 10000000)
                {
                    throw new UserError(product.Str("name") + ": fiyat geçersiz.");
                }
                if (!isOpen)
                {
                    // Mode "off" blocks price changes for everyone, privileged users included.
                    if (editMode == "off")
                    {
                        throw new UserError("Satırda fiyat değiştirme ayarlarda kapalı.");
                    }
                    if (editMode == "admin" && !discountPrivileged)
                    {
                        throw new UserError("Satırda fiyat değiştirmek için yönetici yetkisi gerekir.");
                    }
                }
                else if (price <= 0)
                {
                    throw new UserError(product.Str("name") + " için fiyat girin.");
                }
                // The override is rounded to two decimals with midpoints away from zero, and the
                // rest of the method prices from this rounded value.
                basePrice = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            }

            // Gross is the rounded base times qty, e.g. base 10 and qty 3 give 30.
            double gross = Math.Round(basePrice * qty, 2, MidpointRounding.AwayFromZero);
            double discountAmount = 0;
            if (pctReq > 0 || amtReq > 0)
            {
                // Discounts face the same edit-mode rules as price changes, and these apply to
                // open-price products too.
                if (editMode == "off")
                {
                    throw new UserError("Satırda iskonto ayarlarda kapalı.");
                }
                if (editMode == "admin" && !discountPrivileged)
                {
                    throw new UserError("Satırda iskonto için yönetici yetkisi gerekir.");
                }
                if (pctReq > 100)
                {
                    throw new UserError("Satır iskontosu %100'ü geçemez.");
                }
                // A percentage wins over an amount when both are sent. Example: gross 30 at 10%
                // gives 3.00, while an amount of 4 gives 4.00 whatever the gross.
                discountAmount = pctReq > 0 ? Math.Round(gross * pctReq / 100d, 2, MidpointRounding.AwayFromZero) : Math.Round(amtReq, 2, MidpointRounding.AwayFromZero);
                // With qty zero the gross is zero, so any positive discount is refused here.
                if (discountAmount > gross)
                {
                    throw new UserError("Satır iskontosu satır tutarından büyük olamaz.");
                }
            }

            double lineTotal = Math.Round(gross - discountAmount, 2, MidpointRounding.AwayFromZero);
            // The discounted line total is spread back over qty and rounded, so it may not
            // multiply back exactly: 26.00 over 3 gives 8.67. When qty is not positive the base
            // price is returned.
            double unitSale = qty > 0 ? Math.Round(lineTotal / qty, 2, MidpointRounding.AwayFromZero) : basePrice;
            // Cap for non-privileged users on priced products, measured on the final unit price
            // against the list price. Customer discounts are not counted, because no customer id
            // is passed to K15MaxDiscount.
            if (!discountPrivileged && !isOpen && listPrice > 0 && unitSale < listPrice)
            {
                double maxPct = K15MaxDiscount(user, null);
                double usedPct = (listPrice - unitSale) / listPrice * 100d;
                // Example: list 10 and unit 8.67 use 13.3%, refused when the cap is 5. A cap of
                // 100 or more, or one U.Bad flags, means no limit; the 0.001 margin absorbs
                // unit-price rounding.
                if (!U.Bad(maxPct) && maxPct < 100 && usedPct > maxPct + 0.001)
                {
                    throw new UserError(maxPct <= 0 ? "Kasiyer indirim yapamaz. Yönetici hesabıyla giriş yapın." : "Kasiyer satırda en fazla %" + maxPct.ToString("0.##", U.Inv) + " indirim yapabilir.");
                }
            }

            // info reports what was applied; listPrice is always set once any override or discount
            // was requested.
            info.Set("listPrice", listPrice);
            // Overrides within half a cent of the list price are not marked as overridden.
            if (hasPrice && Math.Abs(basePrice - listPrice) > 0.004)
            {
                info.Set("priceOverridden", true).Set("overridePrice", basePrice);
            }
            if (discountAmount > 0)
            {
                // When the discount came as an amount its percentage is derived: 4 off a gross of
                // 30 is stored as 13.33.
                info.Set("lineDiscount", discountAmount).Set("lineDiscountPct", pctReq > 0 ? pctReq : Math.Round(gross > 0 ? (discountAmount / gross * 100) : 0, 2));
            }
            return unitSale;
        }

        // =================================================================
        //  14 — iptal kayıtları: satıştan silinen ürünler ve onay parolası
        // =================================================================
        private bool HandleK14(Ctx c, string path, string method)
        {
            // Paths outside /api/k14/ return false (not handled); any path inside it is either
            // handled here or ends in UserError.
            if (!path.StartsWith("/api/k14/", StringComparison.Ordinal))
            {
                return false;
            }
            // The k14 branch and its voidLines log are created on first use so both routes can
            // rely on them; they reach disk only when Save runs.
            JObj k = State.Obj("k14");
            if (k == null)
            {
                k = new JObj();
                State.Set("k14", k);
            }
            JArr log = k.Arr("voidLines");
            if (log == null)
            {
                log = new JArr();
                k.Set("voidLines", log);
            }
            switch (path)
            {
                case "/api/k14/void":
                    // A wrong method returns false rather than raising an error.
                    if (method != "POST")
                    {
                        return false;
                    }
                    JObj r = c.Obj();
                    JArr lines = r.Arr("items");
                    if (lines == null || lines.Count == 0)
                    {
                        throw new UserError("Silinen ürün yok.");
                    }
                    JObj user = SessionUser(c);
                    bool priv = user == null || U.Eq(user.Str("role"), "Yönetici");
                    string mode = SettingText("voidApproval", "off");
                    // Mode "all" asks every user for the password, "cashier" only users without
                    // the "Yönetici" role (a missing session user counts as privileged), and any
                    // other value asks nobody. When K14Approval returns true a 403 is already sent
                    // and nothing is logged.
                    if ((mode == "all" || (mode == "cashier" && !priv)) && K14Approval(c, r.Str("whole") == "1" ? "Sepeti temizleme" : "Sepetten ürün silme"))
                    {
                        return true;
                    }
                    // One reason and one user name are shared by every line logged in this
                    // request.
                    string reason = U.TrimMax(r.Str("reason"), 120);
                    string who = user != null ? user.Str("displayName") : "";
                    int n = 0;
                    // Only the first 200 lines are read, and lines whose qty is unusable or not
                    // positive are skipped silently, so logged can be lower than the number sent.
                    foreach (JObj l in lines.Objs().Take(200))
                    {
                        double q = U.D(l["qty"]);
                        if (U.Bad(q) || q <= 0)
                        {
                            continue;
                        }
                        JObj p = FindProduct(l.Str("productId"));
                        double up = U.D(l["unitPrice"]);
                        // A missing or negative unit price falls back to the product's current
                        // salePrice, or 0 when the product is unknown.
                        if (U.Bad(up) || up < 0)
                        {
                            up = p != null ? p.Num("salePrice") : 0;
                        }
                        // Name and barcode come from the catalogue when the product still exists,
                        // otherwise from the sent name. total is qty times unit price, e.g. 2.5 ×
                        // 4.10 = 10.25. kind tells apart a cleared cart, a reduced quantity and a
                        // removed line.
                        log.Add(U.O(
                            "id", U.NewId(), "date", U.NowIso(),
                            "productId", l.Str("productId"), "name", p != null ? p.Str("name") : U.TrimMax(l.Str("name"), 120),
                            "barcode", p != null ? p.Str("barcode") : "",
                            "qty", Math.Round(q, 3), "unitPrice", up, "total", Math.Round(up * q, 2, MidpointRounding.AwayFromZero),
                            "user", who, "reason", reason,
                            "kind", r.Str("whole") == "1" ? "Sepet temizlendi" : (l.Bool("decrease") ? "Miktar azaltıldı" : "Satır silindi")
                        ));
                        n++;
                    }
                    // Entries are appended in time order, so dropping from the front keeps the
                    // newest 5000.
                    while (log.Count > 5000)
                    {
                        log.RemoveAt(0);
                    }
                    Save();
                    c.SendJson(U.O("ok", true, "logged", (long)n), 200);
                    return true;

                case "/api/k14/voids":
                {
                    if (method != "GET")
                    {
                        return false;
                    }
                    string from = c.Q("from");
                    string to = c.Q("to");
                    // Stored date text is compared ordinally after appending T00:00:00 or
                    // T23:59:59 to the query days, so from and to must be day-only text in the
                    // same layout as stored dates; an empty bound is open. The local function may
                    // be declared after the lambda that uses it.
                    List<object> rows = log.Objs().Where(l => InRange(l)).Cast<object>().ToList();
                    bool InRange(JObj l)
                    {
                        string d = l.Str("date");
                        return (from.Length == 0 || string.CompareOrdinal(d, from + "T00:00:00") >= 0) && (to.Length == 0 || string.CompareOrdinal(d, to + "T23:59:59") <= 0);
                    }
                    c.SendJson(U.O("ok", true, "rows", new JArr(rows)), 200);
                    return true;
                }
                default:
                    // Unknown k14 paths are an error whatever the method.
                    throw new UserError("İşlem bulunamadı.");
            }
        }

        /// <summary>İşlem şifresini ister; eksik veya hatalıysa 403 yanıtı gönderir ve true döner.</summary>
        private bool K14Approval(Ctx c, string label)
        {
            // Terminal capture and internal calls never need the password; false lets the caller
            // proceed.
            if (c.TerminalCapture || c.F26Internal)
            {
                return false;
            }
            DateTime now = DateTime.Now;
            // _f29Fails holds wrong-password times for all callers together. Entries older than 5
            // minutes are dropped before counting, so after five wrong tries every approval is
            // refused until the oldest one ages out.
            _f29Fails.RemoveAll(t => (now - t).TotalMinutes > 5);
            if (_f29Fails.Count >= 5)
            {
                c.SendJson(U.O("ok", false, "error", "Çok fazla hatalı şifre denemesi. 5 dakika sonra tekrar deneyin.", "approval", U.O("action", label, "locked", true)), 403);
                return true;
            }
            string given = c.Header("X-Belrevex-Approve");
            // A missing header is a prompt, not a failure, so it does not count toward the
            // lockout; the response names the action for the client.
            if (given.Length == 0)
            {
                c.SendJson(U.O("ok", false, "error", "\"" + label + "\" için işlem şifresi gerekir.", "approval", U.O("action", label)), 403);
                return true;
            }
            string plain;
            try
            {
                // The header is URL-decoded; a decode error turns into an empty string, which then
                // goes through the normal hash comparison.
                plain = Uri.UnescapeDataString(given);
            }
            catch
            {
                plain = "";
            }
            // Only hashes are compared, through HashText and F29Hash.
            if (HashText(plain) != F29Hash())
            {
                _f29Fails.Add(now);
                c.SendJson(U.O("ok", false, "error", "İşlem şifresi hatalı.", "approval", U.O("action", label, "wrong", true)), 403);
                return true;
            }
            // A correct password clears every recorded failure, not only this caller's.
            _f29Fails.Clear();
            return false;
        }

        // =================================================================
        //  15 — kullanıcı yetkileri ve stok fişi / hareket defteri çekirdeği
        // =================================================================
        private static JObj K15PublicPerms(JObj u)
        {
            // Only keys in K15PermKeys plus maxDiscount are copied, so other stored keys are left
            // out; a user without perms gets an empty object, which K15Perm reads as everything
            // allowed.
            JObj perms = u.Obj("perms");
            JObj pub = new JObj();
            if (perms == null)
            {
                return pub;
            }
            foreach (string key in K15PermKeys)
            {
                if (perms.Has(key))
                {
                    pub.Set(key, U.B(perms[key]));
                }
            }
            if (perms.Has("maxDiscount"))
            {
                pub.Set("maxDiscount", perms.Num("maxDiscount"));
            }
            return pub;
        }
        private void K15SaveUserPerms(JObj body, JObj user)
        {
            // A body without a perms object leaves the user's permissions as they are.
            if (!(body["perms"] is JObj incoming))
            {
                return;
            }
            // Otherwise stored perms are replaced, not merged: keys not sent are dropped and so
            // fall back to allowed in K15Perm.
            JObj perms = new JObj();
            foreach (string key in K15PermKeys)
            {
                if (incoming.Has(key) && incoming[key] != null)
                {
                    perms.Set(key, U.B(incoming[key]));
                }
            }
            // A blank maxDiscount leaves the user without a personal limit; a given one must be
            // 0–100 and is kept to two decimals.
            if (incoming.Has("maxDiscount") && incoming["maxDiscount"] != null && incoming.Str("maxDiscount").Trim().Length > 0)
            {
                double maxPct = U.D(incoming["maxDiscount"]);
                if (U.Bad(maxPct) || maxPct < 0 || maxPct > 100)
                {
                    throw new UserError("Kasiyer iskonto sınırı 0–100 arasında olmalıdır.");
                }
                perms.Set("maxDiscount", Math.Round(maxPct, 2));
            }
            user.Set("perms", perms);
        }
        private bool K15Perm(JObj user, string key)
        {
            // No session user and the "Yönetici" role pass every check.
            if (user == null || U.Eq(user.Str("role"), "Yönetici"))
            {
                return true;
            }
            JObj perms = user.Obj("perms");
            // Missing perms or a missing key default to allowed, so only an explicit false denies.
            if (perms == null || !perms.Has(key))
            {
                return true;
            }
            return U.B(perms[key]);
        }
        private double K15MaxDiscount(JObj user, string customerId)
        {
            // Starts from the cashierMaxDiscount setting (100 when absent or unusable), replaces
            // it with the user's own maxDiscount when set, even if higher, then lets a customer's
            // discountPct only raise it. Example: setting 10 and user 5 give 5; a customer at 15
            // makes it 15.
            double baseMax = U.D(SettingText("cashierMaxDiscount", "100"));
            if (U.Bad(baseMax))
            {
                baseMax = 100;
            }
            JObj perms = user != null ? user.Obj("perms") : null;
            if (perms != null && perms.Has("maxDiscount"))
            {
                baseMax = perms.Num("maxDiscount");
            }
            if (!string.IsNullOrEmpty(customerId))
            {
                JObj customer = FindCustomer(customerId);
                if (customer != null && customer.Num("discountPct") > baseMax)
                {
                    baseMax = customer.Num("discountPct");
                }
            }
            return baseMax;
        }
        private void K15AssertEndpoint(Ctx c, string path)
        {
            JObj user = SessionUser(c);
            // Requests without a session user are not checked here.
            if (user == null)
            {
                return;
            }
            string[] need;
            // K15EndpointPerms maps a path to a permission key and a display label. Paths missing
            // from it but listed in ProductEdit36 need productEdit, and any other path is open.
            if (!K15EndpointPerms.TryGetValue(path, out need))
            {
                if (ProductEdit36.Contains(path))
                {
                    need = new[] { "productEdit", "Ürün düzenleme" };
                }
                else
                {
                    return;
                }
            }
            if (!K15Perm(user, need[0]))
            {
                // The denied attempt is written to the security audit before the error is thrown.
                AddSecurityAudit36(c, "Yetkisiz işlem denemesi", path);
                throw new UserError("\"" + need[1] + "\" için yetkiniz yok. Yönetici hesabıyla giriş yapın veya Kullanıcılar ekranından yetki verin.");
            }
        }
        private void K15ProductUnits(JObj body, JObj product)
        {
            // A body without units leaves the product's units unchanged; a units value that is not
            // an array clears them.
            if (body["units"] == null)
            {
                return;
            }
            JArr incoming = body["units"] as JArr;
            JArr units = new JArr();
            if (incoming != null)
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JObj item in incoming.Objs())
                {
                    string name = U.TrimMax(item.Str("name").Trim(), 20);
                    string barcode = item.Str("barcode").Trim();
                    double factor = U.D(item["factor"]);
                    // Rows left completely empty are skipped rather than rejected.
                    bool unfilled = name.Length == 0 && barcode.Length == 0 && (U.Bad(factor) || factor == 0);
                    if (unfilled)
                    {
                        continue;
                    }
                    if (name.Length == 0)
                    {
                        throw new UserError("Birim adı yazın (ör. Koli).");
                    }
                    // The factor is how many base units one of this unit holds, so it must be
                    // above 1 and at most 100000, e.g. a box of 12.
                    if (U.Bad(factor) || factor <= 1 || factor > 100000)
                    {
                        throw new UserError(name + ": birimdeki adet 1'den büyük olmalıdır (ör. koli = 12).");
                    }
                    if (barcode.Length > 64 || U.Match(barcode, "[\\x00-\\x1f]"))
                    {
                        throw new UserError(name + ": barkod geçersiz.");
                    }
                    // A unit barcode must be unique within this request, differ from the main
                    // barcode and the product's own altBarcodes, and not be another product's main
                    // or K14AltKeys barcode; all comparisons use the key.
                    if (barcode.Length > 0)
                    {
                        string key = ProductBarcodeKey45(barcode);
                        if (key.Length > 0)
                        {
                            // seen.Add returns false for a key already used by an earlier row.
                            if (!seen.Add(key) || key == ProductBarcodeKey45(product.Str("barcode")))
                            {
                                throw new UserError("Birim barkodu tekrar ediyor: " + barcode);
                            }
                            JArr alts = product.Arr("altBarcodes");
                            if (alts != null && alts.Any(x => ProductBarcodeKey45(Json.ToStr(x)) == key))
                            {
                                throw new UserError("Birim barkodu ek barkodlarda da var: " + barcode);
                            }
                            JObj owner = Arr("products").Objs().FirstOrDefault(p => !U.Eq(p.Str("id"), product.Str("id")) && (ProductBarcodeKey45(p.Str("barcode")) == key || K14AltKeys(p).Contains(key)));
                            if (owner != null)
                            {
                                throw new UserError("Bu barkod başka bir ürüne kayıtlı: " + barcode + " (" + owner.Str("name") + ")");
                            }
                        }
                    }
                    units.Add(U.O("name", name, "factor", Math.Round(factor, 3), "barcode", barcode));
                }
            }
            // The count limit is checked only after every row passes, so a row error is reported
            // first; skipped empty rows do not count.
            if (units.Count > 2)
            {
                throw new UserError("Ana birim dışında en fazla 2 birim tanımlanabilir (ör. Paket ve Koli).");
            }
            // The validated list replaces the stored units as a whole.
            product.Set("units", units);
        }

        /// <summary>Ürünün birim barkodları.</summary>
        private static IEnumerable<string> K15UnitBarcodes(JObj p)
        {
            // Yields the raw non-empty unit barcodes lazily; unlike K15UnitFactor it does not turn
            // them into keys.
            JArr units = p.Arr("units");
            if (units == null)
            {
                yield break;
            }
            foreach (JObj u in units.Objs())
            {
                string b = u.Str("barcode");
                if (b.Length > 0)
                {
                    yield return b;
                }
            }
        }

        /// <summary>Verilen barkod bu ürünün bir birim barkodu ise o birimin katsayısı; değilse 1.</summary>
        public double K15UnitFactor(JObj p, string code)
        {
            // Matches the scanned code against each unit barcode by key and returns that unit's
            // factor. A null product, empty key, no units, no match or a non-positive stored
            // factor all give 1. Example: a box unit with factor 12 returns 12, while the base
            // barcode returns 1.
            string key = ProductBarcodeKey45(code);
            JArr units = p != null ? p.Arr("units") : null;
            if (key.Length == 0 || units == null)
            {
                return 1;
            }
            foreach (JObj u in units.Objs())
            {
                if (ProductBarcodeKey45(u.Str("barcode")) == key)
                {
                    return u.Num("factor") > 0 ? u.Num("factor") : 1;
                }
            }
            return 1;
        }

        // =================================================================
        //  K18 — müşteri kodu, grup, karaliste notu (dikey kart alanları)
        // =================================================================
        private void K15CustomerFields(JObj body, JObj cu)
        {
            // Only fields present in the body are written, so a partial body keeps other values;
            // code and group are cut to 40 characters, shipAddress to 200.
            string[] textFields = { "code", "group", "shipAddress" };
            foreach (string f in textFields)
            {
                if (body[f] != null)
                {
                    string v = body.Str(f).Trim();
                    int cap = f == "shipAddress" ? 200 : 40;
                    if (v.Length > cap)
                    {
                        v = v.Substring(0, cap);
                    }
                    cu.Set(f, v);
                }
            }
            // The duplicate check runs after assignment because it reads the trimmed, cut code
            // from cu; the customer itself is skipped by id, and an empty code is never checked.
            if (body["code"] != null && cu.Str("code").Length > 0)
            {
                JObj dup = Arr("customers").Objs().FirstOrDefault(x => !U.Eq(x.Str("id"), cu.Str("id")) && U.Eq(x.Str("code"), cu.Str("code")));
                if (dup != null)
                {
                    throw new UserError("Bu müşteri kodu başka bir müşteride kullanılıyor: " + dup.Str("name"));
                }
            }
            // Tip (Bireysel/Kurumsal/boş)
            if (body["type"] != null)
            {
                string t = body.Str("type");
                // An empty string is accepted and clears the type.
                if (!U.In(t, "", "Bireysel", "Kurumsal"))
                {
                    throw new UserError("Müşteri tipi geçersiz.");
                }
                cu.Set("type", t);
            }
            // Karaliste: switch + sebep
            if (body["blacklist"] != null)
            {
                cu.Set("blacklist", U.B(body["blacklist"]));
            }
            if (body["blacklistNote"] != null)
            {
                cu.Set("blacklistNote", U.TrimMax(body.Str("blacklistNote").Trim(), 120));
            }
            // İskonto oranı (%0–%100)
            if (body["discountPct"] != null)
            {
                string dp = body.Str("discountPct").Trim();
                // A blank value stores 0, and a comma decimal separator is accepted, so "12,5"
                // becomes 12.5.
                double pct = dp.Length == 0 ? 0 : U.D(dp.Replace(',', '.'));
                if (U.Bad(pct) || pct < 0 || pct > 100)
                {
                    throw new UserError("Müşteri iskontosu 0–100 arasında olmalıdır.");
                }
                cu.Set("discountPct", Math.Round(pct, 2));
            }
        }

        // =================================================================
        //  15 — stok giriş/çıkış fişleri ve hareket defteri
        // =================================================================
        private bool HandleK15(Ctx c, string path, string method)
        {
            // Same prefix rule as HandleK14: paths outside /api/k15/ are not handled.
            if (!path.StartsWith("/api/k15/", StringComparison.Ordinal))
            {
                return false;
            }
            // The k15 branch and its stockDocs list are created on first use.
            JObj k = State.Obj("k15");
            if (k == null)
            {
                k = new JObj();
                State.Set("k15", k);
            }
            JArr docs = k.Arr("stockDocs");
            if (docs == null)
            {
                docs = new JArr();
                k.Set("stockDocs", docs);
            }
            switch (path)
            {
                case "/api/k15/stock":
                {
                    if (method != "POST")
                    {
                        return false;
                    }
                    JObj r = c.Obj();
                    string dir = r.Str("dir");
                    if (!U.In(dir, "out", "in"))
                    {
                        throw new UserError("İşlem türü geçersiz.");
                    }
                    string reason = r.Str("reason");
                    // The reason must come from the list for the chosen direction, K15OutReasons
                    // or K15InReasons.
                    if (!U.In(reason, dir == "out" ? K15OutReasons : K15InReasons))
                    {
                        throw new UserError("Neden seçin.");
                    }
                    JArr lines = r.Arr("lines");
                    if (lines == null || lines.Count == 0)
                    {
                        throw new UserError("Fişe en az bir ürün ekleyin.");
                    }
                    if (lines.Count > 500)
                    {
                        throw new UserError("Bir fişte en fazla 500 satır olabilir.");
                    }
                    JObj user = SessionUser(c);
                    string who = user != null ? user.Str("displayName") : "";
                    string note = U.TrimMax(r.Str("note").Trim(), 200);
                    // önce doğrula, sonra uygula — hata durumunda hiçbir ürün değişmesin
                    List<Tuple<JObj, double>> picks = new List<Tuple<JObj, double>>();
                    // Each line is resolved and its qty checked before any stock changes; qty must
                    // be above 0 and at most 1,000,000, and is rounded to three decimals.
                    foreach (JObj it in lines.Objs())
                    {
                        JObj p = FindProduct(it.Str("productId"));
                        if (p == null)
                        {
                            throw new UserError("Ürün bulunamadı.");
                        }
                        double q = U.D(it["qty"]);
                        if (U.Bad(q) || q <= 0 || q > 1000000)
                        {
                            throw new UserError(p.Str("name") + ": miktar sıfırdan büyük olmalıdır.");
                        }
                        picks.Add(Tuple.Create(p, Math.Round(q, 3)));
                    }
                    string docPrefix = dir == "out" ? "FC" : "SG";
                    // The number continues from the newest stored slip of either direction, so
                    // in and out share one sequence: with 12 slips stored the next is FC00013 or
                    // SG00013.
                    long next = docs.Count + 1;
                    JObj lastDoc = docs.Objs().LastOrDefault();
                    long lastNo;
                    if (lastDoc != null && lastDoc.Str("no").Length > 2 && long.TryParse(lastDoc.Str("no").Substring(2), out lastNo) && lastNo + 1 > next)
                    {
                        next = lastNo + 1;
                    }
                    string no = docPrefix + next.ToString("00000", U.Inv);
                    string docId = U.NewId();
                    JArr printLines = new JArr();
                    double totalCost = 0;
                    string kindLabel = dir == "out" ? "Çıkış" : "Giriş";
                    foreach (Tuple<JObj, double> pick in picks)
                    {
                        JObj p = pick.Item1;
                        double q = pick.Item2;
                        // Out subtracts and in adds, with stock rounded to three decimals. A
                        // product listed on several lines is applied once per line, and stockAfter
                        // shows the running value after that line.
                        double delta = dir == "out" ? -q : q;
                        p.Set("stock", Math.Round(p.Num("stock") + delta, 3));
                        // Each movement carries the reason, the optional note and the slip number,
                        // and is linked to the slip by docId.
                        AddStockMovement(p.Str("id"), dir == "out" ? -q : q, kindLabel, reason + (note.Length > 0 ? " • " + note : "") + " • " + no, docId);
                        // Cost uses the product's current purchasePrice: 3 units at 2.50 cost
                        // 7.50. The slip total is the sum of the rounded line costs.
                        double lineCost = Math.Round(q * p.Num("purchasePrice"), 2, MidpointRounding.AwayFromZero);
                        totalCost += lineCost;
                        printLines.Add(U.O("productId", p["id"], "name", p["name"], "barcode", p.Str("barcode"), "unit", p.Str("unit"),
                            "qty", q, "unitCost", p.Num("purchasePrice"), "cost", lineCost, "stockAfter", p.Num("stock")));
                    }
                    JObj doc = U.O("id", docId, "no", no, "date", U.NowIso(), "dir", dir, "reason", reason, "note", note, "user", who,
                        "lines", printLines, "cost", Math.Round(totalCost, 2));
                    docs.Add(doc);
                    // Only the newest 3000 slips are kept.
                    while (docs.Count > 3000)
                    {
                        docs.RemoveAt(0);
                    }
                    try
                    {
                        InitializeOperationsState();
                        AddOperationAudit(dir == "out" ? "Stok çıkış fişi" : "Stok giriş fişi", who, U.O("fis", no, "neden", reason, "kalem", (long)printLines.Count, "maliyet", Math.Round(totalCost, 2)));
                    }
                    catch
                    {
                        // denetim kaydı asla kök işlemi bozmasın
                    }
                    // Save runs after the audit attempt, so stock, movements and the slip are
                    // persisted together.
                    Save();
                    c.SendJson(U.O("ok", true, "doc", doc), 200);
                    return true;
                }

                case "/api/k15/stockdocs":
                {
                    if (method != "GET")
                    {
                        return false;
                    }
                    string from = c.Q("from");
                    string to = c.Q("to");
                    string want = c.Q("dir");
                    // Same day-text date filter as the void log, plus an optional exact dir
                    // filter; both reason lists are returned with the rows.
                    List<object> rows = docs.Objs().Where(d =>
                    {
                        string dd = d.Str("date");
                        return (from.Length == 0 || string.CompareOrdinal(dd, from + "T00:00:00") >= 0) && (to.Length == 0 || string.CompareOrdinal(dd, to + "T23:59:59") <= 0) && (want.Length == 0 || U.Eq(d.Str("dir"), want));
                    }).Cast<object>().ToList();
                    c.SendJson(U.O("ok", true, "rows", new JArr(rows), "outReasons", new JArr(K15OutReasons.Cast<object>()), "inReasons", new JArr(K15InReasons.Cast<object>())), 200);
                    return true;
                }

                case "/api/k15/shiftslip":
                {
                    if (method != "GET")
                    {
                        return false;
                    }
                    string id = c.Q("id");
                    // Without an id the active shift is reported; with an id it is looked up in
                    // cashShifts.
                    JObj sh = id.Length == 0 ? ActiveShift() : Arr("cashShifts").FindByIdCi(id);
                    if (sh == null)
                    {
                        throw new UserError(id.Length == 0 ? "Açık kasa vardiyası yok. Önce kasayı açın." : "Vardiya bulunamadı.");
                    }
                    c.SendJson(U.O("ok", true, "slip", K15ShiftSlip(sh)), 200);
                    return true;
                }

                default:
                    throw new UserError("İşlem bulunamadı.");
            }
        }

        /// <summary>K15: vardiyanın kasa raporu özeti (açıksa o anki durum).</summary>
        private JObj K15ShiftSlip(JObj sh)
        {
            // Scans sales, cashEntries, saleReturns and customerPayments, keeping only records
            // whose shiftId matches. Stored shift fields such as expectedCash and difference are
            // copied, not recalculated.
            string id = sh.Str("id");
            Dictionary<string, double> byPayment = new Dictionary<string, double>(StringComparer.Ordinal);
            double salesTotal = 0, cash = 0, card = 0, discount = 0, cancelled = 0, returns = 0, returnCash = 0, collections = 0, collectionCash = 0, income = 0, expense = 0;
            long count = 0, cancelCount = 0;
            Dictionary<string, double[]> users = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (JObj sa in Arr("sales").Objs())
            {
                if (!U.Eq(sa.Str("shiftId"), id))
                {
                    continue;
                }
                // Cancelled sales are counted and summed apart, and left out of every other total.
                if (sa.Bool("cancelled"))
                {
                    cancelCount++;
                    cancelled += sa.Num("total");
                    continue;
                }
                count++;
                double total = sa.Num("total");
                salesTotal += total;
                // The discount sums the three stored discount kinds of each sale.
                discount += sa.Num("discountAmount") + sa.Num("campaignDiscount") + sa.Num("couponDiscount");
                string pm = sa.Str("payment");
                // Totals per payment label, including labels that the cash and card split below
                // ignores.
                byPayment[pm] = (byPayment.ContainsKey(pm) ? byPayment[pm] : 0) + total;
                // Nakit goes wholly to cash and Kart to card, while Karma and Hediye çeki add
                // their mixedCash and mixedCard parts; a Karma sale of 100 split 60 and 40 adds 60
                // and 40. Other labels appear only in total and payments.
                if (pm == "Nakit")
                {
                    cash += total;
                }
                else if (pm == "Kart")
                {
                    card += total;
                }
                else if (pm == "Karma")
                {
                    cash += sa.Num("mixedCash");
                    card += sa.Num("mixedCard");
                }
                else if (pm == "Hediye çeki")
                {
                    cash += sa.Num("mixedCash");
                    card += sa.Num("mixedCard");
                }
                // Sales are credited to cashierName, or userName when that is empty, and unnamed
                // sales get no user row; the array holds count then total.
                string u = sa.Str("cashierName");
                if (u.Length == 0)
                {
                    u = sa.Str("userName");
                }
                if (u.Length > 0)
                {
                    if (!users.ContainsKey(u))
                    {
                        users[u] = new double[] { 0, 0 };
                    }
                    users[u][0]++;
                    users[u][1] += total;
                }
            }
            JArr cashOps = new JArr();
            foreach (JObj e in Arr("cashEntries").Objs())
            {
                if (!U.Eq(e.Str("shiftId"), id))
                {
                    continue;
                }
                // Only type Gider is an expense; every other type counts as income.
                if (e.Str("type") == "Gider")
                {
                    expense += e.Num("amount");
                }
                else
                {
                    income += e.Num("amount");
                }
                cashOps.Add(U.O("date", e["date"], "type", e["type"], "amount", e["amount"], "category", e["category"]));
            }
            foreach (JObj sr in Arr("saleReturns").Objs())
            {
                if (U.Eq(sr.Str("shiftId"), id))
                {
                    returns += sr.Num("total");
                    // Only returns with method Nakit count as returned cash.
                    if (sr.Str("method") == "Nakit")
                    {
                        returnCash += sr.Num("total");
                    }
                }
            }
            foreach (JObj pay in Arr("customerPayments").Objs())
            {
                if (U.Eq(pay.Str("shiftId"), id))
                {
                    collections += pay.Num("amount");
                    // A payment with no method is counted as cash.
                    if (pay.Str("method") == "Nakit" || pay.Str("method") == "")
                    {
                        collectionCash += pay.Num("amount");
                    }
                }
            }
            JArr payRows = new JArr();
            // Payment rows are sorted by total, largest first; user rows keep dictionary order.
            foreach (KeyValuePair<string, double> kv in byPayment.OrderByDescending(x => x.Value))
            {
                payRows.Add(U.O("payment", kv.Key, "total", Math.Round(kv.Value, 2)));
            }
            JArr userRows = new JArr();
            foreach (KeyValuePair<string, double[]> kv in users)
            {
                userRows.Add(U.O("user", kv.Key, "count", (long)kv.Value[0], "total", Math.Round(kv.Value[1], 2)));
            }
            // Amounts are rounded to cents only here, after summing.
            return U.O(
                "id", id, "closed", sh.Bool("closed"), "openedAt", sh["openedAt"], "closedAt", sh["closedAt"],
                "cashierName", sh["cashierName"], "openingCash", sh.Num("openingCash"), "carryCash", sh.Num("carryCash"),
                "expectedCash", sh.Num("expectedCash"), "closingCash", sh.Num("closingCash"), "difference", sh.Num("difference"),
                "salesCount", count, "total", Math.Round(salesTotal, 2), "cash", Math.Round(cash, 2), "card", Math.Round(card, 2),
                "discount", Math.Round(discount, 2), "cancelCount", cancelCount, "cancelled", Math.Round(cancelled, 2),
                "returns", Math.Round(returns, 2), "returnCash", Math.Round(returnCash, 2),
                "collections", Math.Round(collections, 2), "collectionCash", Math.Round(collectionCash, 2),
                "income", Math.Round(income, 2), "expense", Math.Round(expense, 2),
                "payments", payRows, "users", userRows, "cashOps", cashOps,
                "businessName", Settings.Str("businessName")
            );
        }

        /// <summary>
        /// Creates the k16 branch of State on first read, the same way the handlers do; a new
        /// branch is only written out when Save runs.
        /// </summary>
        private JObj K16State
        {
            get
            {
                JObj k = State.Obj("k16");
                if (k == null)
                {
                    k = new JObj();
                    State.Set("k16", k);
                }
                return k;
            }
        }

    }
}
