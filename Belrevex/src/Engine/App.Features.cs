/*
 * Handles three things that share one configuration and audit store. It routes POST endpoints that
 * pair fiscal cash registers, check their link and take X/Z reports, all through a local bridge
 * program reached by BridgeCall79. It wraps the marketplace's REST API to push prices and stock in
 * batches, poll those uploads and pull orders. It also normalises meal-card brands, adds meal
 * amounts to shift totals and dispatches integration operations by key. A push stores its upload
 * IDs in the config's lastPush, and the check step reads them back, so check only has work after a
 * push; state-changing endpoints call Save before sending their JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine {
  public sealed partial class App {

    // ================================================================== OKC V2 / Hugin

    private void HuginSync79() {
      // Only views whose provider is "hugin" are synced; a view whose id yields no config is
      // skipped without error.
      foreach (JObj v in OkcDeviceViews().Objs()) {
        if (v.Str("provider") != "hugin") continue;
        OkcConfig39 c = OkcConfigFor(v.Str("id"));
        if (c != null) HuginApi79.Sync(c, c.Merchant);
      }
    }

    /// <summary>
    /// UserError from the driver is rethrown unchanged so its own message reaches the user. Any
    /// other exception becomes a UserError that keeps the original message in parentheses. The
    /// started flag is discarded.
    /// </summary>
    private static JObj BridgeCall79(string path, JObj body, int ms) {
      try {
        bool started;
        return OkcBridgeDriver39.Call("POST", path, body, ms, out started);
      } catch (UserError) { throw; } catch (Exception e) {
        throw new UserError("BelvaTor Yazarkasa Bağlantısı programına ulaşılamadı. Birkaç saniye bekleyip tekrar deneyin. (" + e.Message + ")");
      }
    }

    // OKC V2 / Hugin uçları — /api/okc39/hugin/*
    private bool HandleHugin79Api(Ctx c, string path, string method) {
      // Returning false instead of throwing lets the caller try other routes; non-POST requests
      // under this prefix also fall through.
      if (!path.StartsWith("/api/okc39/hugin/", StringComparison.Ordinal)) return false;
      if (method != "POST") return false;
      JObj body = c.Obj();
      switch (path) {
        case "/api/okc39/hugin/pair": {
          AssertRole(c, "Yönetici");
          string softwareId = body.Str("softwareId").Trim();
          // The ID must be digits only, 10 or 11 of them; a 9-digit or lettered value is rejected.
          if (!U.Match(softwareId, "^[0-9]{10,11}$")) throw new UserError("Yazılım firması VKN'si 10 (veya TCKN 11) haneli olmalı.");
          // Without an explicit conn, the older "mode" field decides: "gateway" becomes "4g", and
          // anything else, including empty, becomes "lan".
          string conn = body.Str("conn"); if (conn.Length == 0) conn = body.Str("mode") == "gateway" ? "4g" : "lan";
          if (!U.In(conn, new[] { "lan", "wifi", "usb", "4g" })) throw new UserError("Bağlantı türü geçersiz.");
          // Only "4g" goes through the internet gateway; lan, wifi and usb all count as local
          // connections that need a host.
          bool gw = conn == "4g";
          // A missing, zero or negative port becomes 4443, so only the upper bound still needs
          // checking.
          int port = U.I(body["port"]) > 0 ? U.I(body["port"]) : HuginApi79.DefaultPort;
          if (port > 65535) throw new UserError("Port 1–65535 olmalı.");
          JObj okState = OkcState39;
          string device = OkcResolveNewId(body.Str("device"));
          string name = OkcCleanName(body.Str("name"));
          // Device "1" is the main device stored directly in OkcState39; other IDs are looked up
          // among the extra devices, and ta stays null for an unknown ID.
          JObj ta = device == "1" ? null : OkcExtraFind(device);
          // ext holds the device's previously saved hugin settings, or is empty. It is only used
          // to keep an earlier TSM token when the request leaves it blank. For the main device,
          // old settings count only while its current provider is "hugin".
          JObj ext = (device == "1" ? (okState.Str("provider") == "hugin" ? okState.Obj("hugin") : null)
                                    : (ta != null ? ta.Obj("hugin") : null)) ?? new JObj();
          // The stored hardwareId is reused when present, otherwise the local MAC is used; the
          // device may still override it after pairing.
          string hardwareId = okState.Str("hardwareId").Length > 0 ? okState.Str("hardwareId") : HuginApi79.LocalMac();
          // In gateway mode the host is blank and the gateway URL, token and upper-cased serial
          // come from the request. In local mode those three are blank and only the host is used.
          OkcConfig39 cfg = new OkcConfig39 {
            Provider = "hugin", Host = gw ? "" : body.Str("host").Trim(), Port = port, SoftwareId = softwareId,
            HardwareId = hardwareId, HuginMode = gw ? "gateway" : "local", GatewayUrl = gw ? body.Str("gatewayUrl").Trim() : "",
            TsmToken = gw ? (body.Str("tsmToken").Trim().Length > 0 ? body.Str("tsmToken").Trim() : ext.Str("tsmToken")) : "",
            SerialNo = gw ? body.Str("serialNo").Trim().ToUpperInvariant() : "",
          };
          if (!gw) LocalDeviceAddress63(cfg.Host);
          // Vendor settings are sent first with a short 5 s timeout so the pair call runs against
          // this configuration. Pairing gets 45 s because it waits on the device.
          BridgeCall79("/api/vendor", U.O("vendor", "hugin", "device", device, "name", name, "settings", HuginApi79.Settings(cfg, false, "")), 5000);
          JObj res = BridgeCall79("/api/pair", U.O("device", device), 45000);
          // Any status other than "approved" aborts before local state is touched, so a failed
          // pairing leaves the saved device settings as they were.
          if (res.Str("pairStatus") != "approved")
            throw new UserError(res.Str("pairMessage").Length > 0 ? res.Str("pairMessage") : "Eşleştirme tamamlanamadı.");
          // The device's own hugin block is preferred, then a top-level hugin block; if neither
          // exists, serial and merchant come out empty.
          JObj onDev = res.Obj("device") != null ? res.Obj("device").Obj("hugin") : null;
          JObj dev = onDev ?? res.Obj("hugin") ?? new JObj();
          string sicil = dev.Str("serialNo"), merchant = dev.Str("merchant");
          // A hardware ID reported by the device replaces the local one and is what gets stored.
          if (dev.Str("hardwareId").Length > 0) hardwareId = dev.Str("hardwareId");
          // The serial checked is the one the device reported, not the one typed for gateway mode.
          OkcAssertUniqueSerial("hugin", sicil, device);
          // info merges the request-side settings with what the device reported; port is stored as
          // a long.
          JObj info = U.O("mode", cfg.HuginMode, "gatewayUrl", cfg.GatewayUrl, "tsmToken", cfg.TsmToken, "host", cfg.Host,
            "port", (long)port, "softwareId", softwareId, "serialNo", sicil, "pairedAt", U.NowIso(), "merchantHeader", merchant, "conn", conn);
          if (device == "1") {
            okState.Set("hugin", info);
            OkcSetMain("hugin", name);
          } else {
            // Extra devices get their entry created or updated first, and the hugin info is
            // attached to that entry.
            OkcUpsertExtra(device, "hugin", name).Set("hugin", info);
          }
          // hardwareId lives at the top of OkcState39, shared by all devices, so the next pairing
          // of any device starts from it.
          okState.Set("hardwareId", hardwareId);
          JObj actor = SessionUser(c);
          InitializeOperationsState();
          AddOperationAudit("Hugin cihazı eşleştirildi", actor != null ? actor.Str("displayName") : "",
            U.O("sicil", sicil, "baglanti", gw ? "İnternet (Hugin Gateway)" : "Yerel / USB " + cfg.Host));
          // Saving after the audit entry persists both the device settings and the audit record.
          Save();
          c.SendJson(U.O("ok", true, "device", device, "serialNo", sicil, "merchant", merchant,
            "message", "Eşleşti" + " · Sicil no " + sicil, "devices", OkcDeviceViews()));
          return true;
        }
        case "/api/okc39/hugin/status": {
          // If no device matches the given ID, the default configuration from OkcConfig is used.
          OkcConfig39 c2 = OkcConfigFor(body.Str("device")) ?? OkcConfig();
          // Only hugin devices are synced before the check; other providers go straight to the
          // bridge.
          if (c2.Provider == "hugin") HuginApi79.Sync(c2, c2.Merchant);
          JObj res = BridgeCall79("/api/check", U.O("device", c2.DeviceId, "vendor", c2.Provider), 15000);
          if (res.Str("status") != "approved") throw new UserError(res.Str("message"));
          c.SendJson(U.O("ok", true, "message", res.Str("message")));
          return true;
        }
        case "/api/okc39/hugin/report": {
          string type = body.Str("type");
          // Only "X" or "Z" in exact upper case is accepted.
          if (type != "X" && type != "Z") throw new UserError("Rapor türü geçersiz.");
          // A Z report needs the "Yönetici" role and a passing OkcAssertResolved39; an X report
          // needs neither.
          if (type == "Z") { AssertRole(c, "Yönetici"); OkcAssertResolved39(); }
          OkcConfig39 c3 = OkcConfigFor(Json.ToStr(body["device"])) ?? OkcConfig();
          // "inpos" and "paygo" reports are handled by the bridge directly. Any other provider
          // must be "hugin" with a stored serial and is synced first; everything else is rejected.
          bool bridgeOkc = c3.Provider == "inpos" || c3.Provider == "paygo";
          if (!bridgeOkc) {
            if (c3.Provider != "hugin" || c3.SerialNo.Length == 0) throw new UserError("Bu cihazda X / Z raporu alınamıyor. Hugin, İnpos ya da PayGo cihazı seçin.");
            HuginApi79.Sync(c3, c3.Merchant);
          }
          // This uses the longest bridge timeout in the file, 150 s.
          JObj res = BridgeCall79("/api/report", U.O("type", type, "device", c3.DeviceId, "vendor", c3.Provider), 150000);
          if (res.Str("status") != "approved") throw new UserError(res.Str("message"));
          JObj actor = SessionUser(c);
          InitializeOperationsState();
          // The label is "PayGo" for paygo, "İnpos" for inpos, and "Hugin" otherwise.
          AddOperationAudit(type + " raporu alındı (" + (c3.Provider == "paygo" ? "PayGo" : bridgeOkc ? "İnpos" : "Hugin") + ")", actor != null ? actor.Str("displayName") : "",
            U.O("cihaz", OkcDeviceName(c3), "sicil", c3.SerialNo));
          Save();
          c.SendJson(U.O("ok", true, "message", res.Str("message")));
          return true;
        }
      }
      return false;
    }

    // ================================================================== 1.0.6 yenileri

    // Yemek kartı marka sütunu
    private static string MealField106(string brand) { return "m" + brand.Replace(" ", ""); }

    /// <summary>
    /// Each brand is stored as a boolean field named by MealField106, for example brand "A B"
    /// becomes "mAB". If no brand field has ever been saved, the first five entries of
    /// MealBrands106 count as active. Once any field exists, only brands set true are active.
    /// "enabled" is reported true only when the switch is on and at least one brand is active.
    /// </summary>
    private JObj MealConf106() {
      JObj o = MpConf("meal");
      var act = new List<string>();
      // This tests presence, not truth: a saved false still counts as configured, so turning every
      // brand off yields no active brands rather than falling back to the first five.
      bool any = MealBrands106.Any(x => o[MealField106(x)] != null);
      foreach (string b in MealBrands106)
        if (any ? o.Bool(MealField106(b)) : Array.IndexOf(MealBrands106, b) < 5) act.Add(b);
      return U.O("enabled", o.Bool("enabled") && act.Count > 0, "brands", new JArr(act.Cast<object>()));
    }

    // Marka adı listedeki yazımına sabitlenir; eski adlar yeni markaya çevrilir,
    // bilinmeyen marka kabul edilmez.
    private string MealBrand106(string brand) {
      string b = (brand ?? "").Trim();
      // A case-insensitive match returns the list's own spelling, so input in any letter case
      // comes back written as in MealBrands106.
      string fix = MealBrands106.FirstOrDefault(x => string.Equals(x, b, StringComparison.OrdinalIgnoreCase));
      // Aliases are consulted only when no listed brand matched, so a listed name always wins over
      // an alias.
      if (fix == null && U.In(b.ToLowerInvariant(), new[] { "sodexo" })) fix = "Pluxee";
      if (fix == null && U.In(b.ToLowerInvariant(), new[] { "ticket", "edenred ticket" })) fix = "Edenred";
      if (fix == null) throw new UserError("Yemek kartı markasını seçin.");
      return fix;
    }
    private void MealShift106(JObj shift, string brand, double amount) {
      // A null shift is ignored, so callers may pass one that does not exist.
      if (shift == null) return;
      // Rounding to 2 decimals after each addition keeps the stored totals at cent precision; for
      // example 10.005 + 0.1 is stored as 10.11 under the default to-even rounding.
      shift.Set("mealTotal", Math.Round(shift.Num("mealTotal") + amount, 2));
      JObj bb = shift.ObjOrNew("mealByBrand");
      // An empty or null brand is totalled under "Diğer".
      string k = string.IsNullOrEmpty(brand) ? "Diğer" : brand;
      bb.Set(k, Math.Round(bb.Num(k) + amount, 2));
    }

    // ============================================================== pazaryerleri — Hepsiburada
    // REST + Basic. Fiyat ve stok ayrı yüklenir.

    private object HbCall(JObj t, string method, string svc, string path, object body) {
      string id = t.Str("merchantId"), key = t.Str("secretKey"), ua = t.Str("userAgent");
      // The merchant ID and secret key are both required before any request; the user agent falls
      // back to a fixed value.
      if (id.Length == 0 || key.Length == 0) throw new UserError("Önce Hepsiburada mağaza ID'si ve servis anahtarını girip kaydedin.");
      if (ua.Length == 0) ua = "belvator_dev";
      var h = new Dictionary<string, string>();
      h["Authorization"] = Basic98(id, key); h["User-Agent"] = ua;
      // The {id} placeholder is replaced with the URL-escaped merchant ID. The body is serialized
      // only when non-null, and the timeout is 30 s.
      var r = MpHttp("hepsiburada", "Hepsiburada", method, HbHost(t, svc) + path.Replace("{id}", Uri.EscapeDataString(id)), h, body == null ? null : Json.Write(body), "application/json; charset=utf-8", 30000);
      // Callers cast the result to JObj and treat a null as "no data".
      return MpJson("Hepsiburada", r, "Mağaza ID, servis anahtarı ya da entegratör kullanıcı adı hatalı. Entegratörü yeni eklediyseniz yetkinin açılması 2 saati bulabilir.");
    }

    /// <summary>
    /// Reads pages of 2000, capped at 100 pages. It stops on an empty page, a short page, or when
    /// the offset plus 2000 reaches totalCount. With totalCount 4500, offsets 0, 2000 and 4000 are
    /// read and the last page of 500 ends the loop.
    /// </summary>
    private List<JObj> HbListings(JObj t) {
      var all = new List<JObj>();
      int off = 0;
      for (int i = 0; i < 100; i++) {
        var d = HbCall(t, "GET", "listing-external", "/listings/merchantid/{id}?offset=" + off + "&limit=2000", null) as JObj;
        var items = d != null ? d.Arr("listings") : null;
        if (items == null || items.Count == 0) break;
        all.AddRange(items.Objs());
        if (items.Count < 2000 || (d.Int("totalCount") > 0 && off + 2000 >= d.Int("totalCount"))) break;
        off += 2000;
      }
      return all;
    }

    // Yükleme kimliği
    private static string HbUploadId(object o) {
      var j = o as JObj;
      if (j == null) return "";
      // "id", "Id" and "trackingId" are tried in that order. An empty result, also returned for a
      // non-object, makes the push skip recording that batch.
      foreach (var p in new[] { "id", "Id", "trackingId" }) if (Json.ToStr(j[p]).Length > 0) return Json.ToStr(j[p]);
      return "";
    }

    private JObj InvokeHepsiburada(string op, JObj b, string uname) {
      JObj t = MpConf("hepsiburada");
      switch (op) {
        case "hepsiburada/test": {
          JObj r = HbCall(t, "GET", "listing-external", "/listings/merchantid/{id}?offset=0&limit=1", null) as JObj;
          // Asks for a single listing; the listing count is mentioned only when the response
          // carries totalCount.
          return U.O("message", "Hepsiburada bağlantısı çalışıyor." + (r != null && r["totalCount"] != null ? " Mağazada " + r.Int("totalCount") + " listeleme var." : "") + (t.Bool("stage") ? " (test ortamı)" : ""));
        }
      }
      if (op == "hepsiburada/push") {
        var items = MpPushItems(t);
        // Listings are keyed by merchantSku, ignoring case; when SKUs repeat, the first listing is
        // kept.
        var last = new Dictionary<string, JObj>(StringComparer.OrdinalIgnoreCase);
        foreach (JObj lr in HbListings(t)) {
          string sku = lr.Str("merchantSku");
          if (sku.Length > 0 && !last.ContainsKey(sku)) last[sku] = lr;   // aynı SKU'da ilk kayıt
        }
        var prices = new List<object>(); var stocks = new List<object>();
        int missing = 0, locked = 0;
        foreach (JObj it in items) {
          JObj lr;
          // An item's barcode must equal a listing's merchantSku; unmatched items are only
          // counted.
          if (!last.TryGetValue(it.Str("barcode"), out lr)) { missing++; continue; }   // eşleşmiyorsa ASLA gönderilmez
          string sku = lr.Str("merchantSku");
          double price = Math.Round(it.Num("price"), 2);
          long qty = it.Int("quantity");
          // Changes are judged against the listing's current values. With a listing price of 100
          // and priceIncreaseDisabled set, a new price of 110 is withheld, but stock is still sent
          // unless a decrease is blocked. locked counts the product once even if both price and
          // stock are blocked.
          bool up = price > lr.Num("price"), down = price < lr.Num("price"), sdown = qty < lr.Num("availableStock");
          if ((up && lr.Bool("priceIncreaseDisabled")) || (down && lr.Bool("priceDecreaseDisabled")) || (sdown && lr.Bool("stockDecreaseDisabled"))) locked++;
          bool priceLocked = (up && lr.Bool("priceIncreaseDisabled")) || (down && lr.Bool("priceDecreaseDisabled"));
          if (!priceLocked) prices.Add(U.O("merchantSku", sku, "price", price));
          // Quantities above int.MaxValue are clamped to it.
          if (!(sdown && lr.Bool("stockDecreaseDisabled"))) stocks.Add(U.O("merchantSku", sku, "availableStock", Math.Min(int.MaxValue, qty)));
        }
        // This is also reached when every matched item was blocked on both price and stock, since
        // both lists are then empty.
        if (prices.Count == 0 && stocks.Count == 0) throw new UserError("Hepsiburada listelerinizin satıcı stok kodu (merchantSku) programdaki barkodlarla eşleşmedi. Hepsiburada'da satıcı stok kodunu ürün barkoduyla aynı yapın.");
        var batches = new JArr();
        // Each list is sent in chunks of 4000, prices before stock; 9000 prices become uploads of
        // 4000, 4000 and 1000. lastPush is written only after all uploads succeed.
        for (int i = 0; i < prices.Count; i += 4000) {
          string up = HbUploadId(HbCall(t, "POST", "listing-external", "/listings/merchantid/{id}/price-uploads", new JArr(prices.Skip(i).Take(4000))));
          if (up.Length > 0) batches.Add(U.O("kind", "price", "id", up));
        }
        for (int i = 0; i < stocks.Count; i += 4000) {
          string up = HbUploadId(HbCall(t, "POST", "listing-external", "/listings/merchantid/{id}/stock-uploads", new JArr(stocks.Skip(i).Take(4000))));
          if (up.Length > 0) batches.Add(U.O("kind", "stock", "id", up));
        }
        // Each push overwrites lastPush, so a check only ever sees the latest push; count is the
        // larger of the two list sizes.
        t.Set("lastPush", U.O("at", U.NowIso(), "count", (long)Math.Max(prices.Count, stocks.Count), "batches", batches, "missing", (long)missing, "locked", (long)locked, "userName", uname));
        return U.O("message", Math.Max(prices.Count, stocks.Count) + " ürünün stok ve fiyatı Hepsiburada'ya gönderildi." + (missing > 0 ? " " + missing + " ürün Hepsiburada'da listelenmediği için atlandı." : "") + (locked > 0 ? " " + locked + " üründe kampanya kısıtı olduğu için fiyat ya da stok değişikliği gönderilmedi." : "") + " Sonucu “Son gönderimi kontrol et” ile görebilirsiniz.");
      }
      if (op == "hepsiburada/check") {
        var lp = t.Obj("lastPush");
        var batches = lp == null ? null : lp.Arr("batches");
        if (batches == null || batches.Count == 0) throw new UserError("Kontrol edilecek gönderim yok. Önce stok ve fiyatı gönderin.");
        int ok = 0, pending = 0, fail = 0; var msgs = new List<string>();
        foreach (JObj bt in batches.Objs()) {
          // kind chooses the stock or price upload endpoint. A null response is skipped and
          // counted nowhere.
          var r = HbCall(t, "GET", "listing-external", "/listings/merchantid/{id}/" + (bt.Str("kind") == "stock" ? "stock" : "price") + "-uploads/id/" + Uri.EscapeDataString(bt.Str("id")), null) as JObj;
          if (r == null) continue;
          string st = r.Str("status");
          // "Done" counts as ok and "Failed" as fail; any other status, including empty, counts as
          // pending. Each per-item error also adds to fail, so fail can exceed the number of
          // batches.
          if (U.Eq(st, "Done")) ok++; else if (U.Eq(st, "Failed")) fail++; else pending++;
          // Error and price-validation messages share one limit of five; price validations add a
          // message but not a failure.
          foreach (JObj e in (r.Arr("errors") ?? new JArr()).Objs()) { fail++; if (msgs.Count < 5) msgs.Add(e.Str("merchantSku") + ": " + string.Join(", ", (e.Arr("errors") ?? new JArr()).Select(y => Json.ToStr(y)))); }
          foreach (JObj v in (r.Arr("priceValidations") ?? new JArr()).Objs()) if (msgs.Count < 5) msgs.Add(v.Str("merchantSku") + ": fiyat sınır dışında (" + v.Str("type") + ")");
        }
        lp.Set("checked", U.O("at", U.NowIso(), "ok", (long)ok, "fail", (long)fail, "queue", (long)pending));
        // "Still processing" is shown only when something is pending and nothing is done;
        // otherwise the done count is reported even if some batches failed. Messages are clipped
        // to 400 characters.
        return U.O("message", (pending > 0 && ok == 0 ? "Hepsiburada gönderimi hâlâ işleniyor; birkaç dakika sonra tekrar kontrol edin." : ok + " gönderim tamamlandı.") + (msgs.Count > 0 ? " Hatalı ürünler: " + Clip98(string.Join(" · ", msgs), 400) : ""));
      }
      if (op == "hepsiburada/orders") {
        var byNo = new Dictionary<string, JObj>();
        Dictionary<string, string> skuMap = null;          // Hepsiburada SKU → satıcı stok kodu (barkod eşlemesi için)
        // At most 10 pages of 100 order lines are read, and lines are grouped into orders by
        // orderNumber.
        for (int page = 0; page < 10; page++) {
          var o = HbCall(t, "GET", "oms-external", "/orders/merchantid/{id}?offset=" + (page * 100) + "&limit=100", null) as JObj;
          var items = o != null ? o.Arr("items") : null;
          if (items == null || items.Count == 0) break;
          foreach (JObj it in items.Objs()) {
            string no = it.Str("orderNumber");
            if (no.Length == 0) continue;
            JObj ho;
            // The order header comes from the first line seen for that order number. The shipping
            // address is preferred, with the invoice address as fallback.
            if (!byNo.TryGetValue(no, out ho)) {
              JObj ship = it.Obj("shippingAddress");
              JObj inv = it.Obj("invoice");
              JObj ia = inv != null ? inv.Obj("address") : null;
              JObj ad = ship ?? ia;
              // Only non-empty address parts are joined with spaces; the stored "district" takes
              // the address's town field.
              string text = ad != null ? string.Join(" ", new[] { ad.Str("address"), ad.Str("district"), ad.Str("town"), ad.Str("city") }.Where(x => x.Length > 0)) : "";
              string raw = it.Str("orderDate");               // ISO UTC
              DateTime dt;
              // The time is parsed as UTC and shifted by a fixed 3 hours, so 21:30 UTC becomes
              // 00:30 the next day. An unparsable value is kept as received.
              string stamp = DateTime.TryParse(raw, U.Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt) ? dt.AddHours(3).ToString("yyyy-MM-dd HH:mm", U.Inv) : raw;  // Türkiye
              // The customer falls back to the address name and the tax number to
              // turkishIdentityNumber; total starts at zero and grows line by line.
              ho = U.O("id", no, "orderNumber", no, "date", stamp, "status", it.Str("status"), "customer", it.Str("customerName").Length > 0 ? it.Str("customerName") : (ad != null ? ad.Str("name") : ""), "address", text, "city", ad != null ? ad.Str("city") : "", "district", ad != null ? ad.Str("town") : "", "packageNumber", it.Str("packageNumber"), "cargo", it.Str("cargoCompany"), "taxNumber", inv != null ? (inv.Str("taxNumber").Length > 0 ? inv.Str("taxNumber") : inv.Str("turkishIdentityNumber")) : "", "total", 0d, "lines", new JArr());
              byNo[no] = ho;
            }
            string sku = it.Str("merchantSku");                       // siparişte boş gelebilir
            if (sku.Length == 0 && it.Str("sku").Length > 0) {
              // The marketplace-SKU map is built at most once per call, and only if some line
              // lacks merchantSku. A failed listing fetch is swallowed, leaving the map partial or
              // empty, and unmatched lines get an empty SKU.
              if (skuMap == null) { skuMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); try { foreach (JObj l in HbListings(t)) if (l.Str("hepsiburadaSku").Length > 0) skuMap[l.Str("hepsiburadaSku")] = l.Str("merchantSku"); } catch { } }
              skuMap.TryGetValue(it.Str("sku"), out sku);
              sku = sku ?? "";
            }
            // A missing, zero or negative quantity is treated as 1, which also keeps the
            // unit-price division below from dividing by zero.
            double q = it.Num("quantity"); if (q <= 0) q = 1;
            JObj tp = it.Obj("totalPrice");
            JObj up = it.Obj("unitPrice");
            // totalPrice is preferred, then unitPrice times quantity, else 0. The unit price is
            // rounded to 4 decimals: a total of 100 for 3 units gives 33.3333.
            double lineTotal = tp != null ? tp.Num("amount") : (up != null ? up.Num("amount") * q : 0);
            ho.Arr("lines").Add(MpLine(sku, it.Str("sku"), it.Str("productName").Length > 0 ? it.Str("productName") : it.Str("name"), q, Math.Round(lineTotal / q, 4)));
            ho.Set("total", Math.Round(ho.Num("total") + lineTotal, 2));
          }
          // A short page means no more orders, so paging stops early.
          if (items.Count < 100) break;
        }
        var rows = new JArr(byNo.Values.Cast<object>());
        MpStoreOrders(t, rows);
        // The orders in the reply are read from the config's orders array after MpStoreOrders, not
        // taken from rows directly.
        return U.O("message", rows.Count + " Hepsiburada siparişi alındı." + (rows.Count == 0 ? " Otomatik paketleme açıksa siparişler paketlere düşer; satıcı panelinde otomatik paketlemeyi kapatın." : ""), "orders", t.Arr("orders"));
      }
      if (op == "hepsiburada/import") return MpImport(t, "hepsiburada", "Hepsiburada", b, uname);
      throw new UserError("İşlem bulunamadı.");
    }

    // ============================================================== 1.0.6 entegrasyonları

    private object InvokeInt106(string mk, string op, JObj b, string uname) {
      // Checks run in this order and the first match wins. A key in Int106Markets never reaches
      // the cargo branch, and the literal "cargo" always goes to the cargo handler.
      if (Int106Markets.Contains(mk)) return InvokeMarket(mk, op, b, uname);
      if (mk == "cargo" || Cargo106.Contains(mk)) return InvokeCargo(mk, op, b, uname);
      if (U.In(mk, new[] { "iyzico", "paytr", "paylink" })) return InvokePay106(mk, op, b, uname);
      if (mk == "accexport") return InvokeAccExport106(op, b, uname);
      if (mk == "parasut") return InvokeParasut106(op, b, uname);
      if (mk == "bank") return InvokeBank106(op, b, uname);
      if (mk == "eadisyon") return InvokeEAdisyon106(op, b, uname);
      if (mk == "google") return InvokeGoogle106(op, b, uname);
      throw new UserError("İşlem bulunamadı.");
    }

    private bool HandleInt106(Ctx c, string path, string method) {
      if (!path.StartsWith("/api/int106/", StringComparison.Ordinal)) return false;
      // op is whatever follows the 12-character prefix, so "/api/int106/state" gives "state".
      string op = path.Substring(12);
      if (op == "state" && method == "GET") {
        // Paketler v1.0.6'da — arayüz bunlara göre sekme göstersin.
        Belrevex.Core.JObj m = MealConf106(), e = MpConf("eadisyon");
        // The reply carries both the active brands and the full brand list; eadisyonAuto is true
        // only when e-Adisyon is both enabled and set to auto.
        c.SendJson(U.O("ok", true,
          "meal", U.O("enabled", m.Bool("enabled"), "brands", m["brands"], "all", new JArr(MealBrands106.Cast<object>())),
          "eadisyonAuto", e.Bool("enabled") && e.Bool("auto")));
        return true;
      }
      if (op == "eadisyon/send" && method == "POST") {           // e-Adisyon elle gönderim
        // Any signed-in user may send; no role is checked, and the display name is passed on as
        // the user name.
        Belrevex.Core.JObj actor = SessionUser(c); if (actor == null) throw new UserError("Oturum açın.");
        if (!MpConf("eadisyon").Bool("enabled")) throw new UserError("e-Adisyon kapalı.");
        object res = InvokeEAdisyon106("eadisyon/send", c.Obj(), actor.Str("displayName"));
        // Saving happens only after a successful send; if the invoke throws, nothing is saved.
        Save();
        c.SendJson(U.O("ok", true, "result", res)); return true;
      }
      // Unlike the Hugin handler, an unknown operation under this prefix throws instead of
      // returning false, so no later route sees it.
      throw new UserError("İşlem bulunamadı.");
    }

    // Türkçe harfleri ISO-8859-9 baytlarına çevirir; karşılığı olmayan karakter '?' olur.
    private static byte[] Latin5(string s) {
      // One byte is produced per UTF-16 char, so a surrogate pair becomes two '?' bytes.
      byte[] bytes = new byte[s.Length];
      for (int i = 0; i < s.Length; i++) {
        char ch = s[i];
        switch (ch) {
          case 'Ğ': bytes[i] = 208; continue;
          case 'İ': bytes[i] = 221; continue;
          case 'Ş': bytes[i] = 222; continue;
          case 'ğ': bytes[i] = 240; continue;
          case 'ı': bytes[i] = 253; continue;
          case 'ş': bytes[i] = 254; continue;
        }
        // Characters whose own code equals one of the six bytes used for the Turkish letters are
        // turned into '?', so each of those bytes can only mean a Turkish letter. Other chars
        // below 256 map to themselves, and anything above becomes '?'.
        bool taken = ch == 208 || ch == 221 || ch == 222 || ch == 240 || ch == 253 || ch == 254;
        bytes[i] = ch < 256 && !taken ? (byte)ch : (byte)'?';
      }
      return bytes;
    }

    private string AccCode106(JObj c, string key, string def) {
      // A missing or whitespace-only value falls back to def.
      string v = c.Str(key).Trim();
      return v.Length > 0 ? v : def;
    }

    private static string Rate106(double r) {
      // The rate is rounded to a whole number and padded to at least two digits: 8 gives "08" and
      // 100 gives "100". Midpoints round to even, so 2.5 gives "02".
      return Math.Round(r).ToString("00", CultureInfo.InvariantCulture);
    }
  }
}
