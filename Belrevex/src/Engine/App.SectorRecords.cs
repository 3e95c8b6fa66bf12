/*
 * Applies sector records to a finished sale, reverses them when the sale is cancelled, and serves
 * the /api/s22/ endpoints that list, save, delete and configure those records. All three methods
 * work on the store returned by InitializeS22. S22AfterSale draws lot quantities down, links a
 * sector record and files a prescription. It writes lotsUsed on each line and s22Ref on the sale,
 * and UndoS22Sale reads exactly these to restore lot quantities and unlink the record. Nothing
 * here calls Save for the sale path, so the caller must persist the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
namespace Belrevex.Engine {
public partial class App {
/// <summary>
/// Reads sale id, receiptNo and total, so the sale must already carry them when this runs. It
/// mutates the sale's items and the sale itself as well as the S22 collections.
/// </summary>
void S22AfterSale(JObj sale, JObj body) {
    // Lot/SKT azaltımı: önce satıştaki lot, sonra en yakın son kullanma tarihi; kullanılan lotlar lotsUsed'a yazılır.
    var db = InitializeS22(); var lots = db.ArrOrNew("lots");
    // With no lots on record the whole drawdown is skipped, and a sale without items is treated as
    // empty.
    if (lots.Count > 0) foreach (var it in (sale.Arr("items") ?? new JArr()).Objs()) {
        double need = it.Num("qty"); var pid = it.Str("productId");
        // Lines with zero or negative quantity draw nothing from lots.
        if (need <= 0) continue;
        // A lot named on the line sorts first, then the rest by expiry text ascending. Lots with
        // no expiry get a fallback key that places them after dated ones, so lot "B" with no
        // expiry still comes before a dated lot "A" when the line names "B".
        var consumed = lots.Objs().Where(l => l.Str("productId") == pid && l.Num("qty") > 0)
            .OrderBy(l => it.Str("lot").Length > 0 && l.Str("lot") == it.Str("lot") ? 0 : 1)
            .ThenBy(l => l.Str("expiry").Length == 0 ? "9999" : l.Str("expiry"))
            .ToList();
        // A product with no lots in stock keeps no lotsUsed, and any quantity beyond what the lots
        // hold is left undrawn without error.
        if (consumed.Count == 0) continue;
        var used = new JArr();
        foreach (var l in consumed) {
            if (need <= 0) break;
            // Example: need 5, lot A holds 3 and lot B holds 10. Taking 3 from A leaves it at 0,
            // then 2 from B leaves it at 8. Rounding to 3 decimals keeps weighed quantities from
            // drifting.
            double take = Math.Min(need, l.Num("qty")); l.Set("qty", Math.Round(l.Num("qty") - take, 3)); need -= take;
            used.Add(U.O("lotId", l["id"], "lot", l["lot"], "expiry", l["expiry"], "qty", take));
        }
        if (used.Count > 0) it.Set("lotsUsed", used);
    }
    // S22 belge bağı: adisyon/masa/dosya/plaka/tedavi kaydı satışa bağlanır.
    var refObj = body.Obj("s22Ref");
    // Only collections listed in S22Cols are looked up, so the body cannot name an arbitrary
    // collection.
    if (refObj != null && Array.IndexOf(S22Cols, refObj.Str("col")) >= 0) {
        var o = db.ArrOrNew(refObj.Str("col")).FindByIdCi(refObj.Str("id"));
        if (o != null) {
            o.Set("saleId", sale["id"]).Set("saleNo", sale["receiptNo"]).Set("paidAt", U.NowIso()).Set("paidTotal", sale.Num("total"));
            if (refObj.Str("status").Length > 0) o.Set("status", ReadRestaurantText(refObj["status"], 40, false));
            // The sale keeps col, id and no of the linked record so UndoS22Sale can find it again
            // later.
            sale.Set("s22Ref", U.O("col", refObj.Str("col"), "id", o["id"], "no", o["no"]));
        }
    }
    // Eczane reçetesi: ayrı kayıt olarak saklanır; iptalde silinmez, işaretlenir.
    var rx = body.Obj("prescription");
    // A blank or whitespace-only rxNo means no prescription is stored.
    if (rx != null && rx.Str("rxNo").Trim().Length > 0) {
        // If S22Clean does not return an object, an empty record is used instead.
        var rec = S22Clean(rx, 0) as JObj ?? new JObj();
        rec.Set("id", U.NewId()).Set("createdAt", U.NowIso()).Set("saleId", sale["id"]).Set("saleNo", sale["receiptNo"]).Set("total", sale.Num("total"));
        // The lines are a copy taken at sale time, so later product edits do not change the stored
        // prescription.
        var lines = new JArr(); foreach (var it in (sale.Arr("items") ?? new JArr()).Objs()) lines.Add(U.O("name", it["name"], "qty", it["qty"], "barcode", it["barcode"], "lot", it["lot"], "expiry", it["expiry"], "serialNo", it["serialNo"]));
        rec.Set("lines", lines); db.ArrOrNew("prescriptions").Add(rec); sale.Set("prescriptionNo", rec.Str("rxNo"));
    }
}

/// <summary>
/// Reverses S22AfterSale using only what it left on the sale: lotsUsed per line, s22Ref, and
/// prescriptions carrying this sale id.
/// </summary>
void UndoS22Sale(JObj sale) {
    var db = InitializeS22(); var lots = db.ArrOrNew("lots");
    // Each lotsUsed entry gives back its exact quantity taken. Lots deleted since the sale are
    // skipped.
    foreach (var it in (sale.Arr("items") ?? new JArr()).Objs()) foreach (var u in (it.Arr("lotsUsed") ?? new JArr()).Objs()) { var l = lots.FindByIdCi(u.Str("lotId")); if (l != null) l.Set("qty", Math.Round(l.Num("qty") + u.Num("qty"), 3)); }
    var refObj = sale.Obj("s22Ref");
    if (refObj != null && Array.IndexOf(S22Cols, refObj.Str("col")) >= 0) {
        // Yalnız hâlâ bu satışa bağlıysa bağı çöz; kayıt başka bir satışa
        // bağlandıysa dokunma
        var o = db.ArrOrNew(refObj.Str("col")).FindByIdCi(refObj.Str("id"));
        // Only saleId, saleNo and paidAt are cleared; paidTotal and status stay as they are.
        if (o != null && U.Eq(o.Str("saleId"), sale.Str("id"))) o.Set("saleId", null).Set("saleNo", null).Set("paidAt", null);
    }
    // Prescriptions are kept and flagged, so the record of the prescription survives the
    // cancellation.
    foreach (JObj rx in db.ArrOrNew("prescriptions").Objs()) if (U.Eq(rx.Str("saleId"), sale.Str("id"))) rx.Set("cancelled", true);
}

// ── S22 API (sektör kayıtları) ────────────
bool HandleS22Api(Ctx c, string path, string method) {
    // Returning false lets other handlers try the path.
    if (!path.StartsWith("/api/s22/", StringComparison.Ordinal)) return false;
    var sub = path.Substring("/api/s22/".Length);
    // "kinds" is answered before the terminal, session and method checks, so it needs no login and
    // accepts any method.
    if (sub == "kinds") { c.SendJson(U.O("ok", true, "kinds", KindList22(), "kind", BusinessKind22()), 200); return true; }
    if (c.TerminalCapture) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
    var user = SessionUser(c); if (user == null) throw new UserError("Oturum açın.");
    // Admin rights come only from the role text; delete and config changes depend on this flag.
    var by = user.Str("displayName"); bool admin = user.Str("role") == "Yönetici";
    if (method != "POST") throw new UserError("İşlem yöntemi geçersiz.");
    var body = c.Obj();
    var db = InitializeS22();
    var col = body.Str("col");
    // "service" is handled before the col check, so it needs no col in the body.
    if (sub == "service") {
        // Hizmet kalemi stoktan bağımsız bir ürün kaydıdır; adıyla bulunur,
        // yoksa oluşturulur.
        var name = ReadRestaurantText(body["name"], 60, true);
        // An existing service item is reused when its name matches by U.Eq, so repeated calls with
        // the same name create only one product.
        var p = Arr("products").Objs().FirstOrDefault(x => x.Bool("isService") && U.Eq(x.Str("name"), name));
        if (p == null) {
            var vat = (long)F26Number(body["vat"], 0, 20, "KDV", 20);
            p = U.O("id", U.NewId(), "barcode", "", "name", name, "category", "Hizmetler", "unit", "Hizmet", "isWeighed", false,
                "purchasePrice", 0d, "salePrice", 0d, "salePrice2", 0d, "salePrice3", 0d, "vat", vat,
                "stock", 0d, "criticalStock", 0d, "shortcut", false, "color", "#64748b", "image", "", "isService", true);
            Arr("products").Add(p); Save();
        }
        c.SendJson(U.O("ok", true, "product", p), 200); return true;
    }
    // Every sub-path except config needs a col listed in S22Cols.
    if (sub != "config" && Array.IndexOf(S22Cols, col) < 0) throw new UserError("Kayıt bölümü bulunamadı.");
    if (sub == "list") {
        var arr = db.ArrOrNew(col);
        // "from" verilirse o tarihten önceki ödenmiş kayıtlar atlanır;
        // en fazla son 5000 kayıt döner
        var from = body.Str("from");
        IEnumerable<JObj> items = arr.Objs();
        // The comparison is ordinal on the text, so dates must share the same ISO-like format.
        // Unpaid records are always kept, whatever their date. A "from" shorter than 10 characters
        // disables the filter.
        if (from.Length >= 10) items = items.Where(x => string.CompareOrdinal(x.Str("createdAt"), from) >= 0 || string.CompareOrdinal(x.Str("date"), from) >= 0 || !U.B(x["saleId"]));
        var itemList = items.ToList();
        // Keeps the last 5000 in stored order; with 5200 records the first 200 are skipped.
        // "total" still reports the full count.
        if (itemList.Count > 5000) itemList = itemList.Skip(itemList.Count - 5000).ToList();
        c.SendJson(U.O("ok", true, "items", new JArr(itemList.Cast<object>()), "total", (long)arr.Count), 200); return true;
    }
    if (sub == "save") {
        var o = S22Save(col, body.Obj("item") ?? new JObj(), by); Save(); c.SendJson(U.O("ok", true, "item", o), 200); return true;
    }
    if (sub == "delete") {
        if (!admin) throw new UserError("Kayıt silmek için yönetici yetkisi gereklidir.");
        var o = db.ArrOrNew(col).FindByIdCi(body.Str("id"));
        // Satışa bağlı kayıt silinmez
        if (o == null) throw new UserError("Kayıt bulunamadı.");
        // A record whose saleId is truthy is refused, so a sale's link cannot be left pointing at
        // a deleted record.
        if (U.B(o["saleId"])) throw new UserError("Satışı yapılmış kayıt silinemez; önce satışı iptal edin.");
        RemoveById(db.ArrOrNew(col), body.Str("id")); Save(); c.SendJson(U.O("ok", true), 200); return true;
    }
    if (sub == "config") {
        var cfg = db.ObjOrNew("config");
        if (body.Obj("set") != null) {
            if (!admin) throw new UserError("Ayarı değiştirmek için yönetici yetkisi gereklidir.");
            var set = S22Clean(body.Obj("set"), 0) as JObj;
            // Shallow merge: keys sent overwrite stored ones and all other keys stay.
            foreach (var k in set.Keys) cfg.Set(k, set[k]);
            // The limit applies to the serialized merged config, not only to the keys sent.
            if (Json.Write(cfg).Length > 65536) throw new UserError("Ayar çok büyük.");
            Save();
        }
        c.SendJson(U.O("ok", true, "config", cfg), 200); return true;
    }
    throw new UserError("İşlem bulunamadı.");
}
}
}
