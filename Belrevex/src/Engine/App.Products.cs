/*
 * Handles the product card save and the category list edits. SaveProduct validates the request
 * body, copies its fields onto a found or newly created product, then logs a stock movement and an
 * audit entry for changed prices or stock before saving. CategoryOp keeps the categories array and
 * each product's category field in step for save, delete, rename and clear.
 */
using System;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
#region SERVER — @include: products
public sealed partial class App
{
    void SaveProduct(Ctx c)
    {
        var body = c.Obj();
        if (string.IsNullOrWhiteSpace(body.Str("name"))) throw new UserError("Ürün adı zorunludur.");
        if (U.B(body["expiryDate"]) && !U.Match(body.Str("expiryDate"), @"^\d{4}-\d{2}-\d{2}$")) throw new UserError("Son kullanma tarihi geçersiz.");
        if (U.B(body["plu"]) && !U.Match(body.Str("plu"), @"\A[0-9]{1,6}\z")) throw new UserError("PLU 1–6 rakam olmalıdır.");
        // PLUs are compared as integers, so "007" and "7" count as the same PLU. The product with
        // the body's own id is skipped so it can keep its PLU.
        if (U.B(body["plu"]) && Arr("products").Objs().Any(p => !U.Eq(p.Str("id"), body.Str("id")) && IsPlu(p.Str("plu")) && int.Parse(p.Str("plu")) == int.Parse(body.Str("plu")))) throw new UserError("Bu PLU başka bir ürüne kayıtlı.");
        if (body["barcode"] != null)
        {
            body.Set("barcode", body.Str("barcode").Trim());
            if (body.Str("barcode").Length > 64 || U.Match(body.Str("barcode"), @"[\x00-\x1f]")) throw new UserError("Barkod geçersiz.");
            var key = ProductBarcodeKey45(body.Str("barcode"));
            // An empty key skips the duplicate check, so products whose barcode key is empty never
            // block each other.
            if (key.Length > 0 && Arr("products").Objs().Any(p => !U.Eq(p.Str("id"), body.Str("id")) && ProductBarcodeKey45(p.Str("barcode")) == key)) throw new UserError("Bu barkod başka bir ürüne kayıtlı.");
            K14AssertMainBarcode(body);
        }
        string id = body.Str("id");
        // An id that matches no product also falls through to creating a new product, which gets a
        // fresh id rather than the requested one.
        var product = id.Length > 0 ? FindProduct(id) : null;
        if (product == null)
        {
            // A new product starts with an empty name, which the isNewProduct test below relies
            // on.
            product = U.O("id", U.NewId(), "barcode", "", "name", "", "category", "Market", "unit", "Adet", "isWeighed", false,
                "purchasePrice", 0.0, "salePrice", 0.0, "salePrice2", 0.0, "salePrice3", 0.0, "vat", 10L, "stock", 0.0,
                "criticalStock", 0.0, "shortcut", false, "color", "#2f80ed", "image", "");
            Arr("products").Add(product);
        }
        // Old stock and prices are read before any body field is copied, so they can be compared
        // with the new values afterwards.
        double oldStock = product.Num("stock");
        var oldPrices = new[] { product.Num("purchasePrice"), product.Num("salePrice"), product.Num("salePrice2"), product.Num("salePrice3") };
        // This is also true for an unknown id, because the product created above has an empty
        // name, so no price audit is written for it.
        bool isNewProduct = id.Length == 0 || product.Str("name").Length == 0;
        foreach (string key in new[] { "barcode", "name", "category", "unit", "vat", "stock", "criticalStock", "shortcut", "color", "image", "isWeighed", "plu", "expiryDate", "alcohol" })
            if (body[key] != null) product.Set(key, body[key] is Belrevex.Core.JNode ? Json.Parse(global::Belrevex.Core.Json.Write(body[key])) : body[key]);
        if (body["points"] != null)
        {
            double pointValue;
            // Parsed with the invariant culture, so "2.5" reads as 2.5 whatever the Windows
            // locale; the allowed range is 0 to 1000000.
            if (!double.TryParse(body.Str("points"), global::System.Globalization.NumberStyles.Float, U.Inv, out pointValue) || pointValue < 0 || pointValue > 1000000)
                throw new UserError("Puan geçersiz.");
            product.Set("points", pointValue);
        }
        foreach (string key in new[] { "model", "size", "variantColor" })
        {
            if (body[key] != null)
            {
                var value = body.Str(key).Trim();
                if (value.Length > (key == "model" ? 120 : 40)) throw new UserError("Model, beden veya renk çok uzun.");
                product.Set(key, value);
            }
        }
        if (body["screenGroup"] != null)
        {
            var screenGroup = body.Str("screenGroup").Trim();
            if (screenGroup.Length > 40 || U.Match(screenGroup, @"[\x00-\x1f]")) throw new UserError("Ana ekran grubu en fazla 40 karakter olmalıdır.");
            product.Set("screenGroup", screenGroup);
        }
        K14ProductFields(body, product);
        K15ProductUnits(body, product);
        K17ProductFields(body, product);
        K19ProductFields(body, product);
        // Prices are applied after the K14–K19 field handlers, so the body's price values are the
        // ones that end up on the product.
        foreach (string key in new[] { "purchasePrice", "salePrice", "salePrice2", "salePrice3" })
            if (body[key] != null) product.Set(key, U.D(body[key]));
        // Rounding to three decimals drops float noise; for example stock 10 changed to 12.5 gives
        // +2.5, and a zero delta records no movement.
        double stockDelta = Math.Round(product.Num("stock") - oldStock, 3);
        if (stockDelta != 0) AddStockMovement(product.Str("id"), stockDelta, "Düzeltme", "Ürün kartından stok düzeltmesi", "");
        try
        { // OM05: fiyat ve stok düzeltmelerini operasyon defterine ekle; kart kaydını asla engellemez.
            var labels = new[] { "Alış", "Satış 1", "Satış 2", "Satış 3" };
            var newPrices = new[] { product.Num("purchasePrice"), product.Num("salePrice"), product.Num("salePrice2"), product.Num("salePrice3") };
            var changes = new Belrevex.Core.JObj();
            // A price counts as changed only when it differs at two decimals; 4.999 to 5.00 rounds
            // to 0.001, then 0.00, and is ignored.
            for (int i = 0; i < 4; i++) if (Math.Round(newPrices[i] - oldPrices[i], 2) != 0) changes.Set(labels[i], Tf("{0:0.00} → {1:0.00}", oldPrices[i], newPrices[i]));
            if (stockDelta != 0) changes.Set("Stok", Tf("{0:0.###} → {1:0.###}", oldStock, product.Num("stock")));
            if (!isNewProduct && changes.Count > 0)
            {
                var session = SessionUser(c); InitializeOperationsState();
                changes.Set("urun", product.Str("name"));
                AddOperationAudit("Ürün fiyat/stok değişikliği", session != null ? session.Str("displayName") : "", changes);
            }
        }
        catch { /* denetim yalnızca ek gözlemdir */ }
        // The product's category is added to the category list if it is missing, so a category
        // typed on the card becomes selectable.
        if (product.Str("category").Trim().Length > 0 && !Arr("categories").Any(x => U.Eq(Json.ToStr(x), product.Str("category")))) Arr("categories").Add(product.Str("category"));
        PoolContribute43(product.Str("barcode"), product.Str("name"));
        Save(); c.SendJson(U.O("ok", true, "product", product));
    }
    void CategoryOp(Ctx c, string path)
    {
        AssertRole(c, "Yönetici"); var body = c.Obj();
        string name = body.Str("name").Trim(), newName = body.Str("newName").Trim(); var cats = Arr("categories");
        Func<string, bool> exists = n => cats.Any(x => U.Eq(Json.ToStr(x), n));
        // The clear path needs no name. Other paths reject an empty name, one over 80 characters,
        // or "Tümü".
        if (path != "/api/category/clear" && (name.Length == 0 || name.Length > 80 || U.Eq(name, "Tümü"))) throw new UserError("1–80 karakterlik bir kategori adı girin. Tümü yalnızca görüntü filtresidir.");
        if (path == "/api/category/rename")
        {
            if (newName.Length == 0 || newName.Length > 80 || U.Eq(newName, "Tümü")) throw new UserError("Geçerli yeni kategori adı girin.");
            if (!exists(name)) throw new UserError("Kategori bulunamadı.");
            // Renaming to the same name, as judged by U.Eq, is allowed without the in-use error.
            if (!U.Eq(newName, name) && exists(newName)) throw new UserError("Bu kategori adı zaten kullanılıyor.");
        }
        if (path == "/api/category/save" && exists(name)) throw new UserError("Bu kategori zaten var.");
        if (path == "/api/category/clear" && body.Str("confirm") != "CLEAR_CATEGORIES") throw new UserError("Tüm kategorileri silme onayı gerekiyor.");
        // Toplu veya geri alınamaz kategori işlemlerinden önce özgün dosyanın ek bir tam kopyasını al.
        if (path == "/api/category/delete" || path == "/api/category/clear") WriteFullJson(global::System.IO.Path.Combine(BkBefore, "before_categories_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", U.Inv) + ".json"), false);
        // A path outside these four cases changes nothing here but still saves and returns the
        // list.
        switch (path)
        {
            case "/api/category/save": cats.Add(name); break;
            case "/api/category/delete": cats.RemoveAll(x => U.Eq(Json.ToStr(x), name)); foreach (var p in Arr("products").Objs()) if (U.Eq(p.Str("category"), name)) p.Set("category", ""); break;
            case "/api/category/rename": cats.ReplaceAll(cats.Select(x => U.Eq(Json.ToStr(x), name) ? (object)newName : x).ToList()); foreach (var p in Arr("products").Objs()) if (U.Eq(p.Str("category"), name)) p.Set("category", newName); break;
            // Clear keeps only "Tümü" in the list and blanks the category of every product, not
            // only products in listed categories.
            case "/api/category/clear": cats.ReplaceAll(new object[] { "Tümü" }); foreach (var p in Arr("products").Objs()) p.Set("category", ""); break;
        }
        Save(); c.SendJson(U.O("ok", true, "categories", cats));
    }
}
#endregion
}
