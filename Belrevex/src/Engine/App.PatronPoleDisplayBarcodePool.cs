/*
 * Carries out remote owner-app commands, serves the local host process, drives a serial customer
 * display, keeps a barcode pool current and prints PNG pages. A remote command is checked against
 * the stored patron link, then recorded by id with a hash of its content, so a repeated command
 * returns its first result. The host endpoint sends the snapshot and token built from the link
 * file, and the manager endpoints create, change or remove that link. The barcode pool loads in
 * the background and is replaced only by a download whose manifest signature, SHA-256 and size all
 * match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Applies one price, stock or product command and returns a result record that is also
        /// stored in State. The record is returned in every case; only a reused id with different
        /// content, a changed link or a malformed id throws instead.
        /// </summary>
        private Belrevex.Core.JObj InvokePatronCommand47(Belrevex.Core.JObj command, string connectionId)
        {
            Belrevex.Core.JObj config = ReadPatronConfig47();
            // A new pairing writes a new connectionId, so a command issued under an earlier link
            // is refused here before anything is looked up.
            if (config == null || config.Str("connectionId") != connectionId || config.Str("branchId") != command.Str("branchId")) throw new UserError("Patron bağlantısı değişti. İşlem uygulanmadı.");
            string id = command.Str("id");
            // Accepts only 36 lowercase hex digits and dashes. A reused id with the same content
            // returns the stored record unchanged.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[a-f0-9-]{36}\z")) throw new UserError("İşlem numarası geçersiz.");
            // The hash covers kind, branchId and the payload JSON but not expiresAt. So a resend
            // whose only change is a later expiry counts as the same command.
            string hash = HashText(string.Join("|", command.Str("kind"), command.Str("branchId"), Belrevex.Core.Json.Write(command["payload"])));
            Belrevex.Core.JArr results = State.Arr("patronCommandResults47");
            Belrevex.Core.JObj old = results == null ? null : results.Objs().FirstOrDefault(x => x.Str("id") == id);
            if (old != null)
            {
                if (old.Str("hash") != hash) throw new UserError("İşlem numarası farklı bir istekle tekrar kullanıldı.");
                return old;
            }
            // Saves before any change, because any failure below replaces State with Store.Load().
            // This save keeps earlier unsaved work from being dropped by that reload.
            Save();
            // Starts as "rejected", so any throw below leaves that status unless a step changed it
            // first.
            Belrevex.Core.JObj result = U.O("id", id, "hash", hash, "status", "rejected", "message", "", "productId", "", "date", U.NowIso());
            try
            {
                RequestLicenseStatus = null;
                AssertApplicationLicense49("patron");
                if (!LicenseStatus().Bool("valid")) throw new UserError("Bu şubenin lisansı aktif değil.");
                // expiresAt is in Unix milliseconds. The status is set to "expired" before
                // throwing, so the catch keeps it instead of "rejected".
                if (U.L(command["expiresAt"]) < System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { result.Set("status", "expired"); throw new UserError("İşlem süresi doldu. Değişiklik yapılmadı."); }
                InitializeOperationsState();
                Belrevex.Core.JObj payload = command.Obj("payload") ?? new Belrevex.Core.JObj();
                string kind = command.Str("kind");
                if (!U.In(kind, "price", "stock", "product")) throw new UserError("Patron işlemi desteklenmiyor.");
                // Stock counts need the "stock" permission. Price changes and new products both
                // need "products".
                string required = kind == "stock" ? "stock" : "products";
                Belrevex.Core.JObj perms = config.Obj("permissions") ?? new Belrevex.Core.JObj();
                if (!perms.Bool(required)) throw new UserError("Bu şubede ilgili uzaktan işlem yetkisi kapalı.");
                DeferSave = true;
                if (kind == "stock")
                {
                    // The reason is required and capped at 200 characters. It goes into the count
                    // note after a fixed prefix.
                    string reason = ReadRestaurantText(payload["reason"], 200, true);
                    SaveInventoryCount(U.O("items", new Belrevex.Core.JArr(U.O("productId", payload.Str("productId"), "quantity", payload["quantity"], "expectedStock", payload["expectedStock"])), "note", "Patron uygulaması: " + reason), "Patron uygulaması");
                    result.Set("productId", payload.Str("productId"));
                }
                else
                {
                    Belrevex.Core.JObj body;
                    if (kind == "price")
                    {
                        // A price change edits a copy of the stored product and saves it through
                        // the normal product-save handler, so that handler's checks still apply.
                        Belrevex.Core.JObj oldProduct = FindProduct(payload.Str("productId"));
                        if (oldProduct == null) throw new UserError("Ürün bulunamadı.");
                        // The owner app sends back the version it saw, for example
                        // "10.00|12.50|0.00". If a till changed any of the three prices since
                        // then, the strings differ and nothing is saved.
                        if (PatronPriceVersion47(oldProduct) != payload.Str("expected")) throw new UserError("Ürün fiyatı değişti. Güncel fiyatı görüp yeniden onaylayın.");
                        body = oldProduct.DeepCopy();
                        // Each price must be between 0 and 10,000,000 and is rounded to two
                        // decimals, so 9.999 becomes 10.00.
                        foreach (string name in new[] { "salePrice", "salePrice2", "salePrice3" }) body.Set(name, System.Math.Round(OperationNumber(payload[name], 0, 10000000, "Satış fiyatı"), 2));
                    }
                    else
                    {
                        string name2 = ReadRestaurantText(payload["name"], 120, true), category = ReadRestaurantText(payload["category"], 80, true), unit = ReadRestaurantText(payload["unit"], 20, true);
                        // The unit must be one of a fixed list, matched exactly, including case.
                        if (!U.In(unit, "Adet", "Kg", "Gram", "Litre", "Metre", "Paket", "Koli", "Kutu", "Set", "Takım", "Porsiyon", "m²", "m³")) throw new UserError("Ürün birimi geçersiz.");
                        double stock = OperationNumber(payload["stock"], 0, 10000000, "İlk stok");
                        // An opening stock above zero also needs the "stock" permission, on top of
                        // "products".
                        if (stock > 0 && !perms.Bool("stock")) throw new UserError("İlk stok girmek için stok yetkisi gerekli.");
                        // For "Adet" the stock must be whole: 3 passes, 2.5 is refused.
                        if (unit == "Adet" && stock != System.Math.Floor(stock)) throw new UserError("Adet ürününde stok tam sayı olmalıdır.");
                        string barcode = ReadRestaurantText(payload["barcode"], 64, false);
                        // An empty barcode gets a newly generated one of the "normal" kind.
                        if (barcode.Length == 0) barcode = NewProductBarcode45(U.O("kind", "normal")).Str("barcode");
                        // isWeighed is set only for Kg and Gram. Image and shortcut start empty
                        // and off.
                        body = U.O("name", name2, "barcode", barcode, "category", category, "unit", unit, "stock", stock, "criticalStock", OperationNumber(payload["criticalStock"], 0, 10000000, "Kritik stok"), "vat", OperationNumber(payload["vat"], 0, 100, "KDV"), "isWeighed", unit == "Kg" || unit == "Gram", "plu", ReadRestaurantText(payload["plu"], 6, false), "image", "", "shortcut", false);
                        foreach (string name in new[] { "purchasePrice", "salePrice", "salePrice2", "salePrice3" }) body.Set(name, System.Math.Round(OperationNumber(payload[name], 0, 10000000, "Ürün fiyatı"), 2));
                    }
                    // Runs the product-save endpoint in-process as a fixed manager user named for
                    // the owner app. Its reply must have ok:true and a product id.
                    Ctx ctx = Ctx.Internal("POST", "/api/product/save", body);
                    ctx.TerminalUser = U.O("id", "patron-app", "displayName", "Patron uygulaması", "role", "Yönetici", "active", true);
                    HandleApi(ctx, "/api/product/save");
                    Belrevex.Core.JObj response = ctx.JsonValue as Belrevex.Core.JObj;
                    if (response == null || !response.Bool("ok")) throw new UserError("Ürün kaydı doğrulanamadı.");
                    result.Set("productId", response.Obj("product").Str("id"));
                    AddOperationAudit("Patron " + kind, "Patron uygulaması", U.O("commandId", id, "productId", result["productId"]));
                }
                result.Set("status", "applied").Set("message", "Şubede kaydedildi.");
            }
            catch (System.Exception ex) { DeferSave = false; State = Store.Load(); result.Set("message", ex is UserError ? ex.Message : ex.InnerException != null ? ex.InnerException.Message : ex.Message); }
            finally { DeferSave = false; }
            // Stores the result whether the command was applied, rejected or expired. Only the
            // last 2000 records are kept, so an id older than that would be applied again.
            Belrevex.Core.JArr history = State.ArrOrNew("patronCommandResults47"); history.Add(result); KeepLast(history, 2000); Save();
            return result;
        }
        /// <summary>
        /// Serves the local host process, which must send the shared HostSecret header. An empty
        /// secret refuses every request.
        /// </summary>
        private bool HandlePatronHost47(Ctx c, string path)
        {
            if (path != "/api/patron/host" && path != "/api/patron/execute") return false;
            if (HostSecret.Length == 0 || c.Header("X-Belrevex-Host") != HostSecret) throw new UserError("Yerel uygulama yetkisi gerekli.");
            if (path == "/api/patron/execute")
            {
                if (c.Method != "POST") throw new UserError("İşlem desteklenmiyor.");
                Belrevex.Core.JObj b = c.Obj();
                // A missing command becomes an empty object. It then fails the link or id checks
                // inside InvokePatronCommand47.
                c.SendJson(U.O("ok", true, "result", InvokePatronCommand47(b.Obj("command") ?? new Belrevex.Core.JObj(), b.Str("connectionId"))));
                return true;
            }
            if (c.Method == "POST")
            {
                // The host posts its own status here. It is kept only in memory and shown on the
                // settings screen.
                _patronStatus = c.ReadJson();
                c.SendJson(U.O("ok", true));
                return true;
            }
            var config = ReadPatronConfig47();
            if (config == null) { c.SendJson(U.O("ok", true, "enabled", false)); return true; }
            if (PatronPending52(config))
            {
                // A lookup failure is reported as disabled with the error text, but the reply
                // still has ok:true.
                try { config = ResolvePatronPending52(config); }
                catch (System.Exception ex) { c.SendJson(U.O("ok", true, "enabled", false, "error", ex.Message)); return true; }
                // Still pending after the lookup means the owner app has not approved it yet, so
                // no token or snapshot is sent.
                if (PatronPending52(config)) { c.SendJson(U.O("ok", true, "enabled", false, "pending", true)); return true; }
            }
            RequestLicenseStatus = null;
            Belrevex.Core.JObj licenseStatus = LicenseStatus();
            try { AssertApplicationLicense49("patron"); }
            catch (System.Exception ex) { c.SendJson(U.O("ok", true, "enabled", false, "error", ex.Message)); return true; }
            if (!licenseStatus.Bool("valid")) { c.SendJson(U.O("ok", true, "enabled", false, "error", "Patron bağlantısı için aktif şube lisansı gerekli.")); return true; }
            SyncLicenseSector();
            var snapshot = PatronSnapshot47(config);
            // The fingerprint hashes the five snapshot parts together. It stays the same while
            // their JSON stays the same and changes when any one of them changes.
            string fingerprint = HashText(Belrevex.Core.Json.Write(new Belrevex.Core.JArr(snapshot["products"], snapshot["days"], snapshot["permissions"], snapshot["businessName"], snapshot["sector"])));
            c.SendJson(U.O("ok", true, "enabled", true, "url", PatronServiceUrl, "token", config["token"], "branchId", config["branchId"], "connectionId", config["connectionId"], "machineId", config["machineId"], "snapshot", snapshot, "fingerprint", fingerprint));
            return true;
        }
        /// <summary>
        /// Manager-only endpoints for the link, refused on terminal tills. Every valid POST falls
        /// through and replies with the same state as a settings read.
        /// </summary>
        private bool HandlePatronApi47(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/patron/", System.StringComparison.Ordinal)) return false;
            if (c.TerminalCapture) throw new UserError("Patron internet bağlantısını ana kasadan yönetin.");
            AssertRole(c, "Yönetici");
            if (method == "POST")
            {
                Belrevex.Core.JObj body = c.Obj();
                if (path == "/api/patron/code")
                {
                    AssertApplicationLicense49("patron");
                    var current = ReadPatronConfig47();
                    if (current != null)
                    {
                        current = ResolvePatronPending52(current);
                        // A link that is still pending, including a rejected or expired one, may
                        // be replaced by a new pairing. A paired link must be removed first.
                        if (!PatronPending52(current)) throw new UserError("Bu kasa zaten eşleştirilmiş. Yeni eşleştirme için önce bağlantıyı kaldırın.");
                    }
                    string name = ReadRestaurantText(body["name"], 80, true), machineId = MachineCode();
                    Belrevex.Core.JObj response = InvokePatronService52("/pair/start", U.O("name", name, "machineId", machineId, "licenseCode", State.ObjOrNew("license").Str("code")), "");
                    // Each reply field must match an exact format before anything is written: a
                    // 64-character lowercase hex token, a four-group uppercase hex code and a
                    // 36-character branch id.
                    if (!response.Bool("ok") || !System.Text.RegularExpressions.Regex.IsMatch(response.Str("token"), @"\A[a-f0-9]{64}\z") || !System.Text.RegularExpressions.Regex.IsMatch(response.Str("code"), @"\A[A-F0-9]{4}(-[A-F0-9]{4}){3}\z") || !System.Text.RegularExpressions.Regex.IsMatch(response.Str("branchId"), @"\A[a-f0-9-]{36}\z")) throw new UserError("Patron hizmetinden geçerli şube kodu alınamadı.");
                    // A new connectionId is generated for each pairing. The chosen permissions are
                    // saved with the pending link.
                    WritePatronConfig47(U.O("connectionId", U.NewId(), "branchId", response["branchId"], "name", response["name"], "machineId", machineId, "token", response["token"], "pending", true, "pairState", "pending", "code", response["code"], "expiresAt", U.L(response["expiresAt"]), "permissions", U.O("products", body.Bool("products"), "stock", body.Bool("stock"), "reports", body.Bool("reports"))));
                    _patronStatus = null;
                }
                else if (path == "/api/patron/options")
                {
                    var config = ReadPatronConfig47(); if (config == null || PatronPending52(config)) throw new UserError("Önce şubeyi eşleştirin.");
                    config.Set("permissions", U.O("products", body.Bool("products"), "stock", body.Bool("stock"), "reports", body.Bool("reports")));
                    WritePatronConfig47(config);
                }
                else if (path == "/api/patron/disconnect")
                {
                    var config = ReadPatronConfig47();
                    // The service is told first. Its error replies come back as ok:false and the
                    // file is still deleted, but a connection failure throws and the file stays.
                    if (config != null) { if (PatronPending52(config)) InvokePatronService52("/pair/cancel", U.O("branchId", config["branchId"], "machineId", config["machineId"]), config.Str("token")); else InvokePatronService52("/branch/disconnect", new Belrevex.Core.JObj(), config.Str("token")); }
                    if (System.IO.File.Exists(PatronFile)) System.IO.File.Delete(PatronFile);
                    _patronStatus = null;
                }
                else throw new UserError("İşlem bulunamadı.");
            }
            else if (path != "/api/patron/settings") throw new UserError("İşlem bulunamadı.");
            var current2 = ReadPatronConfig47();
            string pairError = "";
            if (PatronPending52(current2))
            {
                try { current2 = ResolvePatronPending52(current2); }
                catch (System.Exception ex) { pairError = ex.Message; }
            }
            bool pending = PatronPending52(current2);
            string pairState = "";
            // A pending link without a pairState is treated as "pending".
            if (pending) pairState = current2.Has("pairState") ? current2.Str("pairState") : "pending";
            // A code past its local expiry is shown as expired even if the service was never
            // asked.
            if (pending && U.L(current2["expiresAt"]) <= System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() && pairState == "pending") pairState = "expired";
            // With no link, all three permissions default to on. This is only what the screen
            // shows; nothing is stored.
            c.SendJson(U.O("ok", true, "connected", current2 != null && !pending, "pending", pending, "pairState", pairState, "pairError", pairError, "pairCode", pending && pairState == "pending" ? current2["code"] : "", "expiresAt", pending ? current2["expiresAt"] : null, "branchName", current2 != null ? current2["name"] : Settings.Str("businessName"), "permissions", current2 != null ? current2["permissions"] : U.O("products", true, "stock", true, "reports", true), "status", _patronStatus));
            return true;
        }

        /// <summary>
        /// Lists free serial ports, upper-cased and without duplicates. The scale port is left out
        /// when the scale is enabled, and so is the port in OkcConfig.
        /// </summary>
        List<string> Pole86Ports()
        {
            var list = new List<string>();
            try { foreach (var p in System.IO.Ports.SerialPort.GetPortNames()) if (!list.Contains(p.ToUpperInvariant())) list.Add(p.ToUpperInvariant()); } catch { }
            var taken = new List<string>();
            try { if (Hardware.Bool("scaleEnabled")) taken.Add(Hardware.Str("scalePort").ToUpperInvariant()); } catch { }
            try { var ckc = OkcConfig(); if (ckc != null && !string.IsNullOrEmpty(ckc.ComPort)) taken.Add(ckc.ComPort.ToUpperInvariant()); } catch { }
            list.RemoveAll(x => taken.Contains(x));
            // Sorts by the number after the first three characters, so COM2 comes before COM10. A
            // name that does not parse sorts as 0.
            list.Sort((a, b) => { int x; int.TryParse(a.Substring(3), out x); int y; int.TryParse(b.Substring(3), out y); return x.CompareTo(y); });
            return list;
        }
        string Pole86Port(string istenen)
        {
            // An explicit port is used as given. Empty or "auto" picks the lowest-numbered free
            // port.
            if (!string.IsNullOrEmpty(istenen) && istenen != "auto") return istenen;
            var ports = Pole86Ports();
            if (ports.Count == 0) throw new UserError("Göstergenin bağlı olduğu COM portu bulunamadı. Göstergenin kablosunu takıp tekrar deneyin.");
            return ports[0];
        }
        bool HandlePole86(Ctx c, string path, string method)
        {
            if (path == "/api/pole86/ports" && method == "GET") { var a = new Belrevex.Core.JArr(); foreach (var p in Pole86Ports()) a.Add(p); c.SendJson(U.O("ok", true, "ports", a)); return true; }
            if (path != "/api/pole86/show" && path != "/api/pole86/test") return false;
            if (method != "POST") return false;
            var b = c.Obj();
            var body = Hardware;
            bool test = path == "/api/pole86/test";
            // Only the test endpoint may override protocol, port and baud from the request.
            // Display requests always use the saved hardware settings.
            string protocol = test && b.Str("protocol").Length > 0 ? b.Str("protocol") : body.Str("poleProtocol");
            string port = test && b.Str("port").Length > 0 ? b.Str("port") : body.Str("polePort");
            int baud = test && b.Has("baud") ? U.I(b["baud"]) : U.I(body["poleBaud"]);
            // Display requests are skipped quietly while the display is disabled. A test still
            // runs.
            if (!test && !body.Bool("poleEnabled")) { c.SendJson(U.O("ok", true, "skipped", true)); return true; }
            if (!U.In(protocol, "led8", "vfd20")) throw new UserError("Gösterge türünü seçin.");
            port = Pole86Port(port);
            // Accepts COM1 to COM99 in any case. The port is written upper-cased.
            if (!System.Text.RegularExpressions.Regex.IsMatch(port ?? "", @"^COM[1-9][0-9]?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new UserError("Göstergenin COM portunu seçin (ör. COM2).");
            // Any other baud rate, including 0 from a missing setting, falls back to 2400.
            if (baud != 2400 && baud != 4800 && baud != 9600 && baud != 19200) baud = 2400;
            byte[] data = test ? Pole86Test(protocol) : Pole86Bytes(protocol, b.Str("mode"), b.Num("value"), b.Str("line1"), b.Str("line2"));
            Pole86Write(port.ToUpperInvariant(), baud, data);
            c.SendJson(U.O("ok", true));
            return true;
        }
        /// <summary>
        /// Drops the sign and shows two decimals. If the digits don't fit, it rounds to a whole
        /// number: with width 8, 12345.67 stays "12345.67", but 1234567.89 becomes "1234568".
        /// </summary>
        static string Pole86Num(double v, int width)
        {
            string s = System.Math.Round(System.Math.Abs(v), 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (s.Replace(".", "").Length > width) s = System.Math.Round(System.Math.Abs(v)).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return s;
        }
        static string Pole86Ascii(string t, int width)
        {
            // Turkish letters become their plain Latin forms and the lira sign becomes "TL". Any
            // other character outside printable ASCII is removed before cutting to the width.
            var s = (t ?? "").Replace('ç', 'c').Replace('Ç', 'C').Replace('ğ', 'g').Replace('Ğ', 'G').Replace('ı', 'i').Replace('İ', 'I').Replace('ö', 'o').Replace('Ö', 'O').Replace('ş', 's').Replace('Ş', 'S').Replace('ü', 'u').Replace('Ü', 'U').Replace("₺", "TL");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[^\x20-\x7E]", "");
            if (s.Length > width) s = s.Substring(0, width);
            return s;
        }
        static void Pole86Add(System.Collections.Generic.List<byte> o, params byte[] b) { o.AddRange(b); }
        static void Pole86Add(System.Collections.Generic.List<byte> o, string s) { o.AddRange(System.Text.Encoding.ASCII.GetBytes(s)); }
        /// <summary>
        /// led8 sends ESC sequences, a mode character chosen from the mode name (0 when the name is
        /// unknown), the number and then CR. "temizle" sends "0" as the number. vfd20 sends a form
        /// feed, then each of two 20-character lines after its own ESC 'Q' selector.
        /// </summary>
        static byte[] Pole86Bytes(string protocol, string mode, double value, string line1, string line2)
        {
            var k = new System.Collections.Generic.List<byte>();
            if (protocol == "led8")
            {
                char itemMode = mode == "fiyat" ? '1' : mode == "toplam" ? '2' : mode == "odenen" ? '3' : mode == "paraustu" ? '4' : '0';
                Pole86Add(k, 27, (byte)'@'); Pole86Add(k, 27, (byte)'s', (byte)itemMode); Pole86Add(k, 27, (byte)'Q', (byte)'A');
                Pole86Add(k, mode == "temizle" ? "0" : Pole86Num(value, 8)); Pole86Add(k, 13);
            }
            else
            {
                Pole86Add(k, 12);
                Pole86Add(k, 27, (byte)'Q', (byte)'A'); Pole86Add(k, Pole86Ascii(line1, 20)); Pole86Add(k, 13);
                Pole86Add(k, 27, (byte)'Q', (byte)'B'); Pole86Add(k, Pole86Ascii(line2, 20)); Pole86Add(k, 13);
            }
            return k.ToArray();
        }
        static byte[] Pole86Test(string protocol)
        {
            // The led8 test shows 12345.67 in total mode, which fits the 8-digit width with its
            // decimals.
            if (protocol == "led8") return Pole86Bytes(protocol, "toplam", 12345.67, "", "");
            return Pole86Bytes(protocol, "", 0, "BelvaTor", "Musteri ekrani TEST");
        }
        static void Pole86Write(string port, int baud, byte[] data)
        {
            // The shared lock stops two requests from opening a port at the same time.
            lock (_pole86)
            {
                try
                {
                    using (var p = new System.IO.Ports.SerialPort(port, baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One))
                    {
                        // Uses 8 data bits, no parity and one stop bit, with a 1.5 second write
                        // timeout. The port is closed after each write.
                        p.WriteTimeout = 1500; p.Open(); p.Write(data, 0, data.Length); p.BaseStream.Flush();
                    }
                }
                catch (UnauthorizedAccessException) { throw new UserError(port + " başka bir program tarafından kullanılıyor."); }
                catch (System.IO.IOException) { throw new UserError(port + " açılamadı. Göstergenin takılı olduğunu ve COM portunu kontrol edin."); }
                catch (TimeoutException) { throw new UserError("Göstergeye yazılamadı (zaman aşımı)."); }
            }
        }

        // --- Gömülü barkod havuzu ---

        string PoolBundled43 { get { return System.IO.Path.Combine(AppDir, "native", "barkod_havuzu.tsv.gz"); } }
        string PoolDownloaded43 { get { return System.IO.Path.Combine(SysDir, "barkod_havuzu.tsv.gz"); } }

        /// <summary>
        /// Returns null until a background load finishes, and the first call starts that load. If
        /// neither file exists, the result stays null and a later call tries again.
        /// </summary>
        BarcodePool43 Pool43()
        {
            if (_pool43 == null && !_poolLoading43)
            {
                _poolLoading43 = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        string bundled = PoolBundled43, downloaded = PoolDownloaded43;
                        int v1 = System.IO.File.Exists(bundled) ? BarcodePool43.PeekVersion(bundled) : -1;
                        int v2 = System.IO.File.Exists(downloaded) ? BarcodePool43.PeekVersion(downloaded) : -1;
                        // The downloaded file wins only with a strictly higher version. With
                        // bundled 5 and downloaded 5 the bundled one loads; a missing file counts
                        // as -1.
                        string chosen = v2 > v1 ? downloaded : (v1 >= 0 ? bundled : null);
                        if (chosen != null) _pool43 = BarcodePool43.Load(chosen);
                    }
                    catch (System.Exception poolEx) { _poolStatus43 = "Barkod havuzu okunamadı: " + poolEx.Message; }
                    finally { _poolLoading43 = false; }
                });
            }
            return _pool43;
        }

        void PoolUpdatePump43()
        {
            // Runs at most once every 12 hours. The next check time is moved forward before the
            // setting is read, so a disabled lookup also waits the full interval.
            if (System.DateTime.UtcNow < _poolNextCheck43) return;
            _poolNextCheck43 = System.DateTime.UtcNow.AddHours(12);
            if (!SettingBool("barcodeLookup", true)) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The environment variable, when set, replaces the default manifest address.
                    var bildirim = Belrevex.Core.Json.Parse(PoolHttp43(System.Environment.GetEnvironmentVariable("BELREVEX_POOL_MANIFEST") ?? PoolManifestUrl43)) as Belrevex.Core.JObj;
                    if (bildirim == null) return;
                    var payload = System.Convert.FromBase64String(bildirim.Str("payload"));
                    byte[] sig = System.Convert.FromBase64String(bildirim.Str("signature"));
                    byte[] pub = System.Convert.FromBase64String(PoolPublicKey43);
                    // The signature must be 64 bytes and verify against the payload with the
                    // built-in Ed25519 public key. Only then is the payload read as the manifest.
                    if (sig.Length != 64 || !Belrevex.Core.Ed25519.Verify(pub, payload, sig)) { _poolStatus43 = "Havuz bildirimi imzası geçersiz."; return; }
                    var m = Belrevex.Core.Json.Parse(System.Text.Encoding.UTF8.GetString(payload)) as Belrevex.Core.JObj;
                    if (m == null || m.Str("product") != "BelvaTor-Havuz") return;
                    int version = U.I(m["version"]);
                    var cur = _pool43;
                    // The manifest version must beat the highest of the loaded, downloaded and
                    // bundled versions. A missing one counts as 0.
                    int local = System.Math.Max(cur != null ? cur.Version : 0, System.Math.Max(System.IO.File.Exists(PoolDownloaded43) ? BarcodePool43.PeekVersion(PoolDownloaded43) : 0, System.IO.File.Exists(PoolBundled43) ? BarcodePool43.PeekVersion(PoolBundled43) : 0));
                    if (version <= local) return;
                    string url = m.Str("url");
                    // The address prefix check is skipped only when the manifest address comes
                    // from the environment variable.
                    if (System.Environment.GetEnvironmentVariable("BELREVEX_POOL_MANIFEST") == null && !url.StartsWith(PoolAllowedPrefix43, System.StringComparison.Ordinal)) { _poolStatus43 = "Havuz adresi izinli değil."; return; }
                    byte[] data = PoolHttpBytes43(url);
                    string sha;
                    using (var sh = System.Security.Cryptography.SHA256.Create()) sha = System.BitConverter.ToString(sh.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    // The file must match both the SHA-256 and the byte size from the signed
                    // manifest.
                    if (sha != m.Str("sha256").ToLowerInvariant() || data.Length != U.I(m["size"])) { _poolStatus43 = "İndirilen havuz doğrulanamadı."; return; }
                    string tmp = PoolDownloaded43 + ".tmp";
                    System.IO.File.WriteAllBytes(tmp, data);
                    // The temporary file is loaded first, so a file that won't parse never
                    // replaces the current download.
                    var yeni = BarcodePool43.Load(tmp);
                    if (System.IO.File.Exists(PoolDownloaded43)) System.IO.File.Delete(PoolDownloaded43);
                    System.IO.File.Move(tmp, PoolDownloaded43);
                    _pool43 = yeni;
                    _poolStatus43 = "Barkod havuzu güncellendi: " + yeni.Count + " ürün.";
                }
                catch (System.Exception ex) { _poolStatus43 = "Havuz güncellemesi denenemedi: " + ex.Message; }
            });
        }

        static string PoolHttp43(string url)
        {
            return System.Text.Encoding.UTF8.GetString(PoolHttpBytes43(url));
        }

        static byte[] PoolHttpBytes43(string url)
        {
            var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // Allows 30 seconds to get the response and 60 seconds for each read or write.
            r.Timeout = 30000; r.ReadWriteTimeout = 60000; r.UserAgent = "BelvaTor (info@pos-vendor.example)";
            using (var resp = r.GetResponse())
            using (var st = resp.GetResponseStream())
            using (var ms = new System.IO.MemoryStream())
            {
                st.CopyTo(ms);
                // Rejects a download larger than 200 MiB (209,715,200 bytes).
                if (ms.Length > 209715200) throw new System.IO.IOException("Havuz dosyası çok büyük.");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Records a barcode and name entered at the till. Errors are swallowed so a sale never
        /// fails because of this.
        /// </summary>
        void PoolContribute43(string code, string name)
        {
            try
            {
                code = (code ?? "").Trim(); name = (name ?? "").Trim();
                // Codes must be 8 to 14 digits and names at least two characters. Anything else is
                // ignored.
                if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"\A\d{8,14}\z") || name.Length < 2) return;
                var list = State.Arr("poolContrib43");
                if (list == null) { list = new Belrevex.Core.JArr(); State.Set("poolContrib43", list); }
                // A known code only gets a new name and time when the name differs. Duplicates are
                // never added.
                foreach (var it in list.Objs()) if (it.Str("c") == code) { if (it.Str("n") != name) it.Set("n", name).Set("t", U.NowIso()); return; }
                // At 30,000 entries the oldest entry, at index 0, is dropped first.
                if (list.Count >= 30000) list.RemoveAt(0);
                list.Add(U.O("c", code, "n", name, "t", U.NowIso()));
            }
            catch { }
        }

        Belrevex.Core.JObj PoolInfo43()
        {
            // Calling this also starts the pool load when it isn't loaded yet.
            var p = Pool43(); var c = State.Arr("poolContrib43");
            return U.O("count", (long)(p != null ? p.Count : 0), "version", (long)(p != null ? p.Version : 0), "date", p != null ? p.Date : "",
                "loading", _poolLoading43, "status", _poolStatus43, "contributions", (long)(c != null ? c.Count : 0));
        }

        // --- Etiket basımı ---

        string LabelPrinter68()
        {
            string p = Settings.Str("labelPrinterName").Trim();
            if (p.Length == 0) throw new UserError("Etiket yazıcısı seçilmemiş. Yazıcı ve etiket › Raf / barkod etiketi › Etiket yazıcısı bölümünden seçin.");
            return p;
        }

        /// <summary>
        /// Prints PNG pages sent as base64, either to the receipt printer or, when target is
        /// "label", to the label printer.
        /// </summary>
        bool HandlePrint68(Ctx c, string path, string method)
        {
            if (path != "/api/print/image" || method != "POST") return false;
            var b = c.Obj();
            string target = b.Str("target") == "label" ? "label" : "receipt";
            string doc = b.Str("title");
            if (doc.Length == 0 || doc.Length > 120) doc = "BelvaTor";
            // Copies are clamped to 1–20, so a missing or zero value prints one copy.
            short copies = (short)System.Math.Max(1, System.Math.Min(20, U.I(b["copies"])));
            var rawPages = b.Arr("pages") ?? new Belrevex.Core.JArr();
            if (rawPages.Count == 0) throw new UserError("Yazdırılacak sayfa yok.");
            if (rawPages.Count > 600) throw new UserError("Tek seferde en fazla 600 etiket / sayfa yazdırılabilir.");
            // Label printing is refused on a till that sends its prints elsewhere.
            if (_printCapture37 != null && target == "label") throw new UserError("Etiketleri ana kasadan yazdırın.");

            long total = 0;
            var pages = new System.Collections.Generic.List<object[]>();
            foreach (var item in rawPages.Objs())
            {
                var dataUrl = item.Str("png");
                int comma = dataUrl.IndexOf(',');
                // A data-URL prefix is removed, so bare base64 is accepted as well.
                if (dataUrl.StartsWith("data:") && comma > 0) dataUrl = dataUrl.Substring(comma + 1);
                byte[] png;
                try { png = System.Convert.FromBase64String(dataUrl); }
                catch { throw new UserError("Baskı görüntüsü okunamadı."); }
                // Checks only the first two bytes of the PNG signature and a length of at least 8.
                if (png.Length < 8 || png[0] != 137 || png[1] != 80) throw new UserError("Baskı görüntüsü geçersiz.");
                total += png.Length;
                // The decoded total across all pages may not exceed 60 MiB (62,914,560 bytes).
                if (total > 62914560L) throw new UserError("Baskı çok büyük. Daha az etiket seçin.");
                float wMm = (float)item.Num("wMm");
                float hMm = (float)item.Num("hMm");
                // Width must be 10–320 mm and height 5–3000 mm.
                if (wMm < 10 || wMm > 320 || hMm < 5 || hMm > 3000) throw new UserError("Baskı ölçüsü geçersiz.");
                pages.Add(new object[] { png, wMm, hMm });
            }
            string printer = target == "label" ? LabelPrinter68() : SelectedPrinter();
            int paper = U.I(SettingText("paperWidth", "80"));
            // When CapturePrint37 returns true, nothing is printed locally and the reply names "ek
            // kasa" as the printer.
            if (CapturePrint37(printer, U.O("kind", "image68", "doc", doc, "copies", (long)copies, "paper", (long)paper,
                "pages", new Belrevex.Core.JArr(pages.Select(x => U.O("png", Convert.ToBase64String((byte[])x[0]), "wMm", (double)(float)x[1], "hMm", (double)(float)x[2])))))) { c.SendJson(U.O("ok", true, "printer", "ek kasa", "pages", (long)pages.Count)); return true; }
            OsPrintImage68(printer, pages, doc, copies, target == "receipt", paper);
            c.SendJson(U.O("ok", true, "printer", printer, "pages", (long)pages.Count));
            return true;
        }

        void OsPrintImage68(string printer, System.Collections.Generic.List<object[]> pages, string title, short copies, bool receipt, int paper)
        {
            // Sets the shared static printable width from settings right before each print. An
            // unset setting gives 0.
            BelrevexPrintArea47.PrintableMm = (float)U.D(SettingText("receiptPrintableMm", "0"));
            BelrevexImagePrinter68.Print(printer, pages.Select(x => new BelrevexImagePrinter68.Page { Png = (byte[])x[0], WMm = (float)x[1], HMm = (float)x[2] }).ToList(), title, copies, receipt, paper);
        }

        static string Tf(string format, params object[] args)
        {
            // Formats with the U.Tr culture, so number and date formats follow that culture
            // instead of the machine's.
            return string.Format(U.Tr, format, args);
        }
    }
}
