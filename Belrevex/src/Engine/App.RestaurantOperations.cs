/*
 * Validates and applies restaurant operations on shared JSON state: feature settings, a capped
 * void log, merging and moving items between table orders, complimentary pricing, reservations,
 * guest counts, courier assignment and a preparation-job summary. The order-changing methods
 * follow one pattern: load the order with the client's revision through GetRestaurantOrder,
 * validate the input, rebuild the item lines, recompute the total with UpdateRestaurantTotal89,
 * then increment revision and set updatedAt. Merge and move share JoinRestaurantItem89 for lines
 * of the same product. They also use ReadyQty89 and SetReadyQty89 so that ready quantities in
 * readyItems89 follow the items to the target order.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Belrevex.Core;

namespace Belrevex.Engine {
public sealed partial class App : IDisposable {

  /// <summary>
  /// Builds a complete new features object instead of patching the stored one. Any key missing from
  /// the request keeps its current value, so a partial save never drops a setting.
  /// </summary>
  JObj SaveRestaurantFeatures89(JObj b) {
    InitializeRestaurantFeatures89();
    JObj cur = Restaurant.Obj("features"), no = new JObj();
    foreach (string k in new[]{ "merge", "transfer", "guests", "complimentary", "voidReason", "timer", "quickNotes", "reservations", "kds", "courier", "reports", "kitchenTicket", "kitchenTables", "deliverySlip" }) {
      // A present flag must be a real bool. Strings such as "true" are rejected, not coerced.
      object v = b[k]; if (v == null) no.Set(k, cur.Bool(k)); else if (v is bool) no.Set(k, v); else throw new UserError("Özellik ayarı geçersiz.");
    }
    // Each minute value must be a whole number in 5–1440, taken from the request or else from the
    // current settings, and is stored as a long.
    foreach (string k in new[]{ "warnMinutes", "lateMinutes" }) {
      double n = b[k] == null ? cur.Num(k) : b.Num(k);
      if (U.Bad(n) || n != Math.Floor(n) || n < 5 || n > 1440) throw new UserError("Masa süresi uyarısı 5–1440 dakika arasında olmalıdır.");
      no.Set(k, (long)n);
    }
    // The red threshold must be strictly greater than the yellow one. For example, warn 15 with
    // late 15 is rejected, and warn 15 with late 16 passes.
    if (no.Num("lateMinutes") <= no.Num("warnMinutes")) throw new UserError("Kırmızı uyarı süresi, sarı uyarı süresinden uzun olmalıdır.");
    // Each tuple is the property name, the maximum text length, the maximum entry count and the
    // title used in error messages.
    foreach (object[] it in new[]{ new object[]{ "notes", 40, 40, "Hızlı not" }, new object[]{ "couriers", 60, 50, "Kurye" } }) {
      string proName = (string)it[0]; int maxLen = (int)it[1], maxCount = (int)it[2]; string title = (string)it[3];
      JArr source = b[proName] == null ? cur.Arr(proName) : b.Arr(proName);
      if (source == null) source = new JArr();
      // A single non-array value is wrapped as a one-element list, so a lone string is accepted as
      // one entry.
      if (b[proName] != null && !(b[proName] is JArr)) source = new JArr(new object[]{ b[proName] });
      var rows = new List<object>(); var seen = new HashSet<string>();
      foreach (object x in source) {
        string s = Json.ToStr(x).Trim(); if (s.Length == 0) continue;
        if (s.Length > maxLen) throw new UserError(title + " en fazla " + maxLen + " karakter olabilir.");
        // Duplicates are detected on the U.Tr lower-cased text, but the first spelling seen is the
        // one kept.
        if (seen.Add(s.ToLower(U.Tr))) rows.Add(s);
      }
      // The count limit applies after blanks and duplicates are removed.
      if (rows.Count > maxCount) throw new UserError(title + " listesi en fazla " + maxCount + " kayıt olabilir.");
      no.Set(proName, new JArr(rows));
    }
    Restaurant.Set("features", no); return no;
  }

  /// <summary>
  /// Appends one entry to the voids89 log. Amount is qty times the item's unitPrice, so the unit
  /// price the item carries at call time is what gets recorded.
  /// </summary>
  void AddRestaurantVoid89(JObj order, JObj item, double qty, string reason, string user, string kind = "ürün") {
    InitializeRestaurantFeatures89();
    string type = order.Str("type");
    // The Trim removes the dangling separator when the section or table name is empty. For
    // example, section "" and table "5" give " / 5", which becomes "5".
    string place = type == "table" ? (order.Str("sectionName") + " / " + order.Str("tableName")).Trim(' ', '/') : type == "delivery" ? "Paket · " + order.Str("customerName") : "Gel-al · " + order.Str("customerName");
    JObj row = U.O("id", U.NewId(), "at", U.NowIso(), "kind", kind, "orderId", order.Str("id"), "number", order.Str("number"), "place", place,
      "productId", item.Str("productId"), "name", item.Str("name"), "unit", item.Str("unit"), "qty", U.Round(qty, 3), "amount", U.RoundA(qty * item.Num("unitPrice"), 2), "reason", reason ?? "", "user", user ?? "");
    JArr list = Restaurant.ArrOrNew("voids89"); list.Add(row);
    // Keeps only the newest 3000 entries by taking the tail of the list, since entries are
    // appended in time order.
    if (list.Count > 3000) { var ls = list.ToList(); list.ReplaceAll(ls.GetRange(ls.Count - 3000, 3000)); }
  }

  /// <summary>
  /// Sums every readyItems89 row for the product. It returns 0 when the order has no such array.
  /// </summary>
  static double ReadyQty89(JObj order, string productId) {
    double total = 0; var list = order.Arr("readyItems89"); if (list == null) return 0;
    foreach (JObj r in list.Objs()) if (U.Eq(r.Str("productId"), productId)) total += r.Num("qty");
    return total;
  }
  /// <summary>
  /// Replaces every row for the product with at most one row. A quantity of zero or less removes
  /// the product from the list entirely.
  /// </summary>
  static void SetReadyQty89(JObj order, string productId, double qty) {
    var rows = new List<object>(); var old = order.Arr("readyItems89");
    if (old != null) foreach (object o in old) { JObj r = o as JObj; if (r != null && !U.Eq(r.Str("productId"), productId)) rows.Add(r); }
    if (qty > 0) rows.Add(U.O("productId", productId, "qty", U.Round(qty, 3)));
    order.Set("readyItems89", new JArr(rows));
  }

  /// <summary>
  /// Adds qty and lineTotal from source into the target line in place. Merge calls it with the
  /// source's full complimentary quantity; move calls it with zero.
  /// </summary>
  static void JoinRestaurantItem89(JObj target, JObj source, double qty, double lineTotal, double ikramAdd) {
    double q = U.Round(target.Num("qty") + qty, 3);
    double oldIk = target.Num("ikramQty"), newIk = U.Round(oldIk + ikramAdd, 3);
    if (newIk > 0) {
      // Keeps the original list price once any quantity is complimentary. If the complimentary
      // quantity comes only from source, source's list price is used.
      double listPrice = oldIk > 0 ? target.Num("listPrice") : (ikramAdd > 0 ? source.Num("listPrice") : target.Num("unitPrice"));
      double t = U.Round(target.Num("total") + lineTotal, 2);
      target.Set("listPrice", listPrice).Set("ikramQty", newIk);
      if (target.Str("ikramReason").Length == 0 && source.Str("ikramReason").Length > 0) target.Set("ikramReason", source.Str("ikramReason"));
      // Unit price becomes an average. For example, a total of 20 plus 10 over qty 3 gives 30 / 3
      // = 10.
      target.Set("total", t).Set("unitPrice", t / q);
    } else if (target.Num("unitPrice") == source.Num("unitPrice")) {
      target.Set("total", U.RoundA(q * target.Num("unitPrice"), 2));
    } else {
      double t = U.Round(target.Num("total") + lineTotal, 2);
      target.Set("total", t).Set("unitPrice", t / q);
    }
    target.Set("qty", q);
    var notes = new List<string>();
    // Notes are combined with exact-match de-duplication, target's note first, and joined and cut
    // at 250 characters on the next line.
    foreach (string s in new[]{ target.Str("note"), source.Str("note") }) if (s.Length > 0 && !notes.Contains(s)) notes.Add(s);
    string note = string.Join(" / ", notes); if (note.Length > 250) note = note.Substring(0, 250);
    target.Set("note", note);
  }

  /// <summary>
  /// Recomputes the order total as the sum of line totals and then passes it to SaleDiscount with
  /// the order. It must run after every change to items.
  /// </summary>
  static void UpdateRestaurantTotal89(JObj o) {
    double total = 0;
    foreach (JObj l in (o.Arr("items") ?? new JArr()).Objs()) total += l.Num("total");
    o.Set("total", U.Round(total, 2)); SaleDiscount(o.Num("total"), o);
  }

  JObj MergeRestaurantOrders89(JObj b, string user) {
    AssertRestaurantFeature89("merge", "Masa birleştirme");
    // Both orders are loaded with their own client revisions, so each one is fetched against the
    // revision the client last saw.
    JObj target = GetRestaurantOrder(b.Str("id"), U.I(b["revision"])), source = GetRestaurantOrder(b.Str("sourceId"), U.I(b["sourceRevision"]));
    if (U.Eq(target.Str("id"), source.Str("id"))) throw new UserError("Farklı bir masa seçin.");
    if (target.Str("type") != "table" || source.Str("type") != "table") throw new UserError("Yalnızca masa adisyonları birleştirilebilir.");
    if (RestaurantPayments(target).Count > 0 || RestaurantPayments(source).Count > 0) throw new UserError("Ödeme alınmış adisyonlar birleştirilemez. Önce kalan hesabı kapatın.");
    var items = new List<JObj>();
    // Target lines are deep-copied so the stored items array is swapped in whole at the end.
    foreach (JObj i in (target.Arr("items") ?? new JArr()).Objs()) items.Add(i.DeepCopy());
    foreach (JObj s in (source.Arr("items") ?? new JArr()).Objs()) {
      // Source lines are matched to target lines by productId only. One product therefore ends up
      // as one line.
      JObj t = items.FirstOrDefault(x => U.Eq(x.Str("productId"), s.Str("productId")));
      if (t != null) JoinRestaurantItem89(t, s, s.Num("qty"), s.Num("total"), s.Num("ikramQty")); else items.Add(s.DeepCopy());
      double ready = ReadyQty89(source, s.Str("productId"));
      // Ready quantities from source are added to target's, so kitchen progress carries over to
      // the merged order.
      if (ready > 0) SetReadyQty89(target, s.Str("productId"), ReadyQty89(target, s.Str("productId")) + ready);
    }
    if (items.Count > 500) throw new UserError("Birleşen adisyon 500 satırı geçemez.");
    string now = U.NowIso(); target.Set("items", new JArr(items.ConvertAll(x => (object)x))); UpdateRestaurantTotal89(target);
    // Guest counts are summed. If both are zero, target's guests field is left as it is.
    long guests = U.I(target["guests"]) + U.I(source["guests"]); if (guests > 0) target.Set("guests", guests);
    var rank = new Dictionary<string,int> { { "Yeni", 0 }, { "Hazırlanıyor", 1 }, { "Hazır", 2 }, { "Serviste", 3 } };
    // The merged order takes the earlier of the two statuses by rank. For example, target at rank
    // 2 and source at rank 0 gives source's status. Statuses outside the table leave target's
    // status unchanged.
    if (rank.ContainsKey(source.Str("status")) && rank.ContainsKey(target.Str("status")) && rank[source.Str("status")] < rank[target.Str("status")]) target.Set("status", source.Str("status"));
    target.ArrOrNew("merges89").Add(U.O("from", source.Str("sectionName") + " / " + source.Str("tableName"), "number", source.Str("number"), "at", now, "user", user ?? ""));
    target.Set("revision", (long)(U.I(target["revision"]) + 1)).Set("updatedAt", now);
    // The source stays in the store but is closed, given a merged status, and its note records the
    // target table. mergedInto then links it to target.
    source.Set("closed", true).Set("closedAt", now).Set("status", "Birleştirildi").Set("note", (source.Str("note") + " / Birleştirildi: " + target.Str("tableName")).Trim(' ', '/'));
    source.Set("mergedInto", target.Str("id")).Set("revision", (long)(U.I(source["revision"]) + 1)).Set("updatedAt", now);
    return target;
  }

  /// <summary>
  /// Moves selected quantities of products from one table order to another table. It creates a new
  /// order when the target table has no open order.
  /// </summary>
  JObj MoveRestaurantItems89(JObj b, string user) {
    AssertRestaurantFeature89("transfer", "Ürün aktarma");
    JObj store = Restaurant;
    JObj source = GetRestaurantOrder(b.Str("id"), U.I(b["revision"]));
    if (source.Str("type") != "table") throw new UserError("Yalnızca masa adisyonlarından ürün aktarılabilir.");
    if (RestaurantPayments(source).Count > 0) throw new UserError("Ödeme alınmış adisyondan ürün aktarılamaz.");
    JObj targetTable = null;
    foreach (JObj t in store.ArrOrNew("tables").Objs()) if (U.Eq(t.Str("id"), b.Str("tableId")) && t.Bool("active")) { targetTable = t; break; }
    if (targetTable == null) throw new UserError("Aktif hedef masa seçin.");
    if (U.Eq(targetTable.Str("id"), source.Str("tableId"))) throw new UserError("Farklı bir masa seçin.");
    JObj target = null;
    // The first open order on the target table is used as the target.
    foreach (JObj o in ROrders.Objs()) if (!o.Bool("closed") && U.Eq(o.Str("tableId"), targetTable.Str("id"))) { target = o; break; }
    if (target != null) {
      // The target revision check is optional and applies only when the client sent a non-empty
      // targetRevision.
      if (b["targetRevision"] != null && b.Str("targetRevision") != "" && U.I(b["targetRevision"]) != U.I(target["revision"])) throw new UserError("Hedef masa başka bir işlemde değişti. Ekranı yenileyip tekrar deneyin.");
      if (RestaurantPayments(target).Count > 0) throw new UserError("Hedef masada ödeme alınmış. Başka bir masa seçin.");
    }
    JArr selected = b.Arr("items");
    if (selected == null || selected.Count == 0) throw new UserError("Aktarılacak ürünleri seçin.");
    // All edits happen on deep copies. Any UserError thrown inside the loop therefore leaves both
    // stored orders untouched.
    var srcItems = new List<JObj>(); foreach (JObj i in (source.Arr("items") ?? new JArr()).Objs()) srcItems.Add(i.DeepCopy());
    var dstItems = new List<JObj>(); if (target != null) foreach (JObj i in (target.Arr("items") ?? new JArr()).Objs()) dstItems.Add(i.DeepCopy());
    // Product ids are compared case-insensitively here, so the same product cannot be listed twice
    // with different casing.
    var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase); var ready = new List<object[]>();
    foreach (JObj row in selected.Objs()) {
      string pid = row.Str("productId"); if (!seen.Add(pid)) throw new UserError("Aynı ürün iki kez seçilemez.");
      JObj s = srcItems.FirstOrDefault(x => U.Eq(x.Str("productId"), pid)); if (s == null) throw new UserError("Adisyonda olmayan ürün aktarılamaz.");
      if (s.Num("ikramQty") > 0) throw new UserError(s.Str("name") + ": ikram uygulanmış ürün aktarılamaz. Önce ikramı kaldırın.");
      // Quantity must be positive, no larger than the line quantity, and equal to RD((decimal)q,
      // 3).
      double q = row.Num("qty"); if (U.Bad(q) || q <= 0 || (decimal)q != RD((decimal)q, 3) || q > s.Num("qty")) throw new UserError("Aktarılacak miktar 0 ile adisyondaki miktar arasında olmalıdır.");
      // Moving the whole line carries its exact total, which avoids a rounding remainder. A
      // partial move is priced at unitPrice. For example, 1 of 3 @ 10 gives 10, leaving qty 2 and
      // total 20.
      double line = q == s.Num("qty") ? s.Num("total") : U.RoundA(q * s.Num("unitPrice"), 2);
      s.Set("qty", U.Round(s.Num("qty") - q, 3)).Set("total", U.Round(s.Num("total") - line, 2));
      JObj t = dstItems.FirstOrDefault(x => U.Eq(x.Str("productId"), pid));
      if (t != null) JoinRestaurantItem89(t, s, q, line, 0);
      else { JObj n = s.DeepCopy(); n.Set("qty", q).Set("total", line); dstItems.Add(n); }
      // The ready quantity moved is capped at the moved quantity. For example, with 2 ready and 1
      // moved, 1 is moved. It is applied only after all validation.
      double rq = Math.Min(ReadyQty89(source, pid), q); if (rq > 0) ready.Add(new object[] { pid, rq });
    }
    // Source lines whose quantity reaches zero are dropped. If none remain, the source order is
    // closed below.
    var leftover = srcItems.Where(x => x.Num("qty") > 0).ToList();
    if (dstItems.Count > 500) throw new UserError("Hedef adisyon 500 satırı geçemez.");
    string now = U.NowIso();
    JObj sec = JArrExt.FindByIdCi(store.ArrOrNew("sections"), targetTable.Str("sectionId")); string secName = sec != null ? sec.Str("name") : "";
    if (target == null) {
      // The new order number is "R" plus the current sequence padded to six digits. For example,
      // sequence 42 gives "R000042".
      target = U.O("id", U.NewId(), "number", "R" + U.L(store["sequence"]).ToString("000000", U.Inv), "revision", 0L, "createdAt", now, "updatedAt", now, "type", "table",
        "tableId", targetTable["id"], "tableName", targetTable["name"], "sectionName", secName, "customerName", "", "phone", "", "address", "", "note", "",
        "items", new JArr(), "total", 0L, "status", source.Str("status"), "closed", false, "closedAt", "", "saleId", "", "cashierName", user ?? "", "discountMode", "percent", "discountValue", 0L, "discountPercent", 0L);
      // The new order inherits the source status only if it is one of the four in-progress
      // statuses. Otherwise it starts at "Yeni".
      if (!U.In(target.Str("status"), new[]{ "Yeni", "Hazırlanıyor", "Hazır", "Serviste" })) target.Set("status", "Yeni");
      // The sequence is incremented only after being used, so the next order gets the following
      // number.
      store.Set("sequence", U.L(store["sequence"]) + 1); ROrders.Add(target);
    }
    target.Set("items", new JArr(dstItems.ConvertAll(x => x as object))); UpdateRestaurantTotal89(target);
    // Ready quantities leave source and arrive at target in the same step. Source rows that reach
    // zero are removed by SetReadyQty89.
    foreach (object[] p in ready) { string pid=(string)p[0]; double q=(double)p[1]; SetReadyQty89(target,pid,ReadyQty89(target,pid)+q); SetReadyQty89(source,pid,ReadyQty89(source,pid)-q); }
    var moved = new JArr(); foreach (JObj row in selected.Objs()) moved.Add(U.O("productId", row.Str("productId"), "qty", row.Num("qty")));
    target.ArrOrNew("transfers89").Add(U.O("from", source.Str("sectionName") + " / " + source.Str("tableName"), "number", source.Str("number"), "at", now, "user", user ?? "", "items", moved));
    target.Set("revision", (long)(U.I(target["revision"]) + 1)).Set("updatedAt", now);
    // An emptied source is closed with a transfer status and linked through mergedInto. A
    // partially emptied source keeps its remaining lines and is re-totalled.
    if (leftover.Count == 0) {
      source.Set("items", new JArr()).Set("total", 0L).Set("closed", true).Set("closedAt", now).Set("status", "Aktarıldı").Set("note", (source.Str("note") + " / Aktarıldı: " + target.Str("tableName")).Trim(' ', '/'));
      source.Set("mergedInto", target.Str("id"));
    } else { source.Set("items", new JArr(leftover.ConvertAll(x => x as object))); UpdateRestaurantTotal89(source); }
    source.Set("revision", (long)(U.I(source["revision"]) + 1)).Set("updatedAt", now);
    return U.O("source", source, "target", target);
  }

  /// <summary>
  /// Sets how many units of a line are complimentary and reprices the whole line from its list
  /// price.
  /// </summary>
  JObj SetRestaurantComplimentary89(JObj b, string user) {
    AssertRestaurantFeature89("complimentary", "İkram");
    JObj order = GetRestaurantOrder(b.Str("id"), U.I(b["revision"]));
    if (RestaurantPayments(order).Count > 0) throw new UserError("Ödeme alınmış adisyonda ikram değiştirilemez.");
    JObj item = null; foreach (JObj i in (order.Arr("items") ?? new JArr()).Objs()) if (U.Eq(i.Str("productId"), b.Str("productId"))) { item = i; break; }
    if (item == null) throw new UserError("Adisyonda bu ürün yok.");
    double ik = b.Num("qty");
    // The quantity may be 0, which clears the complimentary status, and at most the line quantity.
    if (U.Bad(ik) || ik < 0 || ik > item.Num("qty") || (decimal)ik != RD((decimal)ik,3)) throw new UserError("İkram miktarı 0 ile ürün miktarı arasında olmalıdır.");
    string reason = ReadRestaurantText(b["reason"], 200, false);
    // Once units are complimentary, the stored listPrice is reused. Otherwise the current unit
    // price becomes the list price, so repeated edits never reduce the price again and again.
    double listPrice = item.Num("ikramQty") > 0 ? item.Num("listPrice") : item.Num("unitPrice");
    // Only the paid units are charged. For example, qty 3 with list price 10 and 1 complimentary
    // gives total 20 and unit price 20 / 3.
    double qty = item.Num("qty"), total = U.RoundA((qty - ik) * listPrice, 2);
    if (ik > 0) { item.Set("listPrice", listPrice).Set("ikramQty", U.Round(ik,3)).Set("ikramReason", reason).Set("ikramBy", user ?? ""); item.Set("unitPrice", total / qty); }
    else { foreach (string k in new[]{"listPrice","ikramQty","ikramReason","ikramBy"}) item.Remove(k); item.Set("unitPrice", listPrice); }
    item.Set("total", total); UpdateRestaurantTotal89(order); order.Set("revision", (long)(U.I(order["revision"])+1)).Set("updatedAt", U.NowIso());
    return order;
  }

  /// <summary>
  /// Creates a reservation, or updates the one whose id is given. An unknown id is an error, not a
  /// create.
  /// </summary>
  JObj SaveRestaurantReservation89(JObj b) {
    AssertRestaurantFeature89("reservations", "Rezervasyon");
    JObj store = Restaurant; string id = b.Str("id"); JObj row = null; JArr rows = store.ArrOrNew("reservations89");
    if (id.Length > 0) { row = JArrExt.FindByIdCi(rows, id); if (row == null) throw new UserError("Rezervasyon bulunamadı."); }
    // The status-only path skips all other validation and applies only to an existing reservation.
    if (row != null && b["statusOnly"] is bool && (bool)b["statusOnly"]) {
      string st = b.Str("status"); if (!U.In(st, new[]{"Bekliyor","Geldi","Gelmedi","İptal"})) throw new UserError("Rezervasyon durumu geçersiz."); row.Set("status", st); return row;
    }
    string name = ReadRestaurantText(b["name"], 120, true), phone = ReadRestaurantText(b["phone"], 40, false), note = ReadRestaurantText(b["note"], 300, false);
    double g = b.Num("guests"); if (U.Bad(g) || g != Math.Floor(g) || g < 1 || g > 1000) throw new UserError("Kişi sayısı 1–1000 arasında olmalıdır.");
    // The time is parsed with U.Inv and stored as "yyyy-MM-ddTHH:mm". This is what makes the
    // ordinal sort below chronological.
    DateTime at; if (!DateTime.TryParse(b.Str("at"), U.Inv, DateTimeStyles.None, out at)) throw new UserError("Rezervasyon tarih ve saatini girin.");
    string tableId = b.Str("tableId"); if (tableId.Length > 0 && JArrExt.FindByIdCi(store.ArrOrNew("tables"), tableId) == null) throw new UserError("Seçilen masa bulunamadı.");
    string status = b.Str("status"); if (status.Length == 0) status = "Bekliyor";
    if (!U.In(status, new[]{"Bekliyor","Geldi","Gelmedi","İptal"})) throw new UserError("Rezervasyon durumu geçersiz.");
    // A new row is created with defaults and added before the fields are set.
    if (row == null) { row = U.O("id", U.NewId(), "createdAt", U.NowIso(), "name", "", "phone", "", "note", "", "guests", 1L, "at", "", "tableId", "", "status", "Bekliyor"); rows.Add(row); }
    row.Set("name", name).Set("phone", phone).Set("note", note).Set("guests", (long)g).Set("at", at.ToString("yyyy-MM-ddTHH:mm", U.Inv)).Set("tableId", tableId).Set("status", status);
    // Beyond 2000 rows, reservations are sorted by scheduled time and only the 2000
    // latest-scheduled are kept.
    if (rows.Count > 2000) { var l = rows.ToList(); l.Sort((x,y)=>string.CompareOrdinal(((JObj)x).Str("at"),((JObj)y).Str("at"))); rows.ReplaceAll(l.GetRange(l.Count-2000,2000)); }
    return row;
  }

  /// <summary>
  /// Guests may be 0 here, unlike reservations, which require at least 1. The value must be a whole
  /// number up to 1000.
  /// </summary>
  JObj SetRestaurantGuests89(JObj b) {
    AssertRestaurantFeature89("guests", "Kişi sayısı");
    JObj order = GetRestaurantOrder(b.Str("id"), U.I(b["revision"])); double g=b.Num("guests");
    if (U.Bad(g) || g != Math.Floor(g) || g < 0 || g > 1000) throw new UserError("Kişi sayısı 0–1000 arasında olmalıdır.");
    order.Set("guests", (long)g).Set("revision", (long)(U.I(order["revision"])+1)).Set("updatedAt", U.NowIso());
    return order;
  }

  /// <summary>
  /// Assigns or clears the courier on a delivery order.
  /// </summary>
  JObj SetRestaurantCourier89(JObj b) {
    AssertRestaurantFeature89("courier", "Kurye takibi");
    JObj order = GetRestaurantOrder(b.Str("id"), U.I(b["revision"]));
    if (order.Str("type") != "delivery") throw new UserError("Kurye yalnızca paket servis siparişine atanır.");
    string c = ReadRestaurantText(b["courier"], 60, false);
    // An empty courier name clears both courier89 and courierAt89. A non-empty name stamps the
    // current time.
    order.Set("courier89", c).Set("courierAt89", c.Length>0?U.NowIso():"").Set("revision", (long)(U.I(order["revision"])+1)).Set("updatedAt", U.NowIso());
    return order;
  }

  /// <summary>
  /// Every read makes sure the preparation state exists before returning it.
  /// </summary>
  JObj Prep {
    get { InitializePreparation83(); return State.Obj("preparation83"); }
  }
  void InitializePreparation83() {
    // Creates the default state the first time. The next line adds categoryRoutes to state that
    // already exists without it.
    if (!State.Has("preparation83")) State.Set("preparation83", U.O("enabled", false, "revision", 0L, "stations", new JArr(), "routes", new JArr(), "categoryRoutes", new JArr(), "jobs", new JArr()));
    if (!State.Obj("preparation83").Has("categoryRoutes")) State.Obj("preparation83").Set("categoryRoutes", new JArr());
  }
  /// <summary>
  /// Counts jobs for a status display. A job can count as both pending and failed.
  /// </summary>
  public JObj PreparationSummary83() {
    JObj p = Prep; int pending = 0, failed = 0;
    foreach (JObj j in p.ArrOrNew("jobs").Objs()) {
      // Any status other than "sent" or "cancelled" counts as pending. Unknown statuses are
      // counted too.
      string st = j.Str("status"); if (st != "sent" && st != "cancelled") pending++;
      // The statuses "failed", "uncertain" and "sending" are counted as failed. For example, one
      // "failed" job gives pending 1 and failed 1.
      if (U.In(st, new[]{"failed","uncertain","sending"})) failed++;
    }
    return U.O("enabled", p.Bool("enabled"), "pending", (long)pending, "failed", (long)failed);
  }

}
}
