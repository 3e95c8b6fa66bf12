/*
 * Issues new product barcodes and batches of color/size variant products, syncs a filtered menu of
 * priced products to a remote QR menu server, serves a local product image library, and provides
 * decimal helpers for money math. Barcode allocation reads and advances counters stored under
 * State "barcodeCounters45" and then persists them with Save. A QR sync has three steps:
 * QrWebPrepare builds the payload and its hash on the calling thread, QrWebStart runs QrWebRun on
 * a background thread, and QrWebIdle, polled by the host, collects the finished job and schedules
 * the next automatic sync. _qrwJob, _qrwLastHash, _qrwNext and _qrwLastResult are shared by the
 * HTTP handler, the idle poll and the worker thread.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using Belrevex.Core;

namespace Belrevex.Engine
{
    // ---------- Uygulama ----------
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Picks the next free code in either the "normal" in-store EAN-8 series or the "scale" PLU
        /// series, advances the matching counter and saves. Body "id" only excludes the product
        /// being edited from the duplicate check on a manual PLU. Example: with a PLU length of 5
        /// and a stored counter of 0, the scale search starts from 10000, so the first candidate is
        /// 10001.
        /// </summary>
        public JObj NewProductBarcode45(JObj body)
        {
            string kind = body.Str("kind");
            if (!U.In(kind, "normal", "scale")) throw new UserError("Normal veya terazi barkodu seçin.");
            // The PLU digit count comes from hardware settings and is 5 when that setting is
            // falsy; only scale requests are held to the 3–6 range.
            int pluLength = U.B(Hardware["weightedBarcodePluLength"]) ? U.I(Hardware["weightedBarcodePluLength"]) : 5;
            if (kind == "scale" && (pluLength < 3 || pluLength > 6)) throw new UserError("Terazi ayarlarında PLU hane sayısını 3–6 arasında seçin.");
            var others = Arr("products").Objs().Where(p => p.Str("id") != body.Str("id")).ToList();
            var usedCodes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var usedPlu = new HashSet<string>();
            // Every product reserves its barcode key and its PLU. PLUs are normalised through
            // int.Parse, so "00042" and "42" count as the same number, and a barcode that itself
            // looks like a PLU reserves that number too.
            foreach (var p in Arr("products").Objs())
            {
                if (U.B(p["barcode"])) usedCodes.Add(ProductBarcodeKey45(p.Str("barcode")));
                if (IsPlu(p.Str("plu"))) usedPlu.Add(int.Parse(p.Str("plu")).ToString());
                if (IsPlu(p.Str("barcode"))) usedPlu.Add(int.Parse(p.Str("barcode")).ToString());
            }
            var cnt = State.ObjOrNew("barcodeCounters45");
            string key = kind == "normal" ? "normal8" : "scale";
            // The counter stores the last number handed out, because the search loop increments
            // before it tests a candidate.
            long next = U.L(cnt[key]);
            // Normal codes carry six serial digits, so at most 999999. The scale maximum is
            // 10^pluLength − 1, for example 99999 for 5 digits.
            long max = kind == "normal" ? 999999 : (long)Math.Pow(10, pluLength) - 1;
            string prefix = ScalePrefix;
            string plu = "";
            string code;
            var manual = body.Str("plu").Trim();
            // A manual PLU is checked against the digit limit, zero-padded to the PLU length and
            // used as the barcode itself. For example, "42" with 5 digits becomes "00042".
            if (kind == "scale" && manual.Length > 0)
            {
                if (!IsPlu(manual) || int.Parse(manual) <= 0 || long.Parse(manual) > max) throw new UserError("PLU terazi hane sayısına sığan, sıfırdan büyük bir sayı olmalıdır.");
                plu = int.Parse(manual).ToString("D" + pluLength);
                code = plu;
                if (others.Any(o => (IsPlu(o.Str("plu")) && int.Parse(o.Str("plu")) == int.Parse(plu)) || ProductBarcodeKey45(o.Str("barcode")) == code)) throw new UserError("Bu PLU veya barkod başka bir ürüne kayıtlı.");
                // The counter only moves forward, so later automatic PLUs start above a manually
                // chosen one.
                next = Math.Max(next, long.Parse(plu));
            }
            else
            {
                // The search starts at the smallest number with the full digit count (10000 for 5
                // digits), so automatic PLUs carry no leading zeros.
                if (kind == "scale") next = Math.Max(next, (long)Math.Pow(10, pluLength - 1));
                while (true)
                {
                    next++;
                    if (next > max) throw new UserError("Bu barkod serisinde boş numara kalmadı. Terazi PLU hane sayısını veya ürün kodlarını kontrol edin.");
                    // "2" plus the six-digit serial gives seven digits, and AddEan8CheckDigit85
                    // appends the eighth. For example, serial 1 yields "2000001" followed by its
                    // check digit.
                    if (kind == "normal") code = AddEan8CheckDigit85("2" + next.ToString("D6"));
                    else { plu = next.ToString("D" + pluLength); code = plu; }
                    // A candidate is rejected if its barcode key is taken, if its PLU number is
                    // taken (scale), or if it begins with ScalePrefix (normal), which keeps
                    // in-store codes apart from the prefix used for weighed labels.
                    if (!usedCodes.Contains(ProductBarcodeKey45(code)) && !(kind == "scale" && usedPlu.Contains(int.Parse(plu).ToString("D0"))) && !(kind == "normal" && code.StartsWith(prefix, StringComparison.Ordinal))) break;
                }
            }
            // The counter is saved on the manual path as well. The response also carries the
            // weighted-barcode flag and the prefix for the client.
            cnt.Set(key, next); Save();
            return U.O("ok", true, "kind", kind, "barcode", code, "plu", plu, "pluLength", (long)pluLength, "weightedBarcodeEnabled", Hardware.Bool("weightedBarcodeEnabled"), "prefix", prefix);
        }

        /// <summary>
        /// Joins the non-empty parts with " - ". For example, ("Tee", "Red", "") becomes "Tee -
        /// Red".
        /// </summary>
        private static string VariantName95(string model, string color, string size)
        {
            return string.Join(" - ", new[] { model, color, size }.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        /// <summary>
        /// Accepts a JSON array, a single value or null. It trims each entry, drops blanks, rejects
        /// entries over 40 characters and removes U.Eq duplicates while keeping first-seen order.
        /// </summary>
        private static List<string> CleanVariantList(object list, string label)
        {
            var result = new List<string>();
            IEnumerable<object> values = list is JArr ? (IEnumerable<object>)(JArr)list : (list == null ? new object[0] : new[] { list });
            foreach (var item in values)
            {
                var v = Json.ToStr(item).Trim();
                if (v.Length == 0) continue;
                if (v.Length > 40) throw new UserError(label + " çok uzun: " + v);
                if (!result.Any(y => U.Eq(y, v))) result.Add(v);
            }
            return result;
        }

        /// <summary>
        /// Creates one product per color × size combination of a model, with automatic or manual
        /// barcodes and optional opening stock, then saves once. Combinations that already exist
        /// are skipped and reported; an error is raised only when nothing new could be created.
        /// </summary>
        public JObj NewProductVariants95(JObj b)
        {
            var model = b.Str("model").Trim();
            if (model.Length == 0 || model.Length > 120) throw new UserError("Model adı 1–120 karakter olmalıdır.");
            var sizes = CleanVariantList(b["sizes"], "Beden / numara");
            var colors = CleanVariantList(b["colors"], "Renk");
            if (sizes.Count == 0 && colors.Count == 0) throw new UserError("En az bir beden / numara veya renk girin.");
            // A single empty entry keeps the cross product non-empty when only one dimension is
            // given. For example, 3 sizes and no colors produce 3 variants with an empty color.
            if (sizes.Count == 0) sizes.Add("");
            if (colors.Count == 0) colors.Add("");
            // The cap is checked after padding: 20 colors × 15 sizes = 300 passes, while 301 is
            // rejected.
            if (sizes.Count * colors.Count > 300) throw new UserError("Bir seferde en çok 300 varyant oluşturulabilir.");
            var category = b.Str("category").Trim();
            if (category.Length > 80 || U.Eq(category, "Tümü")) throw new UserError("Kategori geçersiz.");
            string unit = U.B(b["unit"]) ? b.Str("unit").Trim() : "Adet";
            Func<string, bool> missing = k => b[k] == null || b.Str(k) == "";
            // A missing VAT defaults to 20. Sale price is required, and purchase price and
            // critical stock default to 0.
            double vat = OperationNumber(missing("vat") ? 20L : b["vat"], 0, 100, "KDV");
            double sale = OperationNumber(b["salePrice"], 0, 10000000, "Satış fiyatı");
            double buy = missing("purchasePrice") ? 0 : OperationNumber(b["purchasePrice"], 0, 10000000, "Alış fiyatı");
            double critical = missing("criticalStock") ? 0 : OperationNumber(b["criticalStock"], 0, 10000000, "Kritik stok");
            var used = new HashSet<string>();
            var codes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var p in Arr("products").Objs())
            {
                // The signature is model|color|size in lower case, built the same way for the new
                // rows below so the comparison ignores case. Products without a model are not
                // counted.
                if (U.B(p["model"])) used.Add((p.Str("model") + "|" + p.Str("variantColor") + "|" + p.Str("size")).ToLowerInvariant());
                if (U.B(p["barcode"])) codes.Add(ProductBarcodeKey45(p.Str("barcode")));
            }
            string prefix = ScalePrefix;
            InitializeOperationsState();
            var cnt = State.ObjOrNew("barcodeCounters45");
            // Uses the same "normal8" counter as NewProductBarcode45, so both draw from one
            // in-store series.
            long serial = U.L(cnt["normal8"]);
            var created = new JArr();
            var skipped = new List<object>();
            // Manual barcodes and stocks are keyed by "color|size", for example "Red|M", or "|M"
            // when no colors were given.
            var manualBarcodes = b.Obj("barcodes");
            var manualStocks = b.Obj("stocks");
            foreach (var color in colors) foreach (var size in sizes)
            {
                var signature = (model + "|" + color + "|" + size).ToLowerInvariant();
                var name = VariantName95(model, color, size);
                if (used.Contains(signature)) { skipped.Add(name); continue; }
                var colorKey = color + "|" + size;
                string barcode = "";
                if (manualBarcodes != null && manualBarcodes.Has(colorKey) && manualBarcodes.Str(colorKey).Trim().Length > 0)
                {
                    barcode = manualBarcodes.Str(colorKey).Trim();
                    // A manual barcode may be at most 64 characters and may contain no control
                    // characters. It must not match an existing product or an earlier variant in
                    // this batch.
                    if (barcode.Length > 64 || Regex.IsMatch(barcode, "[\\x00-\\x1f]")) throw new UserError("Barkod geçersiz: " + name);
                    if (codes.Contains(ProductBarcodeKey45(barcode))) throw new UserError("Bu barkod başka bir ürüne kayıtlı: " + barcode);
                }
                else
                {
                    // Follows the same series rule as NewProductBarcode45, but without the PLU
                    // check.
                    do { serial++; if (serial > 999999) throw new UserError("İşletme içi barkod serisinde boş numara kalmadı."); barcode = AddEan8CheckDigit85("2" + serial.ToString("D6")); }
                    while (codes.Contains(ProductBarcodeKey45(barcode)) || barcode.StartsWith(prefix, StringComparison.Ordinal));
                }
                // Reserving the code here stops later variants in the same batch from reusing it.
                codes.Add(ProductBarcodeKey45(barcode));
                double openingStock = 0;
                if (manualStocks != null && manualStocks.Has(colorKey) && manualStocks.Str(colorKey) != "")
                {
                    openingStock = OperationNumber(manualStocks[colorKey], 0, 10000000, "Stok: " + name);
                    // For the "Adet" unit the opening stock must be a whole number.
                    if (unit == "Adet" && openingStock != Math.Floor(openingStock)) throw new UserError("Adet ürününde stok tam sayı olmalıdır: " + name);
                }
                // The product is created with stock 0, and the opening stock is set afterwards so
                // that it is also recorded through AddStockMovement.
                var p = U.O("id", U.NewId(), "barcode", barcode, "name", name, "model", model, "variantColor", color, "size", size,
                    "category", category, "unit", unit, "isWeighed", false, "purchasePrice", U.Round(buy, 2), "salePrice", U.Round(sale, 2), "salePrice2", 0d, "salePrice3", 0d,
                    "vat", vat, "stock", 0d, "criticalStock", critical, "shortcut", false, "color", "#2f80ed", "image", "");
                Arr("products").Add(p);
                if (openingStock > 0)
                {
                    p.Set("stock", U.Round(openingStock, 3));
                    AddStockMovement(p.Str("id"), p.Num("stock"), "Açılış", "Varyantlı ürün oluşturma");
                }
                used.Add(signature); created.Add(p);
            }
            // An empty result means every requested combination was already recorded.
            if (created.Count == 0) throw new UserError("Bu varyantların hepsi zaten kayıtlı.");
            // The counter is written once after the loop and covers every automatic code issued in
            // the batch.
            cnt.Set("normal8", serial);
            // A new, non-empty category is appended to the category list if no U.Eq match exists
            // there.
            if (category.Length > 0 && !Arr("categories").Any(x => U.Eq(Json.ToStr(x), category))) Arr("categories").Add(category);
            Save();
            return U.O("ok", true, "created", created, "skipped", new JArr(skipped));
        }

        /// <summary>
        /// On first access, creates the qrWeb settings object with defaults (no key, all
        /// categories, automatic sync on) and stores it in State.
        /// </summary>
        private JObj QrWeb
        {
            get
            {
                var w = State.Obj("qrWeb");
                if (w == null) { w = U.O("server", "", "key", "", "categories", new JArr(), "allCategories", true, "auto", true); State.Set("qrWeb", w); }
                return w;
            }
        }

        private string QrWebServer()
        {
            var s = QrWeb.Str("server").Trim();
            if (s.Length == 0)
            {
                var lic = _licClient as BelrevexLicense65;
                if (lic != null && lic.LastUrl.Length > 0 && !lic.LastUrl.Contains("chatgpt.site"))
                {
                    try { var u = new Uri(lic.LastUrl); s = u.GetLeftPart(UriPartial.Authority); } catch { }
                }
                if (s.Length == 0)
                {
                    foreach (var c in lic != null ? lic.Urls() : new List<string>())
                        if (!c.Contains("chatgpt.site")) { try { s = new Uri(c).GetLeftPart(UriPartial.Authority); break; } catch { } }
                }
                if (s.Length == 0) s = "https://lisans.pos-vendor.example"; // son güvenli adres
            }
            if (!s.Contains("://")) s = "https://" + s;
            Uri u0;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u0)) throw new UserError("QR menü sunucu adresi geçersiz.");
            bool local = u0.Host == "127.0.0.1" || u0.Host == "localhost";
            if (u0.Scheme != "https" && !(local && u0.Scheme == "http")) throw new UserError("QR menü sunucu adresi https ile başlamalıdır.");
            return u0.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// POSTs JSON to "/api/qr/" + path with the key as a bearer token and returns the parsed
        /// body when its "ok" is true. Otherwise it throws the server's "error" text or a generic
        /// message. When TestQrWebTransport is set, it replaces the whole HTTP exchange.
        /// </summary>
        private JObj QrWebCall(string path, string key, JObj body, int timeoutMs = 20000)
        {
            var url = QrWebServer() + "/api/qr/" + path;
            var payload = Json.Write(body ?? new JObj());
            string respText;
            if (TestQrWebTransport != null) respText = TestQrWebTransport(url, key, payload);
            else
            {
                // Adds TLS 1.2 to the protocols already enabled, leaving the others in place.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are not followed, so a redirect response goes to the JSON parse as it
                // is.
                req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.AllowAutoRedirect = false;
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.Headers["Authorization"] = "Bearer " + key;
                // The machine code header is best effort; a failure only omits it.
                try { req.Headers["X-Belrevex-Machine"] = MachineCode(); } catch { }
                var data = Encoding.UTF8.GetBytes(payload);
                req.ContentLength = data.Length;
                try
                {
                    using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) respText = r.ReadToEnd();
                }
                catch (WebException ex)
                {
                    // An HTTP error status that carries a body is read like a success, so the
                    // server's own error message reaches the user. Only failures with no response
                    // count as "unreachable".
                    var resp = ex.Response as HttpWebResponse;
                    if (resp == null) throw new UserError("QR menü sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.");
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) respText = r.ReadToEnd();
                }
            }
            JObj doc;
            try { doc = Json.ParseObj(respText); }
            catch { throw new UserError("QR menü sunucusundan anlaşılmayan yanıt geldi. Sunucu adresini kontrol edin."); }
            if (!doc.Bool("ok")) throw new UserError(doc.Str("error").Length > 0 ? doc.Str("error") : "QR menü işlemi tamamlanamadı.");
            return doc;
        }

        /// <summary>
        /// Returns the first 16 bytes of SHA-256 as 32 lowercase hex characters. It serves both as
        /// the image key and as the payload fingerprint.
        /// </summary>
        private static string QrHash(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b), 0, 16).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Builds the menu payload and fills images with hash → bytes pairs. It includes only
        /// products in the chosen categories (or all), with a non-blank name and a positive price,
        /// and gives a blank category a fallback name.
        /// </summary>
        private JObj QrWebPayload(Dictionary<string, byte[]> images)
        {
            var w = QrWeb;
            bool all = w.Bool("allCategories");
            var chosen = new HashSet<string>((w.Arr("categories") ?? new JArr()).Select(x => Json.ToStr(x)), StringComparer.OrdinalIgnoreCase);
            var order = Arr("categories").Select(x => Json.ToStr(x)).Where(x => x.Length > 0 && x != "Tümü").ToList();
            var products = new JArr();
            var cats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Arr("products").Objs())
            {
                var cat = p.Str("category").Trim();
                if (cat.Length == 0) cat = "Diğer";
                if (!all && !chosen.Contains(cat)) continue;
                if (p.Str("name").Trim().Length == 0 || p.Num("salePrice") <= 0) continue;
                string hash = "";
                // Group 2 of QrImgRe is decoded as base64. Images over 600 KB, or ones that fail
                // to decode, are sent without an image (empty hash).
                var m = QrImgRe.Match(p.Str("image"));
                if (m.Success)
                {
                    try
                    {
                        var bytes = Convert.FromBase64String(m.Groups[2].Value);
                        if (bytes.Length <= 600 * 1024) { hash = QrHash(bytes); images[hash] = bytes; }
                    }
                    catch { }
                }
                products.Add(U.O("id", p.Str("id"), "name", p.Str("name").Trim(), "category", cat, "price", Math.Round(p.Num("salePrice"), 2), "imageHash", hash));
                cats.Add(cat);
            }
            // The 500 limit is checked after filtering, so narrowing the chosen categories can
            // bring a menu under it.
            if (products.Count > 500) throw new UserError("QR menüye en fazla 500 ürün gönderilebilir. Kategori seçimini daraltın.");
            var catsOut = new JArr();
            // Categories follow the local category list order first, then any remaining ones in
            // set order, all compared case-insensitively.
            foreach (var c in order.Where(cats.Contains)) catsOut.Add(c);
            foreach (var c in cats) { if (!order.Contains(c, StringComparer.OrdinalIgnoreCase)) catsOut.Add(c); }
            return U.O("businessName", Settings.Str("businessName"), "categories", catsOut, "products", products);
        }

        // --- SiparisAkisi-1200: QR ayarları, eşitleme ve kasa ipleri ---

        private QrJob QrWebPrepare(bool manual)
        {
            // Returns null for an automatic run whose payload hash matches the last successful
            // sync. A manual run always gets a job. The key, a non-empty product list and the
            // server address are checked before returning.
            var key = QrWeb.Str("key");
            if (key.Length == 0) throw new UserError("Önce QR menü bağlantı kodunu girin.");
            var images = new Dictionary<string, byte[]>();
            var payload = QrWebPayload(images);
            if (((JArr)payload["products"]).Count == 0) throw new UserError("Gönderilecek ürün yok. Fiyatı girilmiş ürünü olan kategori seçin.");
            // Images are part of the fingerprint only through their imageHash fields, so a changed
            // image still changes the hash.
            var hash = QrHash(Encoding.UTF8.GetBytes(Json.Write(payload)));
            if (!manual && hash == _qrwLastHash) return null;
            // The call is made only so a bad address throws here, on the caller's thread.
            QrWebServer(); // adres geçerliliğini hemen doğrula
            // Ağ çağrıları arka iş parçacığında yapılır (arayüz asla donmaz)
            return new QrJob { Key = key, Hash = hash, Body = payload, Images = images, Manual = manual };
        }

        /// <summary>
        /// First sends a dry run to learn which image hashes the server lacks, then uploads those
        /// one by one, counting failures instead of aborting, then sends the real sync with a 60 s
        /// timeout. Any exception ends up in job.Error, and Done is set in finally so QrWebIdle can
        /// collect the job.
        /// </summary>
        private void QrWebRun(QrJob job)
        {
            try
            {
                // A shallow copy keeps the dryRun flag out of job.Body, which the final sync
                // sends.
                var dry = job.Body.ShallowCopy(); dry.Set("dryRun", true);
                var raw = QrWebCall("sync", job.Key, dry);
                var missing = raw.Arr("missingImages") ?? new JArr();
                int imgs = 0, fails = 0;
                foreach (var h in missing)
                {
                    byte[] bytes;
                    // Hashes the server requests that are not in this job's image set are skipped.
                    if (!job.Images.TryGetValue(Json.ToStr(h), out bytes)) continue;
                    try { QrWebCall("image", job.Key, U.O("hash", Json.ToStr(h), "data", Convert.ToBase64String(bytes))); imgs++; } catch { fails++; }
                }
                var r = QrWebCall("sync", job.Key, job.Body, 60000);
                job.Result = U.O("added", r["added"], "updated", r["updated"], "removed", r["removed"], "images", (long)imgs, "failedImages", (long)fails, "menuUrl", r.Str("menuUrl"), "at", U.NowIso());
            }
            catch (Exception ex) { job.Error = ex.Message; }
            finally { job.Done = true; }
        }

        /// <summary>
        /// _qrwJob is set before the thread starts, so the idle poll and the send handler see the
        /// job as busy at once. The background flag means the thread does not keep the process
        /// alive.
        /// </summary>
        private void QrWebStart(QrJob job)
        {
            _qrwJob = job;
            var th = new Thread(() => QrWebRun(job)) { IsBackground = true, Name = "qrweb" };
            th.Start();
        }

        /// <summary>
        /// First collects a finished job. On success it records the hash, the result, lastSync and
        /// menuUrl. On failure it sets lastError, and a manual run also gets the error as its
        /// visible result. Then, once no job is running and the two-minute timer has passed, it
        /// starts an automatic sync if a key is set, auto is on and the sector is restaurant.
        /// </summary>
        private void QrWebIdle()
        {
            var done = _qrwJob;
            if (done != null && done.Done)
            {
                _qrwJob = null;
                var w = QrWeb;
                if (done.Error.Length == 0) { _qrwLastHash = done.Hash; _qrwLastResult = done.Result; w.Set("lastSync", done.Result.Str("at")).Set("lastError", "").Set("menuUrl", done.Result.Str("menuUrl")); }
                else { w.Set("lastError", done.Error); if (done.Manual) _qrwLastResult = U.O("error", done.Error); }
                Save();
            }
            // The timer moves forward before the checks, so a skipped or failed attempt waits a
            // full interval.
            if (_qrwJob != null || DateTime.UtcNow < _qrwNext) return;
            _qrwNext = DateTime.UtcNow.AddMinutes(2); // gözetim aralığı
            try
            {
                // State.Obj is read instead of QrWeb, so the idle poll does not create the
                // settings object.
                var w = State.Obj("qrWeb");
                if (w == null || w.Str("key").Length == 0 || !w.Bool("auto") || !IsRestaurantSector66()) return;
                var job = QrWebPrepare(false);
                if (job != null) QrWebStart(job);
            }
            catch (Exception ex) { QrWeb.Set("lastError", ex.Message); }
        }

        /// <summary>
        /// Turns AssertRestaurant's exception into false.
        /// </summary>
        private bool IsRestaurantSector66() { try { AssertRestaurant(); return true; } catch { return false; } }

        /// <summary>
        /// Builds a UI snapshot. A failing server resolution shows as an empty server, each
        /// category reports how many of its products have a positive price, and keys longer than 8
        /// characters show only their first 8 characters plus an ellipsis.
        /// </summary>
        private JObj QrWebState()
        {
            var w = QrWeb;
            string server = "";
            try { server = QrWebServer(); } catch { }
            var cats = new JArr();
            foreach (var c in Arr("categories").Select(x => Json.ToStr(x)).Where(x => x.Length > 0 && x != "Tümü"))
                cats.Add(U.O("name", c, "count", (long)Arr("products").Objs().Count(p => U.Eq(p.Str("category"), c) && p.Num("salePrice") > 0)));
            var key = w.Str("key");
            return U.O("connected", key.Length > 0, "keyHint", key.Length > 8 ? key.Substring(0, 8) + "…" : key, "server", server,
                "customServer", w.Str("server"), "name", w.Str("name"), "menuUrl", w.Str("menuUrl"), "expiresAt", w["expiresAt"],
                "categories", cats, "selected", w.Arr("categories") ?? new JArr(), "allCategories", w.Bool("allCategories"),
                "auto", w.Bool("auto"), "lastSync", w.Str("lastSync"), "lastError", w.Str("lastError"), "sending", _qrwJob != null, "result", _qrwLastResult);
        }

        private bool HandleQrWeb66(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/qrweb/", StringComparison.Ordinal)) return false;
            AssertRestaurant();
            AssertRole(c, "Yönetici");
            var b = method == "POST" ? c.Obj() : new JObj();
            var w = QrWeb;
            switch (path)
            {
                case "/api/qrweb/connect":
                {
                    // The key is upper-cased before the check, so pasted lowercase hex is
                    // accepted: "KQR-" plus 24 hex characters, 28 characters in total.
                    var key = b.Str("key").Trim().ToUpperInvariant();
                    if (!Regex.IsMatch(key, "^KQR-[0-9A-F]{24}$")) throw new UserError("Bağlantı kodu KQR- ile başlar ve 28 karakterdir. QR menü panelindeki “BelvaTor bağlantısı” bölümünden kopyalayın.");
                    var prevServer = w.Str("server");
                    // The custom server is set first so the info call goes to it, and the previous
                    // value is restored if that call throws.
                    w.Set("server", b.Str("server").Trim()); // özel adres isteği; sıra: önce doğrula, sonra kaydet
                    JObj info;
                    try { info = QrWebCall("info", key, new JObj()); }
                    catch { w.Set("server", prevServer); throw; }
                    w.Set("key", key).Set("name", info.Str("name")).Set("menuUrl", info.Str("menuUrl")).Set("expiresAt", info["expiresAt"]).Set("lastError", "");
                    // Clearing the hash forces the next automatic sync even if the menu is
                    // unchanged, and the 5-second timer makes that sync come soon.
                    _qrwLastHash = ""; _qrwNext = DateTime.UtcNow.AddSeconds(5); Save(); break;
                }
                case "/api/qrweb/options":
                {
                    var cats = new JArr();
                    // Keeps up to 200 non-empty, trimmed category names.
                    foreach (var o in b.Arr("categories") ?? new JArr()) { var n = Json.ToStr(o).Trim(); if (n.Length > 0 && cats.Count < 200) cats.Add(n); }
                    w.Set("categories", cats).Set("allCategories", b.Bool("allCategories")).Set("auto", b.Bool("auto"));
                    _qrwLastHash = ""; Save(); break;
                }
                case "/api/qrweb/send":
                {
                    // Only one job runs at a time. Errors from QrWebPrepare(true) propagate to the
                    // caller before any thread starts.
                    if (_qrwJob != null) throw new UserError("Menü şu anda gönderiliyor, birkaç saniye sonra tekrar deneyin.");
                    _qrwLastResult = null;
                    QrWebStart(QrWebPrepare(true));
                    break;
                }
                case "/api/qrweb/disconnect":
                    // Disconnecting clears the key and sync details but keeps the custom server,
                    // category choices and the auto flag.
                    w.Set("key", "").Set("name", "").Set("menuUrl", "").Set("lastSync", "").Set("lastError", "");
                    _qrwLastHash = ""; Save(); break;
                case "/api/qrweb/state": break;
                default: return false;
            }
            c.SendJson(U.O("ok", true, "state", QrWebState()), 200);
            return true;
        }
/// <summary>
/// The image library is the "Ürün Resimleri" folder under AppDir, with one subfolder per category.
/// </summary>
private string ResimKlasor86 { get { return Path.Combine(AppDir, "Ürün Resimleri"); } }
        /// <summary>
        /// Has two GET endpoints. The list endpoint returns each subfolder and its supported image
        /// files, both sorted with tr-TR culture ignoring case, and omits folders without images.
        /// The img endpoint returns one file chosen by folder and file name.
        /// </summary>
        private bool HandleResim86(Ctx c, string path, string method)
        {
            if (path == "/api/resim86/list" && method == "GET")
            {
                var kat = new JArr();
                var klasor = ResimKlasor86;
                if (Directory.Exists(klasor))
                {
                    foreach (var d in Directory.GetDirectories(klasor).OrderBy(x => x, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)))
                    {
                        var files = new JArr();
                        foreach (var f in Directory.GetFiles(d).Where(x => ResimUzanti86.Contains(Path.GetExtension(x).ToLowerInvariant())).OrderBy(x => x, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)))
                            files.Add(Path.GetFileName(f));
                        if (files.Count > 0) kat.Add(U.O("ad", Path.GetFileName(d), "dosyalar", files));
                    }
                }
                c.SendJson(U.O("ok", true, "kategoriler", kat, "klasor", klasor), 200);
                return true;
            }
            if (path == "/api/resim86/img" && method == "GET")
            {
                var kat = c.Q("k") ?? "";
                var dosya = c.Q("f") ?? "";
                // Empty names, names with characters invalid in file names (which include
                // directory separators), and names containing ".." are answered with 404.
                if (kat.Length == 0 || dosya.Length == 0 || kat.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || dosya.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || kat.Contains("..") || dosya.Contains("..")) { c.SendJson(U.O("ok", false, "error", "Resim bulunamadı."), 404); return true; }
                var ext = Path.GetExtension(dosya).ToLowerInvariant();
                var yol = Path.Combine(ResimKlasor86, kat, dosya);
                if (!ResimUzanti86.Contains(ext) || !File.Exists(yol)) { c.SendJson(U.O("ok", false, "error", "Resim bulunamadı."), 404); return true; }
                // The MIME type follows the extension; any other allowed extension is sent as
                // JPEG.
                var mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";
                c.AddHeader("Cache-Control", "max-age=86400");
                c.SendBytes(File.ReadAllBytes(yol), mime, 200);
                return true;
            }
            return false;
        }
        // --- SiparisAkisi-2800: hassas para/adisyon matemigi decimal yolu ---
        private static decimal Dec(object v)
        {
            // Converts a JSON value to decimal: null or blank gives 0, long converts exactly, a
            // double flagged by U.Bad gives 0, bool gives 1 or 0, and strings are parsed with
            // invariant culture, exponents allowed. Anything else throws UserError.
            if (v == null) return 0m;
            if (v is long) return (long)v;
            if (v is double) { double d = (double)v; return U.Bad(d) ? 0m : (decimal)d; }
            if (v is bool) return ((bool)v ? 1m : 0m);
            string s = Json.ToStr(v).Trim();
            decimal r;
            if (s.Length == 0) return 0m;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Float, U.Inv, out r)) return r;
            throw new UserError("Sayı geçersiz: " + s);
        }
        private static double Dbl(decimal d) { return (double)d; }
        /// <summary>
        /// Example: RD(2.345m, 2) gives 2.34, because the midpoint goes to the even digit.
        /// </summary>
        private static decimal RD(decimal v, int d) { return Math.Round(v, d); } // banker (çift hassasiyetle aynı)
        /// <summary>
        /// Example: RDA(2.345m, 2) gives 2.35, and RDA(-2.345m, 2) gives -2.35.
        /// </summary>
        private static decimal RDA(decimal v, int d) { return Math.Round(v, d, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// The restaurant object, and its "orders" array through ROrders, are created in State on
        /// first access.
        /// </summary>
        public JObj Restaurant { get { return State.ObjOrNew("restaurant"); } }
        private JArr ROrders { get { return Restaurant.ArrOrNew("orders"); } }
    }
}
