/*
 * Serves the web interface and the self-service kiosk. SendWebResource answers every non-API path
 * with a file from the web folder, typed by WebResources (content type → extensions).
 * HandleExtras62 serves files from the extra folders beside the program (ExtraRoots62), typed by
 * ExtraMime62. HandleF26Kiosk runs before the session check: the kiosk page proves itself with
 * the kiosk token and can only look products up and leave its basket as a numbered held sale.
 */
using System;
using System.IO;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// "/" serves index.html. Paths that leave the web folder, and unknown file types, get 404.
        /// </summary>
        void SendWebResource(Ctx c, string path)
        {
            string rel = Uri.UnescapeDataString(path ?? "/").TrimStart('/');
            if (rel.Length == 0) rel = "index.html";
            string root = Path.GetFullPath(WebDir);
            string file = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string mime = WebResources.Where(kv => kv.Value.Contains(ext)).Select(kv => kv.Key).FirstOrDefault();
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || mime == null || !File.Exists(file))
            {
                c.SendBytes(System.Text.Encoding.UTF8.GetBytes("Bulunamadı"), "text/plain; charset=utf-8", 404);
                return;
            }
            c.SendBytes(File.ReadAllBytes(file), mime, 200);
        }

        /// <summary>
        /// GET /api/extras62/&lt;folder&gt;/&lt;file&gt;: a file from one of the ExtraRoots62 folders in the
        /// program folder, when its extension is listed in ExtraMime62.
        /// </summary>
        bool HandleExtras62(Ctx c, string path, string method)
        {
            const string prefix = "/api/extras62/";
            if (!path.StartsWith(prefix, StringComparison.Ordinal) || method != "GET") return false;
            string rel = Uri.UnescapeDataString(path.Substring(prefix.Length));
            int cut = rel.IndexOf('/');
            string folder = cut > 0 ? rel.Substring(0, cut) : "";
            if (!ExtraRoots62.Any(r => U.Eq(r, folder))) throw new UserError("Dosya bulunamadı.");
            string root = Path.GetFullPath(Path.Combine(AppDir, folder));
            string file = Path.GetFullPath(Path.Combine(root, rel.Substring(cut + 1).Replace('/', Path.DirectorySeparatorChar)));
            string mime;
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !ExtraMime62.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out mime) || !File.Exists(file))
                throw new UserError("Dosya bulunamadı.");
            c.SendBytes(File.ReadAllBytes(file), mime, 200);
            return true;
        }

        /// <summary>
        /// /api/kiosk/*: the self-service page. Every call carries the kiosk token (k) and works
        /// only while the kiosk is enabled. "state" gives the business name, "product" looks a
        /// barcode up, "order" leaves the basket as a held sale named with the next kiosk number.
        /// </summary>
        bool HandleF26Kiosk(Ctx c, string path)
        {
            if (!path.StartsWith("/api/kiosk/", StringComparison.Ordinal)) return false;
            JObj b = c.Method == "POST" ? c.Obj() : new JObj();
            string token = b.Str("k").Length > 0 ? b.Str("k") : c.Q("k");
            JObj kiosk = InitializeF26().Obj("kiosk");
            if (kiosk == null || !kiosk.Bool("enabled") || kiosk.Str("token").Length == 0 || token != kiosk.Str("token")) throw new UserError("Self servis kapalı veya bağlantı geçersiz.");
            switch (path)
            {
                case "/api/kiosk/state":
                    c.SendJson(U.O("ok", true, "businessName", Settings.Str("businessName")));
                    return true;
                case "/api/kiosk/product":
                {
                    string code = (b.Str("barcode").Length > 0 ? b.Str("barcode") : c.Q("barcode")).Trim();
                    JObj p = code.Length > 0 ? FindBarcodeProductAny42(code) : null;
                    if (p == null || p.Bool("passive")) throw new UserError("Ürün bulunamadı.");
                    c.SendJson(U.O("ok", true, "product", U.O("id", p["id"], "name", p["name"], "barcode", p["barcode"], "unit", p["unit"], "salePrice", p.Num("salePrice"), "vat", p["vat"])));
                    return true;
                }
                case "/api/kiosk/order":
                {
                    if (c.Method != "POST") throw new UserError("POST gerekli.");
                    JArr src = b.Arr("items") ?? new JArr();
                    if (src.Count < 1 || src.Count > 100) throw new UserError("1–100 ürün satırı gönderin.");
                    var items = new JArr();
                    foreach (JObj i in src.Objs())
                    {
                        JObj p = FindProduct(i.Str("productId"));
                        double qty = U.D(i["qty"]);
                        if (p == null || p.Bool("passive")) throw new UserError("Ürün bulunamadı.");
                        if (U.Bad(qty) || qty < .001 || qty > 1000) throw new UserError("Miktar 0,001–1000 aralığında olmalı.");
                        items.Add(U.O("productId", p["id"], "name", p["name"], "barcode", p["barcode"], "unit", p["unit"], "qty", qty, "salePrice", p.Num("salePrice"), "vat", p["vat"]));
                    }
                    long no = U.I(kiosk["seq"]) + 1;
                    kiosk.Set("seq", no);
                    JObj held = U.O("id", U.NewId(), "name", "Self servis " + no, "date", U.NowIso(), "items", items, "discountPercent", 0.0, "discountMode", "", "discountValue", 0.0, "kiosk", true);
                    Arr("heldSales").Add(held);
                    Save();
                    c.SendJson(U.O("ok", true, "number", no));
                    return true;
                }
            }
            throw new UserError("İşlem bulunamadı.");
        }
    }
}
