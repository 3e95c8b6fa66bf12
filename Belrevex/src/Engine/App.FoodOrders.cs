/*
 * Pulls delivery orders from the three marketplaces keyed "getir", "yemeksepeti" and "tgo" and
 * turns each into one common order shape: platform, extId, code, lines with qty, unitPrice and
 * note, payment kind, total and courier flags. Orders are merged into OnlineOrders99 under the id
 * "platform:extId". A poll either fetches inline or starts a background thread, which hands an
 * OnlineJob99 back through _onlineDone99 for the next poll to drain. Accepting first saves a
 * restaurant order priced at platform prices and then notifies the platform, undoing the local
 * order if either step throws. OnlineStat99 keeps per-day, per-platform counters.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Maps one raw "getir" order into the common shape. Every lookup falls back to an empty
        /// container, so missing fields become empty strings or zero instead of throwing.
        /// </summary>
        private JObj GetirOrder(JObj g)
        {
            JArr lines = new JArr();
            foreach (JObj p in (g.Arr("products") ?? new JArr()).Objs())
            {
                // A zero or negative count is treated as 1, so the later line / qty division never
                // divides by zero.
                double qty = N99(p["count"]); if (qty <= 0) qty = 1;
                // Uses the "tr" entry of a localized name object, then its "en" entry. A plain
                // string "name" is used only when there is no name object.
                JObj nm = p.Obj("name"); string name = nm != null ? nm.Str("tr").Length > 0 ? nm.Str("tr") : nm.Str("en") : p.Str("name");
                // Takes the discounted line total first, then the undiscounted total, and only
                // then multiplies the unit price by qty. For example, priceWithOption 45 with
                // count 2 gives 90.
                double line = p["totalDiscountedPriceWithOption"] != null ? N99(p["totalDiscountedPriceWithOption"])
                            : p["totalPriceWithOption"] != null ? N99(p["totalPriceWithOption"]) : N99(p["priceWithOption"]) * qty;
                JObj di = p.Obj("displayInfo"); JObj op = di != null ? di.Obj("options") : null;
                JArr optlist = op != null ? op.Arr("tr") : null;
                // Options come only from displayInfo.options.tr. A missing step anywhere in that
                // path yields an empty string.
                string opts = string.Join(", ", (optlist ?? new JArr()).Select(x => Json.ToStr(x)));
                string note = p.Str("note");
                // Trimming spaces and middle dots drops the leading separator when there were no
                // options, so a note on its own stays as just the note.
                if (note.Length > 0) opts = (opts + " · " + note).Trim(' ', '·');
                // unitPrice is derived back from the line total (90 / 2 = 45) and rounded to 4
                // decimals, so OnlineCreateRestOrder99 can rebuild the same line total from it.
                lines.Add(U.O("name", name, "qty", qty, "unitPrice", Math.Round(line / qty, 4), "note", opts, "extId", p.Str("product")));
            }
            JObj cli = g.Obj("client") ?? new JObj();
            JObj adr = cli.Obj("deliveryAddress") ?? new JObj();
            JObj pm = g.Obj("paymentMethodText");
            string pay = pm != null ? pm.Str("tr") : "";
            string p2 = pay.ToLowerInvariant();
            // The kind is chosen by substring of the lowercased text. "nakit" is tested first, so
            // a text containing it is cash even if it also contains "kapıda". Either spelling of
            // "kapıda" gives card, and anything else, including an empty text, counts as online.
            string kind = p2.Contains("nakit") ? "cash" : (p2.Contains("kapıda") || p2.Contains("kapida") ? "card" : "online");
            // Empty parts are removed by the Where filter, so no doubled spaces appear. Apartment,
            // floor and door numbers get their prefixes only when they are present.
            string addr = string.Join(" ", new[] { adr.Str("address"),
                adr.Str("aptNo").Length > 0 ? "No:" + adr.Str("aptNo") : "",
                adr.Str("floor").Length > 0 ? "Kat:" + adr.Str("floor") : "",
                adr.Str("doorNo").Length > 0 ? "Daire:" + adr.Str("doorNo") : "",
                adr.Str("district"), adr.Str("city"), adr.Str("description") }.Where(x => x.Length > 0));
            string note2 = g.Str("clientNote");
            // Each delivery flag appends a fixed instruction, trimmed the same way as line notes,
            // so the result has no leading separator when clientNote is empty.
            if (g.Bool("doNotKnock")) note2 = (note2 + " · Zili çalmayın").Trim(' ', '·');
            if (g.Bool("dropOffAtDoor")) note2 = (note2 + " · Kapıya bırakın").Trim(' ', '·');
            string ck = g.Str("checkoutDate"); DateTime ckD;
            // A checkout time without an offset is read as UTC and written as local time without
            // an offset. An unparsable or empty value falls back to U.NowIso(), so createdAt is
            // always filled.
            if (DateTime.TryParse(ck, U.Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ckD))
                ck = ckD.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss", U.Inv); else ck = U.NowIso();
            // ownCourier is true only when deliveryType equals 2. The raw status is kept as
            // getirStatus because OnlinePlatformAction99 uses it later to choose the accept
            // endpoint.
            return U.O("platform", "getir", "extId", g.Str("id"), "code", g.Str("confirmationId"), "createdAt", ck,
                "customer", cli.Str("name"), "phone", cli.Str("clientPhoneNumber").Length > 0 ? cli.Str("clientPhoneNumber") : cli.Str("contactPhoneNumber"),
                "address", addr, "note", note2, "payment", kind,
                "paymentText", pay.Length > 0 ? pay : "Online ödendi",
                "total", g["totalDiscountedPrice"] != null ? N99(g["totalDiscountedPrice"]) : N99(g["totalPrice"]),
                "lines", lines, "ownCourier", U.I(g["deliveryType"]) == 2, "scheduled", g.Bool("isScheduled"),
                "getirStatus", U.I(g["status"]), "source", "Getir Yemek");
        }

        /// <summary>
        /// Runs one poll and maps every unapproved order it returns. No deduplication happens here;
        /// OnlineMerge99 skips ids it already holds.
        /// </summary>
        private List<JObj> GetirFetch(JObj c)
        {
            List<JObj> found = new List<JObj>();
            object r = GetirCall(c, "POST", "/food-orders/periodic/unapproved", null);
            JArr orders = r as JArr;
            // The response may be a bare array or an object wrapping the array in "orders" or
            // "data". Any other shape gives an empty list.
            if (orders == null && r is JObj) orders = ((JObj)r).Arr("orders") ?? ((JObj)r).Arr("data");
            foreach (JObj g in (orders ?? new JArr()).Objs())
            {
                JObj o = GetirOrder(g);
                found.Add(o);
            }
            return found;
        }

        /// <summary>
        /// Makes two calls in order: first it fetches the order's cancel options, then it posts the
        /// cancel with the chosen option id and the reason text as the note.
        /// </summary>
        private void GetirCancel(JObj c, JObj o, string reason)
        {
            object rr = GetirCall(c, "GET", "/food-orders/" + Uri.EscapeDataString(o.Str("extId")) + "/cancel-options", null);
            JArr lst = rr as JArr;
            if (lst == null && rr is JObj) lst = ((JObj)rr).Arr("cancelOptions") ?? ((JObj)rr).Arr("data");
            string pick = "";
            string low = (reason ?? "").ToLowerInvariant();
            foreach (JObj o2 in (lst ?? new JArr()).Objs())
            {
                string rid = o2.Str("id").Length > 0 ? o2.Str("id") : o2.Str("_id");
                JObj msg = o2.Obj("messages") ?? o2.Obj("message");
                string body = msg != null ? msg.Str("tr").ToLowerInvariant() : o2.Str("message").ToLowerInvariant();
                // The first option seen becomes the default, so a reason that matches nothing
                // still cancels with the first offered option. An empty option list sends an empty
                // cancelReasonId.
                if (pick.Length == 0) pick = rid;
                // Matching checks containment in either direction on lowercased text, so the
                // reason "yoğun" matches any message containing it. The first match wins and ends
                // the loop.
                if (low.Length > 0 && body.Length > 0 && (body.Contains(low) || low.Contains(body))) { pick = rid; break; }
            }
            GetirCall(c, "POST", "/food-orders/" + Uri.EscapeDataString(o.Str("extId")) + "/cancel",
                U.O("cancelReasonId", pick, "cancelNote", reason ?? ""));
        }
        /// <summary>
        /// Returns the fixed triple of relay base address, machine code and license code; YsRelayTo
        /// reads it by index. When no license code is stored, AutoLicenseCode derives one from the
        /// machine code.
        /// </summary>
        private string[] YsTarget99()
        {
            string mc = MachineCode();
            string code = State.ObjOrNew("license").Str("code").Trim().ToUpperInvariant();
            if (code.Length == 0) code = AutoLicenseCode(mc);
            return new[] { QrWebServer(), mc, code };
        }
        private object YsRelay(string path, JObj body)
        {
            return YsRelayTo(YsTarget99(), path, body);
        }
        /// <summary>
        /// Writes machine and code into the caller's body object, posts it as JSON to t[0] + path
        /// with a 30-second timeout, and returns what MpJson parses from the response.
        /// </summary>
        private object YsRelayTo(string[] t, string path, JObj body)
        {
            body.Set("machine", t[1]).Set("code", t[2]);
            MpResponse rs = MpHttp("yemeksepeti", "Belrevex Lisans Merkezi", "POST", t[0] + path, null, Json.Write(body), "application/json; charset=utf-8", 30000);
            return MpJson("Yemeksepeti aktarıcısı", rs, "Lisans doğrulanamadı.");
        }
        /// <summary>
        /// Reads the relay's "events" list, in which each event is either an order or a cancel.
        /// Orders are mapped into the same shape as GetirOrder produces.
        /// </summary>
        private List<JObj> YsFetch(JObj c)
        {
            List<JObj> found = new List<JObj>();
            JArr tgt = c.Arr("__ysTarget");
            // When OnlineStart99 put a __ysTarget triple into the copied config, the background
            // thread uses it instead of calling YsTarget99, which reads State. A missing array or
            // one of any other length falls back to YsTarget99.
            JObj dd = (tgt != null && tgt.Count == 3 ? YsRelayTo(tgt.Select(x => Json.ToStr(x)).ToArray(), "/api/ys/pull", new JObj()) : YsRelay("/api/ys/pull", new JObj())) as JObj;
            JArr evs = dd != null ? dd.Arr("events") : null;
            if (evs == null) evs = new JArr();
            foreach (JObj ev in evs.Objs())
            {
                JObj o = ev.Obj("order");
                // A cancel event carries only a token and a message. It becomes a stub with
                // cancelled set, which OnlineMerge99 applies to a known order and never inserts.
                if (ev.Str("kind") == "cancel") { found.Add(U.O("platform", "yemeksepeti", "extId", ev.Str("token"), "cancelled", true, "cancelReason", ev.Str("message"))); continue; }
                if (o == null) continue;
                JArr lines = new JArr();
                foreach (JObj pr in (o.Arr("products") ?? new JArr()).Objs())
                {
                    double lq = N99(pr["quantity"]); if (lq <= 0) lq = 1;
                    // paidPrice is taken as the whole line total. Only when it is absent is
                    // unitPrice multiplied by the quantity.
                    double line = pr["paidPrice"] != null ? N99(pr["paidPrice"]) : N99(pr["unitPrice"]) * lq;
                    List<string> tops = new List<string>();
                    Action<JArr, string> walk = null;
                    // Recursively flattens toppings, adding two spaces of indent per nesting level
                    // and a quantity prefix only above 1. For example, a child topping X with
                    // quantity 2 becomes "  2× X".
                    walk = delegate(JArr arr, string pre)
                    {
                        if (arr == null) return;
                        foreach (JObj m in arr.Objs())
                        {
                            tops.Add(pre + (N99(m["quantity"]) > 1 ? Json.ToStr(m["quantity"]) + "× " : "") + m.Str("name"));
                            walk(m.Arr("children"), pre + "  ");
                        }
                    };
                    walk(pr.Arr("selectedToppings"), "");
                    JObj vr = pr.Obj("variation");
                    // The variation name goes first and the comment last. Everything is then
                    // joined with commas into the line note.
                    if (vr != null && vr.Str("name").Length > 0) tops.Insert(0, vr.Str("name"));
                    if (pr.Str("comment").Length > 0) tops.Add(pr.Str("comment"));
                    lines.Add(U.O("name", pr.Str("name"), "qty", lq, "unitPrice", Math.Round(line / lq, 4),
                        "note", string.Join(", ", tops), "extId", pr.Str("remoteCode").Length > 0 ? pr.Str("remoteCode") : pr.Str("id")));
                }
                JObj cu = o.Obj("customer") ?? new JObj();
                JObj dl = o.Obj("delivery") ?? new JObj();
                JObj ad = dl.Obj("address");
                JObj py = o.Obj("payment") ?? new JObj();
                JObj pr2 = o.Obj("price") ?? new JObj();
                JObj cm = o.Obj("comments") ?? new JObj();
                string addr = ad != null ? string.Join(" ", new[] { ad.Str("street"), ad.Str("number"), ad.Str("building"),
                    ad.Str("floor").Length > 0 ? "Kat:" + ad.Str("floor") : "", ad.Str("flatNumber").Length > 0 ? "Daire:" + ad.Str("flatNumber") : "",
                    ad.Str("district"), ad.Str("city"), ad.Str("deliveryInstructions") }.Where(x => x.Length > 0)) : "";
                double collect = N99(pr2["collectFromCustomer"]);
                string ptype = py.Str("type").ToLowerInvariant();
                // If nothing is left to collect and the type does not contain "cash", the order is
                // online. Otherwise a type containing "card" gives card and anything else gives
                // cash. For example, collect 0 with type "cash" gives cash, and collect 50 with
                // type "card" gives card.
                string kind = collect <= 0 && !ptype.Contains("cash") ? "online" : (ptype.Contains("card") ? "card" : "cash");
                string cr = o.Str("createdAt"); DateTime crD;
                if (DateTime.TryParse(cr, U.Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out crD)) cr = crD.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss", U.Inv); else cr = U.NowIso();
                found.Add(U.O("platform", "yemeksepeti", "extId", o.Str("token"),
                    "code", o.Str("shortCode").Length > 0 ? o.Str("shortCode") : o.Str("code"), "createdAt", cr,
                    "customer", (cu.Str("firstName") + " " + cu.Str("lastName")).Trim(), "phone", cu.Str("mobilePhone"),
                    "address", addr, "note", cm.Str("customerComment"), "payment", kind,
                    "paymentText", kind == "online" ? "Online ödendi" : (kind == "card" ? "Kapıda kart" : "Kapıda nakit"),
                    "total", N99(pr2["grandTotal"]),
                    "lines", lines, "ownCourier", dl["riderPickupTime"] == null && o.Str("expeditionType") != "pickup",
                    "pickup", o.Str("expeditionType") == "pickup", "expiry", o.Str("expiryDate"),
                    "source", "Yemeksepeti", "test", o.Bool("test")));
            }
            return found;
        }

        /// <summary>
        /// Any key other than "tgo" or "getir" is sent to YsFetch.
        /// </summary>
        private List<JObj> OnlineFetch99(string mk, JObj c)
        {
            if (mk == "tgo") return TgoFetch(c);
            if (mk == "getir") return GetirFetch(c);
            return YsFetch(c);
        }

        /// <summary>
        /// Translates the actions accept, ready, onTheWay, delivered and reject into each
        /// platform's call. Combinations that do not apply do nothing. Call exceptions are not
        /// caught here, and OnlineAccept99 relies on that to roll back.
        /// </summary>
        private void OnlinePlatformAction99(JObj o, string action, int prepMin = 20, string reason = "")
        {
            string mk = o.Str("platform");
            JObj c = MpConf(mk);
            string oid = o.Str("extId");
            if (mk == "tgo")
            {
                if (action == "accept") { TgoCall(c, "PUT", "/order/meal/suppliers/{sid}/packages/picked", U.O("packageId", oid, "preparationTime", (long)prepMin)); return; }
                if (action == "ready") { TgoCall(c, "PUT", "/order/meal/suppliers/{sid}/packages/invoiced", U.O("packageId", oid)); return; }
                // On "tgo", onTheWay and delivered are sent only for own-courier orders.
                if (action == "onTheWay" && o.Bool("ownCourier")) { TgoCall(c, "PUT", "/order/meal/suppliers/{sid}/packages/" + Uri.EscapeDataString(oid) + "/manual-shipped", new JObj()); return; }
                if (action == "delivered" && o.Bool("ownCourier")) { TgoCall(c, "PUT", "/order/meal/suppliers/{sid}/packages/" + Uri.EscapeDataString(oid) + "/manual-delivered", new JObj()); return; }
                // The reason keys "closed", "busy" and "area" map to fixed reason ids, and "busy"
                // also depends on ownCourier. Any other reason maps to the default id. itemIds is
                // sent as stored, or as an empty array.
                if (action == "reject") { long rid = reason == "closed" ? 622 : reason == "busy" ? (o.Bool("ownCourier") ? 624 : 623) : reason == "area" ? 626 : 621; TgoCall(c, "PUT", "/order/meal/suppliers/{sid}/packages/unsupplied", U.O("packageId", oid, "itemIdList", o.Arr("itemIds") ?? new JArr(), "reasonId", rid)); return; }
            }
            else if (mk == "getir")
            {
                string begin = "/food-orders/" + Uri.EscapeDataString(oid);
                // The accept endpoint depends on the stored getirStatus: 325 uses
                // verify-scheduled, and any other value uses verify.
                if (action == "accept") GetirCall(c, "POST", begin + (o.Int("getirStatus") == 325 ? "/verify-scheduled" : "/verify"), null);
                else if (action == "ready") GetirCall(c, "POST", begin + "/prepare", null);
                else if (action == "onTheWay" && !o.Bool("ownCourier")) GetirCall(c, "POST", begin + "/handover", null);
                else if (action == "delivered" && o.Bool("ownCourier")) GetirCall(c, "POST", begin + "/deliver", null);
                else if (action == "reject") GetirCancel(c, o, reason == "closed" ? "kapalı" : reason == "busy" ? "yoğun" : reason == "area" ? "bölge" : "ürün");
                else return;
            }
            else if (mk == "yemeksepeti")
            {
                // delivered always maps to pickedUp, but onTheWay maps to it only for pickup
                // orders. Every other combination yields an empty action and returns without a
                // call.
                string ya = action == "accept" ? "accept" : action == "reject" ? "reject" :
                    action == "ready" ? "prepared" : (action == "delivered" || (action == "onTheWay" && o.Bool("pickup")) ? "pickedUp" : "");
                if (ya.Length == 0) return;
                // remoteOrderId is the restaurant order number set by OnlineCreateRestOrder99, so
                // it is empty when an order is rejected before being accepted.
                YsRelay("/api/ys/status", U.O("token", oid, "action", ya, "prepMin", (long)prepMin,
                    "ownCourier", o.Bool("ownCourier"), "pickup", o.Bool("pickup"),
                    "reason", reason == "closed" ? "CLOSED" : reason == "busy" ? "TOO_BUSY" : reason == "area" ? "OUTSIDE_DELIVERY_AREA" : "ITEM_UNAVAILABLE",
                    "remoteOrderId", o.Str("restNumber")));
            }
        }
        /// <summary>
        /// Resolves a platform line to a local product: first the mapped id, then a search by name,
        /// and finally a newly created product.
        /// </summary>
        private JObj OnlineProduct99(string mk, JObj line)
        {
            JObj map = MpConf(mk).ObjOrNew("productMap");
            // The key is the lowercased extId, or the name when there is no extId. Lines without
            // an extId that share a name therefore share one product.
            string key = (line.Str("extId").Length > 0 ? line.Str("extId") : line.Str("name")).ToLowerInvariant();
            // A map entry whose product can no longer be found falls through to the name search.
            JObj prod = map.Str(key).Length > 0 ? FindProduct(map.Str(key)) : null;
            if (prod == null) prod = MpFindProduct("", "", line.Str("name"));
            if (prod == null)
            {
                // A new product gets a default name when blank, is cut to 120 characters, and
                // takes its sale price from the line's unitPrice rounded to 2 decimals. Its
                // category is added to the category list if absent.
                string name = line.Str("name").Trim(); if (name.Length == 0) name = "Çevrimiçi ürün";
                if (name.Length > 120) name = name.Substring(0, 120);
                prod = U.O("id", U.NewId(), "barcode", "", "name", name, "category", "Çevrimiçi sipariş",
                    "unit", "Adet", "isWeighed", false, "purchasePrice", 0d,
                    "salePrice", Math.Round(line.Num("unitPrice"), 2), "salePrice2", 0d, "salePrice3", 0d, "vat", 10L,
                    "stock", 0d, "criticalStock", 0d, "shortcut", false, "color", "#2f80ed", "image", "");
                Arr("products").Add(prod);
                if (!Arr("categories").Any(x => U.Eq(Json.ToStr(x), "Çevrimiçi sipariş"))) Arr("categories").Add("Çevrimiçi sipariş");
            }
            // The map is rewritten on every call, so a name match or a new product is remembered
            // for the next line with the same key.
            map.Set(key, prod.Str("id"));
            MenuSeen99(mk, line.Str("extId"), line.Str("name"), line.Num("unitPrice"));
            return prod;
        }

        private JObj OnlineCreateRestOrder99(JObj o, string uname)
        {
            string mk = o.Str("platform");
            string label = OnlineLabels99.ContainsKey(mk) ? OnlineLabels99[mk] : mk;
            List<JObj> items = new List<JObj>(); Dictionary<string, double> lineTotals = new Dictionary<string, double>();
            foreach (JObj line in (o.Arr("lines") ?? new JArr()).Objs())
            {
                // qty has a floor of 0.001, so a zero or missing quantity still creates an item.
                JObj prod = OnlineProduct99(mk, line); string pid = prod.Str("id"); double qty = Math.Max(0.001, line.Num("qty"));
                // Lines that resolve to the same product merge into one item. Quantities add, and
                // notes join with " | ", capped at 250 characters by ReadRestaurantText.
                JObj item = items.FirstOrDefault(x => x.Str("productId") == pid);
                string note = line.Str("note"); if (note.Length > 240) note = note.Substring(0, 240);
                if (item == null) { item = U.O("productId", pid, "qty", qty, "note", note); items.Add(item); lineTotals[pid] = 0; }
                else { item.Set("qty", item.Num("qty") + qty); if (note.Length > 0) item.Set("note", ReadRestaurantText((item.Str("note") + " | " + note).Trim(' ', '|'), 250, false)); }
                // Platform totals are summed per product. For example, lines of 2 × 45 and 1 × 50
                // for one product give qty 3 and 140.
                lineTotals[pid] += line.Num("unitPrice") * qty;
            }
            // An order without lines is refused before anything is saved.
            if (items.Count == 0) throw new UserError("Siparişte ürün yok.");
            string type = o.Bool("pickup") ? "takeaway" : "delivery";
            // The note holds the label, order code, any source that differs from the label, the
            // payment text, a platform-courier marker and the customer note, capped at 1000
            // characters.
            string note99 = label + " #" + o.Str("code") + (o.Str("source").Length > 0 && o.Str("source") != label ? " (" + o.Str("source") + ")" : "") + " · " + o.Str("paymentText") +
                (o.Bool("ownCourier") ? "" : " · platform kuryesi") + (o.Str("note").Length > 0 ? " · " + o.Str("note") : "");
            JObj rest = U.O("type", type, "customerName", o.Str("customer").Length > 0 ? o.Str("customer") : label + " müşterisi",
                "phone", o.Str("phone").Length > 0 ? o.Str("phone") : "-",
                "address", o.Str("address").Length > 0 ? o.Str("address") : (type == "takeaway" ? "" : label + " · adres platformda"),
                "note", ReadRestaurantText(note99, 1000, false), "items", new JArr(items.Cast<object>()),
                "payPlan45", o.Str("payment") == "online" ? "Ödendi" : (o.Str("payment") == "card" ? "Kart" : "Nakit"));
            // SaveRestaurantOrder prices items from the local catalogue. The loop below overwrites
            // those prices on the returned order.
            JObj sv = SaveRestaurantOrder(rest, uname + " · " + label);
            // Ürün fiyatı platformun fiyatına eşitlenir; satır toplamları da ona göre olur.
            double total99 = 0;
            foreach (JObj it in (sv.Arr("items") ?? new JArr()).Objs())
            {
                double pt;
                // An item whose productId is not in lineTotals keeps its saved total.
                if (!lineTotals.TryGetValue(it.Str("productId"), out pt)) { total99 += it.Num("total"); continue; }
                double iq = it.Num("qty");
                // The unit price is recomputed from the platform total: 140 for qty 3 gives
                // unitPrice 46.6667 and total 140.
                it.Set("unitPrice", iq > 0 ? Math.Round(pt / iq, 4) : 0d).Set("total", Math.Round(pt, 2));
                total99 += Math.Round(pt, 2);
            }
            // The order total becomes the sum of the rounded item totals, not the platform's own
            // total field.
            sv.Set("total", Math.Round(total99, 2)).Set("online99",
                U.O("platform", mk, "id", o.Str("id"), "code", o.Str("code")));
            // restNumber must be set before OnlinePlatformAction99 runs, because the "yemeksepeti"
            // relay sends it as remoteOrderId.
            o.Set("restOrderId", sv.Str("id")).Set("restNumber", sv.Str("number"));
            return sv;
        }

        /// <summary>
        /// Accepts only orders still in status "new". It creates the local order first and notifies
        /// the platform second, and returns the restaurant order number.
        /// </summary>
        private string OnlineAccept99(JObj o, int prepMin, string uname, List<string> warnings)
        {
            if (o.Str("status") != "new") throw new UserError("Bu sipariş artık beklemede değil.");
            // Keeps the count of restaurant orders before creation, so a failure can trim away
            // whatever the save appended.
            int restCount = ROrders.Count; JObj rest;
            try { rest = OnlineCreateRestOrder99(o, uname); }
            catch { OnlineDropRest99(restCount, ""); o.Remove("restOrderId"); o.Remove("restNumber"); throw; }
            try { OnlinePlatformAction99(o, "accept", prepMin, ""); }
            catch { OnlineDropRest99(restCount, rest.Str("id")); o.Remove("restOrderId"); o.Remove("restNumber"); throw; }
            // The statuses change only after both the local save and the platform call have
            // succeeded.
            rest.Set("status", "Hazırlanıyor");
            o.Set("status", "accepted").Set("acceptedAt", U.NowIso()).Set("prepMin", (long)prepMin).Set("acceptedBy", uname);
            OnlineStat99(o, "accepted");
            return rest.Str("number");
        }
        /// <summary>
        /// Removes restaurant orders from the end until only the first "before" remain. With an
        /// empty id, the id of the last order is used to remove its prep jobs.
        /// </summary>
        private void OnlineDropRest99(int before, string id)
        {
            JArr arr = ROrders;
            while (arr.Count > before)
            {
                JObj r = arr[arr.Count - 1] as JObj;
                if (r != null && id.Length == 0) id = r.Str("id");
                arr.RemoveAt(arr.Count - 1);
            }
            if (id.Length > 0) Prep.ArrOrNew("jobs").RemoveAll(j => j is JObj && U.Eq(((JObj)j).Str("orderId"), id));
        }
        private void OnlineStart99(string mk)
        {
            // Takes a deep copy by a JSON round trip, so the worker thread never touches the
            // shared config. A token the call refreshes comes back through job.Conf.
            JObj copy = Json.Parse(Json.Write(MpConf(mk))) as JObj ?? new JObj();
            // The relay target is resolved here on the calling thread, so the worker never reads
            // it.
            if (mk == "yemeksepeti") copy.Set("__ysTarget", new JArr(YsTarget99().Cast<object>()));
            // The platform is marked busy before the thread starts, so OnlinePoll99 starts no
            // second fetch for it until this job is drained.
            _onlineBusy99.Add(mk);
            new Thread(delegate()
            {
                // Uses the invariant culture so number and date formatting on this thread do not
                // follow the machine's locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                OnlineJob99 job = new OnlineJob99 { Mk = mk, Conf = copy };
                // Every exception is caught and the job is always enqueued, so the busy mark is
                // always cleared by a later drain.
                try { job.Got = OnlineFetch99(mk, copy); }
                catch (UserError e) { job.Error = e.Message; }
                catch (Exception e) { job.Error = "beklenmeyen hata: " + e.Message; }
                _onlineDone99.Enqueue(job);
            }) { IsBackground = true, Name = "online99 " + mk }.Start();
        }
        /// <summary>
        /// Applies finished background jobs on the polling caller's thread, so merging and saving
        /// stay off the worker threads.
        /// </summary>
        private void OnlineDrain99(List<string> warnings, ref int added, ref bool changed)
        {
            OnlineJob99 job;
            while (_onlineDone99.TryDequeue(out job))
            {
                _onlineBusy99.Remove(job.Mk);
                JObj c = MpConf(job.Mk);
                // Only a changed token is copied back from the worker's copy; any other change the
                // fetch made to that copy is discarded.
                if (job.Conf.Str("_token").Length > 0 && job.Conf.Str("_token") != c.Str("_token"))
                { c.Set("_token", job.Conf.Str("_token")).Set("_tokenAt", job.Conf["_tokenAt"]); changed = true; }
                if (job.Error != null)
                {
                    c.Set("lastError", job.Error).Set("lastErrorAt", U.NowIso());
                    // A failed job records its error and skips the merge. The platform is no
                    // longer busy, so the next due poll retries.
                    warnings.Add(OnlineLabels99[job.Mk] + ": " + job.Error); changed = true; continue;
                }
                c.Set("lastPoll", U.NowIso()).Set("lastError", "");
                OnlineMerge99(job.Mk, c, job.Got, warnings, ref added, ref changed);
            }
        }
        /// <summary>
        /// Inserts newly seen orders at the front under the id "platform:extId" and applies
        /// platform cancels to orders already known.
        /// </summary>
        private void OnlineMerge99(string mk, JObj c, List<JObj> got, List<string> warnings, ref int added, ref bool changed)
        {
            JArr arr = OnlineOrders99;
            foreach (JObj o in got)
            {
                string id = mk + ":" + o.Str("extId");
                JObj ex = arr.Objs().FirstOrDefault(x => x.Str("id") == id);
                if (o.Bool("cancelled"))
                {
                    // A cancel acts only on a known order that is not yet cancelled, rejected or
                    // delivered. Cancels for unknown orders are ignored.
                    if (ex != null && !U.In(ex.Str("status"), "cancelled", "rejected", "delivered"))
                    {
                        // OnlineStat99 runs before the status changes, because it adds to
                        // cancelledTotal only when the previous status was accepted, ready or
                        // onTheWay.
                        OnlineStat99(ex, "cancelled");
                        ex.Set("status", "cancelled").Set("cancelledAt", U.NowIso()).Set("cancelReason", o.Str("cancelReason"));
                        changed = true;
                        warnings.Add(OnlineLabels99[mk] + " siparişi #" + ex.Str("code") + " platformda iptal edildi." + (ex.Str("restNumber").Length > 0 ? " Adisyon " + ex.Str("restNumber") + "’i iptal edin." : ""));
                    }
                    continue;
                }
                // Known orders are never updated by later fetches; only the first sighting is
                // inserted.
                if (ex != null) continue;
                o.Set("id", id).Set("status", "new").Set("receivedAt", U.NowIso()); o.Remove("cancelled");
                OnlineStat99(o, "received"); arr.Insert(0, o); added++; changed = true;
                if (c.Bool("autoAccept"))
                {
                    // Auto-accept uses the config's prepMin when it is positive, otherwise 20. A
                    // UserError is stored on the order, which then stays "new"; other exceptions
                    // propagate.
                    try { OnlineAccept99(o, (int)(c.Num("prepMin") > 0 ? c.Num("prepMin") : 20), "Otomatik kabul", warnings); }
                    catch (UserError e) { o.Set("error", e.Message); warnings.Add(OnlineLabels99[mk] + " #" + o.Str("code") + " otomatik kabul edilemedi: " + e.Message); }
                }
            }
            while (arr.Count > 300) arr.RemoveAt(arr.Count - 1);
        }

        /// <summary>
        /// Drains finished jobs first, then goes through each ready platform and either starts a
        /// background fetch or fetches inline. It saves when anything changed and returns the
        /// current view.
        /// </summary>
        private JObj OnlinePoll99(bool force, string uname)
        {
            List<string> warnings = new List<string>();
            int added = 0; bool changed = false;
            OnlineDrain99(warnings, ref added, ref changed);
            // A test transport without async mode forces every fetch to run inline.
            bool synthetic = TestMarketTransport != null && !TestOnlineAsync99;
            foreach (string mk in OnlinePlatforms99)
            {
                if (!OnlineReady99(mk)) continue;
                // "getir" is polled every 60 seconds and the others every 20. force skips the
                // interval and also runs the fetch inline.
                int every = mk == "getir" ? 60 : 20;
                DateTime last;
                if (!force && _onlinePollAt99.TryGetValue(mk, out last) && (DateTime.UtcNow - last).TotalSeconds < every) continue;
                if (!force && !synthetic)
                {
                    // Her platform arka planda yoklanır; UI iş parçacığı beklemez.
                    if (_onlineBusy99.Contains(mk)) continue;
                    // The poll time is stamped when the fetch starts, so a slow fetch does not
                    // cause an immediate repeat.
                    _onlinePollAt99[mk] = DateTime.UtcNow;
                    OnlineStart99(mk); continue;
                }
                _onlinePollAt99[mk] = DateTime.UtcNow;
                JObj c = MpConf(mk); List<JObj> got;
                // Only UserError is caught inline; any other exception escapes OnlinePoll99.
                try { got = OnlineFetch99(mk, c); c.Set("lastPoll", U.NowIso()).Set("lastError", ""); }
                catch (UserError e)
                {
                    c.Set("lastError", e.Message).Set("lastErrorAt", U.NowIso());
                    warnings.Add(OnlineLabels99[mk] + ": " + e.Message); changed = true;
                    continue;
                }
                OnlineMerge99(mk, c, got, warnings, ref added, ref changed);
            }
            if (changed) Save();
            // pending stays true while any background fetch is outstanding, which tells the caller
            // to poll again.
            return U.O("ok", true, "added", (long)added, "pending", _onlineBusy99.Count > 0, "warnings", new JArr(warnings.Cast<object>()), "orders", OnlineView99(), "platforms", OnlineSummary99());
        }
        /// <summary>
        /// Counts events per local day and platform under the key "yyyy-MM-dd|platform". The day
        /// comes from receivedAt, so a cancel after midnight still counts under the day the order
        /// arrived.
        /// </summary>
        private void OnlineStat99(JObj o, string kind)
        {
            DateTime day;
            // An unparsable receivedAt, such as one on a stub, falls back to the current local
            // day.
            if (!DateTime.TryParse(o.Str("receivedAt"), U.Inv, DateTimeStyles.RoundtripKind, out day)) day = DateTime.Now; else day = day.ToLocalTime();
            string key = day.ToString("yyyy-MM-dd", U.Inv) + "|" + o.Str("platform");
            JObj row = Online99.ObjOrNew("stats").ObjOrNew(key);
            row.Set(kind, (long)(U.I(row[kind]) + 1));
            // total adds each accepted order's platform total, rounded to 2 decimals.
            if (kind == "accepted") row.Set("total", Math.Round(row.Num("total") + o.Num("total"), 2));
            if (kind == "cancelled" && U.In(o.Str("status"), "accepted", "ready", "onTheWay"))
                row.Set("cancelledTotal", Math.Round(row.Num("cancelledTotal") + o.Num("total"), 2));
            // Sub-sources that differ from the platform label are tracked. Only accepted events
            // add 1; other kinds create the key with its current value.
            if (o.Str("source").Length > 0 && o.Str("source") != OnlineLabels99[o.Str("platform")])
            { JObj src = row.ObjOrNew("sources"); src.Set(o.Str("source"), (long)(U.I(src[o.Str("source")]) + (kind == "accepted" ? 1 : 0))); }
        }
    }
}
