/*
 * Handles one checkout request from start to finish. It replays an earlier identical submission,
 * or builds priced sale lines from either the posted cart or an open restaurant order. It then
 * applies campaigns, a coupon, the sale discount and loyalty points in that order, rounding to
 * cents after each step. The payment type and amounts are checked before the stock, receipt
 * sequence, shift and sales writes. Save runs before any fiscal, drawer or printing work, so a
 * device failure is reported in the response while the sale stays recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        // ===================================================== ProcessSale
        private void ProcessSale(Ctx c)
        {
            // The license check comes first, so an expired trial also rejects retries that would
            // otherwise be answered from the duplicate scan below.
            if (!LicenseStatus().Bool("valid")) throw new UserError("Deneme süresi doldu. Satış için lisans kodunu etkinleştirin.");
            var body = c.Obj();
            var clientRequestId = body.Str("clientRequestId");
            // The id is cut to 64 characters before both the lookup and the value stored on the
            // new sale, so a retry matches its own stored sale.
            if (clientRequestId.Length > 64) clientRequestId = clientRequestId.Substring(0, 64);
            if (clientRequestId.Length > 0)
            {
                var cr2 = Arr("sales");
                // Scans from the newest sale backwards and checks at most 300 of them. With 1000
                // sales it looks at indices 999 down to 700, so an older retry is processed as a
                // new sale.
                for (int ci = cr2.Count - 1, cs = 0; ci >= 0 && cs < 300; ci--, cs++)
                {
                    var s = cr2[ci] as JObj;
                    // A replay needs the same id, a sale that is not cancelled and the same items.
                    // A cancelled match lets a fresh sale go through. The stored sale is returned
                    // with empty errors and nothing is reprinted.
                    if (s != null && s.Str("clientRequestId") == clientRequestId && !s.Bool("cancelled") && SameSaleItems36(s, body))
                    { c.SendJson(U.O("ok", true, "sale", s, "duplicate", true, "printError", "", "fiscalError", ""), 200); return; }
                }
            }
            // In the restaurant sector a sale must come from an order or carry an s22Ref object.
            if (U.Eq(Settings.Str("businessSector"), "restaurant") && !U.B(body["restaurantOrderId"]) && body.Obj("s22Ref") == null)
                throw new UserError("Restoran lisansında market satışı kapalıdır. Masa veya paket adisyonu kullanın.");
            JObj order = null;
            if (U.B(body["restaurantOrderId"]))
            {
                AssertRestaurant();
                order = GetRestaurantOrder(body.Str("restaurantOrderId"), U.I(body["restaurantRevision"]));
                // An order that already has recorded payments cannot be closed through this path.
                if (RestaurantPayments(order).Count > 0) throw new UserError("Bu adisyonda ödeme var. Parçalı ödeme ekranından kalan hesabı tahsil edin.");
                var orderItems = new JArr();
                // Order lines become cart items at price level 1. The real unit price is taken
                // from the order further down.
                foreach (var oi in (order.Arr("items") ?? new JArr()).Objs()) orderItems.Add(U.O(
                    "productId", oi["productId"], "qty", oi["qty"], "priceLevel", 1L,
                    "choices", oi["choices"] is JArr ? ((JArr)oi["choices"]).DeepCopy() : null));
                body.Set("items", orderItems);
                // The note is overwritten with space-joined order fields, so empty fields leave
                // extra spaces.
                body.Set("note", "Sipariş " + order.Str("number") + " " + order.Str("sectionName") + " " + order.Str("tableName") + " " + order.Str("customerName"));
            }
            var items = body.Arr("items");
            if (items == null || items.Count == 0) throw new UserError("Sepet boş.");

            // Holds product and quantity pairs filled by K19StockOps. Stock is only changed after
            // all payment checks pass.
            var decrements = new List<KeyValuePair<JObj, double>>();
            var saleItems = new List<JObj>();
            double sub = 0;
            foreach (var it in items)
            {
                var o = it as JObj ?? new JObj();
                var p = FindProduct(o.Str("productId"));
                if (p == null) throw new UserError("Sepetteki ürünlerden biri bulunamadı.");
                // The passive-product and alcohol checks only apply to direct sales, not to
                // restaurant orders.
                if (order == null && p.Bool("passive")) throw new UserError(p.Str("name") + " pasif ürün; satılamaz. Ürün kartından etkinleştirin.");
                if (order == null && p.Bool("alcohol")) AlcoholGuard37(c, p, body);
                double qty = U.D(o["qty"]);
                if (U.Bad(qty) || qty <= 0) throw new UserError("Ürün miktarı geçersiz.");
                // The price level is clamped to the range 1 to 3, so a missing value or 0 becomes
                // 1 and 7 becomes 3.
                int level = Math.Min(3, Math.Max(1, U.I(o["priceLevel"])));
                double price = p.Num("salePrice");
                // Falls back to salePrice when the alternative price is absent or not positive.
                // The label still names the requested level.
                if (level == 2 && p.Has("salePrice2") && p.Num("salePrice2") > 0) price = p.Num("salePrice2");
                if (level == 3 && p.Has("salePrice3") && p.Num("salePrice3") > 0) price = p.Num("salePrice3");
                string priceLabel = level == 3 ? "3. Fiyat" : level == 2 ? "2. Fiyat / Toptan" : "Perakende";
                var extra = new JObj();
                if (order != null)
                {
                    var oi = (order.Arr("items") ?? new JArr()).Objs().FirstOrDefault(x => U.Eq(x.Str("productId"), p.Str("id")));
                    // Restaurant lines use the unitPrice of the first order line with the same
                    // product id, or 0 if none is found.
                    price = oi != null ? oi.Num("unitPrice") : 0;
                }
                else { price = K14LinePrice(c, p, o, price, qty, extra); }
                // Rounds half away from zero. For example, 1.25 × 0.5 = 0.625 becomes 0.63, where
                // banker's rounding would give 0.62.
                double total = Math.Round(price * qty, 2, MidpointRounding.AwayFromZero);
                // The subtotal is the sum of the already rounded line totals.
                sub += total;
                saleItems.Add(U.O("productId", p.Str("id"), "name", p.Str("name"), "barcode", p.Str("barcode"),
                    "unit", p.Str("unit"), "qty", qty, "unitPrice", price, "priceLevel", (long)level, "priceLabel", priceLabel,
                    "vat", p.Num("vat"), "total", total, "cost", p.Num("purchasePrice")));
                // Fields that K14LinePrice put into extra override same-named keys on the line.
                foreach (var kv in extra) saleItems[saleItems.Count - 1].Set(kv.Key, kv.Value);
                F91ItemSerials(p, o, saleItems[saleItems.Count - 1], qty);
                K19StockOps(p, o, qty, saleItems[saleItems.Count - 1], decrements);
                S22ItemTrace(o, saleItems[saleItems.Count - 1]);
            }
            // In block mode the needs are summed per product id first, so split lines count
            // together. For example, stock 5 with lines of 3 and 2.5 needs 5.5 and is rejected.
            if (order == null && SettingText("negativeStockMode", "allow") == "block")
            {
                var needs = new Dictionary<string, double>();
                foreach (var x in decrements) { var id = x.Key.Str("id"); needs[id] = (needs.ContainsKey(id) ? needs[id] : 0) + x.Value; }
                foreach (var need in needs)
                {
                    var np = FindProduct(need.Key);
                    if (np != null && np.Num("stock") + 1e-9 < need.Value)
                        throw new UserError(np.Str("name") + " için stok yetersiz (stok: " + np.Num("stock").ToString("0.###", U.Inv) + "). Stoksuz satış ayarlarda kapalı.");
                }
            }
            // The default result has a zero amount, so restaurant orders get no campaign discount.
            var sale = U.O("amount", 0.0, "lines", new JArr());
            if (order == null)
            {
                // Each campaign input carries the product category, or an empty string when the
                // product can't be found.
                var inputs = saleItems.Select(i => { var fp = FindProduct(i.Str("productId")); return U.O("productId", i.Str("productId"), "qty", i.Num("qty"), "unitPrice", i.Num("unitPrice"), "total", i.Num("total"), "category", fp != null ? fp.Str("category") : ""); }).ToList();
                sale = F26CampaignResult(inputs, null);
            }
            // Discounts chain in this order: subtotal minus campaign, minus coupon, then
            // SaleDiscount on what remains.
            double afterCampaigns = Math.Round(sub - sale.Num("amount"), 2, MidpointRounding.AwayFromZero);
            JObj coupon = null;
            double couponDiscount = order == null ? F91CouponAmount(body, afterCampaigns, out coupon) : 0;
            afterCampaigns = Math.Round(afterCampaigns - couponDiscount, 2, MidpointRounding.AwayFromZero);
            var sd = SaleDiscount(afterCampaigns, body);
            double total2 = sd.Total;
            // The discount is measured as a percentage of the post-coupon amount. With 200 left
            // and 30 off that is 15%, which a 10% limit rejects. "Yönetici" users, a missing user,
            // an invalid limit or a limit of 100 or more skip the check.
            if (sd.Amount > 0 && afterCampaigns > 0)
            {
                var u = SessionUser(c);
                double limit = K15MaxDiscount(u, body.Str("customerId"));
                if (u != null && !U.Eq(u.Str("role"), "Yönetici") && !U.Bad(limit) && limit < 100 && sd.Amount / afterCampaigns * 100 > limit + 0.001)
                    throw new UserError(limit <= 0 ? "Kasiyer iskonto yapamaz. Yönetici hesabıyla giriş yapın." : "Kasiyer en fazla %" + limit.ToString("0.##", U.Inv) + " iskonto yapabilir. Daha fazlası için yönetici gerekir.");
            }
            int redeemPts = 0; double redeemAmount = 0;
            if (order == null && U.I(body["redeemPoints"]) > 0)
            {
                var loyalty = InitializeF26().Obj("loyalty");
                if (!loyalty.Bool("enabled")) throw new UserError("Puan sistemi kapalı.");
                var rc = FindCustomer(body.Str("customerId"));
                if (rc == null) throw new UserError("Puan kullanmak için müşteri seçin.");
                redeemPts = U.I(body["redeemPoints"]);
                int balPts = U.I(rc["points"]);
                if (redeemPts > balPts) throw new UserError("Müşterinin puanı yetersiz (" + balPts + " puan).");
                if (redeemPts < U.I(loyalty["minRedeem"])) throw new UserError("En az " + U.I(loyalty["minRedeem"]) + " puan kullanılabilir.");
                if (loyalty.Num("pointValue") <= 0) throw new UserError("Puan değeri tanımlı değil.");
                redeemAmount = Math.Round(redeemPts * loyalty.Num("pointValue"), 2, MidpointRounding.AwayFromZero);
                // If the points would cover the whole total, they are reduced to leave at least
                // 0.01. For a total of 10.00 at 0.5 per point, 30 points become floor(9.99/0.5) =
                // 19, worth 9.50, and the total becomes 0.50.
                if (redeemAmount >= total2)
                {
                    redeemPts = Math.Max(0, (int)Math.Floor((total2 - 0.01) / loyalty.Num("pointValue")));
                    redeemAmount = Math.Round(redeemPts * loyalty.Num("pointValue"), 2, MidpointRounding.AwayFromZero);
                }
                total2 = Math.Round(total2 - redeemAmount, 2, MidpointRounding.AwayFromZero);
            }
            string pay = body.Str("payment");
            if (!U.In(pay, new[] { "Nakit", "Kart", "Karma", "Veresiye", "Kartlı", "Hediye çeki", "Yemek kartı" })) throw new UserError("Geçersiz ödeme türü.");
            string mealBrand = pay == "Yemek kartı" ? MealBrand106(body.Str("mealBrand")) : "";
            if (pay == "Hediye çeki" && order != null) throw new UserError("Hediye çeki adisyonda kullanılamaz.");
            if (pay == "Kartlı" && order != null) throw new UserError("Kartlı ödeme adisyonda kullanılamaz.");
            // The total must stay positive after campaigns, coupon, discount and points.
            if (total2 <= 0) throw new UserError("Satış toplamı sıfırdan büyük olmalıdır.");
            double received = U.D(body["received"]);
            if (body.Bool("payExact") && pay == "Nakit") received = total2;
            double mixedCash = U.D(body["mixedCash"]);
            double mixedCard = U.D(body["mixedCard"]);
            if (pay == "Karma" && (U.Bad(mixedCash) || U.Bad(mixedCard) || mixedCash < 0 || mixedCard < 0))
                throw new UserError("Nakit ve kart tutarları sıfır veya pozitif olmalıdır.");
            // Both parts are rounded to cents before the Karma equality check.
            mixedCash = Math.Round(mixedCash, 2); mixedCard = Math.Round(mixedCard, 2);
            JObj gift = null; double giftUsed = 0;
            // The gift code covers the smaller of its balance and the total, and the rest goes to
            // card or cash according to giftRest. For a total of 120 with a balance of 100, 20 is
            // due in cash; received 50 gives change 30.
            if (pay == "Hediye çeki") { gift = F91GiftForSale(body); giftUsed = F26Money(Math.Min(gift.Num("balance"), total2)); double rest = F26Money(total2 - giftUsed); bool asCard = body.Str("giftRest") == "Kart"; mixedCash = asCard ? 0 : rest; mixedCard = asCard ? rest : 0; if (!asCard && rest > 0) { if (body.Bool("payExact")) received = rest; if (received + 0.001 < rest) throw new UserError("Alınan para kalan tutardan (" + rest.ToString("N2", U.Tr) + " TL) düşük olamaz."); } else received = 0; }
            if (pay == "Nakit" && received < total2) throw new UserError("Alınan para satış toplamından düşük olamaz.");
            if (pay == "Kart" && mixedCash != 0) mixedCash = 0;
            if (pay == "Yemek kartı") { mixedCash = 0; mixedCard = 0; received = total2; }
            // The sum of the two parts must match the total exactly once each is rounded to cents.
            if (pay == "Karma" && Math.Round(mixedCash + mixedCard, 2) != total2) throw new UserError("Karma ödemede nakit ve kart toplamı satış tutarına eşit olmalıdır.");
            string customerName = "";
            if (pay == "Veresiye" && FindCustomer(body.Str("customerId")) == null) throw new UserError("Veresiye satış için müşteri seçin.");
            var warnings = new List<string>();
            if (pay == "Veresiye")
            {
                var c2 = FindCustomer(body.Str("customerId"));
                if (!K15Perm(SessionUser(c), "credit")) throw new UserError("Veresiye satış için yetkiniz yok. Yönetici hesabıyla giriş yapın.");
                if (c2.Bool("blacklist")) throw new UserError(c2.Str("name") + " kara listede; veresiye satış yapılamaz." + (c2.Str("blacklistNote").Length > 0 ? " (" + c2.Str("blacklistNote") + ")" : ""));
                // A limit of 0 or less means no cap. With limit 1000, balance 950 and a sale of
                // 80, the new debt is 1030, which either warns or blocks depending on
                // creditLimitMode.
                double lim = c2.Num("limit");
                double newBal = Math.Round(c2.Num("balance") + total2, 2);
                if (lim > 0 && newBal > lim + 0.001)
                {
                    string lw = c2.Str("name") + " veresiye limitini aşıyor (limit " + lim.ToString("0.00", U.Inv) + " TL, satış sonrası borç " + newBal.ToString("0.00", U.Inv) + " TL).";
                    if (SettingText("creditLimitMode", "warn") == "block") throw new UserError(lw + " Limit ayarlarda engelleniyor.");
                    warnings.Add(lw);
                }
                // The customer balance is raised here, before the stock decrements and the shift
                // update.
                c2.Set("balance", newBal);
                customerName = c2.Str("name");
            }
            JObj cardUsed = null;
            // For card-account payments, customerId is replaced with the card holder's id, so the
            // later name and points lookups use that customer.
            if (pay == "Kartlı") { cardUsed = UseF27CardForSale(body, total2); customerName = cardUsed.Str("name"); body.Set("customerId", cardUsed.Str("id")); }
            if (customerName.Length == 0 && U.B(body["customerId"])) { var c3 = FindCustomer(body.Str("customerId")); if (c3 != null) customerName = c3.Str("name"); }
            foreach (var d in decrements)
            {
                // Stock is kept to three decimals. Each movement is tagged with the current
                // sequence, which becomes this sale's receipt number.
                d.Key.Set("stock", Math.Round(d.Key.Num("stock") - d.Value, 3));
                AddStockMovement(d.Key.Str("id"), -1 * d.Value, "Satış", "Satıştan düşüm", State["sequence"]);
            }
            // Change is received minus total for Nakit, and received minus the cash remainder for
            // a gift sale paid partly in cash. Otherwise it is 0.
            double change = pay == "Nakit" ? Math.Max(0, Math.Round(received - total2, 2)) : pay == "Hediye çeki" && mixedCash > 0 ? Math.Max(0, Math.Round(received - mixedCash, 2)) : 0;
            int rno = U.I(State["sequence"]);
            // The receipt number is zero-padded to six digits, so 42 becomes "000042". Larger
            // numbers simply grow longer.
            string receiptNo = rno.ToString("000000", U.Inv);
            var sale2 = U.O(
                "id", U.NewId(), "receiptNo", receiptNo, "date", U.NowIso(),
                "payment", pay, "customerId", body.Str("customerId"), "customerName", customerName,
                "items", new JArr(saleItems.Cast<object>()), "subtotal", Math.Round(sub, 2),
                "discountPercent", sd.Percent, "discountAmount", sd.Amount, "discountMode", sd.Mode,
                "discountValue", sd.Value, "total", total2, "received", received, "change", change,
                "mixedCash", mixedCash, "mixedCard", mixedCard, "note", body.Str("note"),
                "cancelled", false, "cancelledAt", "");
            // The sequence is advanced only after the receipt number and stock movements have used
            // it.
            State.Set("sequence", (long)(U.I(State["sequence"]) + 1));
            string splitGroup = body.Str("splitGroup");
            int splitPart = U.I(body["splitPart"]);
            int splitOf = U.I(body["splitOf"]);
            // Split metadata is stored only when all bounds hold. Invalid values are dropped
            // silently instead of failing the sale.
            if (splitGroup.Length > 0 && splitGroup.Length <= 40 && Regex.IsMatch(splitGroup, "\\A[A-Za-z0-9\\-]+\\z") && splitPart >= 1 && splitOf >= 2 && splitPart <= splitOf && splitOf <= 20)
                sale2.Set("splitGroup", splitGroup).Set("splitPart", (long)splitPart).Set("splitOf", (long)splitOf);
            if (sale.Num("amount") > 0) sale2.Set("campaignDiscount", sale.Num("amount")).Set("campaigns", sale["lines"]);
            if (redeemPts > 0) sale2.Set("pointsRedeemed", (long)redeemPts).Set("pointsDiscount", redeemAmount);
            if (coupon != null && couponDiscount > 0) sale2.Set("couponCode", coupon.Str("code")).Set("couponDiscount", couponDiscount);
            if (mealBrand.Length > 0) sale2.Set("mealBrand", mealBrand);
            if (gift != null) sale2.Set("giftCode", gift.Str("code")).Set("giftPaid", giftUsed).Set("giftRest", mixedCard > 0 ? "Kart" : "Nakit");
            if (body.Str("offlineAt").Length > 0 && body.Str("offlineAt").Length <= 40) sale2.Set("offlineAt", body.Str("offlineAt")).Set("offlineNo", U.TrimMax(body.Str("offlineNo"), 12));
            // Skipped for card-account sales and restaurant orders. It records the balance after
            // any credit increase above.
            if (order == null && U.B(body["customerId"]) && pay != "Kartlı") { var cb = FindCustomer(body.Str("customerId")); if (cb != null) sale2.Set("customerBalanceAfter", Math.Round(cb.Num("balance"), 2)); }
            if (order == null && U.B(body["customerId"]))
            {
                var c4 = FindCustomer(body.Str("customerId"));
                if (c4 != null)
                {
                    // Points are computed from the sale as built so far. The new balance never
                    // goes below zero.
                    int earned = F26PointsEarned(sale2);
                    if (earned > 0 || redeemPts > 0)
                    {
                        c4.Set("points", (long)Math.Max(0, U.I(c4["points"]) - redeemPts + earned));
                        sale2.Set("pointsEarned", (long)earned).Set("pointsBalance", (long)U.I(c4["points"]));
                        if (!U.B(sale2["customerName"])) sale2.Set("customerName", c4.Str("name"));
                    }
                }
            }
            if (clientRequestId.Length > 0) sale2.Set("clientRequestId", clientRequestId);
            // A failure here leaves the sale without a VAT breakdown instead of aborting it.
            try { sale2.Set("vatBreakdown", VatBreakdown36(sale2)); } catch { }
            if (sd.Amount > 0)
            {
                // The discount audit entry is best effort, and any exception is swallowed.
                try { var iu = SessionUser(c); InitializeOperationsState(); AddOperationAudit("İskonto uygulandı", iu != null ? iu.Str("displayName") : "", U.O("fis", receiptNo, "iskonto", sd.Amount, "toplam", total2)); } catch { }
            }
            var su = SessionUser(c);
            sale2.Set("cashierName", su != null ? su.Str("displayName") : "").Set("cashierId", su != null ? su.Str("id") : "");
            if (cardUsed != null) { sale2.Set("cardNo", cardUsed.Str("cardNo")).Set("cardBalanceAfter", cardUsed.Num("cardBalance")); AddF27CardTx(cardUsed, "spend", total2, "Satış", receiptNo, su != null ? su.Str("displayName") : "", ""); }
            // Shift totals are split by payment type. Card-account sales only increase salesCount
            // here.
            var shift = ActiveShift();
            if (shift != null)
            {
                sale2.Set("shiftId", shift.Str("id"));
                shift.Set("salesCount", (long)(U.I(shift["salesCount"]) + 1));
                if (pay == "Nakit") shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") + total2, 2));
                if (pay == "Karma") { shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") + mixedCash, 2)); shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") + mixedCard, 2)); }
                if (pay == "Kart") shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") + total2, 2));
                if (pay == "Veresiye") shift.Set("creditTotal", Math.Round(shift.Num("creditTotal") + total2, 2));
                if (pay == "Yemek kartı") MealShift106(shift, mealBrand, total2);
                if (pay == "Hediye çeki") { shift.Set("expectedCash", Math.Round(shift.Num("expectedCash") + mixedCash, 2)); shift.Set("cardTotal", Math.Round(shift.Num("cardTotal") + mixedCard, 2)); shift.Set("giftTotal", Math.Round(shift.Num("giftTotal") + giftUsed, 2)); }
            }
            // Once appended, the sale is visible to the duplicate scan at the top of later
            // requests.
            Arr("sales").Add(sale2);
            F91AfterSale(sale2, coupon, gift, giftUsed, su != null ? su.Str("displayName") : "");
            S22AfterSale(sale2, body);
            if (order != null)
            {
                // Closing the order bumps its revision, so stale edits of the order can be
                // detected by revision.
                order.Set("closed", true).Set("closedAt", U.NowIso()).Set("status", "Tamamlandı").Set("saleId", sale2["id"]).Set("revision", (long)(U.I(order["revision"]) + 1));
                sale2.Set("restaurantOrderId", order["id"]);
                sale2.Set("restaurantLocation", SaleRestaurantLocation(sale2));
            }
            // The state is persisted before device work, so later failures can't lose the sale.
            Save();
            // The drawer opens only when cash changes hands: Nakit, or a cash part in Karma or
            // gift sales.
            bool dr = Hardware.Bool("drawerEnabled") && (pay == "Nakit" || ((pay == "Karma" || pay == "Hediye çeki") && mixedCash > 0));
            var okc = OkcStartForSale39(sale2, body.Bool("print"), dr, Json.ToStr(body["okcDevice"]));
            // When OkcStartForSale39 returns null, the fiscal send and printing happen here;
            // otherwise this code skips them.
            string fiscalError = okc == null ? SendFiscalSale(sale2) : "";
            string printError = "";
            if (okc == null && body.Bool("print"))
            {
                // A print exception becomes printError in the response; the saved sale is kept.
                try { SendSaleReceipt34(sale2, "BelvaTor Fiş " + receiptNo, dr); }
                catch (Exception ex) { printError = ex.Message; }
            }
            c.SendJson(U.O("ok", true, "sale", sale2, "printError", printError, "fiscalError", fiscalError,
                "okc", okc, "okcNote", okc == null ? OkcSkipNote39() : "", "warnings", new JArr(warnings.Cast<object>())), 200);
        }

        /// <summary>
        /// Builds an order-independent signature from each line's productId and qty, such as
        /// "p1x2|p2x1", sorted ordinally, and compares the stored sale with the request. A request
        /// with no items array counts as a match.
        /// </summary>
        private static bool SameSaleItems36(JObj sale, JObj body)
        {
            Func<JArr, string> sig = a => string.Join("|", (a ?? new JArr()).Objs().Select(i => i.Str("productId") + "x" + Belrevex.Core.Json.ToStr(i["qty"])).OrderBy(x => x, StringComparer.Ordinal));
            return body.Arr("items") == null || sig(sale.Arr("items")) == sig(body.Arr("items"));
        }
    }
}
