/*
 * Handles five jobs on the shared application state. It imports a reviewed supplier invoice: it
 * checks the header and every row, turns away an invoice already imported, matches or creates
 * products, raises their stock and records movements, receipts, supplier-code mappings and an
 * audit entry. It routes the /api/operations/ calls, including serial scale probing and parsing
 * through a scale reader type loaded by reflection. It lists, loads and removes sample packs:
 * before a pack is merged into the store, the whole state is written to a snapshot file, and
 * removing the pack rebuilds the state from that snapshot. It applies waiting scheduled price or
 * VAT changes, checking at most once every 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Belrevex.Core;

namespace Belrevex.Engine
{
    /// <summary>Uygulama durumu: ayarlar, Store, donanım, oturumlar ve mantık.</summary>
    public sealed partial class App : IDisposable
    {
        /// <summary>Genel fatura aktarımı. Faturadaki ürün satırları kaydedilir; stok bir kez artırılır.</summary>
        public JObj SaveInvoiceImport(JObj body, string userName)
        {
            // This call runs before any lookup of the operation collections, such as
            // invoiceImports and invoiceMappings.
            InitializeOperationsState();
            // The invoice number is trimmed and upper-cased, so the duplicate key built from it
            // later does not depend on letter case.
            string no = body.Str("invoiceNo").Trim().ToUpperInvariant();
            string date = body.Str("invoiceDate").Trim(), note = body.Str("invoiceNote").Trim();
            DateTime parsedDate;
            // The date must match yyyy-MM-dd exactly under the invariant culture, so a
            // single-digit month or day is rejected.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", U.Inv, DateTimeStyles.None, out parsedDate)) throw new UserError("Fatura tarihini seçin.");
            if (note.Length > 2000) throw new UserError("Fatura notu en fazla 2000 karakter olabilir.");
            string supplier = body.Str("supplierName").Trim(), taxId = body.Str("supplierTaxId").Trim();
            // All non-alphanumeric characters are removed and the rest is upper-cased, so
            // hyphenated and plain forms compare equal. An empty result turns off the uuid part of
            // the duplicate check.
            string uuid = Regex.Replace(body.Str("uuid"), "[^A-Za-z0-9]", "").ToUpperInvariant();
            string fileHash = body.Str("fileHash").ToLowerInvariant();
            if (no.Length < 3 || no.Length > 80) throw new UserError("Fatura numarasını kontrol edin.");
            if (supplier.Length < 2 || supplier.Length > 200) throw new UserError("Faturayı düzenleyen tedarikçinin adı zorunludur.");
            if (taxId.Length > 0 && !U.Match(taxId, @"^\d{10,11}$")) throw new UserError("Tedarikçi VKN/TCKN bilgisi 10 veya 11 rakam olmalıdır.");
            // The hash is lower-cased first, so upper-case hex is accepted. It must then be
            // exactly 64 hex characters, and it is one of the three duplicate keys.
            if (!U.Match(fileHash, "^[a-f0-9]{64}$")) throw new UserError("Dosya doğrulaması eksik; faturayı yeniden seçin.");
            string currency = body.Str("currency");
            if (!U.In(currency, new[] { "TRY", "TRL", "TL" })) throw new UserError("Dövizli fatura otomatik aktarılamaz. TL cinsinden fatura kullanın.");
            // Only a real JSON boolean true passes. A string "true" or a missing field is
            // rejected.
            if (!(body["reviewed"] is bool) || !(bool)body["reviewed"]) throw new UserError("Fatura satırlarını kontrol ettiğinizi onaylayın.");
            // Without a tax id, the supplier name stands in for it: it is upper-cased and non-word
            // characters and underscores are removed. For example "Ak Gida Ltd." becomes
            // "AKGIDALTD".
            string taxRoot = taxId.Length > 0 ? taxId : Regex.Replace(supplier.ToUpperInvariant(), @"[\W_]", "");
            // Example: number "FT-000015" with tax id 1234567890 gives "FT000015|1234567890". The
            // same invoice typed with different punctuation therefore collides.
            string invoiceKey = Regex.Replace(no, "[^A-Z0-9]", "") + "|" + taxRoot;
            // A match on any one of file hash, invoice key or uuid rejects the whole import. This
            // happens before the backup and before any stock is touched.
            foreach (JObj old in Arr("invoiceImports").Objs())
                if (old.Str("fileHash") == fileHash || old.Str("invoiceKey") == invoiceKey || (uuid.Length > 0 && old.Str("uuid") == uuid))
                    throw new UserError("Bu fatura daha önce aktarıldı: " + old.Str("invoiceNo") + ". Stok ikinci kez artırılmadı.");
            JArr rows = body.Arr("items") ?? new JArr();
            if (rows.Count < 1 || rows.Count > 500) throw new UserError("1 ile 500 arasında ürün satırı seçin.");
            // One reference id and one timestamp are shared by the invoice record, every stock
            // movement and every purchase receipt of this import, which links them together.
            string reference = U.NewId(), at = U.NowIso();
            int newProducts = 0, updatedRows = 0; JArr lines = new JArr();
            string[] allowedUnits = new[] { "Adet", "Kg", "Gram", "Metre", "Litre", "Paket", "Koli", "Kutu", "Set", "Takım", "m²", "m³" };
            // The backup is taken only after every header check and the duplicate check have
            // passed, just before the first row changes any state.
            BackupBeforeOperation("before_invoice");
            foreach (JObj input in rows.Objs())
            {
                // Quantity must fall between 0.001 and 1,000,000.
                double qty = OperationNumber(input["quantity"], 0.001, 1000000, "Miktar");
                // More than three decimals is rejected. For example 1.2345 rounds to 1.235, and
                // the difference of 0.0005 is larger than the tolerance.
                if (Math.Abs(qty - U.Round(qty, 3)) > 0.0000001) throw new UserError("Miktar en fazla üç ondalık basamak olabilir.");
                double price = OperationNumber(input["purchasePrice"], 0, 100000000, "Alış fiyatı");
                double vat = OperationNumber(input["vat"], 0, 100, "KDV oranı");
                string unit = input.Str("unit"); if (!U.In(unit, allowedUnits)) throw new UserError("Desteklenmeyen birim: " + unit + ". Birimi kontrol edin.");
                if (U.Eq(unit, "Adet") && qty != Math.Floor(qty)) throw new UserError("Adet miktarı tam sayı olmalıdır.");
                JObj p = null;
                // A row with a productId updates that existing product. A row without one creates
                // a new product card from the row's own fields.
                if (input.Str("productId").Length > 0)
                {
                    p = FindProduct(input.Str("productId"));
                    if (p == null) throw new UserError("Eşleştirilen ürün artık bulunamıyor. Faturayı yeniden kontrol edin.");
                    // The invoice unit and the product's stock unit must be equal, because the
                    // quantity is added to stock without conversion.
                    if (!U.Eq(p.Str("unit"), unit)) throw new UserError(p.Str("name") + ": Fatura birimi ile ürün birimi farklı. Miktarı ürünün stok birimine çevirin.");
                    updatedRows++;
                }
                else
                {
                    string name = input.Str("name").Trim(), barcode = input.Str("barcode").Trim(), category = input.Str("category").Trim();
                    if (name.Length < 2 || name.Length > 250) throw new UserError("Yeni ürünün adı 2–250 karakter olmalıdır.");
                    if (barcode.Length > 64 || U.Match(barcode, @"[\x00-\x1f]")) throw new UserError("Barkod geçersiz.");
                    // Every existing product is scanned, so a new card cannot reuse a barcode. An
                    // empty barcode skips this check.
                    if (barcode.Length > 0) foreach (JObj ex in Arr("products").Objs()) if (U.Eq(ex.Str("barcode"), barcode)) throw new UserError("Barkod zaten kayıtlı: " + barcode + ". Yeni kart yerine kayıtlı ürünü eşleştirin.");
                    if (category.Length > 80) throw new UserError("Kategori adı çok uzun.");
                    // A new product with no category is filed under a fixed default category.
                    if (category.Length == 0) category = "Faturadan Gelen";
                    double sale = OperationNumber(input["salePrice"], 0, 100000000, "Yeni ürün satış fiyatı");
                    // A new card starts at stock 0 and gets the quantity added below. isWeighed is
                    // true only for Kg and Gram. Purchase price keeps six decimals and sale price
                    // two.
                    p = U.O("id", U.NewId(), "barcode", barcode, "name", name, "category", category, "unit", unit, "isWeighed", U.In(unit, new[]{"Kg","Gram"}), "purchasePrice", U.Round(price, 6), "salePrice", U.Round(sale, 2), "salePrice2", 0.0, "salePrice3", 0.0, "vat", vat, "stock", 0.0, "criticalStock", 0.0, "shortcut", false, "color", "#2f80ed", "image", "", "plu", "", "expiryDate", "");
                    Arr("products").Add(p);
                    // The category is added to the categories list only if no existing entry
                    // compares equal to it.
                    bool hasCategory = false; foreach (object existingCategory in Arr("categories")) if (U.Eq(Json.ToStr(existingCategory), category)) hasCategory = true; if (!hasCategory) Arr("categories").Add(category);
                    newProducts++;
                }
                // Stock after the import is the current stock plus the quantity, rounded to three
                // decimals. For example 12.5 + 0.75 = 13.25.
                double after = U.Round(p.Num("stock") + qty, 3);
                if (U.Bad(after) || Math.Abs(after) > 1000000000) throw new UserError("Yeni stok miktarı sınır dışında.");
                p.Set("stock", after);
                // A new product always takes the invoice price. A matched product takes it only
                // when the body sets updatePurchasePrice.
                if (body.Bool("updatePurchasePrice") || input.Str("productId").Length == 0) p.Set("purchasePrice", U.Round(price, 6));
                string supplierCode = input.Str("sourceCode").Trim(); if (supplierCode.Length > 150) throw new UserError("Tedarikçi ürün kodu çok uzun.");
                if (supplierCode.Length > 0)
                {
                    // The mapping key joins taxRoot with the upper-cased supplier code. A code
                    // already mapped to a different product stops the import, and an unmapped code
                    // is stored for this product.
                    string mapKey = taxRoot + "|" + supplierCode.ToUpperInvariant(); JObj map = null;
                    foreach (JObj m0 in Arr("invoiceMappings").Objs()) if (m0.Str("key") == mapKey) { map = m0; break; }
                    if (map != null && !U.Eq(map.Str("productId"), p.Str("id"))) throw new UserError("Tedarikçi kodu başka ürüne eşleştirilmiş: " + supplierCode + ". Eşleştirmeyi kontrol edin.");
                    if (map == null) Arr("invoiceMappings").Add(U.O("key", mapKey, "productId", p["id"]));
                }
                // Each row writes one stock movement that carries the resulting stock and the
                // shared reference.
                Arr("stockMovements").Add(U.O("id", U.NewId(), "date", at, "productId", p["id"], "productName", p["name"], "quantity", qty, "type", "Fatura girişi", "reason", supplier + " / " + no, "reference", reference, "stockAfter", after));
                // The receipt is marked stockOnly and carries invoiceImportId equal to the shared
                // reference.
                Arr("purchaseReceipts").Add(U.O("id", U.NewId(), "date", at, "productId", p["id"], "productName", p["name"], "quantity", qty, "purchasePrice", U.Round(price, 6), "supplierId", "", "note", supplier + " / Fatura: " + no, "settlement", "stockOnly", "invoiceImportId", reference));
                lines.Add(U.O("productId", p["id"], "name", p["name"], "sourceCode", supplierCode, "quantity", qty, "unit", unit, "purchasePrice", U.Round(price, 6), "vat", vat));
            }
            // invoiceKey, uuid and fileHash are stored here so that later imports find this
            // invoice in the duplicate check. fileName keeps only its file-name part.
            JObj invoice = U.O("id", reference, "date", at, "invoiceNo", no, "invoiceDate", date, "invoiceNote", note, "invoiceKey", invoiceKey, "uuid", uuid, "fileHash", fileHash, "fileName", Path.GetFileName(body.Str("fileName")), "supplierName", supplier, "supplierTaxId", taxId, "currency", "TRY", "priceBasis", body.Str("priceBasis"), "items", lines, "newProducts", (long)newProducts, "updatedRows", (long)updatedRows, "userName", userName ?? "");
            Arr("invoiceImports").Add(invoice);
            Arr("auditLog").Add(U.O("id", U.NewId(), "date", at, "type", "Fatura aktarımı", "userName", userName ?? "", "details", U.O("reference", reference, "invoiceNo", no, "rows", (long)rows.Count, "newProducts", (long)newProducts)));
            return U.O("ok", true, "invoice", invoice, "newProducts", (long)newProducts, "updatedRows", (long)updatedRows, "rowCount", (long)rows.Count);
        }
        /// <summary>Terazi okuyucu türü BelvaTor.Scale.dll içinden yüklenir.</summary>
        private Type ScaleReaderType()
        {
            // The assembly is loaded from the native folder under AppDir. GetType is called with
            // throwOnError set, so a missing type throws instead of returning null.
            return Assembly.LoadFrom(Path.Combine(AppDir, "native", "BelvaTor.Scale.dll")).GetType("BelvaTor.Hardware.ScaleReader", true);
        }

        /// <summary>İşlem merkezi API'si. Yol /api/operations/ ile başlamıyorsa false döner.</summary>
        private bool HandleOperationsApi(Ctx c, string path, string method)
        {
            // Returning false lets the caller pass the request to other handlers.
            if (!path.StartsWith("/api/operations/", StringComparison.Ordinal)) return false;
            InitializeOperationsState();
            // Without a session user, the user name recorded by the operations below is empty.
            JObj user = SessionUser(c); string userName = user == null ? "" : user.Str("displayName");
            // The port list is the only GET route. Every other path has to be a POST.
            if (path == "/api/operations/ports" && method == "GET")
            {
                JArr ports = new JArr(); foreach (string p in SerialPort.GetPortNames()) ports.Add(p);
                c.SendJson(U.O("ok", true, "ports", ports), 200); return true;
            }
            if (method != "POST") throw new UserError("İşlem yöntemi geçersiz.");
            JObj body = c.Obj();
            if (path == "/api/operations/scale/probe")
            {
                string port = body.Str("port").Trim().ToUpperInvariant();
                int baud = U.I(body["baud"]), bits = U.I(body["bits"]);
                string parity = body.Str("parity"), stop = body.Str("stop"), u = body.Str("unit");
                var bauds = new[] { 1200,2400,4800,9600,19200,38400,57600,115200 };
                // Every setting is checked against a fixed list before the port is opened: COM
                // followed by a number, one of eight baud rates, 7 or 8 data bits, a known parity,
                // stop bits and unit.
                if (!U.Match(port, "^COM[1-9][0-9]*$") || Array.IndexOf(bauds, baud) < 0 || (bits != 7 && bits != 8) || !U.In(parity, new[]{"None","Even","Odd"}) || !U.In(stop, new[]{"One","Two"}) || !U.In(u, new[]{"Kg","Gram"})) throw new UserError("Terazi deneme ayarları geçersiz.");
                Type scaleType = ScaleReaderType();
                try {
                    // DefaultPattern is read as a public static field when one exists, otherwise
                    // as a static property.
                    string pattern = scaleType.GetField("DefaultPattern", BindingFlags.Static | BindingFlags.Public) != null ? (string)scaleType.GetField("DefaultPattern").GetValue(null) : (string)scaleType.GetProperty("DefaultPattern").GetValue(null, null);
                    // Reflection binds these arguments by position, so their order must match the
                    // parameter list of ReadSerial.
                    object reading = scaleType.GetMethod("ReadSerial").Invoke(null, new object[]{port,baud,parity,bits,stop,"",3200,500,pattern,u});
                    Type rt = reading.GetType();
                    // Value, Unit and Raw are read from the result by property name, so the
                    // reading type must expose all three.
                    c.SendJson(U.O("ok", true, "found", true, "data", U.O("value", rt.GetProperty("Value").GetValue(reading,null), "unit", rt.GetProperty("Unit").GetValue(reading,null), "raw", rt.GetProperty("Raw").GetValue(reading,null))), 200);
                } catch (Exception ex) {
                    while (ex.InnerException != null) ex = ex.InnerException;
                    // IOException (other than InvalidDataException), UnauthorizedAccessException
                    // and ArgumentException are flagged as fatal. A probe failure still answers
                    // 200 with ok true and found false.
                    bool fatal = ex is IOException && !(ex is System.IO.InvalidDataException) || ex is UnauthorizedAccessException || ex is ArgumentException;
                    c.SendJson(U.O("ok", true, "found", false, "fatal", fatal, "message", ex.Message), 200);
                }
                return true;
            }
            if (path == "/api/operations/invoice/import")
            {
                // Only the Yönetici role may import invoices.
                AssertRole(c, "Yönetici");
                c.SendJson(SaveInvoiceImport(body, userName), 200); return true;
            }
            // Each remaining route sets resp and breaks, and the response is sent once after the
            // switch.
            JObj resp;
            switch (path)
            {
                case "/api/operations/labels/save": resp = SaveLabelConfiguration(body); break;
                case "/api/operations/print-center/save": resp = SavePrintCenter85(c.ReadJson()); break;
                case "/api/operations/products/batch": resp = SaveProductBatch(body, userName); break;
                case "/api/operations/inventory/save": resp = SaveInventoryCount(body, userName); break;
                case "/api/operations/supplier/entry": resp = SaveSupplierEntry(body, userName); break;
                // The amount must lie between 0.01 and 100,000,000 before the cash entry is added.
                case "/api/operations/cash/entry": double amount = OperationNumber(body["amount"], 0.01, 100000000, "Tutar"); JObj entry = AddCashOperation(body.Str("type"), amount, body.Str("category"), body.Str("note"), userName, ""); resp = U.O("ok", true, "entry", entry); break;
                case "/api/operations/recipe/save": resp = SaveRecipeOperation(body, userName); break;
                case "/api/operations/order/save": resp = SavePurchaseOrder(body, userName); break;
                case "/api/operations/scale/parse":
                {
                    Type scaleType = ScaleReaderType();
                    // Parsing a sample uses the scale pattern and unit saved in the hardware
                    // settings, not values from the request.
                    object reading = scaleType.GetMethod("Parse").Invoke(null, new object[]{body.Str("raw").Trim(), Hardware.Str("scalePattern"), Hardware.Str("scaleUnit")});
                    Type rt = reading.GetType();
                    resp = U.O("ok", true, "data", U.O("value", rt.GetProperty("Value").GetValue(reading,null), "unit", rt.GetProperty("Unit").GetValue(reading,null), "raw", rt.GetProperty("Raw").GetValue(reading,null), "source", "Örnek yanıt"));
                    break;
                }
                // A path that starts with /api/operations/ but matches no route throws instead of
                // returning false, so no other handler sees it.
                default: throw new UserError("İşlem bulunamadı.");
            }
            c.SendJson(resp, 200);
            return true;
        }
        // ---------------- Örnek Veriler (F #03) ----------------

        private string OrnekKlasor { get { return Path.Combine(AppDir, "Örnek Veriler"); } }
        /// <summary>
        /// This snapshot of the state before a pack is loaded is both the base for the merge and
        /// the source for removing the pack later.
        /// </summary>
        private string OrnekOncesi { get { return Path.Combine(BkBefore, "ornek_oncesi.json"); } }
        /// <summary>
        /// A non-null result means a pack is currently loaded.
        /// </summary>
        private JObj OrnekDurum() { return Settings.Obj("ornek"); }
        private bool OrnekGercekSatisVar()
        {
            // True when any sale lacks the ornek flag, meaning sales were recorded on top of the
            // pack.
            return Arr("sales").Objs().Any(s => !s.Bool("ornek"));
        }
        /// <summary>
        /// Any sector value other than restaurant counts as market.
        /// </summary>
        private string OrnekSektor() { return U.Eq(Settings.Str("businessSector"), "restaurant") ? "restaurant" : "market"; }

        private JObj OrnekOku(string file)
        {
            // Path.GetFileName drops any directory part, so only files directly inside OrnekKlasor
            // can be read.
            string name = Path.GetFileName(file ?? "");
            if (name.Length == 0 || !name.EndsWith(".kayraornek", StringComparison.OrdinalIgnoreCase)) throw new UserError("Örnek veri dosyası seçin.");
            string full = Path.Combine(OrnekKlasor, name);
            if (!File.Exists(full)) throw new UserError("Örnek veri dosyası bulunamadı: " + name);
            // A leading byte-order mark is trimmed before parsing. Only a JSON object with the
            // expected format and a state object is accepted.
            JObj pack = Json.Parse(File.ReadAllText(full, Encoding.UTF8).TrimStart('\uFEFF')) as JObj;
            if (pack == null || pack.Str("format") != "belvator-ornek" || pack.Obj("state") == null) throw new UserError("Bu dosya bir BelvaTor örnek veri paketi değil.");
            return pack;
        }

        /// <summary>ISO biçimli tüm tarih damgalarını verilen süre kadar ileri kaydırır; ofset korunur.</summary>
        private static void OrnekTarihKaydir(object node, TimeSpan delta)
        {
            // Walks objects and arrays recursively and rewrites qualifying timestamp strings in
            // place.
            JObj obj = node as JObj;
            if (obj != null)
            {
                // The keys are copied to a list first because Set changes the object while it is
                // being iterated.
                foreach (string k in obj.Keys.ToList())
                {
                    object child = obj[k];
                    string s = child as string;
                    DateTimeOffset t;
                    // A string qualifies only if it has at least 19 characters, '-' at index 4 and
                    // 'T' at index 10, and parses. Plain yyyy-MM-dd dates are left alone. The
                    // output keeps the original offset but drops fractional seconds.
                    if (s != null && s.Length >= 19 && s[4] == '-' && s[10] == 'T' && DateTimeOffset.TryParse(s, U.Inv, DateTimeStyles.None, out t))
                        obj.Set(k, t.Add(delta).ToString("yyyy-MM-ddTHH:mm:sszzz", U.Inv));
                    else if (child is JObj || child is JArr)
                        OrnekTarihKaydir(child, delta);
                }
            }
            else
            {
                // Array elements are recursed one by one. A string placed directly in an array is
                // neither JObj nor JArr, so it is not shifted.
                JArr arr = node as JArr;
                if (arr != null)
                    foreach (object x in arr) OrnekTarihKaydir(x, delta);
            }
        }

        private bool HandleOrnek(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/ornek/", StringComparison.Ordinal)) return false;
            if (path == "/api/ornek/list")
            {
                JArr packs = new JArr();
                // Packs are sorted by name with Turkish, case-insensitive ordering. A pack that
                // fails OrnekOku is left out of the list without an error.
                if (Directory.Exists(OrnekKlasor))
                    foreach (string f in Directory.GetFiles(OrnekKlasor, "*.kayraornek").OrderBy(x => x, StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true)))
                    {
                        try
                        {
                            JObj p = OrnekOku(f);
                            packs.Add(U.O("file", Path.GetFileName(f), "title", p.Str("title"), "description", p.Str("description"), "businessName", p.Str("businessName"), "sector", p.Str("sector"), "counts", p.Obj("counts"), "fits", p.Str("sector") == OrnekSektor()));
                        }
                        catch { }
                    }
                JObj loaded = OrnekDurum();
                // canLoad needs both no loaded pack and no sales at all. realSales is reported
                // only while a pack is loaded.
                c.SendJson(U.O("ok", true, "packs", packs, "loaded", loaded, "sector", OrnekSektor(), "canLoad", loaded == null && Arr("sales").Count == 0, "realSales", loaded != null && OrnekGercekSatisVar()), 200);
                return true;
            }
            if (path == "/api/ornek/load" && method == "POST")
            {
                AssertRole(c, "Yönetici");
                if (OrnekDurum() != null) throw new UserError("Örnek veriler zaten yüklü. Başka bir örnek için önce yüklü olanı kaldırın.");
                if (Arr("sales").Count > 0) throw new UserError("Bu işletmede satış yapılmış. Gerçek kayıtlar silinmesin diye örnek veriler yalnız yeni (satış yapılmamış) bir işletmeye yüklenir.");
                JObj pack = OrnekOku(c.Obj().Str("file"));
                if (pack.Str("sector") != OrnekSektor()) throw new UserError(pack.Str("sector") == "restaurant" ? "Bu örnek restoran / kafe içindir; programınız market / mağaza düzeninde." : "Bu örnek market / mağaza içindir; programınız restoran düzeninde.");
                // The current state is saved and then written in full to the OrnekOncesi snapshot,
                // which is read back below as the merge base.
                Save();
                WriteFullJson(OrnekOncesi, false);
                // The pack's state is deep-copied, so shifting dates does not change the parsed
                // pack.
                JObj src = pack.Obj("state").DeepCopy();
                // Paket yüklendikten sonra bile "bugün" gibi görünsün: tarihler geçen süre kadar öne çekilir.
                DateTimeOffset created;
                TimeSpan shift = TimeSpan.Zero;
                if (DateTimeOffset.TryParse(pack.Str("createdAt"), U.Inv, DateTimeStyles.None, out created))
                {
                    // Only whole elapsed days count, floored and never negative. For example 10.7
                    // days gives a 10-day shift. A missing or unparsable createdAt leaves the
                    // shift at zero.
                    double elapsedDays = Math.Max(0, Math.Floor((DateTimeOffset.Now - created).TotalDays));
                    shift = TimeSpan.FromDays(elapsedDays);
                }
                if (shift > TimeSpan.Zero) OrnekTarihKaydir(src, shift);
                JObj dst = Json.Parse(File.ReadAllText(OrnekOncesi, Encoding.UTF8).TrimStart('\uFEFF')) as JObj;
                List<JObj> archive = new List<JObj>();
                JObj ka = dst.Obj("belrevexArsiv");
                // Entries under belrevexArsiv whose key has the form yyyy-MM are collected as
                // archive objects and removed from the main state. They are passed to ReplaceWith
                // separately.
                if (ka != null) { foreach (KeyValuePair<string, object> kv in ka) if (U.Match(kv.Key, @"^\d{4}-\d{2}$") && kv.Value is JObj) archive.Add((JObj)kv.Value); dst.Remove("belrevexArsiv"); }
                // For each key in OrnekKeys that the pack has, the pack's value replaces the
                // current one, except for restaurant, which is handled below.
                foreach (string k in OrnekKeys)
                    if (src.Has(k))
                    {
                        // Mevcut restoran nesnesinin diğer alanları korunur; yalnız bu alt parçalar örnekten alınır.
                        if (k == "restaurant" && dst.Obj("restaurant") != null)
                        {
                            JObj drest = dst.Obj("restaurant"), rr = src.Obj("restaurant");
                            foreach (string rk in new[] { "sections", "tables", "orders", "sequence" }) if (rr.Has(rk)) drest.Set(rk, rr[rk]);
                        }
                        else dst.Set(k, src[k]);
                    }
                JObj settings = dst.ObjOrNew("settings");
                // The pack's business name is used only when the current one is blank.
                if (pack.Str("businessName").Length > 0 && settings.Str("businessName").Trim().Length == 0) settings.Set("businessName", pack.Str("businessName"));
                // This marker in the settings is what OrnekDurum checks to know that a pack is
                // loaded.
                settings.Set("ornek", U.O("title", pack.Str("title"), "file", Path.GetFileName(c.Obj().Str("file")), "at", U.NowIso(), "businessName", pack.Str("businessName")));
                // If replacing the store fails, State is reloaded from the store and the error is
                // rethrown.
                try { Store.ReplaceWith(dst, archive); State = Store.Load(); if (MigrateState()) Save(); }
                catch { State = Store.Load(); throw; }
                JObj u = SessionUser(c);
                // Auditing is best effort, and any error here is swallowed after the load has
                // already succeeded.
                try { InitializeOperationsState(); AddOperationAudit("Örnek veriler yüklendi", u != null ? u.Str("displayName") : "", U.O("ornek", pack.Str("title"))); Save(); } catch { }
                c.SendJson(U.O("ok", true, "title", pack.Str("title")), 200);
                return true;
            }
            if (path == "/api/ornek/clear" && method == "POST")
            {
                AssertRole(c, "Yönetici");
                if (OrnekDurum() == null) throw new UserError("Yüklü örnek veri yok.");
                // Removal is refused once real sales exist, because rebuilding from the snapshot
                // would discard them.
                if (OrnekGercekSatisVar()) throw new UserError("Örnek verilerin üzerine gerçek satış yapılmış. Gerçek satışlar silinmesin diye örnek veriler kaldırılmadı. Gerekirse Yedekler klasöründeki “ornek_oncesi” yedeğinden geri yükleyebilirsiniz.");
                if (!File.Exists(OrnekOncesi)) throw new UserError("Örnek verilerden önceki yedek bulunamadı (Yedekler klasöründe ornek_oncesi.json).");
                JObj dst = Json.Parse(File.ReadAllText(OrnekOncesi, Encoding.UTF8).TrimStart('\uFEFF')) as JObj;
                if (dst == null || !(dst["products"] is JArr)) throw new UserError("Örnek verilerden önceki yedek okunamadı.");
                List<JObj> archive = new List<JObj>();
                JObj ka = dst.Obj("belrevexArsiv");
                if (ka != null) { foreach (KeyValuePair<string, object> kv in ka) if (U.Match(kv.Key, @"^\d{4}-\d{2}$") && kv.Value is JObj) archive.Add((JObj)kv.Value); dst.Remove("belrevexArsiv"); }
                // The current state is saved before the OrnekKorunan values are read from it.
                Save();
                // For each OrnekKorunan key, the current value is carried into the restored state.
                // The write-then-parse round trip makes an independent copy.
                foreach (string k in OrnekKorunan)
                    if (State.Has(k)) dst.Set(k, Json.Parse(Json.Write(State[k])));
                JObj curSettings = State.Obj("settings");
                // Güncel ayarlar korunur; yalnız işletme adı örnek öncesi haline döner ve örnek işareti kaldırılır.
                JObj dstSettings = dst.ObjOrNew("settings");
                // Every current setting except ornek and businessName overrides the snapshot. The
                // business name therefore returns to its value from before the pack.
                if (curSettings != null) foreach (KeyValuePair<string, object> kv in curSettings.ToList()) if (kv.Key != "ornek" && kv.Key != "businessName") dstSettings.Set(kv.Key, Json.Parse(Json.Write(kv.Value)));
                dstSettings.Remove("ornek");
                // A timestamped snapshot of the state as it is now is written before the store is
                // replaced.
                string rollbackBackup = Path.Combine(BkBefore, "ornek_kaldirma_oncesi_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", U.Inv) + ".json");
                WriteFullJson(rollbackBackup, false);
                try { Store.ReplaceWith(dst, archive); State = Store.Load(); if (MigrateState()) Save();    }
                catch { State = Store.Load(); throw; }
                JObj u = SessionUser(c);
                try { InitializeOperationsState(); AddOperationAudit("Örnek veriler kaldırıldı", u != null ? u.Str("displayName") : "", null); Save(); } catch { }
                // The snapshot is deleted only after the store has been replaced. A failed delete
                // is ignored.
                try { File.Delete(OrnekOncesi); } catch { }
                c.SendJson(U.O("ok", true), 200);
                return true;
            }
            // A sample-pack path with no matching route or method returns false.
            return false;
        }
        // ------- ERTELENMİŞ FİYAT/KDV DEĞİŞİKLİĞİ (F #07) -------

        private JArr Sched37() { return State.ArrOrNew("sched37"); }

        /// <summary>
        /// Rounds a price by mode: "1" to whole units, "0.5" and "0.25" to those steps, "x.90" to a
        /// .90 ending, and anything else to two decimals. For example 12.30 becomes 12.5 in "0.5"
        /// mode, 12.40 becomes 12.90 in "x.90" mode, and 12.95 becomes 13.90 in "x.90" mode.
        /// </summary>
        private static double Round37(double v, string mode)
        {
            if (mode == "1") return Math.Round(v, 0, MidpointRounding.AwayFromZero);
            if (mode == "0.5") return Math.Round(v * 2, 0, MidpointRounding.AwayFromZero) / 2;
            if (mode == "0.25") return Math.Round(v * 4, 0, MidpointRounding.AwayFromZero) / 4;
            if (mode == "x.90") { double f = Math.Floor(v); return (v - f <= 0.9) ? f + 0.9 : f + 1.9; }
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Hedef ürünler (sched37.js fHedef): kapsam ve KDV süzgeci.</summary>
        private IEnumerable<JObj> Sched37Targets(JObj s)
        {
            // An empty categories or productIds list means no filter on that field. When both are
            // set, a product must pass both.
            HashSet<string> cats = new HashSet<string>((s.Arr("categories") ?? new JArr()).Select(x => Json.ToStr(x)), StringComparer.Ordinal);
            HashSet<string> ids = new HashSet<string>((s.Arr("productIds") ?? new JArr()).Select(x => Json.ToStr(x)), StringComparer.Ordinal);
            foreach (JObj p in Arr("products").Objs())
            {
                if (p.Bool("passive")) continue;
                if (ids.Count > 0 && !ids.Contains(p.Str("id"))) continue;
                if (cats.Count > 0 && !cats.Contains(p.Str("category"))) continue;
                // A VAT change targets only products whose current rate is within 0.001 of
                // fromVat.
                if (s.Str("kind") == "vat" && Math.Abs(p.Num("vat") - s.Num("fromVat")) > 0.001) continue;
                yield return p;
            }
        }

        /// <summary>Bir değişikliği hedeflere uygula; değişen ürün sayısını döndürür.</summary>
        private int Sched37Apply(JObj s)
        {
            int changed = 0;
            string kind = s.Str("kind");
            // Targets are materialised before any product is changed.
            foreach (JObj p in Sched37Targets(s).ToList())
            {
                if (kind == "vat")
                {
                    double oldV = p.Num("vat"), newV = s.Num("toVat");
                    p.Set("vat", newV);
                    if (!s.Bool("keepPrice"))
                        foreach (string f in new[] { "salePrice", "salePrice2", "salePrice3" })
                        {
                            // A VAT-inclusive price is rescaled to the new rate and then rounded
                            // by mode. For example 118 at 18% moving to 20% gives 118 / 1.18 ×
                            // 1.20 = 120. Prices of zero are left unchanged.
                            if (p.Num(f) > 0) p.Set(f, Round37(p.Num(f) / (1 + oldV / 100) * (1 + newV / 100), s.Str("rounding")));
                        }
                    // A product counts as changed even when keepPrice leaves its prices as they
                    // were.
                    changed++;
                }
                else if (kind == "price")
                {
                    double pct = s.Num("percent");
                    JObj prices = s.Obj("prices");
                    // An explicit price for the product's id in the prices map takes priority over
                    // the percentage. A non-positive explicit price is ignored.
                    if (prices != null && prices.Has(p.Str("id")))
                    {
                        double np = prices.Num(p.Str("id"));
                        if (np > 0) { p.Set("salePrice", Math.Round(np, 2)); changed++; }
                    }
                    else if (Math.Abs(pct) >= 0.0001)
                    {
                        double sp = p.Num("salePrice");
                        // A percentage change is rounded by mode and never goes below 0.01. For
                        // example 100 at +10% becomes 110.
                        if (sp > 0) { p.Set("salePrice", Math.Max(0.01, Round37(sp * (1 + pct / 100), s.Str("rounding")))); changed++; }
                    }
                }
            }
            return changed;
        }

        /// <summary>Zamanı gelen değişiklikleri uygular (sched37.js kKur, sn 20'de bir).</summary>
        private void Sched37Pump()
        {
            // The check runs at most once every 20 seconds, as measured by _sched37Last.
            if ((DateTime.Now - _sched37Last).TotalSeconds < 20) return;
            _sched37Last = DateTime.Now;
            JArr list = State.Arr("sched37");
            if (list == null || list.Count == 0) return;
            // The current time is formatted to the minute. The ordinal comparison below works only
            // if "at" uses the same fixed-width layout, because string order then matches time
            // order.
            string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm", U.Inv);
            bool dirty = false;
            foreach (JObj s in list.Objs())
            {
                if (s.Str("status") != "waiting" || string.CompareOrdinal(s.Str("at"), now) > 0) continue;
                F31User = "Planlı değişiklik";
                int n = Sched37Apply(s);
                // Marking the change done stops it from being applied again, and the number of
                // changed products is recorded.
                s.Set("status", "done").Set("appliedAt", U.NowIso()).Set("changed", (long)n);
                try { InitializeOperationsState(); AddOperationAudit("Planlı fiyat/KDV değişikliği uygulandı", "BelvaTor", U.O("baslik", s.Str("title"), "urun", n)); } catch { }
                dirty = true;
            }
            // The state is saved once, and only if at least one change was applied.
            if (dirty) Save();
        }
    }
}
