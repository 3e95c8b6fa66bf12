/*
 * Product extras the sale and product routes call: a product's additional barcodes (altBarcodes,
 * compared by ProductBarcodeKey45) and the loyalty points a sale earns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>The keys of the product's additional barcodes; blank ones are left out.</summary>
        static IEnumerable<string> K14AltKeys(JObj p)
        {
            return (p.Arr("altBarcodes") ?? new JArr()).Select(x => ProductBarcodeKey45(Json.ToStr(x))).Where(k => k.Length > 0);
        }

        /// <summary>
        /// Stores the additional barcodes from the body when it has them: at most 10, each unique,
        /// different from the main barcode and not used by another product as main or additional
        /// barcode.
        /// </summary>
        void K14ProductFields(JObj body, JObj p)
        {
            if (body["altBarcodes"] == null) return;
            JArr src = body["altBarcodes"] as JArr;
            if (src == null) throw new UserError("Ek barkodlar geçersiz.");
            var list = new JArr();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string main = ProductBarcodeKey45(p.Str("barcode"));
            foreach (object v in src)
            {
                string code = Json.ToStr(v).Trim();
                if (code.Length == 0) continue;
                if (code.Length > 64 || U.Match(code, "[\\x00-\\x1f]")) throw new UserError("Ek barkod geçersiz: " + code);
                string key = ProductBarcodeKey45(code);
                if (!seen.Add(key) || key == main) throw new UserError("Ek barkod tekrar ediyor: " + code);
                JObj owner = Arr("products").Objs().FirstOrDefault(o => !U.Eq(o.Str("id"), p.Str("id")) && (ProductBarcodeKey45(o.Str("barcode")) == key || K14AltKeys(o).Contains(key)));
                if (owner != null) throw new UserError("Bu barkod başka bir ürüne kayıtlı: " + code + " (" + owner.Str("name") + ")");
                list.Add(code);
            }
            if (list.Count > 10) throw new UserError("Bir ürüne en fazla 10 ek barkod tanımlanabilir.");
            p.Set("altBarcodes", list);
        }

        /// <summary>
        /// Points for a sale while loyalty is on: perLira points per lira of the total plus each
        /// product's own points per unit, rounded down.
        /// </summary>
        int F26PointsEarned(JObj sale)
        {
            JObj l = InitializeF26().Obj("loyalty");
            if (l == null || !l.Bool("enabled")) return 0;
            double pts = Math.Max(0, sale.Num("total")) * l.Num("perLira");
            foreach (JObj it in (sale.Arr("items") ?? new JArr()).Objs())
            {
                JObj p = FindProduct(it.Str("productId"));
                if (p != null) pts += it.Num("qty") * p.Num("points");
            }
            return U.Bad(pts) || pts <= 0 ? 0 : (int)Math.Floor(pts + 1e-9);
        }
    }
}
