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
        JObj f91 = InitializeF91();
        JArr timeclock = f91.ArrOrNew("timeclock");
        JArr recentTimeclock = new JArr();
        // Index of the first entry to keep: with 3500 records firstKept is 500, so entries 0–499 are
        // skipped and the newest 3000 are returned; with fewer than 3000, firstKept is 0 and all are
        // kept.
        int firstKept = Math.Max(0, timeclock.Count - 3000);
        int index = 0;
        foreach (object entry in timeclock) {
            if (index++ >= firstKept) {
                recentTimeclock.Add(entry);
            }
        }

        JArr giftLog = f91.ArrOrNew("giftLog");
        JArr recentGiftLog = new JArr();
        index = 0;
        // Same trimming for the gift log with a cap of 1000, reusing the counter reset just above.
        firstKept = Math.Max(0, giftLog.Count - 1000);
        foreach (object logEntry in giftLog) {
            if (index++ >= firstKept) {
                recentGiftLog.Add(logEntry);
            }
        }

        // The remaining collections are passed as the stored objects themselves, not trimmed
        // copies.
        return U.O(new object[] {
            "coupons", f91["coupons"], "gifts", f91["gifts"], "giftLog", recentGiftLog, "serialProducts", f91["serialProducts"], "installments", f91["installments"], "timeclock", recentTimeclock, "primRates", f91["primRates"],
            "warehouses", f91["warehouses"], "whStock", f91["whStock"], "transfers", f91["transfers"]
        });
    }

    // ---------------------------------------------------------------- coupons ----

    private static string F91Code(object v) => (Json.ToStr(v) ?? "").Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

    // crypto-random letters/digits; no ambiguous characters (0/O, 1/I)
    private static string F91NewCode(int len) {
        RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
        byte[] randomBytes = new byte[len];
        rng.GetBytes(randomBytes);
        char[] chars = new char[len];
        for (int i = 0; i < len; i++) {
            // The alphabet has 32 characters and a byte has 256 values, an exact multiple, so byte
            // % 32 picks each character equally often.
            chars[i] = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[randomBytes[i] % "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length];
        }

        return new string(chars);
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
        string code = F91Code(body["couponCode"]);
        // An empty coupon code is not an error: the sale simply has no coupon and coupon stays
        // null.
        if (code.Length == 0) {
            return 0.0;
        }

        JObj storedCoupon = F91FindCoupon(code);
        if (storedCoupon == null) {
            throw new UserError("Kupon bulunamadı: " + code);
        }

        if (!storedCoupon.Bool("active")) {
            throw new UserError("Bu kupon kapalı.");
        }

        string today = F91Today();
        // Start and end dates are optional and only checked when set; the comparison is inclusive,
        // so a coupon is valid on both its start and end day.
        if (U.B(storedCoupon["startDate"]) && string.CompareOrdinal(today, storedCoupon.Str("startDate")) < 0) {
            throw new UserError("Kupon " + storedCoupon.Str("startDate") + " tarihinde başlıyor.");
        }

        if (U.B(storedCoupon["endDate"]) && string.CompareOrdinal(today, storedCoupon.Str("endDate")) > 0) {
            throw new UserError("Kuponun süresi doldu.");
        }

        // A maxUses of 0 means unlimited; otherwise uses counts redemptions recorded by
        // F91AfterSale and reversed by UndoF91Sale.
        if (U.I(storedCoupon["maxUses"]) > 0 && U.I(storedCoupon["uses"]) >= U.I(storedCoupon["maxUses"])) {
            throw new UserError("Kuponun kullanım hakkı bitti.");
        }

        // The 0.001 margin keeps a total that equals the limit but carries floating-point noise
        // from being rejected.
        if (storedCoupon.Num("minTotal") > 0.0 && total + 0.001 < storedCoupon.Num("minTotal")) {
            throw new UserError("Kupon en az " + storedCoupon.Num("minTotal").ToString("N2", U.Tr) + " TL alışverişte geçerli.");
        }

        // An amount coupon gives its fixed amount; a percent coupon gives total×percent/100, for
        // example 10% of 50 is 5. Either value is capped at total−0.01 so the sale never drops to
        // zero: a 100 coupon on a total of 60 gives 59.99.
        double result = F26Money(Math.Min(storedCoupon.Str("type") == "amount" ? storedCoupon.Num("amount") : total * storedCoupon.Num("percent") / 100.0, Math.Max(0.0, total - 0.01)));
        coupon = storedCoupon;
        return result;
    }

    private JObj F91SaveCoupon(JObj b) {
        JObj f91 = InitializeF91();
        // An id that is missing or not found leaves existing null, so the coupon is saved as a new
        // record with a fresh id.
        JObj existing = (U.B(b["id"]) ? f91.ArrOrNew("coupons").FindByIdCi(b.Str("id")) : null);
        string code = F91Code(b["code"]);
        if (code.Length == 0) {
            // A blank code is replaced by a random 8-character code from F91NewCode.
            code = F91NewCode(8);
        }

        // The length and character rules are checked after normalization, so hyphens and spaces
        // the user typed do not count.
        if (code.Length < 3 || code.Length > 24 || !U.Match(code, "^[A-Z0-9]+$")) {
            throw new UserError("Kupon kodu 3–24 harf veya rakam olmalı.");
        }

        JObj sameCode = F91FindCoupon(code);
        // A code clash is allowed only when the match is the coupon being edited; any other coupon
        // with the same normalized code is rejected.
        if (sameCode != null && (existing == null || !U.Eq(sameCode.Str("id"), existing.Str("id")))) {
            throw new UserError("Bu kupon kodu zaten var.");
        }

        // Any type other than "amount" is stored as "percent".
        string type = (!(b.Str("type") == "amount") ? "percent" : "amount");
        // On edit the id, uses count and createdAt are carried over from the stored coupon, so
        // saving never resets redemptions; active defaults to true when the body omits it.
        JObj coupon = U.O(new object[] {
            "id", (existing != null) ? existing["id"] : U.NewId(), "code", code, "name", ReadRestaurantText(b["name"], 80, false), "type", type, "percent", F26Number(b["percent"], 0.0, 100.0, "İndirim yüzdesi"),
            "amount", F26Number(b["amount"], 0.0, 100000000.0, "İndirim tutarı"), "minTotal", F26Number(b["minTotal"], 0.0, 100000000.0, "Alt sınır"), "maxUses", (long)(int)F26Number(b["maxUses"], 0.0, 1000000.0, "Kullanım hakkı"), "uses", (existing != null) ? U.I(existing["uses"]) : 0L, "active",
            (!b.Has("active")) ? true : b.Bool("active"), "startDate", F26Date(b["startDate"], "Başlangıç tarihi", false), "endDate", F26Date(b["endDate"], "Bitiş tarihi", false), "createdAt",
            (existing != null) ? existing["createdAt"] : U.NowIso()
        });
        // Both percent and amount are always stored, but only the field that matches the type must
        // be positive.
        if (type == "percent" && coupon.Num("percent") <= 0.0) {
            throw new UserError("İndirim yüzdesini girin.");
        }

        if (type == "amount" && coupon.Num("amount") <= 0.0) {
            throw new UserError("İndirim tutarını girin.");
        }

        if (U.B(coupon["startDate"]) && U.B(coupon["endDate"]) && string.CompareOrdinal(coupon.Str("endDate"), coupon.Str("startDate")) < 0) {
            throw new UserError("Bitiş tarihi başlangıçtan önce olamaz.");
        }

        // Upsert stores the new object for the coupon's id in the coupons list; coupon is both
        // stored and returned.
        Upsert(f91.ArrOrNew("coupons"), coupon);
        return coupon;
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
        JObj gift = F91FindGift(body.Str("giftCode"));
        if (gift == null) {
            throw new UserError("Hediye çeki bulunamadı. Kodu kontrol edin.");
        }

        if (!gift.Bool("active")) {
            throw new UserError("Bu hediye çeki iptal edilmiş.");
        }

        // Expiry is inclusive of the end date; a gift with no end date never expires.
        if (U.B(gift["endDate"]) && string.CompareOrdinal(F91Today(), gift.Str("endDate")) > 0) {
            throw new UserError("Hediye çekinin süresi doldu.");
        }

        // The balance is only checked to be positive here; the amount actually taken is decided by
        // the caller and passed to F91AfterSale as giftUse.
        if (gift.Num("balance") <= 0.0) {
            throw new UserError("Hediye çekinde bakiye kalmadı.");
        }

        return gift;
    }

    private JObj F91IssueGift(JObj b, string user) {
        JObj f91 = InitializeF91();
        // The amount is range-checked to 0–1,000,000 and passed through F26Money; anything below 1
        // is refused.
        double amount = F26Money(F26Number(b["amount"], 0.0, 1000000.0, "Tutar"));
        if (amount < 1.0) {
            throw new UserError("Hediye çeki tutarını girin.");
        }

        // Only "Kart" is kept as a card payment; every other value, including none, counts as
        // cash.
        string payment = ((b.Str("payment") == "Kart") ? "Kart" : "Nakit");
        string code;
        // Codes are 10 random characters, and a new one is drawn until no existing gift has the
        // same normalized code, so issued codes are unique.
        do {
            code = F91NewCode(10);
        }
        while (F91FindGift(code) != null);
        // When a shift is open, the sale of the cheque is added to that shift's cash or card total
        // and to giftSoldTotal; with no open shift the gift is still issued and shiftId is stored
        // as an empty string.
        JObj shift = ActiveShift();
        JObj gift = U.O(new object[] {
            "id", U.NewId(), "code", code, "amount", amount, "balance", amount, "active", true, "payment", payment, "note", ReadRestaurantText(b["note"], 120, false),
            "endDate", F26Date(b["endDate"], "Son kullanma tarihi", false), "createdAt", U.NowIso(), "user", user, "shiftId", (shift != null) ? shift.Str("id") : ""
        });
        f91.ArrOrNew("gifts").Add(gift);
        if (shift != null) {
            if (payment == "Nakit") {
                shift.Set("expectedCash", F26Money(shift.Num("expectedCash") + amount));
            } else {
                shift.Set("cardTotal", F26Money(shift.Num("cardTotal") + amount));
            }

            shift.Set("giftSoldTotal", F26Money(shift.Num("giftSoldTotal") + amount));
        }

        // Every issue is logged as a "Satış" entry; redemptions, refunds and voids add "Kullanım",
        // "İade" and "İptal" entries to the same log.
        f91.ArrOrNew("giftLog").Add(U.O(new object[] {
            "id", U.NewId(), "date", U.NowIso(), "giftId", gift["id"], "code", code, "type", "Satış", "amount", amount, "payment", payment,
            "user", user
        }));
        return gift;
    }

    // ---------------------------------------------------------------- serial numbers ----

    /// <summary>Whether the product is marked for serial-number tracking on every sale.</summary>
    public bool F91SerialTracked(string productId) => InitializeF91().ArrOrNew("serialProducts").Cast<object>().Any(x => U.Eq(Json.ToStr(x), productId));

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

            List<object> serials = new List<object>();
            foreach (object serialValue in reqItem.Arr("serials") ?? new JArr()) {
                string serial = (Json.ToStr(serialValue) ?? "").Trim();
                if (serial.Length > 0) {
                    // Each serial is trimmed, blank entries are dropped, and anything longer than
                    // 40 characters is cut to its first 40.
                    serials.Add(serial.Substring(0, Math.Min(40, serial.Length)));
                }
            }

            int unitCount = (int)Math.Round(qty);
            // The number of non-blank serials must equal the rounded quantity; for a quantity of
            // 3, exactly 3 serials are required.
            if (serials.Count != unitCount) {
                throw new UserError(product.Str("name") + " için " + unitCount + " seri numarası girin.");
            }

            // Duplicates are found case-insensitively, so "ab1" and "AB1" on the same line are
            // rejected.
            if (serials.Select(x => ((string)x).ToUpperInvariant()).Distinct().Count() != serials.Count) {
                throw new UserError("Aynı seri numarası iki kez girilmiş.");
            }

            foreach (string serial in serials.Cast<string>()) {
                // Each serial must not appear in any earlier non-cancelled sale; the error names
                // the receipt that already holds it.
                JObj earlierSale = F91SerialSale(serial);
                if (earlierSale != null) {
                    throw new UserError("Seri numarası " + serial + " daha önce satılmış (fiş " + earlierSale.Str("receiptNo") + ").");
                }
            }

            item.Set("serials", new JArr(serials));
        }
    }

    /// <summary>
    /// Scans every item of every sale in order and returns the first non-cancelled sale with a
    /// case-insensitive match, or null; cancelled sales are skipped, so a serial from a cancelled
    /// sale can be sold again.
    /// </summary>
    private JObj F91SerialSale(string serial) {
        foreach (JObj sale in Arr("sales").Objs()) {
            if (sale.Bool("cancelled")) {
                continue;
            }

            foreach (JObj item in (sale.Arr("items") ?? new JArr()).Objs()) {
                foreach (object serialValue in item.Arr("serials") ?? new JArr()) {
                    if (string.Equals(Json.ToStr(serialValue), serial, StringComparison.OrdinalIgnoreCase)) {
                        return sale;
                    }
                }
            }
        }

        return null;
    }

    // ------------------------------------------------------- sale hooks (coupon / gift / installments) ----

    /// <summary>Updates the coupon use count and marks the gift balance used once the sale has been stored.</summary>
    public void F91AfterSale(JObj sale, JObj coupon, JObj gift, double giftUse, string user) {
        JObj f91 = InitializeF91();
        if (coupon != null) {
            // Called once per stored sale; the coupon object is the stored record found by
            // F91CouponAmount, so the increment changes the saved coupon directly.
            coupon.Set("uses", (long)(U.I(coupon["uses"]) + 1));
        }

        if (gift != null && giftUse > 0.0) {
            // The gift balance is reduced by giftUse via F26Money, and a "Kullanım" log entry
            // links the use to the sale id and receipt number.
            gift.Set("balance", F26Money(gift.Num("balance") - giftUse));
            f91.ArrOrNew("giftLog").Add(U.O(new object[] {
                "id", U.NewId(), "date", U.NowIso(), "giftId", gift["id"], "code", gift["code"], "type", "Kullanım", "amount", giftUse, "receiptNo",
                sale["receiptNo"], "saleId", sale["id"], "user", user
            }));
        }
    }

    /// <summary>Reverses the effects of a sale being cancelled (coupon, gift, installments).</summary>
    public void UndoF91Sale(JObj sale) {
        JObj f91 = InitializeF91();
        // The coupon is found again by the code stored on the sale; if the coupon has since been
        // deleted, nothing is reversed, and uses never falls below 0.
        if (U.B(sale["couponCode"])) {
            JObj coupon = F91FindCoupon(sale.Str("couponCode"));
            if (coupon != null) {
                coupon.Set("uses", (long)Math.Max(0, U.I(coupon["uses"]) - 1));
            }
        }

        // The amount paid from the gift is added back to its balance and logged as "İade"; gifts
        // that were voided in the meantime still get the balance back but stay inactive.
        if (U.B(sale["giftCode"]) && sale.Num("giftPaid") > 0.0) {
            JObj gift = F91FindGift(sale.Str("giftCode"));
            if (gift != null) {
                gift.Set("balance", F26Money(gift.Num("balance") + sale.Num("giftPaid")));
                f91.ArrOrNew("giftLog").Add(U.O(new object[] {
                    "id", U.NewId(), "date", U.NowIso(), "giftId", gift["id"], "code", gift["code"], "type", "İade", "amount", sale.Num("giftPaid"),
                    "receiptNo", sale["receiptNo"]
                }));
            }
        }

        // Installment plans for the sale are marked "İptal" rather than removed, which frees the
        // sale for a new plan under the duplicate check in F91CreateInstallments.
        foreach (JObj plan in from p in f91.ArrOrNew("installments").Objs()
                                 where U.Eq(p.Str("saleId"), sale.Str("id"))
                                 select p) {
            plan.Set("status", "İptal");
        }
    }

    // --------------------------------------------------------------- installments ----

    private JObj F91CreateInstallments(JObj b) {
        JObj f91 = InitializeF91();
        JObj sale = (from s in Arr("sales").Objs()
            where U.Eq(s.Str("id"), b.Str("saleId"))
            select s).FirstOrDefault();
        if (sale == null) {
            throw new UserError("Satış bulunamadı.");
        }

        if (sale.Bool("cancelled")) {
            throw new UserError("İptal edilmiş satış taksitlendirilemez.");
        }

        // Only credit sales ("Veresiye") tied to a customer can be split, because each part is
        // later collected as a customer payment.
        if (sale.Str("payment") != "Veresiye" || !U.B(sale["customerId"])) {
            throw new UserError("Taksit yalnız müşteriye yazılan (veresiye) satışta yapılır.");
        }

        // A sale can have only one plan that is not cancelled.
        if (f91.ArrOrNew("installments").Objs().Any(p => U.Eq(p.Str("saleId"), sale.Str("id")) && p.Str("status") != "İptal")) {
            throw new UserError("Bu satış zaten taksitlendirilmiş.");
        }

        // The count defaults to 3 and is limited to 2–36; the interval defaults to 30 days and is
        // limited to 7–92.
        int partCount = (int)F26Number(b["count"], 2.0, 36.0, "Taksit sayısı", 3.0);
        if (partCount < 2) {
            throw new UserError("Taksit sayısı 2–36 olmalı.");
        }

        string firstDate = F26Date(b["firstDate"], "İlk taksit tarihi", true);
        int intervalDays = (int)F26Number(b["intervalDays"], 7.0, 92.0, "Taksit aralığı", 30.0);
        double total = sale.Num("total");
        // Every part except the last is the total divided by the count, rounded down to cents, and
        // the last part takes the remainder. For a total of 100 over 3 parts: 33.33, 33.33, then
        // 100−66.66 = 33.34, so the parts always add up to the total.
        double partAmount = Math.Floor(total / partCount * 100.0) / 100.0;
        double allocated = 0.0;
        DateTime firstDue = DateTime.ParseExact(firstDate, "yyyy-MM-dd", U.Inv);
        JArr parts = new JArr();
        for (int i = 0; i < partCount; i++) {
            double amount = ((i == partCount - 1) ? F26Money(total - allocated) : partAmount);
            allocated = F26Money(allocated + amount);
            // When the interval is 30 days, parts fall on the same day of each following
            // month; otherwise part i is due intervalDays×i days after the first date, so the
            // first part is due on the first date.
            DateTime due = ((intervalDays != 30) ? firstDue.AddDays(intervalDays * i) : firstDue.AddMonths(i));
            parts.Add(U.O(new object[] { "no", (long)(i + 1), "due", due.ToString("yyyy-MM-dd", U.Inv), "amount", amount, "paid", false, "paidAt", "", "method", "" }));
        }

        // Customer and receipt fields are copied from the sale so the plan can be listed without
        // looking the sale up again; it starts with status "Açık".
        JObj plan = U.O(new object[] {
            "id", U.NewId(), "saleId", sale["id"], "receiptNo", sale["receiptNo"], "customerId", sale["customerId"], "customerName", sale["customerName"], "total", total, "parts",
            parts, "status", "Açık", "createdAt", U.NowIso()
        });
        f91.ArrOrNew("installments").Add(plan);
        return plan;
    }

    // -------------------------------------------------------------------- time clock --

    private JObj F91Clock(JObj user, bool inOut) {
        if (user == null) {
            throw new UserError("Önce giriş yapın.");
        }

        JArr timeclock = InitializeF91().ArrOrNew("timeclock");
        // An open record is this user's latest entry with an empty "out"; the rule of at most one
        // open record per user is kept by the check below.
        JObj openRecord = timeclock.Objs().LastOrDefault(x => U.Eq(x.Str("userId"), user.Str("id")) && !U.B(x["out"]));
        if (inOut) {
            if (openRecord != null) {
                // Substring(11, 5) takes the HH:mm part of the stored "yyyy-MM-ddTHH:mm:ss"
                // clock-in time.
                throw new UserError("Mesai zaten başlatılmış (" + openRecord.Str("in").Substring(11, 5) + ").");
            }

            // Times are stored in local time in a fixed sortable format, so time/edit can compare
            // in and out as strings.
            JObj record = U.O(new object[] { "id", U.NewId(), "userId", user["id"], "userName", user.Str("displayName"), "in", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv), "out", "" });
            timeclock.Add(record);
            return record;
        }

        if (openRecord == null) {
            throw new UserError("Açık mesai yok. Önce mesaiyi başlatın.");
        }

        // Clocking out fills "out" on the open record itself; no new entry is added.
        openRecord.Set("out", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", U.Inv));
        return openRecord;
    }

    // ------------------------------------------------------------------ warehouses ----

    private double F91WhQty(JObj f, string wh, string pid) {
        // Warehouse stock lives in whStock as warehouse id → product id → quantity; a warehouse
        // with no entry holds nothing.
        JObj warehouseStock = f.Obj("whStock").Obj(wh);
        if (warehouseStock == null) {
            return 0.0;
        }

        return warehouseStock.Num(pid);
    }

    private void F91WhSet(JObj f, string wh, string pid, double q) {
        // Quantities are rounded to 3 decimals, the same precision used for product stock.
        f.Obj("whStock").ObjOrNew(wh).Set(pid, Math.Round(q, 3));
    }

    private JObj F91Transfer(JObj b, string user) {
        JObj f91 = InitializeF91();
        string fromWarehouse = b.Str("from");
        string toWarehouse = b.Str("to");
        // "main" stands for the store's own stock (the product's stock field); any other source or
        // destination must be a warehouse id.
        Func<string, bool> storeExists = w => w == "main" || f91.ArrOrNew("warehouses").FindByIdCi(w) != null;
        if (!storeExists(fromWarehouse) || !storeExists(toWarehouse)) {
            throw new UserError("Depo bulunamadı.");
        }

        if (U.Eq(fromWarehouse, toWarehouse)) {
            throw new UserError("Çıkış ve giriş deposu farklı olmalı.");
        }

        JArr items = b.Arr("items") ?? new JArr();
        if (items.Count == 0) {
            throw new UserError("Aktarılacak ürünleri ekleyin.");
        }

        List<Tuple<JObj, double>> lines = new List<Tuple<JObj, double>>();
        // First pass: every item is checked (product exists, positive quantity, enough stock at
        // the source) before anything changes, so one bad line cancels the whole transfer.
        using (IEnumerator<JObj> enumerator = items.Objs().GetEnumerator()) {
            while (enumerator.MoveNext()) {
                JObj entry = enumerator.Current;
                JObj product = FindProduct(entry.Str("productId"));
                if (product == null) {
                    throw new UserError("Ürün bulunamadı.");
                }

                // The quantity is rounded to 3 decimals before validation; NaN or infinite values
                // are caught by U.Bad.
                double qty = Math.Round(U.D(entry["qty"]), 3);
                if (U.Bad(qty) || qty <= 0.0) {
                    throw new UserError(product.Str("name") + ": miktar geçersiz.");
                }

                double available = ((!(fromWarehouse == "main")) ? F91WhQty(f91, fromWarehouse, product.Str("id")) : product.Num("stock"));
                // The 1E-09 margin lets a quantity equal to the stock pass despite rounding noise.
                if (available + 1E-09 < qty + lines.Where(t => U.Eq(t.Item1.Str("id"), product.Str("id"))).Sum(t => t.Item2)) {
                    throw new UserError(product.Str("name") + " için çıkış deposunda yeterli stok yok (" + available.ToString("0.###", U.Inv) + ").");
                }

                lines.Add(Tuple.Create(product, qty));
            }
        }

        // Display names are stored on the transfer so it stays readable even if a warehouse is
        // renamed or deleted later.
        string fromName = ((fromWarehouse == "main") ? "Mağaza" : f91.ArrOrNew("warehouses").FindByIdCi(fromWarehouse).Str("name"));
        string toName = ((toWarehouse == "main") ? "Mağaza" : f91.ArrOrNew("warehouses").FindByIdCi(toWarehouse).Str("name"));
        JArr transferItems = new JArr();
        foreach (Tuple<JObj, double> line in lines) {
            JObj product = line.Item1;
            double qty = line.Item2;
            string productId = product.Str("id");
            // Store-side changes go to the product's stock field and also write a stock movement;
            // warehouse-side changes only touch whStock.
            if (fromWarehouse == "main") {
                product.Set("stock", Math.Round(product.Num("stock") - qty, 3));
                AddStockMovement(productId, -qty, "Transfer", "Depoya aktarım: " + toName, "");
            } else {
                F91WhSet(f91, fromWarehouse, productId, F91WhQty(f91, fromWarehouse, productId) - qty);
            }

            if (toWarehouse == "main") {
                product.Set("stock", Math.Round(product.Num("stock") + qty, 3));
                AddStockMovement(productId, qty, "Transfer", "Depodan aktarım: " + fromName, "");
            } else {
                F91WhSet(f91, toWarehouse, productId, F91WhQty(f91, toWarehouse, productId) + qty);
            }

            // The transfer record keeps product name and unit at the time of the transfer.
            transferItems.Add(U.O(new object[] { "productId", productId, "name", product.Str("name"), "unit", product.Str("unit"), "qty", qty }));
        }

        JObj transfer = U.O(new object[] {
            "id", U.NewId(), "date", U.NowIso(), "from", fromWarehouse, "fromName", fromName, "to", toWarehouse, "toName",
            toName, "items", transferItems, "note", ReadRestaurantText(b["note"], 160, false), "user", user
        });
        f91.ArrOrNew("transfers").Add(transfer);
        return transfer;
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

        JObj user = SessionUser(c);
        // Removes the 9-character "/api/f91/" prefix, so "/api/f91/coupon/save" dispatches on
        // "coupon/save".
        string op = path.Substring(9);
        // userName is the acting user's display name used in logs and records; it is empty when there
        // is no session user.
        string userName = ((user != null) ? user.Str("displayName") : "");
        bool isAdmin = user != null && user.Str("role") == "Yönetici";
        // Operations listed in F91AdminOps need the "Yönetici" role; the rest only need a session
        // for those, such as the time clock, that check the user themselves.
        if (U.In(op, F91AdminOps) && !isAdmin) {
            throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
        }

        // Only POST requests read a body; other methods get an empty object, so body fields read
        // as empty.
        JObj body = ((!(method == "POST")) ? new JObj() : c.Obj());
        JObj f91 = InitializeF91();
        object result = null;
        // save records whether the operation changed data and needs Save(); read-only operations
        // clear it.
        bool save = true;
        switch (op) {
            case "state":
                save = false;
                break;
            case "coupon/save":
                result = F91SaveCoupon(body);
                break;
            case "coupon/delete":
                // Deleting a coupon does not touch sales that used it; a later UndoF91Sale for
                // such a sale simply finds no coupon.
                RemoveById(f91.ArrOrNew("coupons"), body.Str("id"));
                break;
            case "coupon/check": {
                // Runs the same validation as a real sale, so the till can preview the discount
                // for a given total without changing anything.
                double amount = F91CouponAmount(body, U.D(body["total"]), out var coupon);
                result = U.O(new object[] { "amount", amount, "coupon", coupon });
                save = false;
                break;
            }
            case "gift/issue":
                result = F91IssueGift(body, userName);
                break;
            case "gift/check": {
                JObj gift = F91GiftForSale(body);
                result = U.O(new object[] { "code", gift["code"], "balance", gift.Num("balance"), "endDate", gift["endDate"] });
                save = false;
                break;
            }
            case "gift/void": {
                JObj gift = F91FindGift(body.Str("code"));
                if (gift == null) {
                    throw new UserError("Hediye çeki bulunamadı.");
                }

                // Voiding only sets active to false; the balance is kept and written to the log as
                // the amount voided.
                gift.Set("active", false);
                f91.ArrOrNew("giftLog").Add(U.O(new object[] { "id", U.NewId(), "date", U.NowIso(), "giftId", gift["id"], "code", gift["code"], "type", "İptal", "amount", gift.Num("balance"), "user", userName }));
                result = gift;
                break;
            }
            case "serial/products": {
                List<object> productIds = new List<object>();
                foreach (object idValue in body.Arr("ids") ?? new JArr()) {
                    string productId = Json.ToStr(idValue);
                    // The list is rebuilt from scratch: only existing products, no duplicate ids,
                    // and at most 5000 entries.
                    if (FindProduct(productId) != null && !productIds.Contains(productId) && productIds.Count < 5000) {
                        productIds.Add(productId);
                    }
                }

                // The new list replaces the old one; products left out are no longer tracked.
                f91.Set("serialProducts", new JArr(productIds));
                break;
            }
            case "serial/find": {
                string serial = (body.Str("serial") ?? "").Trim();
                // Serials shorter than 2 characters are refused before the sales scan.
                if (serial.Length < 2) {
                    throw new UserError("Seri numarasını yazın.");
                }

                JObj sale = F91SerialSale(serial);
                save = false;
                if (sale == null) {
                    result = U.O(new object[] { "found", false });
                } else {
                    // F91SerialSale has just found the serial in this sale, so a matching item
                    // exists and First() finds it.
                    JObj item = (from it in (sale.Arr("items") ?? new JArr()).Objs()
                        where (from se in (it.Arr("serials") ?? new JArr()).Cast<object>()
                            where string.Equals(Json.ToStr(se), serial, StringComparison.OrdinalIgnoreCase)
                            select se).Any()
                        select it).First();
                    result = U.O(new object[] { "found", true, "serial", serial, "receiptNo", sale["receiptNo"], "date", sale["date"], "customerName", sale["customerName"], "productName", item["name"], "unitPrice", item["unitPrice"], "cashierName", sale["cashierName"] });
                }

                break;
            }
            case "inst/create":
                result = F91CreateInstallments(body);
                break;
            case "inst/pay": {
                // Cancelled plans are treated as missing; parts are matched by their 1-based "no".
                JObj plan = f91.ArrOrNew("installments").FindByIdCi(body.Str("id"));
                if (plan == null || plan.Str("status") == "İptal") {
                    throw new UserError("Taksit planı bulunamadı.");
                }

                JObj part = (from x in (plan.Arr("parts") ?? new JArr()).Objs()
                    where U.I(x["no"]) == U.I(body["no"])
                    select x).FirstOrDefault();
                if (part == null) {
                    throw new UserError("Taksit bulunamadı.");
                }

                if (part.Bool("paid")) {
                    throw new UserError("Bu taksit ödenmiş.");
                }

                string payMethod = (U.In(body.Str("method"), new string[] { "Kart", "Havale" }) ? body.Str("method") : "Nakit");
                // The payment is recorded through the customer payment API as an internal call,
                // with the session user attached as TerminalUser; methods other than "Kart" or
                // "Havale" are recorded as "Nakit".
                Ctx ctx = Ctx.Internal("POST", "/api/customer/payment", U.O(new object[] { "id", plan["customerId"], "amount", part.Num("amount"), "method", payMethod }));
                ctx.TerminalUser = user;
                HandleApi(ctx, "/api/customer/payment");
                // The part is marked paid only after that call reports ok, so a failed payment
                // leaves the plan unchanged.
                if (!(ctx.JsonValue is JObj reply) || !reply.Bool("ok")) {
                    throw new UserError("Tahsilat kaydedilemedi.");
                }

                part.Set("paid", true).Set("paidAt", U.NowIso()).Set("method", payMethod);
                // The plan becomes "Tamamlandı" once every part is paid.
                if (((plan.Arr("parts") ?? new JArr()).Objs()).All(x => x.Bool("paid"))) {
                    plan.Set("status", "Tamamlandı");
                }

                result = plan;
                break;
            }
            case "inst/delete": {
                JObj plan = f91.ArrOrNew("installments").FindByIdCi(body.Str("id"));
                if (plan != null) {
                    // Deleting a plan only sets its status to "İptal"; paid parts and their
                    // recorded payments stay.
                    plan.Set("status", "İptal");
                }

                break;
            }
            case "time/in":
                result = F91Clock(user, inOut: true);
                break;
            case "time/out":
                result = F91Clock(user, inOut: false);
                break;
            case "time/edit": {
                JObj record = f91.ArrOrNew("timeclock").FindByIdCi(body.Str("id"));
                if (record == null) {
                    throw new UserError("Kayıt bulunamadı.");
                }

                string[] fields = new string[2] { "in", "out" };
                foreach (string field in fields) {
                    string value = body.Str(field).Trim();
                    // Accepts yyyy-MM-ddTHH:mm with optional seconds; an empty value passes the
                    // check.
                    if (value.Length > 0 && !U.Match(value, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}(:\\d{2})?$")) {
                        throw new UserError("Saat biçimi geçersiz.");
                    }

                    if (body.Has(field)) {
                        // Only fields in the body are changed; a 16-character value without
                        // seconds gets ":00" added to match the stored format, and an empty "out"
                        // reopens the record.
                        record.Set(field, (value.Length == 16) ? (value + ":00") : value);
                    }
                }

                // Both times have the same fixed format, so ordinal comparison is chronological;
                // an out before in is refused.
                if (U.B(record["out"]) && string.CompareOrdinal(record.Str("out"), record.Str("in")) < 0) {
                    throw new UserError("Çıkış girişten önce olamaz.");
                }

                result = record;
                break;
            }
            case "time/delete":
                RemoveById(f91.ArrOrNew("timeclock"), body.Str("id"));
                break;
            case "prim/save": {
                JObj rates = new JObj();
                JObj requestedRates = body.Obj("rates") ?? new JObj();
                // The rates object is rebuilt: keys that are not ids of existing users are
                // dropped, and each rate must be 0–100.
                foreach (string key in requestedRates.Keys) {
                    if (Arr("users").FindByIdCi(key) != null) {
                        rates.Set(key, F26Number(requestedRates[key], 0.0, 100.0, "Prim oranı"));
                    }
                }

                // The new map replaces the old primRates, so users left out of the request lose
                // their rate.
                f91.Set("primRates", rates);
                break;
            }
            case "wh/save": {
                JObj existing = (U.B(body["id"]) ? f91.ArrOrNew("warehouses").FindByIdCi(body.Str("id")) : null);
                string name = ReadRestaurantText(body["name"], 60, true);
                // Names must be unique among the other warehouses; when editing, the warehouse's
                // own current name does not count as a clash.
                if (f91.ArrOrNew("warehouses").Objs().Any(w => U.Eq(w.Str("name"), name) && !U.Eq(w.Str("id"), existing != null ? existing.Str("id") : ""))) {
                    throw new UserError("Bu adla bir depo zaten var.");
                }

                // Upsert stores the warehouse under its id; only name and note are kept.
                JObj warehouse = U.O(new object[] { "id", (existing != null) ? existing["id"] : U.NewId(), "name", name, "note", ReadRestaurantText(body["note"], 120, false) });
                Upsert(f91.ArrOrNew("warehouses"), warehouse);
                result = warehouse;
                break;
            }
            case "wh/delete": {
                string wid = body.Str("id");
                JObj warehouseStock = f91.Obj("whStock").Obj(wid);
                // A warehouse can be deleted only when none of its products has a positive
                // quantity; its whStock entry is left in place.
                if (warehouseStock != null && warehouseStock.Keys.Any(pid => warehouseStock.Num(pid) > 1E-09)) {
                    throw new UserError("Depoda ürün var. Önce ürünleri başka depoya aktarın.");
                }

                RemoveById(f91.ArrOrNew("warehouses"), wid);
                break;
            }
            case "wh/transfer":
                result = F91Transfer(body, userName);
                break;
            default:
                throw new UserError("İşlem bulunamadı.");
        }

        if (save) {
            // Save() runs once after the operation succeeds; a UserError thrown earlier skips it,
            // so nothing from a refused request is written to disk.
            Save();
        }

        // Every reply carries ok, the operation's result (null for operations without one), and
        // the trimmed state from F91Public.
        c.SendJson(U.O(new object[] { "ok", true, "result", result, "f91", F91Public() }), 200);
        return true;
    }

    /// <summary>
    /// Builds an https host name from the service name, adding "-sit" to the service part when t's
    /// "stage" flag is set.
    /// </summary>
    private string HbHost(JObj t, string svc) => "https://" + svc + (t.Bool("stage") ? "-sit" : "") + ".hepsiburada.com";
}

}
