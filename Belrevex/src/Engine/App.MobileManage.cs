/*
 * Serves the mobile side of the engine: the management screen for mobile apps, users and devices,
 * signed per-app license codes, and product lookup, product and price editing, and stock
 * in/out/count for mobile users. License status is never cached; it is worked out again from the
 * code stored under Mobile's "appCodes" by checking the signature, this machine's code, the app
 * name and the expiry. Permissions come from each user's "perms" object through MobilePerm94.
 * Stock-changing methods call InitializeOperationsState first, change the shared "products",
 * "stockMovements" and "inventoryCounts" arrays, and write movement or audit records.
 * SaveMobileProduct94 ends by calling MobilePrice90, so a save returns the same shape as a scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Belrevex.Core;

namespace Belrevex.Engine {
    public sealed partial class App : IDisposable {
        /// <summary>
        /// Builds the payload for the management screen. License status is recomputed for every app
        /// in MobileApps90. The "code" flag is true only for callerid and fiyatgor, the only apps
        /// SaveMobileAppCode90 accepts. Devices are listed only when active and are joined to their
        /// owner through userId.
        /// </summary>
        private JObj MobileManage90() {
            InitializeMobile90();
            JObj apps = new JObj();
            foreach (string a in MobileApps90) {
                JObj lic = MobileAppLicense90(a);
                apps.Set(a, U.O("label", MobileAppLabel90(a), "ok", lic.Bool("ok"), "message", lic.Str("message"), "expires", lic.Str("expires"), "code", a == "callerid" || a == "fiyatgor"));
            }
            JArr users = new JArr(Mobile.ArrOrNew("users").Objs().Select(u => MobileUserView90(u)));
            JArr devices = new JArr();
            foreach (JObj d in Mobile.ArrOrNew("devices").Objs().Where(x => x.Bool("active"))) {
                JObj owner = Mobile.ArrOrNew("users").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), d.Str("userId")));
                // seen stays null when the device has never reported in, and the ?? below turns
                // that into an empty string.
                string seen; _mobileSeen.TryGetValue(d.Str("id"), out seen);
                devices.Add(U.O("id", d.Str("id"), "name", d.Str("name"), "app", d.Str("app"), "appLabel", MobileAppLabel90(d.Str("app")), "personName", owner != null ? owner.Str("name") : "", "username", owner != null ? owner.Str("username") : "", "createdAt", d.Str("createdAt"), "lastSeen", seen ?? ""));
            }
            // A failing MachineCode call is swallowed so the screen still loads, with an empty
            // machine code.
            string code = ""; try { code = MachineCode(); } catch { }
            JObj r = U.O("ok", true, "enabled", Waiter.Bool("enabled"), "host", WaiterManagerHost(), "apps", apps, "users", users, "devices", devices, "sector", Settings.Str("businessSector"), "permKeys", new JArr(MobilePermKeys90.Cast<object>()), "machineCode", code);
            return r;
        }

        /// <summary>
        /// Decodes base64url by mapping '-' and '_' back to '+' and '/' and restoring the padding
        /// from length mod 4. For example, "YWI" has length 3, becomes "YWI=", and decodes to the
        /// bytes of "ab". A length mod 4 of 1 gets no padding and the decode throws.
        /// </summary>
        private static byte[] B64Url(string v) {
            string s = v.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
        /// <summary>
        /// Expects "KAPP1.&lt;payload&gt;.&lt;signature&gt;" once all whitespace is removed. The
        /// signature must be RSA PKCS#1 v1.5 over SHA-256 of the raw payload bytes, verified with
        /// the modulus and exponent read from MobileAppKeyXml. Any decode error becomes the same
        /// UserError. If the payload JSON is not an object, an empty JObj is returned.
        /// </summary>
        private static JObj ReadMobileAppCode90(string code) {
            string[] p = Regex.Replace(code ?? "", "\\s", "").Split('.');
            if (p.Length != 3 || p[0] != "KAPP1") throw new UserError("Lisans kodu geçersiz. Kodu eksiksiz kopyalayıp yapıştırın.");
            byte[] payload, sig;
            try { payload = B64Url(p[1]); sig = B64Url(p[2]); }
            catch { throw new UserError("Lisans kodu geçersiz. Kodu eksiksiz kopyalayıp yapıştırın."); }
            bool ok;
            using (RSA rsa = RSA.Create()) {
                var x = new XmlDocument();
                x.LoadXml(MobileAppKeyXml);
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(x.SelectSingleNode("//Modulus").InnerText),
                    Exponent = Convert.FromBase64String(x.SelectSingleNode("//Exponent").InnerText),
                });
                ok = rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            if (!ok) throw new UserError("Lisans kodu doğrulanamadı. Belrevex Bilişim lisans panelinden alınan kodu girin.");
            return Json.Parse(Encoding.UTF8.GetString(payload)) as JObj ?? new JObj();
        }
        /// <summary>
        /// Reports license status for one app without throwing for bad codes: errors from
        /// ReadMobileAppCode90 become ok=false carrying that message. The checks run in order: a
        /// stored code exists, the signature is valid, payload "m" equals MachineCode() and "a"
        /// equals app, then "e" (Unix seconds) is still in the future. "expires" is returned even
        /// when the code has run out, so the screen can show the date.
        /// </summary>
        private JObj MobileAppCode90(string app) {
            InitializeMobile90();
            // A missing appCodes object is treated the same as having no code for the app.
            string code = Mobile.Obj("appCodes") != null ? Mobile.Obj("appCodes").Str(app) : "";
            if (code.Length == 0) return U.O("ok", false, "message", "Lisans yok. Lisans kodunu bayinizden alıp Mobil uygulamalar ekranında \"Lisans kodu gir\" ile girin.");
            JObj p;
            try { p = ReadMobileAppCode90(code); } catch (Exception ex) { return U.O("ok", false, "message", ex.Message); }
            if (p.Str("m") != MachineCode() || p.Str("a") != app) return U.O("ok", false, "message", "Lisans kodu bu bilgisayara ait değil.");
            DateTimeOffset exp = DateTimeOffset.FromUnixTimeSeconds(U.L(p["e"]));
            if (exp <= DateTimeOffset.UtcNow) return U.O("ok", false, "message", "Lisansın süresi doldu (" + exp.ToLocalTime().ToString("dd.MM.yyyy", U.Inv) + "). Bayinizden yeni lisans kodu alın.", "expires", exp.ToString("o", U.Inv));
            return U.O("ok", true, "message", "", "expires", exp.ToString("o", U.Inv));
        }
        /// <summary>
        /// Validates a pasted code before storing it, so a rejected code never replaces the one
        /// already kept. The checks match MobileAppCode90 but throw UserError. The app comes from
        /// the signed payload, not from the request.
        /// </summary>
        private JObj SaveMobileAppCode90(JObj b) {
            InitializeMobile90();
            JObj p = ReadMobileAppCode90(b.Str("code")); string app = p.Str("a");
            if (app != "callerid" && app != "fiyatgor") throw new UserError("Bu lisans kodu bir mobil uygulamaya ait değil.");
            // The message includes this machine's code so the user can pass it on to get a
            // matching license.
            if (p.Str("m") != MachineCode()) throw new UserError("Bu lisans kodu başka bir bilgisayar için oluşturulmuş. Bu kasanın makine kodu: " + MachineCode());
            if (DateTimeOffset.FromUnixTimeSeconds(U.L(p["e"])) <= DateTimeOffset.UtcNow) throw new UserError("Bu lisans kodunun süresi dolmuş.");
            // Kept with whitespace stripped and keyed by app, replacing any earlier code for that
            // app.
            Mobile.ObjOrNew("appCodes").Set(app, Regex.Replace(b.Str("code"), "\\s", ""));
            return U.O("app", app, "label", MobileAppLabel90(app));
        }

        // ------------------------------------------------------------------
        // Mobil: ürün arama, fiyat ekleme/düzeltme, stok
        // giriş/çıkış/sayım.
        // ------------------------------------------------------------------
        private static bool MobilePerm94(JObj user, string k) { return (user.Obj("perms") ?? new JObj()).Bool(k); }
        /// <summary>
        /// Throws UserError naming the missing permission through label.
        /// </summary>
        private static void AssertMobilePerm94(JObj user, string k, string label) {
            if (!MobilePerm94(user, k)) throw new UserError(label + " yetkiniz yok. Yöneticiniz BelvaTor → Mobil uygulamalar ekranından verebilir.");
        }
        // Mobil listelerde alış maliyeti yalnız onu görebilen kullanıcılara gider.
        private static JObj MobileStockView94(JObj p, JObj user) {
            // Stock levels are shown with any of the four stock permissions. Purchase price is
            // shown with purchasePrice, productAdd or stockIn, the flows that show or set cost.
            // The id is always included because the result is merged into lookup responses.
            bool stockPerm = MobilePerm94(user, "stock") || MobilePerm94(user, "stockIn") || MobilePerm94(user, "stockOut") || MobilePerm94(user, "stockCount");
            JObj r = U.O("id", p.Str("id"));
            if (stockPerm) r.Set("stock", p.Num("stock")).Set("criticalStock", p.Num("criticalStock"));
            if (MobilePerm94(user, "purchasePrice") || MobilePerm94(user, "productAdd") || MobilePerm94(user, "stockIn")) r.Set("purchasePrice", p.Num("purchasePrice"));
            return r;
        }
        /// <summary>
        /// Supplies the choices for the product form. A fixed unit list is extended by units
        /// already used on products, skipping case-insensitive duplicates so the first spelling
        /// wins. Categories drop empty values and "Tümü". VAT rates are a fixed set.
        /// </summary>
        private JObj MobileMeta94(JObj user) {
            List<string> units = new List<string> { "Adet", "Kg", "Gr", "Lt", "Ml", "Metre", "Paket", "Koli" };
            foreach (JObj p in Arr("products").Objs()) { string u = p.Str("unit"); if (u.Length > 0 && !units.Any(x => string.Equals(x, u, StringComparison.OrdinalIgnoreCase))) units.Add(u); }
            return U.O("ok", true,
                "categories", new JArr(Arr("categories").Where(x => U.B(x) && Json.ToStr(x) != "Tümü").Select(x => Json.ToStr(x))),
                "units", new JArr(units.Cast<object>()),
                "vats", new JArr(new object[] { 0L, 1L, 10L, 20L }));
        }
        /// <summary>
        /// Actor label used in audit entries, stock movement reasons and inventory count records.
        /// </summary>
        private static string MobileWho94(JObj user) { return "Mobil · " + user.Str("name"); }

        /// <summary>
        /// Resolves a scan in priority order: explicit id, exact barcode in products,
        /// K14FindByBarcode, a product id equal to the code, a weighted-label barcode, then a
        /// barcode match that ignores leading zeros. If all of these fail, it falls back to a name
        /// search.
        /// </summary>
        public JObj MobilePrice90(JObj b, JObj user) {
            string code = b.Str("code").Trim();
            JObj exact = U.B(b["id"]) ? FindProduct(b.Str("id")) : null;
            // A code of 1–64 characters is required only when no product was found by id.
            if (exact == null && (code.Length == 0 || code.Length > 64)) throw new UserError("Barkod okunamadı.");
            JArr products = Arr("products");
            JObj p = exact;
            if (p == null) p = products.Objs().FirstOrDefault(x => code.Length > 0 && U.Eq(x.Str("barcode"), code));
            if (p == null && code.Length > 0) p = K14FindByBarcode(code);
            if (p == null && code.Length > 0) p = products.Objs().FirstOrDefault(x => U.Eq(x.Str("id"), code));
            double weight = 0;
            // Weighted labels are 13 digits starting with a two-digit prefix from Hardware's
            // comma-separated weightedBarcodePrefix (default "29"); prefixes of any other length
            // are ignored. Digits 2–6 are the PLU and digits 7–11 are thousandths. Example:
            // 2900123015007 gives PLU 123 and weight "01500"/1000 = 1.5, so amount = 1.5 ×
            // salePrice rounded to 2 decimals.
            if (p == null && Regex.IsMatch(code, "\\A[0-9]{13}\\z")) {
                string[] prefixes = (U.B(Hardware["weightedBarcodePrefix"]) ? Hardware.Str("weightedBarcodePrefix") : "29").Split(',').Select(x => x.Trim()).ToArray();
                if (prefixes.Any(x => x.Length == 2 && code.StartsWith(x, StringComparison.Ordinal))) {
                    int plu = int.Parse(code.Substring(2, 5));
                    p = products.Objs().FirstOrDefault(x => U.B(x["plu"]) && U.I(x["plu"]) == plu);
                    if (p != null) weight = double.Parse(code.Substring(7, 5), U.Inv) / 1000;
                }
            }
            // Codes of 8–14 digits are compared with leading zeros stripped on both sides, so a
            // scanned "0012345678" matches a stored "12345678".
            if (p == null && Regex.IsMatch(code, "\\A[0-9]{8,14}\\z")) p = products.Objs().FirstOrDefault(x => U.B(x["barcode"]) && x.Str("barcode").TrimStart('0') == code.TrimStart('0'));
            // When nothing matches, returns found=false and up to 30 products whose name contains
            // the code, both sides lowercased with the Turkish culture.
            if (p == null) {
                string q = code.ToLower(U.Tr);
                var matches = new JArr(products.Objs().Where(x => x.Str("name").ToLower(U.Tr).Contains(q)).Take(30).Select(x => U.O("id", x.Str("id"), "name", x.Str("name"), "barcode", x.Str("barcode"), "unit", x.Str("unit"), "salePrice", x.Num("salePrice"))));
                return U.O("ok", true, "found", false, "code", code, "matches", matches);
            }
            // "amount" is non-zero only for weighted labels. It is the label weight times the
            // first sale price.
            JObj r = U.O("ok", true, "found", true, "code", code, "name", p.Str("name"), "barcode", p.Str("barcode"), "category", p.Str("category"), "unit", p.Str("unit"), "salePrice", p.Num("salePrice"), "salePrice2", p.Num("salePrice2"), "salePrice3", p.Num("salePrice3"), "vat", p.Num("vat"), "weight", weight, "amount", weight > 0 ? Math.Round(weight * p.Num("salePrice"), 2) : 0, "image", "");
            foreach (KeyValuePair<string, object> kv in MobileStockView94(p, user)) r.Set(kv.Key, kv.Value);
            // The image is sent only when shorter than 250000 characters; otherwise it stays "".
            if (U.B(p["image"]) && p.Str("image").Length < 250000) r.Set("image", p.Str("image"));
            return r;
        }

        /// <summary>
        /// Creates a product when no id is given, otherwise updates one. Creating needs productAdd.
        /// Changing name, barcode, category, unit, VAT or critical stock also needs productAdd.
        /// Price-only changes need priceEdit unless the user has productAdd. Fields missing from
        /// the body keep their current values, or defaults for a new product.
        /// </summary>
        private JObj SaveMobileProduct94(JObj b, JObj user) {
            InitializeOperationsState();
            string id = b.Str("id");
            JObj p = id.Length > 0 ? FindProduct(id) : null;
            if (id.Length > 0 && p == null) throw new UserError("Ürün bulunamadı. Listeyi yenileyin.");
            bool create = p == null;
            if (create) AssertMobilePerm94(user, "productAdd", "Ürün ekleme");
            // Parses money. Null or "" means "not sent" and returns null. A comma is accepted as
            // the decimal mark. NaN, negatives and values above 10,000,000 are rejected. The
            // result is rounded to 2 places away from zero, so "4,125" gives 4.13.
            Func<object, string, double?> moneyFrom = (v, label) => {
                if (v == null || Json.ToStr(v) == "") return null;
                double d;
                if (!double.TryParse(Json.ToStr(v).Replace(',', '.'), NumberStyles.Float, U.Inv, out d) || double.IsNaN(d) || d < 0 || d > 10000000) throw new UserError(label + " geçersiz.");
                return Math.Round(d, 2, MidpointRounding.AwayFromZero);
            };
            KeyValuePair<string, double?>[] prices = new KeyValuePair<string, double?>[] {
                new KeyValuePair<string, double?>("salePrice", moneyFrom(b["salePrice"], "Satış fiyatı")),
                new KeyValuePair<string, double?>("salePrice2", moneyFrom(b["salePrice2"], "Fiyat 2")),
                new KeyValuePair<string, double?>("salePrice3", moneyFrom(b["salePrice3"], "Fiyat 3"))
            };
            double? purchase = moneyFrom(b["purchasePrice"], "Alış fiyatı");
            // A key that is present counts as an edit even when its value equals the current one.
            bool editsInfo = create || b["name"] != null || b["barcode"] != null || b["category"] != null || b["unit"] != null || b["vat"] != null || b["criticalStock"] != null;
            bool editsPrice = prices.Any(x => x.Value != null) || purchase != null;
            if (!create) {
                if (editsInfo) AssertMobilePerm94(user, "productAdd", "Ürün bilgisi düzenleme");
                // productAdd implies the right to change prices.
                if (editsPrice && !MobilePerm94(user, "productAdd")) AssertMobilePerm94(user, "priceEdit", "Fiyat değiştirme");
            }
            // prices[0] is salePrice, which a new product must have.
            if (create && prices[0].Value == null) throw new UserError("Satış fiyatını girin.");
            string name = b["name"] != null ? b.Str("name").Trim() : (p != null ? p.Str("name") : "");
            if (name.Length == 0 || name.Length > 120) throw new UserError("Ürün adı 1–120 karakter olmalıdır.");
            string barcode = b["barcode"] != null ? b.Str("barcode").Trim() : (p != null ? p.Str("barcode") : "");
            if (barcode.Length > 64 || Regex.IsMatch(barcode, "[\\x00-\\x1f]")) throw new UserError("Barkod geçersiz.");
            // Uniqueness is checked through ProductBarcodeKey45 against every other product; on
            // create id is "", so all products are compared. An empty key skips the check, so many
            // products may have no barcode.
            string key = ProductBarcodeKey45(barcode);
            if (key.Length > 0 && Arr("products").Objs().Any(x => x.Str("id") != id && ProductBarcodeKey45(x.Str("barcode")) == key)) throw new UserError("Bu barkod başka bir ürüne kayıtlı.");
            string category = b["category"] != null ? b.Str("category").Trim() : (p != null ? p.Str("category") : "");
            // "Tümü" is refused because MobileMeta94 filters it out of the category list.
            if (category.Length > 80 || U.Eq(category, "Tümü")) throw new UserError("Kategori geçersiz.");
            string unit = b["unit"] != null ? b.Str("unit").Trim() : (p != null ? p.Str("unit") : "Adet");
            if (unit.Length == 0 || unit.Length > 20) throw new UserError("Birim geçersiz.");
            double vat = b["vat"] != null && b.Str("vat") != "" ? U.D(b["vat"]) : (p != null ? p.Num("vat") : 20);
            if (vat < 0 || vat > 100) throw new UserError("KDV oranı geçersiz.");
            // Snapshot of the four prices for the audit entry; null on create.
            JObj before = p != null ? U.O("salePrice", p.Num("salePrice"), "salePrice2", p.Num("salePrice2"), "salePrice3", p.Num("salePrice3"), "purchasePrice", p.Num("purchasePrice")) : null;
            if (create) {
                p = U.O("id", U.NewId(), "barcode", "", "name", "", "category", "", "unit", "Adet", "isWeighed", false, "purchasePrice", 0.0, "salePrice", 0.0, "salePrice2", 0.0, "salePrice3", 0.0, "vat", 20L, "stock", 0.0, "criticalStock", 0.0, "shortcut", false, "color", "#2f80ed", "image", "");
                Arr("products").Add(p);
            }
            p.Set("name", name).Set("barcode", barcode).Set("category", category).Set("unit", unit).Set("vat", vat);
            // Setting Kg, Gr or Lt updates isWeighed, which becomes true only for Kg. Other units
            // leave the flag as it was.
            if (U.In(unit, "Kg", "Gr", "Lt")) p.Set("isWeighed", unit == "Kg");
            foreach (KeyValuePair<string, double?> kv in prices) if (kv.Value != null) p.Set(kv.Key, kv.Value.Value);
            if (purchase != null) p.Set("purchasePrice", purchase.Value);
            if (b["criticalStock"] != null && b.Str("criticalStock") != "") {
                double critical = U.D(b["criticalStock"]);
                if (critical < 0) throw new UserError("Kritik stok geçersiz.");
                p.Set("criticalStock", critical);
            }
            // Yeni üründe stok varsa açılış kaydı olarak yazılır.
            if (create && b["stock"] != null && b.Str("stock") != "" && U.D(b["stock"]) != 0) {
                // Opening stock also needs stockIn. It is rounded to 3 decimals and recorded as an
                // "Açılış" movement.
                AssertMobilePerm94(user, "stockIn", "Stok girişi");
                double s = Math.Round(U.D(b["stock"]), 3);
                if (s < 0) throw new UserError("Açılış stoğu negatif olamaz.");
                p.Set("stock", s);
                AddStockMovement(p.Str("id"), s, "Açılış", "Mobil ürün ekleme · " + user.Str("name"), "");
            }
            // A new category is appended to the shared list so MobileMeta94 offers it later.
            if (category.Length > 0 && !Arr("categories").Any(x => Json.ToStr(x) == category)) Arr("categories").Add(category);
            AddOperationAudit(create ? "Mobil ürün ekleme" : "Mobil ürün / fiyat değişikliği", MobileWho94(user), U.O("productId", p.Str("id"), "name", name, "isNew", create, "before", before, "after", U.O("salePrice", p.Num("salePrice"), "salePrice2", p.Num("salePrice2"), "salePrice3", p.Num("salePrice3"), "purchasePrice", p.Num("purchasePrice"))));
            Save();
            // Looks the product up again by barcode, or by id when it has none (found by the
            // id-equals-code step). The response then follows the user's view permissions.
            return MobilePrice90(U.O("code", barcode.Length > 0 ? barcode : p.Str("id")), user);
        }
        /// <summary>
        /// Applies one stock operation chosen by mode: "in", "out" or "count". The quantity allows
        /// a comma, is rounded to 3 decimals and must be 0–100,000,000. Products in "Adet" need a
        /// whole number. If expectedStock is sent and differs from current stock at 3 decimals, the
        /// operation is refused, so two devices cannot silently overwrite each other.
        /// </summary>
        private JObj SaveMobileStock94(JObj b, JObj user) {
            InitializeOperationsState();
            JObj p = FindProduct(b.Str("id"));
            if (p == null) throw new UserError("Ürün bulunamadı. Listeyi yenileyin.");
            string mode = b.Str("mode");
            double qty;
            if (!double.TryParse(b.Str("quantity").Replace(',', '.'), NumberStyles.Float, U.Inv, out qty) || U.Bad(qty) || qty < 0 || qty > 100000000) throw new UserError("Miktar geçersiz.");
            qty = Math.Round(qty, 3);
            if (p.Str("unit") == "Adet" && qty != Math.Floor(qty)) throw new UserError("Adet ürününde miktar tam sayı olmalıdır.");
            string note = b.Str("note").Trim(); if (note.Length > 200) note = note.Substring(0, 200);
            string who = MobileWho94(user);
            if (b["expectedStock"] != null && Math.Round(U.D(b["expectedStock"]), 3) != Math.Round(p.Num("stock"), 3)) throw new UserError("Bu arada stok değişti (şimdi " + Json.ToStr(p.Num("stock")) + " " + p.Str("unit") + "). Ürünü yeniden okutup tekrar deneyin.");
            // Joins the non-empty parts of a movement reason with " • ".
            Func<string[], string> reason = parts => string.Join(" • ", parts.Where(x => !string.IsNullOrEmpty(x)));
            if (mode == "in") {
                AssertMobilePerm94(user, "stockIn", "Stok girişi");
                if (qty <= 0) throw new UserError("Giriş miktarı sıfırdan büyük olmalıdır.");
                double cost = p.Num("purchasePrice");
                // Cost defaults to the product's purchase price. Updating the stock is left to
                // ReceiveStock, whereas the other modes set stock and call Save here.
                if (b["purchasePrice"] != null && b.Str("purchasePrice") != "") { cost = double.Parse(b.Str("purchasePrice").Replace(',', '.'), NumberStyles.Float, U.Inv); if (cost < 0) throw new UserError("Alış fiyatı geçersiz."); }
                ReceiveStock(p.Str("id"), qty, cost, "", reason(new string[] { who, note }), "");
            } else if (mode == "out") {
                AssertMobilePerm94(user, "stockOut", "Stok çıkışı");
                if (qty <= 0) throw new UserError("Çıkış miktarı sıfırdan büyük olmalıdır.");
                string mreason = b.Str("reason");
                // Unknown out reasons become "Diğer".
                if (!U.In(mreason, "Fire", "İade", "İç kullanım", "Kayıp", "Diğer")) mreason = "Diğer";
                p.Set("stock", Math.Round(p.Num("stock") - qty, 3));
                AddStockMovement(p.Str("id"), -qty, "Çıkış", reason(new string[] { mreason, who, note }), "");
                Save();
            } else if (mode == "count") {
                AssertMobilePerm94(user, "stockCount", "Stok sayımı");
                // A count sets stock to the counted quantity and records the difference as a
                // movement. For example, stock 12 counted as 9.5 gives a diff of -2.5. A count of
                // zero is allowed.
                double before = p.Num("stock"), diff = Math.Round(qty - before, 3);
                p.Set("stock", qty);
                string movementId = U.NewId();
                AddStockMovement(p.Str("id"), diff, "Sayım", reason(new string[] { who, note }), movementId);
                // The count record reuses the movement id, which links it to its "Sayım" movement.
                Arr("inventoryCounts").Add(U.O("id", movementId, "date", U.NowIso(), "userName", who, "note", note, "items", new JArr(U.O("productId", p["id"], "name", p["name"], "before", before, "after", qty))));
                Save();
            } else throw new UserError("Stok işlemi geçersiz.");
            // Fetched again so the response shows the stock as left by whichever mode ran.
            p = FindProduct(b.Str("id"));
            return U.O("ok", true, "id", p.Str("id"), "name", p.Str("name"), "stock", p.Num("stock"), "unit", p.Str("unit"));
        }
        // Bir ürünün son stok hareketleri.
        private JObj MobileMovements94(JObj b, JObj user) {
            // Any one of the four stock permissions is enough.
            if (!MobilePerm94(user, "stock") && !MobilePerm94(user, "stockIn") && !MobilePerm94(user, "stockOut") && !MobilePerm94(user, "stockCount")) throw new UserError("Stok görme yetkiniz yok.");
            string id = b.Str("id");
            // Keeps the last 30 movements in array order, then reverses them so the newest comes
            // first.
            var m = Arr("stockMovements").Objs().Where(x => U.Eq(x.Str("productId"), id)).ToList();
            if (m.Count > 30) m = m.GetRange(m.Count - 30, 30);
            m.Reverse();
            return U.O("ok", true, "movements", new JArr(m.Select(x => U.O("date", x.Str("date"), "quantity", x.Num("quantity"), "type", x.Str("type"), "reason", x.Str("reason"), "stockAfter", x["stockAfter"]))));
        }
        private JObj MobileCritical94(JObj user) {
            // Unlike MobileMovements94, stockOut alone does not grant access here.
            if (!MobilePerm94(user, "stock") && !MobilePerm94(user, "stockIn") && !MobilePerm94(user, "stockCount")) throw new UserError("Stok görme yetkiniz yok.");
            // Lists only products with a positive threshold whose stock is at or below it, sorted
            // by shortfall with the most negative first. For example, stock 2 of critical 10 (-8)
            // comes before 9 of 10 (-1). The list is capped at 200.
            var list = Arr("products").Objs().Where(p => p.Num("criticalStock") > 0 && p.Num("stock") <= p.Num("criticalStock")).OrderBy(p => p.Num("stock") - p.Num("criticalStock")).Take(200).ToList();
            return U.O("ok", true, "products", new JArr(list.Select(p => U.O("id", p.Str("id"), "name", p.Str("name"), "barcode", p.Str("barcode"), "unit", p.Str("unit"), "stock", p.Num("stock"), "criticalStock", p.Num("criticalStock"), "salePrice", p.Num("salePrice")))));
        }
    }
}
