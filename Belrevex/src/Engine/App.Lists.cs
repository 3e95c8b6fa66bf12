/*
 * Small helpers shared by many handlers: id-keyed list edits (Upsert, RemoveById, ArrOf,
 * KeepLast), the settings checks SaveSettings and the receipt preview run (K14CheckSettings,
 * AssertReceiptSettings), and product codes: barcode keys, PLU numbers, the weighed-barcode prefix,
 * EAN-8 check digits, lookups by any barcode of a product and the spreadsheet product import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>Replaces the entry with the same id (case-insensitive) in place, or appends.</summary>
        public void Upsert(JArr list, JObj item)
        {
            for (int i = 0; i < list.Count; i++)
            {
                JObj o = list[i] as JObj;
                if (o != null && U.Eq(o.Str("id"), item.Str("id"))) { list[i] = item; return; }
            }
            list.Add(item);
        }

        /// <summary>Removes every entry with this id (case-insensitive). A blank id removes nothing.</summary>
        public void RemoveById(JArr list, string id)
        {
            if (list == null || string.IsNullOrEmpty(id)) return;
            list.RemoveAll(x => { JObj o = x as JObj; return o != null && U.Eq(o.Str("id"), id); });
        }

        public static JArr ArrOf(IEnumerable<JObj> items)
        {
            return new JArr(items.Cast<object>());
        }

        /// <summary>Drops the oldest entries (the front) until at most max remain.</summary>
        public static void KeepLast(JArr list, int max)
        {
            while (list.Count > max) list.RemoveAt(0);
        }

        /// <summary>
        /// Finds a product whose main barcode or one of its K14AltKeys has the same
        /// ProductBarcodeKey45 key as code; null when nothing matches.
        /// </summary>
        public JObj K14FindByBarcode(string code)
        {
            string key = ProductBarcodeKey45(code);
            if (key.Length == 0) return null;
            return Arr("products").Objs().FirstOrDefault(p => ProductBarcodeKey45(p.Str("barcode")) == key)
                ?? Arr("products").Objs().FirstOrDefault(p => K14AltKeys(p).Contains(key));
        }

        /// <summary>Void approval, night alcohol lock and line edit settings, checked only when present.</summary>
        void K14CheckSettings(JObj s)
        {
            if (s.Has("voidApproval") && !U.In(s.Str("voidApproval"), "off", "all", "cashier")) throw new UserError("Sepetten silme onayı seçeneği geçersiz.");
            if (s.Has("alcoholLock") && !U.In(s.Str("alcoholLock"), "off", "block", "approve")) throw new UserError("Alkol satış kilidi seçeneği geçersiz.");
            foreach (string k in new[] { "alcoholFrom", "alcoholTo" })
                if (s.Has(k) && !U.Match(s.Str(k), "^([01][0-9]|2[0-3]):[0-5][0-9]$")) throw new UserError("Alkol satış saatlerini 22:00 gibi yazın.");
            if (s.Has("lineEditMode") && !U.In(s.Str("lineEditMode"), "all", "admin", "off")) throw new UserError("Satır düzenleme seçeneği geçersiz.");
        }

        /// <summary>
        /// The receipt layout values printing reads. Each is checked only when present and not
        /// blank, so a bad value stops the save or preview instead of printing with a fallback.
        /// </summary>
        void AssertReceiptSettings(JObj s)
        {
            if (s.Has("paperWidth") && !U.In(s.Str("paperWidth"), "58", "80")) throw new UserError("Fiş kâğıdı 58 veya 80 mm olmalıdır.");
            if (s.Has("receiptPrintMethod") && s.Str("receiptPrintMethod") != "" && !U.In(s.Str("receiptPrintMethod"), "windows", "raw")) throw new UserError("Fiş yazdırma yöntemi geçersiz.");
            Action<string, double, double, bool, string> num = (k, min, max, whole, label) =>
            {
                if (!s.Has(k) || s.Str(k) == "") return;
                double v = U.D(s[k]);
                if (U.Bad(v) || v < min || v > max || (whole && v != Math.Floor(v))) throw new UserError(label + " " + min.ToString(U.Inv) + "–" + max.ToString(U.Inv) + " arasında olmalıdır.");
            };
            num("receiptFontSize", 6, 20, false, "Fiş yazı boyutu");
            num("receiptMargin", 0, 15, false, "Fiş kenar boşluğu");
            num("receiptLineSpacing", 0.8, 3, false, "Fiş satır aralığı");
            num("receiptCopies", 1, 5, true, "Fiş kopya sayısı");
            num("receiptFeedLines", 0, 10, true, "Fiş sonu boş satır");
            num("receiptCodePage", 0, 255, true, "Yazıcı kod sayfası");
            num("receiptEncoding", 1, 65535, true, "Fiş karakter kodlaması");
        }

        /// <summary>
        /// The key barcodes are compared by: spaces removed and letters uppercased, and for an
        /// all-digit code the leading zeros dropped, so "0 8690000000017" and "8690000000017" are
        /// the same. A blank barcode gives "".
        /// </summary>
        public static string ProductBarcodeKey45(string barcode)
        {
            string s = System.Text.RegularExpressions.Regex.Replace(barcode ?? "", "\\s", "").ToUpperInvariant();
            if (s.Length > 0 && U.Match(s, "^[0-9]+$")) { s = s.TrimStart('0'); if (s.Length == 0) s = "0"; }
            return s;
        }

        /// <summary>1–6 digits, the PLU form SaveProduct accepts, so int.Parse on it is safe.</summary>
        public static bool IsPlu(string s)
        {
            return !string.IsNullOrEmpty(s) && U.Match(s, "^[0-9]{1,6}$");
        }

        /// <summary>
        /// The first weighed-barcode prefix from the hardware settings ("29" when none is set);
        /// in-house barcodes are kept off it.
        /// </summary>
        string ScalePrefix
        {
            get { return (U.B(Hardware["weightedBarcodePrefix"]) ? Hardware.Str("weightedBarcodePrefix") : "29").Split(',')[0].Trim(); }
        }

        /// <summary>Appends the EAN-8 check digit to seven digits: "2000001" gives "20000010".</summary>
        public static string AddEan8CheckDigit85(string seven)
        {
            int sum = 0;
            for (int i = 0; i < 7; i++) sum += (seven[i] - '0') * (i % 2 == 0 ? 3 : 1);
            return seven + ((10 - sum % 10) % 10).ToString(U.Inv);
        }

        /// <summary>
        /// Adds or updates products from spreadsheet rows keyed by the normalised column names
        /// (urunadi, barkod, kategori, birim, alisfiyati, fiyat1-3, kdv, stok, kritikstok). A row
        /// matches a product by barcode key, or by name when it has no barcode. Each row is checked
        /// in full before it changes anything; a bad row is skipped with its message (the first 20
        /// are kept) and the rest go on. Stock changes are written as stock movements.
        /// </summary>
        public JObj ImportProductRows(List<JObj> rows)
        {
            int added = 0, updated = 0, skipped = 0, n = 1;
            var errs = new List<object>();
            if (rows.Count > 0) BackupBeforeOperation("before_import");
            InitializeOperationsState();
            foreach (JObj row in rows)
            {
                n++;
                if (row.Count == 0) continue;
                try
                {
                    string name = row.Str("urunadi").Trim();
                    if (name.Length == 0) throw new UserError("Ürün adı boş.");
                    if (name.Length > 120) name = name.Substring(0, 120);
                    string barcode = row.Str("barkod").Trim();
                    if (barcode.Length > 64 || U.Match(barcode, "[\\x00-\\x1f]")) throw new UserError("Barkod geçersiz.");
                    string category = row.Str("kategori").Trim();
                    if (category.Length > 80 || U.Eq(category, "Tümü")) throw new UserError("Kategori geçersiz.");
                    string unit = row.Str("birim").Trim();
                    if (unit.Length > 20) throw new UserError("Birim geçersiz.");
                    var nums = new Dictionary<string, double>();
                    foreach (var f in new[] { new[] { "alisfiyati", "purchasePrice", "Alış fiyatı" }, new[] { "fiyat1", "salePrice", "Satış fiyatı" },
                        new[] { "fiyat2", "salePrice2", "Fiyat 2" }, new[] { "fiyat3", "salePrice3", "Fiyat 3" }, new[] { "kdv", "vat", "KDV" },
                        new[] { "stok", "stock", "Stok" }, new[] { "kritikstok", "criticalStock", "Kritik stok" } })
                    {
                        if (row.Str(f[0]).Trim().Length == 0) continue;
                        double v = ExcelIO.ImportNumber(row.Str(f[0]).Trim(), f[2]).GetValueOrDefault();
                        if ((f[1] != "stock" && v < 0) || (f[1] == "vat" && v > 100) || v > 100000000) throw new UserError(f[2] + " geçersiz.");
                        nums[f[1]] = f[1] == "stock" || f[1] == "criticalStock" ? Math.Round(v, 3) : f[1] == "vat" ? v : F26Money(v);
                    }
                    string key = ProductBarcodeKey45(barcode);
                    JObj p = key.Length > 0 ? Arr("products").Objs().FirstOrDefault(x => ProductBarcodeKey45(x.Str("barcode")) == key)
                        : Arr("products").Objs().FirstOrDefault(x => x.Str("name").ToLower(U.Tr) == name.ToLower(U.Tr));
                    bool isNew = p == null;
                    if (isNew)
                    {
                        p = U.O("id", U.NewId(), "barcode", "", "name", "", "category", "Market", "unit", "Adet", "isWeighed", false,
                            "purchasePrice", 0.0, "salePrice", 0.0, "salePrice2", 0.0, "salePrice3", 0.0, "vat", 10L, "stock", 0.0,
                            "criticalStock", 0.0, "shortcut", false, "color", "#2f80ed", "image", "");
                        Arr("products").Add(p);
                    }
                    double oldStock = p.Num("stock");
                    p.Set("name", name);
                    if (barcode.Length > 0) p.Set("barcode", barcode);
                    if (category.Length > 0)
                    {
                        p.Set("category", category);
                        if (!Arr("categories").Any(x => U.Eq(Json.ToStr(x), category))) Arr("categories").Add(category);
                    }
                    if (unit.Length > 0) p.Set("unit", unit).Set("isWeighed", U.In(unit, "Kg", "Gram"));
                    foreach (KeyValuePair<string, double> kv in nums) p.Set(kv.Key, kv.Value);
                    double delta = Math.Round(p.Num("stock") - oldStock, 3);
                    if (delta != 0) AddStockMovement(p.Str("id"), delta, "Düzeltme", "Excel ürün aktarımı", "");
                    if (isNew) added++; else updated++;
                }
                catch (Exception ex) { skipped++; if (errs.Count < 20) errs.Add("Satır " + n.ToString() + ": " + ex.Message); }
            }
            if (added + updated > 0)
            {
                AddOperationAudit("Excel ürün aktarımı", "", U.O("eklenen", (long)added, "guncellenen", (long)updated));
                Save();
            }
            return U.O("added", (long)added, "updated", (long)updated, "skipped", (long)skipped, "errors", new JArr(errs));
        }
    }
}
