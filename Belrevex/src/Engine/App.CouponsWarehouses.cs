/*
 * Backs a local JSON API for back-office till work on one shared state object returned by
 * InitializeF91. It covers coupons, gift cheques, serial-number checks, installment plans, a staff
 * time clock, bonus rates and stock moves between the store and warehouses. HandleF91Api strips
 * the /api/f91/ prefix, enforces the main-till and manager rules, and dispatches to the helpers.
 * It then calls Save() for operations that change data and replies with the result plus a fresh
 * F91Public snapshot. The sale flow uses the public members in order: F91CouponAmount and
 * F91GiftForSale before the sale, F91ItemSerials per line, F91AfterSale once the sale is stored,
 * and UndoF91Sale when a sale is cancelled.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Collections.Concurrent; using System.Diagnostics; using System.Drawing; using System.Globalization; using System.IO; using System.IO.Compression; using System.IO.Ports; using System.Linq; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using Belrevex.Core; namespace Belrevex.Engine {
// Coupons, gift cheques, serial numbers, installment plans, time clock, bonus rates and warehouses.
// The operations only run on the main till (not on a terminal) and are reached through /api/f91/*,
// handled by HandleF91Api.
public sealed partial class App : IDisposable {
    // ---------------------------------------------------------------------------------- the data behind the API ----

    /// <summary>The feature's collections, with the time clock and gift log trimmed to their latest entries — read on each call so it's always current.</summary>
    public JObj F91Public() {
        // Trimming builds new arrays for the response; the stored timeclock and giftLog arrays are
        // never shortened here.
        JObj a = InitializeF91();
        JArr arr = a.ArrOrNew("timeclock");
        JArr arr2 = new JArr();
        // Index of the first entry to keep: with 3500 records num is 500, so entries 0–499 are
        // skipped and the newest 3000 are returned; with fewer than 3000, num is 0 and all are
        // kept.
        int num = Math.Max(0, arr.Count - 3000);
        int num2 = 0;
        foreach (object current in arr) {
            if (num2++ >= num) {
                arr2.Add(current);
            }
        }

        JArr jArr4 = a.ArrOrNew("giftLog");
        JArr jArr3 = new JArr();
        num2 = 0;
        // Same trimming for the gift log with a cap of 1000, reusing the counter reset just above.
        num = Math.Max(0, jArr4.Count - 1000);
        foreach (object current2 in jArr4) {
            if (num2++ >= num) {
                jArr3.Add(current2);
            }
        }

        // The remaining collections are passed as the stored objects themselves, not trimmed
        // copies.
        return U.O(new object[] {
            "coupons", a["coupons"], "gifts", a["gifts"], "giftLog", jArr3, "serialProducts", a["serialProducts"], "installments", a["installments"], "timeclock", arr2, "primRates", a["primRates"],
            "warehouses", a["warehouses"], "whStock", a["whStock"], "transfers", a["transfers"]
        });
    }

    // ---------------------------------------------------------------- coupons ----

    private static string F91Code(object v) => (Json.ToStr(v) ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

    // crypto-random letters/digits; no ambiguous characters (0/O, 1/I)
    private static string F91NewCode(int len) {
        RNGCryptoServiceProvider rNGCryptoServiceProvider = new RNGCryptoServiceProvider();
        byte[] array = new byte[len];
        rNGCryptoServiceProvider.GetBytes(array);
        char[] array2 = new char[len];
        for (int num = 0; num < len; num++) {
            // The alphabet has 32 characters and a byte has 256 values, an exact multiple, so byte
            // % 32 picks each character equally often.
            array2[num] = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[array[num] % "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length];
        }

        return new string(array2);
    }

    /// <summary>
    /// Local date as yyyy-MM-dd; because the format is fixed-width, ordinal string comparison of
    /// these dates matches calendar order, which the coupon and gift checks rely on.
    /// </summary>
    private string F91Today() => DateTime.Now.ToString("yyyy-MM-dd", U.Inv);

    private JObj F91FindCoupon(string code) {
        code = F91Code(code);
        // Both sides are normalized, so a stored code and a typed code match regardless of case,
        // spaces or hyphens; the first match wins.
        return (from x in InitializeF91().ArrOrNew("coupons").Objs()
            where F91Code(x["code"]) == code
            select x).FirstOrDefault();
    }

    /// <summary>The discount amount for a coupon at a given total (the coupon's validity period, remaining uses and lower total limit are checked). 0 when there's no code.</summary>
    public double F91CouponAmount(JObj body, double total, out JObj coupon) {
        coupon = null;
        string text = F91Code(body["couponCode"]);
        // An empty coupon code is not an error: the sale simply has no coupon and coupon stays
        // null.
        if (text.Length == 0) {
            return 0.0;
        }

        JObj jObj = F91FindCoupon(text);
        if (jObj == null) {
            throw new UserError("Kupon bulunamadı: " + text);
        }

        if (!jObj.Bool("active")) {
            throw new UserError("Bu kupon kapalı.");
        }

        string text2 = F91Today();
        // Start and end dates are optional and only checked when set; the comparison is inclusive,
        // so a coupon is valid on both its start and end day.
        if (U.B(jObj["startDate"]) && string.CompareOrdinal(text2, jObj.Str("startDate")) < 0) {
            throw new UserError("Kupon " + jObj.Str("startDate") + " tarihinde başlıyor.");
        }

        if (U.B(jObj["endDate"]) && string.CompareOrdinal(text2, jObj.Str("endDate")) > 0) {
            throw new UserError("Kuponun süresi doldu.");
        }

        // A maxUses of 0 means unlimited; otherwise uses counts redemptions recorded by
        // F91AfterSale and reversed by UndoF91Sale.
        if (U.I(jObj["maxUses"]) > 0 && U.I(jObj["uses"]) >= U.I(jObj["maxUses"])) {
            throw new UserError("Kuponun kullanım hakkı bitti.");
        }

        // The 0.001 margin keeps a total that equals the limit but carries floating-point noise
        // from being rejected.
        if (jObj.Num("minTotal") > 0.0 && total + 0.001 < jObj.Num("minTotal")) {
            throw new UserError("Kupon en az " + jObj.Num("minTotal").ToString("N2", U.Tr) + " TL alışverişte geçerli.");
        }

        // An amount coupon gives its fixed amount; a percent coupon gives total×percent/100, for
        // example 10% of 50 is 5. Either value is capped at total−0.01 so the sale never drops to
        // zero: a 100 coupon on a total of 60 gives 59.99.
        double result = F26Money(Math.Min(jObj.Str("type") == "amount" ? jObj.Num("amount") : total * jObj.Num("percent") / 100.0, Math.Max(0.0, total - 0.01)));
        coupon = jObj;
        return result;
    }

    private JObj F91SaveCoupon(JObj b) {
        JObj jObj = InitializeF91();
        // An id that is missing or not found leaves jObj2 null, so the coupon is saved as a new
        // record with a fresh id.
        JObj jObj2 = (U.B(b["id"]) ? jObj.ArrOrNew("coupons").FindByIdCi(b.Str("id")) : null);
        string text = F91Code(b["code"]);
        if (text.Length == 0) {
            // A blank code is replaced by a random 8-character code from F91NewCode.
            text = F91NewCode(8);
        }

        // The length and character rules are checked after normalization, so hyphens and spaces
        // the user typed do not count.
        if (text.Length < 3 || text.Length > 24 || !U.Match(text, "^[A-Z0-9]+$")) {
            throw new UserError("Kupon kodu 3–24 harf veya rakam olmalı.");
        }

        JObj jObj3 = F91FindCoupon(text);
        // A code clash is allowed only when the match is the coupon being edited; any other coupon
        // with the same normalized code is rejected.
        if (jObj3 != null && (jObj2 == null || !U.Eq(jObj3.Str("id"), jObj2.Str("id")))) {
            throw new UserError("Bu kupon kodu zaten var.");
        }

        // Any type other than "amount" is stored as "percent".
        string text2 = (!(b.Str("type") == "amount") ? "percent" : "amount");
        // On edit the id, uses count and createdAt are carried over from the stored coupon, so
        // saving never resets redemptions; active defaults to true when the body omits it.
        JObj jObj4 = U.O(new object[] {
            "id", (jObj2 != null) ? jObj2["id"] : U.NewId(), "code", text, "name", ReadRestaurantText(b["name"], 80, false), "type", text2, "percent", F26Number(b["percent"], 0.0, 100.0, "İndirim yüzdesi"),
            "amount", F26Number(b["amount"], 0.0, 100000000.0, "İndirim tutarı"), "minTotal", F26Number(b["minTotal"], 0.0, 100000000.0, "Alt sınır"), "maxUses", (long)(int)F26Number(b["maxUses"], 0.0, 1000000.0, "Kullanım hakkı"), "uses", (jObj2 != null) ? U.I(jObj2["uses"]) : 0L, "active",
            (!b.Has("active")) ? true : b.Bool("active"), "startDate", F26Date(b["startDate"], "Başlangıç tarihi", false), "endDate", F26Date(b["endDate"], "Bitiş tarihi", false), "createdAt",
            (jObj2 != null) ? jObj2["createdAt"] : U.NowIso()
        });
        // Both percent and amount are always stored, but only the field that matches the type must
        // be positive.
        if (text2 == "percent" && jObj4.Num("percent") <= 0.0) {
            throw new UserError("İndirim yüzdesini girin.");
        }

        if (text2 == "amount" && jObj4.Num("amount") <= 0.0) {
            throw new UserError("İndirim tutarını girin.");
        }

        if (U.B(jObj4["startDate"]) && U.B(jObj4["endDate"]) && string.CompareOrdinal(jObj4.Str("endDate"), jObj4.Str("startDate")) < 0) {
            throw new UserError("Bitiş tarihi başlangıçtan önce olamaz.");
        }

        // Upsert stores the new object for the coupon's id in the coupons list; jObj4 is both
        // stored and returned.
        Upsert(jObj.ArrOrNew("coupons"), jObj4);
        return jObj4;
    }

    // ------------------------------------------------------------- gift cheques ----

    private JObj F91FindGift(string code) {
        code = F91Code(code);
        // Gift lookup uses the same normalization as coupons, so a barcode read with hyphens or
        // lower case still matches.
        return (from x in InitializeF91().ArrOrNew("gifts").Objs()
            where F91Code(x["code"]) == code
            select x).FirstOrDefault();
    }

    /// <summary>A redeemable gift cheque, by barcode. Throws when it's missing, inactive, expired or empty.</summary>
    public JObj F91GiftForSale(JObj body) {
        JObj jObj = F91FindGift(body.Str("giftCode"));
        if (jObj == null) {
            throw new UserError("Hediye çeki bulunamadı. Kodu kontrol edin.");
        }

        if (!jObj.Bool("active")) {
            throw new UserError("Bu hediye çeki iptal edilmiş.");
        }

        // Expiry is inclusive of the end date; a gift with no end date never expires.
        if (U.B(jObj["endDate"]) && string.CompareOrdinal(F91Today(), jObj.Str("endDate")) > 0) {
            throw new UserError("Hediye çekinin süresi doldu.");
        }

        // The balance is only checked to be positive here; the amount actually taken is decided by
        // the caller and passed to F91AfterSale as giftUse.
        if (jObj.Num("balance") <= 0.0) {
            throw new UserError("Hediye çekinde bakiye kalmadı.");
        }

        return jObj;
    }

    private JObj F91IssueGift(JObj b, string user) {
        JObj jObj = InitializeF91();
        // The amount is range-checked to 0–1,000,000 and passed through F26Money; anything below 1
        // is refused.
        double num = F26Money(F26Number(b["amount"], 0.0, 1000000.0, "Tutar"));
        if (num < 1.0) {
            throw new UserError("Hediye çeki tutarını girin.");
        }

        // Only "Kart" is kept as a card payment; every other value, including none, counts as
        // cash.
        string text = ((b.Str("payment") == "Kart") ? "Kart" : "Nakit");
        string text2;
        // Codes are 10 random characters, and a new one is drawn until no existing gift has the
        // same normalized code, so issued codes are unique.
        do {
            text2 = F91NewCode(10);
        }
        while (F91FindGift(text2) != null);
        // When a shift is open, the sale of the cheque is added to that shift's cash or card total
        // and to giftSoldTotal; with no open shift the gift is still issued and shiftId is stored
        // as an empty string.
        JObj jObj2 = ActiveShift();
        JObj jObj3 = U.O(new object[] {
            "id", U.NewId(), "code", text2, "amount", num, "balance", num, "active", true, "payment", text, "note", ReadRestaurantText(b["note"], 120, false),
            "endDate", F26Date(b["endDate"], "Son kullanma tarihi", false), "createdAt", U.NowIso(), "user", user, "shiftId", (jObj2 != null) ? jObj2.Str("id") : ""
        });
        jObj.ArrOrNew("gifts").Add(jObj3);
        if (jObj2 != null) {
            if (text == "Nakit") {
                jObj2.Set("expectedCash", F26Money(jObj2.Num("expectedCash") + num));
            } else {
                jObj2.Set("cardTotal", F26Money(jObj2.Num("cardTotal") + num));
            }

            jObj2.Set("giftSoldTotal", F26Money(jObj2.Num("giftSoldTotal") + num));
        }

        // Every issue is logged as a "Satış" entry; redemptions, refunds and voids add "Kullanım",
        // "İade" and "İptal" entries to the same log.
        jObj.ArrOrNew("giftLog").Add(U.O(new object[] {
            "id", U.NewId(), "date", U.NowIso(), "giftId", jObj3["id"], "code", text2, "type", "Satış", "amount", num, "payment", text,
            "user", user
        }));
        return jObj3;
    }

    // ---------------------------------------------------------------- serial numbers ----

    /// <summary>Whether the product is marked for serial-number tracking on every sale.</summary>
    public bool F91SerialTracked(string productId) => InitializeF91().ArrOrNew("serialProducts").Cast<object>().Any((object x) => U.Eq(Json.ToStr(x), productId));

    /// <summary>Validates/stores the serial numbers of a tracked product's sale line. <paramref name="item"/> receives a "serials" array.</summary>
    public void F91ItemSerials(JObj product, JObj reqItem, JObj item, double qty) {
        // Untracked products are left unchanged: no checks are made and no serials array is set on
        // the item.
        if (F91SerialTracked(product.Str("id"))) {
            // A tracked product must be sold in whole units because each unit needs exactly one
            // serial; 2.0 passes, 2.5 is refused.
            if (Math.Abs(qty - Math.Round(qty)) > 1E-09) {
                throw new UserError(product.Str("name") + " seri numaralı; miktar tam sayı olmalı.");
            }

            List<object> list = new List<object>();
            foreach (object serialValue in reqItem.Arr("serials") ?? new JArr()) {
                string text = (Json.ToStr(serialValue) ?? "").Trim();
                if (text.Length > 0) {
                    // Each serial is trimmed, blank entries are dropped, and anything longer than
                    // 40 characters is cut to its first 40.
                    list.Add(text.Substring(0, Math.Min(40, text.Length)));
                }
            }

            int num = (int)Math.Round(qty);
            // The number of non-blank serials must equal the rounded quantity; for a quantity of
            // 3, exactly 3 serials are required.
            if (list.Count != num) {
                throw new UserError(product.Str("name") + " için " + num + " seri numarası girin.");
            }

            // Duplicates are found case-insensitively, so "ab1" and "AB1" on the same line are
            // rejected.
            if (list.Select((object x) => ((string)x).ToUpperInvariant()).Distinct().Count() != list.Count) {
                throw new UserError("Aynı seri numarası iki kez girilmiş.");
            }

            foreach (string item2 in list.Cast<string>()) {
                // Each serial must not appear in any earlier non-cancelled sale; the error names
                // the receipt that already holds it.
                JObj jObj = F91SerialSale(item2);
                if (jObj != null) {
                    throw new UserError("Seri numarası " + item2 + " daha önce satılmış (fiş " + jObj.Str("receiptNo") + ").");
                }
            }

            item.Set("serials", new JArr(list));
        }
    }

    /// <summary>
    /// Scans every item of every sale in order and returns the first non-cancelled sale with a
    /// case-insensitive match, or null; cancelled sales are skipped, so a serial from a cancelled
    /// sale can be sold again.
    /// </summary>
    private JObj F91SerialSale(string serial) {
        foreach (JObj jObj in Arr("sales").Objs()) {
            if (jObj.Bool("cancelled")) {
                continue;
            }

            foreach (JObj jObj2 in (jObj.Arr("items") ?? new JArr()).Objs()) {
                foreach (object serialValue in jObj2.Arr("serials") ?? new JArr()) {
                    if (string.Equals(Json.ToStr(serialValue), serial, StringComparison.OrdinalIgnoreCase)) {
                        return jObj;
                    }
                }
            }
        }

        return null;
    }

    // ------------------------------------------------------- sale hooks (coupon / gift / installments) ----

    /// <summary>Updates the coupon use count and marks the gift balance used once the sale has been stored.</summary>
    public void F91AfterSale(JObj sale, JObj coupon, JObj gift, double giftUse, string user) {
        JObj jObj = InitializeF91();
        if (coupon != null) {
            // Called once per stored sale; the coupon object is the stored record found by
            // F91CouponAmount, so the increment changes the saved coupon directly.
            coupon.Set("uses", (long)(U.I(coupon["uses"]) + 1));
        }

        if (gift != null && giftUse > 0.0) {
            // The gift balance is reduced by giftUse via F26Money, and a "Kullanım" log entry
            // links the use to the sale id and receipt number.
            gift.Set("balance", F26Money(gift.Num("balance") - giftUse));
            jObj.ArrOrNew("giftLog").Add(U.O(new object[] {
                "id", U.NewId(), "date", U.NowIso(), "giftId", gift["id"], "code", gift["code"], "type", "Kullanım", "amount", giftUse, "receiptNo",
                sale["receiptNo"], "saleId", sale["id"], "user", user
            }));
        }
    }

    /// <summary>Reverses the effects of a sale being cancelled (coupon, gift, installments).</summary>
    public void UndoF91Sale(JObj sale) {
        JObj jObj = InitializeF91();
        // The coupon is found again by the code stored on the sale; if the coupon has since been
        // deleted, nothing is reversed, and uses never falls below 0.
        if (U.B(sale["couponCode"])) {
            JObj jObj2 = F91FindCoupon(sale.Str("couponCode"));
            if (jObj2 != null) {
                jObj2.Set("uses", (long)Math.Max(0, U.I(jObj2["uses"]) - 1));
            }
        }

        // The amount paid from the gift is added back to its balance and logged as "İade"; gifts
        // that were voided in the meantime still get the balance back but stay inactive.
        if (U.B(sale["giftCode"]) && sale.Num("giftPaid") > 0.0) {
            JObj jObj3 = F91FindGift(sale.Str("giftCode"));
            if (jObj3 != null) {
                jObj3.Set("balance", F26Money(jObj3.Num("balance") + sale.Num("giftPaid")));
                jObj.ArrOrNew("giftLog").Add(U.O(new object[] {
                    "id", U.NewId(), "date", U.NowIso(), "giftId", jObj3["id"], "code", jObj3["code"], "type", "İade", "amount", sale.Num("giftPaid"),
                    "receiptNo", sale["receiptNo"]
                }));
            }
        }

        // Installment plans for the sale are marked "İptal" rather than removed, which frees the
        // sale for a new plan under the duplicate check in F91CreateInstallments.
        foreach (JObj current in from p in jObj.ArrOrNew("installments").Objs()
                                 where U.Eq(p.Str("saleId"), sale.Str("id"))
                                 select p) {
            current.Set("status", "İptal");
        }
    }

    // --------------------------------------------------------------- installments ----

    private JObj F91CreateInstallments(JObj b) {
        JObj jObj = InitializeF91();
        JObj jObj2 = (from s in Arr("sales").Objs()
            where U.Eq(s.Str("id"), b.Str("saleId"))
            select s).FirstOrDefault();
        if (jObj2 == null) {
            throw new UserError("Satış bulunamadı.");
        }

        if (jObj2.Bool("cancelled")) {
            throw new UserError("İptal edilmiş satış taksitlendirilemez.");
        }

        // Only credit sales ("Veresiye") tied to a customer can be split, because each part is
        // later collected as a customer payment.
        if (jObj2.Str("payment") != "Veresiye" || !U.B(jObj2["customerId"])) {
            throw new UserError("Taksit yalnız müşteriye yazılan (veresiye) satışta yapılır.");
        }

        // A sale can have only one plan that is not cancelled.
        if (jObj.ArrOrNew("installments").Objs().Any((JObj p) => U.Eq(p.Str("saleId"), jObj2.Str("id")) && p.Str("status") != "İptal")) {
            throw new UserError("Bu satış zaten taksitlendirilmiş.");
        }

        // The count defaults to 3 and is limited to 2–36; the interval defaults to 30 days and is
        // limited to 7–92.
        int num = (int)F26Number(b["count"], 2.0, 36.0, "Taksit sayısı", 3.0);
        if (num < 2) {
            throw new UserError("Taksit sayısı 2–36 olmalı.");
        }

        string text = F26Date(b["firstDate"], "İlk taksit tarihi", true);
        int num2 = (int)F26Number(b["intervalDays"], 7.0, 92.0, "Taksit aralığı", 30.0);
        double num3 = jObj2.Num("total");
        // Every part except the last is the total divided by the count, rounded down to cents, and
        // the last part takes the remainder. For a total of 100 over 3 parts: 33.33, 33.33, then
        // 100−66.66 = 33.34, so the parts always add up to the total.
        double num4 = Math.Floor(num3 / (double)num * 100.0) / 100.0;
        double num5 = 0.0;
        DateTime dateTime = DateTime.ParseExact(text, "yyyy-MM-dd", U.Inv);
        JArr jArr = new JArr();
        for (int i = 0; i < num; i++) {
            double num6 = ((i == num - 1) ? F26Money(num3 - num5) : num4);
            num5 = F26Money(num5 + num6);
            // When the interval equals KeepDaily, parts fall on the same day of each following
            // month; otherwise part i is due intervalDays×i days after the first date, so the
            // first part is due on the first date.
            DateTime dateTime2 = ((num2 != KeepDaily) ? dateTime.AddDays(num2 * i) : dateTime.AddMonths(i));
            jArr.Add(U.O(new object[] { "no", (long)(i + 1), "due", dateTime2.ToString("yyyy-MM-dd", U.Inv), "amount", num6, "paid", false, "paidAt", "", "method", "" }));
        }

        // Customer and receipt fields are copied from the sale so the plan can be listed without
        // looking the sale up again; it starts with status "Açık".
        JObj jObj3 = U.O(new object[] {
            "id", U.NewId(), "saleId", jObj2["id"], "receiptNo", jObj2["receiptNo"], "customerId", jObj2["customerId"], "customerName", jObj2["customerName"], "total", num3, "parts",
            jArr, "status", "Açık", "createdAt", U.NowIso()
        });
        jObj.ArrOrNew("installments").Add(jObj3);
        return jObj3;
    }

    // -------------------------------------------------------------------- time clock --

    private JObj F91Clock(JObj user, bool inOut) {
        if (user == null) {
            throw new UserError("Önce giriş yapın.");
        }

        JArr jArr = InitializeF91().ArrOrNew("timeclock");
        // An open record is this user's latest entry with an empty "out"; the rule of at most one
        // open record per user is kept by the check below.
        JObj jObj = jArr.Objs().LastOrDefault((JObj x) => U.Eq(x.Str("userId"), user.Str("id")) && !U.B(x["out"]));
        if (inOut) {
            if (jObj != null) {
                // Substring(11, 5) takes the HH:mm part of the stored "yyyy-MM-ddTHH:mm:ss"
                // clock-in time.
                throw new UserError("Mesai zaten başlatılmış (" + jObj.Str("in").Substring(11, 5) + ").");
            }

            // Times are stored in local time in a fixed sortable format, so time/edit can compare
            // in and out as strings.
            JObj jObj2 = U.O(new object[] { "id", U.NewId(), "userId", user["id"], "userName", user.Str("displayName"), "in", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv), "out", "" });
            jArr.Add(jObj2);
            return jObj2;
        }

        if (jObj == null) {
            throw new UserError("Açık mesai yok. Önce mesaiyi başlatın.");
        }

        // Clocking out fills "out" on the open record itself; no new entry is added.
        jObj.Set("out", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv));
        return jObj;
    }

    // ------------------------------------------------------------------ warehouses ----

    private double F91WhQty(JObj f, string wh, string pid) {
        // Warehouse stock lives in whStock as warehouse id → product id → quantity; a warehouse
        // with no entry holds nothing.
        JObj jObj = f.Obj("whStock").Obj(wh);
        if (jObj == null) {
            return 0.0;
        }

        return jObj.Num(pid);
    }

    private void F91WhSet(JObj f, string wh, string pid, double q) {
        // Quantities are rounded to 3 decimals, the same precision used for product stock.
        f.Obj("whStock").ObjOrNew(wh).Set(pid, Math.Round(q, 3));
    }

    private JObj F91Transfer(JObj b, string user) {
        JObj jObj = InitializeF91();
        string text = b.Str("from");
        string text2 = b.Str("to");
        // "main" stands for the store's own stock (the product's stock field); any other source or
        // destination must be a warehouse id.
        Func<string, bool> func = (string w) => w == "main" || jObj.ArrOrNew("warehouses").FindByIdCi(w) != null;
        if (!func(text) || !func(text2)) {
            throw new UserError("Depo bulunamadı.");
        }

        if (U.Eq(text, text2)) {
            throw new UserError("Çıkış ve giriş deposu farklı olmalı.");
        }

        JArr jArr = b.Arr("items") ?? new JArr();
        if (jArr.Count == 0) {
            throw new UserError("Aktarılacak ürünleri ekleyin.");
        }

        List<Tuple<JObj, double>> list = new List<Tuple<JObj, double>>();
        // First pass: every item is checked (product exists, positive quantity, enough stock at
        // the source) before anything changes, so one bad line cancels the whole transfer.
        using (IEnumerator<JObj> enumerator = jArr.Objs().GetEnumerator()) {
            while (enumerator.MoveNext()) {
                JObj current = enumerator.Current;
                JObj jObj2 = FindProduct(current.Str("productId"));
                if (jObj2 == null) {
                    throw new UserError("Ürün bulunamadı.");
                }

                // The quantity is rounded to 3 decimals before validation; NaN or infinite values
                // are caught by U.Bad.
                double num = Math.Round(U.D(current["qty"]), 3);
                if (U.Bad(num) || num <= 0.0) {
                    throw new UserError(jObj2.Str("name") + ": miktar geçersiz.");
                }

                double num2 = ((!(text == "main")) ? F91WhQty(jObj, text, jObj2.Str("id")) : jObj2.Num("stock"));
                // The 1E-09 margin lets a quantity equal to the stock pass despite rounding noise.
                if (num2 + 1E-09 < num + list.Where((Tuple<JObj, double> t) => U.Eq(t.Item1.Str("id"), jObj2.Str("id"))).Sum((Tuple<JObj, double> t) => t.Item2)) {
                    throw new UserError(jObj2.Str("name") + " için çıkış deposunda yeterli stok yok (" + num2.ToString("0.###", U.Inv) + ").");
                }

                list.Add(Tuple.Create(jObj2, num));
            }
        }

        // Display names are stored on the transfer so it stays readable even if a warehouse is
        // renamed or deleted later.
        string text3 = ((text == "main") ? "Mağaza" : jObj.ArrOrNew("warehouses").FindByIdCi(text).Str("name"));
        string text4 = ((text2 == "main") ? "Mağaza" : jObj.ArrOrNew("warehouses").FindByIdCi(text2).Str("name"));
        JArr jArr2 = new JArr();
        foreach (Tuple<JObj, double> item in list) {
            JObj item2 = item.Item1;
            double item3 = item.Item2;
            string text5 = item2.Str("id");
            // Store-side changes go to the product's stock field and also write a stock movement;
            // warehouse-side changes only touch whStock.
            if (text == "main") {
                item2.Set("stock", Math.Round(item2.Num("stock") - item3, 3));
                AddStockMovement(text5, -item3, "Transfer", "Depoya aktarım: " + text4, "");
            } else {
                F91WhSet(jObj, text, text5, F91WhQty(jObj, text, text5) - item3);
            }

            if (text2 == "main") {
                item2.Set("stock", Math.Round(item2.Num("stock") + item3, 3));
                AddStockMovement(text5, item3, "Transfer", "Depodan aktarım: " + text3, "");
            } else {
                F91WhSet(jObj, text2, text5, F91WhQty(jObj, text2, text5) + item3);
            }

            // The transfer record keeps product name and unit at the time of the transfer.
            jArr2.Add(U.O(new object[] { "productId", text5, "name", item2.Str("name"), "unit", item2.Str("unit"), "qty", item3 }));
        }

        JObj jObj3 = U.O(new object[] {
            "id", U.NewId(), "date", U.NowIso(), "from", text, "fromName", text3, "to", text2, "toName",
            text4, "items", jArr2, "note", ReadRestaurantText(b["note"], 160, false), "user", user
        });
        jObj.ArrOrNew("transfers").Add(jObj3);
        return jObj3;
    }

    // ---------------------------------------------------------------------------- the /api/f91/* handler ----

    /// <summary>Handles the feature's user-facing API. Returns false when the path isn't /api/f91/* (so the router carries on).</summary>
    private bool HandleF91Api(Ctx c, string path, string method) {
        if (!path.StartsWith("/api/f91/", StringComparison.Ordinal)) {
            return false;
        }

        // Requests captured from a terminal are refused for every operation, including the
        // read-only ones.
        if (c.TerminalCapture) {
            throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
        }

        JObj jObj = SessionUser(c);
        // Removes the 9-character "/api/f91/" prefix, so "/api/f91/coupon/save" dispatches on
        // "coupon/save".
        string text = path.Substring(9);
        // text2 is the acting user's display name used in logs and records; it is empty when there
        // is no session user.
        string text2 = ((jObj != null) ? jObj.Str("displayName") : "");
        bool flag = jObj != null && jObj.Str("role") == "Yönetici";
        // Operations listed in F91AdminOps need the "Yönetici" role; the rest only need a session
        // for those, such as the time clock, that check the user themselves.
        if (U.In(text, F91AdminOps) && !flag) {
            throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
        }

        // Only POST requests read a body; other methods get an empty object, so body fields read
        // as empty.
        JObj jObj2 = ((!(method == "POST")) ? new JObj() : c.Obj());
        JObj jObj3 = InitializeF91();
        object obj = null;
        // flag2 records whether the operation changed data and needs Save(); read-only operations
        // clear it.
        bool flag2 = true;
        switch (text) {
            case "state":
                flag2 = false;
                break;
            case "coupon/save":
                obj = F91SaveCoupon(jObj2);
                break;
            case "coupon/delete":
                // Deleting a coupon does not touch sales that used it; a later UndoF91Sale for
                // such a sale simply finds no coupon.
                RemoveById(jObj3.ArrOrNew("coupons"), jObj2.Str("id"));
                break;
            case "coupon/check": {
                // Runs the same validation as a real sale, so the till can preview the discount
                // for a given total without changing anything.
                double num = F91CouponAmount(jObj2, U.D(jObj2["total"]), out var coupon);
                obj = U.O(new object[] { "amount", num, "coupon", coupon });
                flag2 = false;
                break;
            }
            case "gift/issue":
                obj = F91IssueGift(jObj2, text2);
                break;
            case "gift/check": {
                JObj jObj5 = F91GiftForSale(jObj2);
                obj = U.O(new object[] { "code", jObj5["code"], "balance", jObj5.Num("balance"), "endDate", jObj5["endDate"] });
                flag2 = false;
                break;
            }
            case "gift/void": {
                JObj jObj4 = F91FindGift(jObj2.Str("code"));
                if (jObj4 == null) {
                    throw new UserError("Hediye çeki bulunamadı.");
                }

                // Voiding only sets active to false; the balance is kept and written to the log as
                // the amount voided.
                jObj4.Set("active", false);
                jObj3.ArrOrNew("giftLog").Add(U.O(new object[] { "id", U.NewId(), "date", U.NowIso(), "giftId", jObj4["id"], "code", jObj4["code"], "type", "İptal", "amount", jObj4.Num("balance"), "user", text2 }));
                obj = jObj4;
                break;
            }
            case "serial/products": {
                List<object> list = new List<object>();
                foreach (object idValue in jObj2.Arr("ids") ?? new JArr()) {
                    string text3 = Json.ToStr(idValue);
                    // The list is rebuilt from scratch: only existing products, no duplicate ids,
                    // and at most 5000 entries.
                    if (FindProduct(text3) != null && !list.Contains(text3) && list.Count < 5000) {
                        list.Add(text3);
                    }
                }

                // The new list replaces the old one; products left out are no longer tracked.
                jObj3.Set("serialProducts", new JArr(list));
                break;
            }
            case "serial/find": {
                string text4 = (jObj2.Str("serial") ?? "").Trim();
                // Serials shorter than 2 characters are refused before the sales scan.
                if (text4.Length < 2) {
                    throw new UserError("Seri numarasını yazın.");
                }

                JObj jObj6 = F91SerialSale(text4);
                flag2 = false;
                if (jObj6 == null) {
                    obj = U.O(new object[] { "found", false });
                } else {
                    // F91SerialSale has just found the serial in this sale, so a matching item
                    // exists and First() finds it.
                    JObj jObj7 = (from it in (jObj6.Arr("items") ?? new JArr()).Objs()
                        where (from se in (it.Arr("serials") ?? new JArr()).Cast<object>()
                            where string.Equals(Json.ToStr(se), text4, StringComparison.OrdinalIgnoreCase)
                            select se).Any()
                        select it).First();
                    obj = U.O(new object[] { "found", true, "serial", text4, "receiptNo", jObj6["receiptNo"], "date", jObj6["date"], "customerName", jObj6["customerName"], "productName", jObj7["name"], "unitPrice", jObj7["unitPrice"], "cashierName", jObj6["cashierName"] });
                }

                break;
            }
            case "inst/create":
                obj = F91CreateInstallments(jObj2);
                break;
            case "inst/pay": {
                // Cancelled plans are treated as missing; parts are matched by their 1-based "no".
                JObj jObj8 = jObj3.ArrOrNew("installments").FindByIdCi(jObj2.Str("id"));
                if (jObj8 == null || jObj8.Str("status") == "İptal") {
                    throw new UserError("Taksit planı bulunamadı.");
                }

                JObj jObj9 = (from x in (jObj8.Arr("parts") ?? new JArr()).Objs()
                    where U.I(x["no"]) == U.I(jObj2["no"])
                    select x).FirstOrDefault();
                if (jObj9 == null) {
                    throw new UserError("Taksit bulunamadı.");
                }

                if (jObj9.Bool("paid")) {
                    throw new UserError("Bu taksit ödenmiş.");
                }

                string text5 = (U.In(jObj2.Str("method"), new string[] { "Kart", "Havale" }) ? jObj2.Str("method") : "Nakit");
                // The payment is recorded through the customer payment API as an internal call,
                // with the session user attached as TerminalUser; methods other than "Kart" or
                // "Havale" are recorded as "Nakit".
                Ctx ctx = Ctx.Internal("POST", "/api/customer/payment", U.O(new object[] { "id", jObj8["customerId"], "amount", jObj9.Num("amount"), "method", text5 }));
                ctx.TerminalUser = jObj;
                HandleApi(ctx, "/api/customer/payment");
                // The part is marked paid only after that call reports ok, so a failed payment
                // leaves the plan unchanged.
                if (!(ctx.JsonValue is JObj jObj10) || !jObj10.Bool("ok")) {
                    throw new UserError("Tahsilat kaydedilemedi.");
                }

                jObj9.Set("paid", true).Set("paidAt", U.NowIso()).Set("method", text5);
                // The plan becomes "Tamamlandı" once every part is paid.
                if (((jObj8.Arr("parts") ?? new JArr()).Objs()).All((JObj x) => x.Bool("paid"))) {
                    jObj8.Set("status", "Tamamlandı");
                }

                obj = jObj8;
                break;
            }
            case "inst/delete": {
                JObj jObj11 = jObj3.ArrOrNew("installments").FindByIdCi(jObj2.Str("id"));
                if (jObj11 != null) {
                    // Deleting a plan only sets its status to "İptal"; paid parts and their
                    // recorded payments stay.
                    jObj11.Set("status", "İptal");
                }

                break;
            }
            case "time/in":
                obj = F91Clock(jObj, inOut: true);
                break;
            case "time/out":
                obj = F91Clock(jObj, inOut: false);
                break;
            case "time/edit": {
                JObj jObj12 = jObj3.ArrOrNew("timeclock").FindByIdCi(jObj2.Str("id"));
                if (jObj12 == null) {
                    throw new UserError("Kayıt bulunamadı.");
                }

                string[] array = new string[2] { "in", "out" };
                foreach (string text7 in array) {
                    string text6 = jObj2.Str(text7).Trim();
                    // Accepts yyyy-MM-ddTHH:mm with optional seconds; an empty value passes the
                    // check.
                    if (text6.Length > 0 && !U.Match(text6, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}(:\\d{2})?$")) {
                        throw new UserError("Saat biçimi geçersiz.");
                    }

                    if (jObj2.Has(text7)) {
                        // Only fields in the body are changed; a 16-character value without
                        // seconds gets ":00" added to match the stored format, and an empty "out"
                        // reopens the record.
                        jObj12.Set(text7, (text6.Length == 16) ? (text6 + ":00") : text6);
                    }
                }

                // Both times have the same fixed format, so ordinal comparison is chronological;
                // an out before in is refused.
                if (U.B(jObj12["out"]) && string.CompareOrdinal(jObj12.Str("out"), jObj12.Str("in")) < 0) {
                    throw new UserError("Çıkış girişten önce olamaz.");
                }

                obj = jObj12;
                break;
            }
            case "time/delete":
                RemoveById(jObj3.ArrOrNew("timeclock"), jObj2.Str("id"));
                break;
            case "prim/save": {
                JObj jObj13 = new JObj();
                JObj jObj14 = jObj2.Obj("rates") ?? new JObj();
                // The rates object is rebuilt: keys that are not ids of existing users are
                // dropped, and each rate must be 0–100.
                foreach (string key in jObj14.Keys) {
                    if (Arr("users").FindByIdCi(key) != null) {
                        jObj13.Set(key, F26Number(jObj14[key], 0.0, 100.0, "Prim oranı"));
                    }
                }

                // The new map replaces the old primRates, so users left out of the request lose
                // their rate.
                jObj3.Set("primRates", jObj13);
                break;
            }
            case "wh/save": {
                JObj jObj15 = (U.B(jObj2["id"]) ? jObj3.ArrOrNew("warehouses").FindByIdCi(jObj2.Str("id")) : null);
                string name = ReadRestaurantText(jObj2["name"], 60, true);
                // Names must be unique among the other warehouses; when editing, the warehouse's
                // own current name does not count as a clash.
                if (jObj3.ArrOrNew("warehouses").Objs().Any((JObj w) => U.Eq(w.Str("name"), name) && !U.Eq(w.Str("id"), jObj15 != null ? jObj15.Str("id") : ""))) {
                    throw new UserError("Bu adla bir depo zaten var.");
                }

                // Upsert stores the warehouse under its id; only name and note are kept.
                JObj jObj16 = U.O(new object[] { "id", (jObj15 != null) ? jObj15["id"] : U.NewId(), "name", name, "note", ReadRestaurantText(jObj2["note"], 120, false) });
                Upsert(jObj3.ArrOrNew("warehouses"), jObj16);
                obj = jObj16;
                break;
            }
            case "wh/delete": {
                string wid = jObj2.Str("id");
                JObj jObj17 = jObj3.Obj("whStock").Obj(wid);
                // A warehouse can be deleted only when none of its products has a positive
                // quantity; its whStock entry is left in place.
                if (jObj17 != null && jObj17.Keys.Any((string pid) => jObj17.Num(pid) > 1E-09)) {
                    throw new UserError("Depoda ürün var. Önce ürünleri başka depoya aktarın.");
                }

                RemoveById(jObj3.ArrOrNew("warehouses"), wid);
                break;
            }
            case "wh/transfer":
                obj = F91Transfer(jObj2, text2);
                break;
            default:
                throw new UserError("İşlem bulunamadı.");
        }

        if (flag2) {
            // Save() runs once after the operation succeeds; a UserError thrown earlier skips it,
            // so nothing from a refused request is written to disk.
            Save();
        }

        // Every reply carries ok, the operation's result (null for operations without one), and
        // the trimmed state from F91Public.
        c.SendJson(U.O(new object[] { "ok", true, "result", obj, "f91", F91Public() }), 200);
        return true;
    }

    /// <summary>
    /// Builds an https host name from the service name, adding "-sit" to the service part when t's
    /// "stage" flag is set.
    /// </summary>
    private string HbHost(JObj t, string svc) => "https://" + svc + (t.Bool("stage") ? "-sit" : "") + ".hepsiburada.com";
}

}
