/*
 * Serves manager-only API routes for a second backup folder and for custom receipt designs, turns
 * a stored design plus a sale into printable bands, moves old sales into an archive and answers
 * date-range sale queries, and checks an approval password on protected POST requests. Each
 * Handle*Api method returns false for paths outside its own prefix, so a dispatcher can try the
 * next handler; on a match it either throws UserError or sends JSON. Receipt printing runs
 * SendSaleReceipt34 → SendF34Print → F34Bands, where F34SaleMap and F34ItemMap supply placeholder
 * values and NewF34Band resolves and compacts each band. Designs always pass through
 * ConvertToF34Design before they are stored or test-printed. Changes live in State objects and are
 * persisted by Save.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Runtime.InteropServices; using Belrevex.Core;

namespace Belrevex.Engine
{
  public sealed partial class App : IDisposable
  {
    // F32 - İkinci otomatik yedek.
    bool HandleF32Api(Ctx c, string path, string method)
    {
      // The prefix test runs before the terminal and role checks, so those checks apply only to
      // /api/f32/ paths.
      if (!path.StartsWith("/api/f32/", StringComparison.Ordinal)) return false;
      if (c.TerminalCapture) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
      AssertRole(c, "Yönetici");
      // A null body becomes an empty JObj, so later Str reads return empty text instead of
      // failing.
      var body = c.ObjOrNull() ?? new JObj();
      var st = F32;
      switch (path)
      {
        case "/api/f32/mirror":
          {
            // Yol boşsa ikinci yedek kapatılır; doluysa tam yol sınanır.
            string p = body.Str("path").Trim().Trim('"');
            if (p.Length > 0)
            {
              // Only drive-rooted paths such as E:\ or UNC paths starting with \\ pass, and only
              // up to 240 characters; a relative path such as Yedek fails the pattern.
              if (p.Length > 240 || !U.Match(p, @"^([A-Za-z]:\\|\\\\)")) throw new UserError("Tam klasör yolu yazın. Örnek: D:\\BelrevexYedek veya E:\\ (USB bellek).");
              string full = Path.GetFullPath(p);
              // Both sides are normalized full paths without trailing backslashes, so a DataDir of
              // C:\App\Data rejects C:\App\Data and C:\App\Data\Kopya alike.
              if (full.TrimEnd('\\').StartsWith(Path.GetFullPath(DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                  full.TrimEnd('\\').StartsWith(Path.GetFullPath(BackupDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new UserError("İkinci yedek, programın kendi Data klasörünün içinde olamaz; başka bir disk veya USB bellek seçin.");
              st.Set("mirrorPath", full);
              // The mirror is invoked only after mirrorPath is set, so the call sees the new
              // folder.
              InvokeF32Mirror(null, true);
            }
            else st.Set("mirrorPath", "").Set("lastError", "");
            Save();
            break;
          }
        case "/api/f32/run":
          {
            // A manual run needs a folder that has already been saved.
            if (st.Str("mirrorPath").Length == 0) throw new UserError("Önce ikinci yedek klasörünü kaydedin.");
            InvokeF32Mirror(null, true);
            Save();
            break;
          }
        default: throw new UserError("İşlem bulunamadı.");
      }
      // The whole f32 state is returned so the UI can refresh the path and the last error
      // together.
      c.SendJson(U.O("ok", true, "f32", st));
      return true;
    }

    // F34 - Gelişmiş fiş tasarımı: alan defteri, kalem bölümü, canlı test.
    JObj F34 { get { var r = State.Obj("f34"); if (r == null) State.Set("f34", r = U.O("receipt", null)); return r; } }

    /// <summary>
    /// Numeric JSON values convert directly. Anything else is parsed as text with commas turned
    /// into dots, so "12,5" becomes 12.5. A failed parse leaves 0. The result always has two
    /// decimals and is formatted with U.Tr.
    /// </summary>
    static string F34Money(object v)
    {
      double n = v is double || v is long || v is int || v is decimal ? Convert.ToDouble(v, U.Inv) : 0;
      if (!(v is double || v is long || v is int || v is decimal)) double.TryParse(Json.ToStr(v).Replace(',', '.'), System.Globalization.NumberStyles.Float, U.Inv, out n);
      return n.ToString("N2", U.Tr);
    }
    /// <summary>
    /// Unparseable or NaN input returns def; anything else is clamped. With range 4..72, "100"
    /// gives 72 and "abc" gives the default.
    /// </summary>
    static double F34Num(object v, double min, double max, double def)
    {
      double n;
      if (!double.TryParse(Json.ToStr(v), System.Globalization.NumberStyles.Float, U.Inv, out n) || double.IsNaN(n)) return def;
      return Math.Max(min, Math.Min(max, n));
    }

    /// <summary>
    /// Builds the placeholder-name → text map for one sale. The map is case-insensitive, so
    /// {Toplam} and {toplam} resolve the same way. Optional amounts become empty strings when they
    /// are zero, so text using them can be dropped by NewF34Band.
    /// </summary>
    Dictionary<string, string> F34SaleMap(JObj sale)
    {
      var s = Settings;
      var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      m["isletme"] = s.Str("businessName"); m["sube"] = s.Str("branchName"); m["adres"] = s.Str("address");
      m["telefon"] = s.Str("phone"); m["vergiDairesi"] = s.Str("taxOffice"); m["vergiNo"] = s.Str("taxNumber");
      m["ustYazi"] = SettingText("receiptTopText", ""); m["altYazi"] = s.Str("receiptFooter");
      // A missing or unreadable sale date falls back to the current time.
      var d = U.ParseDate(sale["date"], DateTime.Now);
      m["tarih"] = d.ToString("dd.MM.yyyy", U.Inv); m["saat"] = d.ToString("HH:mm", U.Inv);
      m["fisNo"] = sale.Str("receiptNo"); m["kasiyer"] = sale.Str("cashierName"); m["musteri"] = sale.Str("customerName");
      m["odeme"] = sale.Str("payment");
      m["araToplam"] = F34Money(sale["subtotal"]); m["toplam"] = F34Money(sale["total"]);
      // The three discounts are added together. A total of 0 leaves indirim empty, which lets a
      // line like "İndirim: {indirim}" disappear.
      double disc = sale.Num("discountAmount") + sale.Num("campaignDiscount") + sale.Num("pointsDiscount");
      m["indirim"] = disc > 0 ? F34Money(disc) : "";
      m["alinan"] = sale.Num("received") > 0 ? F34Money(sale["received"]) : ""; m["paraUstu"] = sale.Num("change") > 0 ? F34Money(sale["change"]) : "";
      var items = sale.Arr("items") ?? new JArr();
      var vat = SaleVat36(sale); double vt = VatTotal36(vat);
      m["kdvToplam"] = F34Money(vt);
      // Gives one entry per VAT rate above zero, joined by two spaces; zero-rate groups are left
      // out.
      m["kdvDokum"] = string.Join("  ", vat.Objs().Where(x => x.Num("rate") > 0).Select(x => Tf("%{0:0.##}: {1:0.00}", x.Num("rate"), x.Num("vat"))));
      m["kalemSayisi"] = items.Count.ToString(U.Inv);
      // The cash and card parts are filled only when payment is exactly "Karma"; for other
      // payments they stay empty.
      bool mixed = sale.Str("payment") == "Karma";
      m["nakit"] = mixed ? F34Money(sale["mixedCash"]) : ""; m["kart"] = mixed ? F34Money(sale["mixedCard"]) : "";
      // The restaurant keys are preset to empty, so their placeholders still count as known but
      // blank if the lookup below throws or returns null.
      m["masa"] = ""; m["adisyon"] = ""; m["bolum"] = "";
      try
      {
        var loc = SaleRestaurantLocation(sale);
        if (loc != null) { m["masa"] = loc.Str("tableName"); m["adisyon"] = loc.Str("orderNumber"); m["bolum"] = loc.Str("sectionName"); }
      }
      catch { /* restoran alanı yoksa boş kalır */ }
      // The points balance appears only when the sale carries pointsBalance at all.
      m["puan"] = sale.Has("pointsBalance") ? U.I(sale["pointsBalance"]).ToString(U.Inv) : "";
      return m;
    }

    /// <summary>
    /// Per-item values. F34Bands overlays them on a copy of the sale map, so item keys take
    /// precedence for that item's band only.
    /// </summary>
    static Dictionary<string, string> F34ItemMap(JObj it) => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { "urun", it.Str("name") }, { "miktar", string.Format(U.Tr, "{0:0.###}", it.Num("qty")) }, { "birim", it.Str("unit") },
      { "birimFiyat", F34Money(it["unitPrice"]) }, { "tutar", F34Money(it["total"]) }, { "kdv", string.Format(U.Tr, "{0:0.##}", it.Num("vat")) },
      { "barkod", it.Str("barcode") },
    };

    // {alan} yerine koyar. Bilinmeyen yer tutucu olduğu gibi kalır.
    static string ResolveF34Text(string text, Dictionary<string, string> map, ref bool any, ref bool filled)
    {
      var sb = new StringBuilder();
      int last = 0;
      // Only names made of letters match. {fisNo} is replaced, but {fis_no} is not, and neither is
      // an unknown {xyz}; these stay in the text exactly as written.
      foreach (Match m in Regex.Matches(text ?? "", @"\{([A-Za-z]+)\}"))
      {
        sb.Append(text, last, m.Index - last);
        string name = m.Groups[1].Value, val;
        // The flags are only ever set to true, so the caller must start them at false. For "Masa:
        // {masa}" with an empty masa, any becomes true and filled stays false.
        if (map.TryGetValue(name, out val)) { any = true; val = val ?? ""; if (val.Trim().Length > 0) filled = true; sb.Append(val); }
        else sb.Append(m.Value);
        last = m.Index + m.Length;
      }
      // Appends the text after the last placeholder; null text yields an empty result.
      sb.Append(text == null ? "" : text.Substring(last));
      return sb.ToString();
    }

    static BelrevexDBand34 NewF34Band(JObj band, Dictionary<string, string> map)
    {
      // A band with no height gets 5; heights are clamped to 0..400.
      var b = new BelrevexDBand34 { Height = (float)F34Num(band["height"], 0, 400, 5) };
      var ks = new List<BelrevexDElem34>();
      var drop = new List<float[]>();
      foreach (var e in (band.Arr("elems") ?? new JArr()).Objs())
      {
        var k = new BelrevexDElem34 { Type = e.Str("type") };
        // Unknown element types are skipped outright, and their space is not recorded for closing.
        if (!U.In(k.Type, "text", "line", "rect", "image")) continue;
        k.X = (float)F34Num(e["x"], -50, 400, 0); k.Y = (float)F34Num(e["y"], -50, 400, 0);
        k.W = (float)F34Num(e["w"], 0.1, 400, 10); k.H = (float)F34Num(e["h"], 0.1, 400, 4);
        k.Font = U.B(e["font"]) ? e.Str("font") : "Arial";
        k.Size = (float)F34Num(e["size"], 4, 72, 9);
        k.Bold = e.Bool("bold"); k.Italic = e.Bool("italic"); k.Underline = e.Bool("underline"); k.Strike = e.Bool("strike");
        k.Grow = e.Bool("grow"); k.Fit = e.Bool("fit"); k.Invert = e.Bool("invert");
        k.Align = U.In(e.Str("align"), "left", "center", "right") ? e.Str("align") : "left";
        k.LineWidth = (float)F34Num(e["lineWidth"], 0.1, 5, 0.3); k.Dash = U.In(e.Str("dash"), "dash", "dot") ? e.Str("dash") : "solid";
        bool skip = false;
        string sif = e.Str("showIf"); string sv;
        // showIf names a map key. The element is dropped only when that key exists and its value
        // is blank; an unknown key keeps the element.
        if (sif.Length > 0 && map.TryGetValue(sif, out sv) && (sv ?? "").Trim().Length == 0) skip = true;
        if (!skip && k.Type == "text")
        {
          bool any = false, filled = false;
          k.Text = ResolveF34Text(e.Str("text"), map, ref any, ref filled);
          // Text is dropped when it has known placeholders and all of them are blank, unless keep
          // is set. Text without placeholders is never dropped by this rule.
          if (any && !filled && !e.Bool("keep")) skip = true;
        }
        else if (!skip && k.Type == "image")
        {
          string src = e.Str("src"); int at = src.IndexOf("base64,", StringComparison.Ordinal);
          // Images need a data URI containing "base64,". Missing or bad Base64 drops the element
          // instead of failing the print.
          if (at < 0) skip = true; else { try { k.Image = Convert.FromBase64String(src.Substring(at + 7)); } catch { skip = true; } }
        }
        // Dropped elements only record their vertical span [Y, Y+H], which is used to close gaps
        // below.
        if (skip) drop.Add(new[] { k.Y, k.Y + k.H }); else ks.Add(k);
      }
      // Atlanan öğelerin boş kalan dikey aralıkları kapatılır; alttaki öğeler yukarı kaydırılır.
      var merged = drop.OrderBy(h => h[0]).ToList(); var spans = new List<float[]>();
      // Spans sorted by top are merged when they touch or overlap within 0.05. For example,
      // [10,14] and [14,18] become [10,18].
      foreach (var h in merged)
      {
        if (spans.Count > 0 && h[0] <= spans[spans.Count - 1][1] + 0.05) { var last = spans[spans.Count - 1]; last[1] = Math.Max(last[1], h[1]); }
        else spans.Add(new[] { h[0], h[1] });
      }
      // Spans are handled bottom-up. Shifting elements below a lower span never moves a span that
      // is still waiting higher up. A span that a kept element still overlaps by more than 0.05 is
      // left open.
      for (int i = spans.Count - 1; i >= 0; i--)
      {
        float a = spans[i][0], c = spans[i][1]; bool occupied = false;
        foreach (var k in ks) if (k.Y < c - 0.05 && k.Y + k.H > a + 0.05) { occupied = true; break; }
        if (occupied) continue;
        float dh = c - a;
        // Example: with band height 30, merged span [10,18] and a kept element at Y 20, the
        // element moves to 12 and the height becomes 22.
        foreach (var k in ks) { if (k.Y >= c - 0.05) k.Y -= dh; }
        // The band shrinks only when its bottom is at or below the span's end, and it never goes
        // below 0.
        if (b.Height >= c - 0.05) b.Height = Math.Max(0, b.Height - dh);
      }
      b.Elems = ks.ToArray();
      return b;
    }

    /// <summary>Kalem bandı her satış kalemi için bir kez, diğer bantlar bir kez eklenir;
    /// en sona yasal uyarı bandı eklenir.</summary>
    public BelrevexDBand34[] F34Bands(JObj design, JObj sale)
    {
      // The header and footer use the sale map without item keys, so {urun} in the footer stays
      // literal.
      var map = F34SaleMap(sale);
      var bands = new List<BelrevexDBand34>();
      var bs = design.Obj("bands") ?? new JObj();
      if (U.B(bs["header"])) bands.Add(NewF34Band(bs.Obj("header"), map));
      foreach (var it in (sale.Arr("items") ?? new JArr()).Objs())
      {
        // Each item gets a fresh copy of the sale map, so one item's values never leak into the
        // next item or the footer.
        var map2 = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in F34ItemMap(it)) map2[kv.Key] = kv.Value;
        // With no item band in the design, items produce no rows, but the loop still runs.
        if (U.B(bs["item"])) bands.Add(NewF34Band(bs.Obj("item"), map2));
      }
      if (U.B(bs["footer"])) bands.Add(NewF34Band(bs.Obj("footer"), map));
      // The legal text spans the usable width: paper 80 with margin 2 gives 76.
      var usable = (float)F34Num(design["paper"], 40, 120, 80) - 2 * (float)F34Num(design["margin"], 0, 15, 2);
      var legal = new BelrevexDBand34
      {
        Height = 7,
        Elems = new[]
        {
          new BelrevexDElem34 { Type = "text", X = 0, Y = 1.5f, W = usable, H = 5, Text = LegalReceiptText, Size = 9, Bold = true, Align = "center" },
        },
      };
      bands.Add(legal);
      return bands.ToArray();
    }

    /// <summary>
    /// Enabled only when a stored design exists, its enabled flag is true and it has bands.
    /// </summary>
    bool F34Enabled { get { var d = F34.Obj("receipt"); return d != null && d.Bool("enabled") && U.B(d["bands"]); } }

    void SendF34Print(JObj design, JObj sale, string doc, bool drawer)
    {
      string p = SelectedPrinter();
      // The copy count comes from the receiptCopies setting, default "1", and is narrowed to
      // short.
      short copies = (short)U.I(SettingText("receiptCopies", "1"));
      // The paper width is clamped the same way as in ConvertToF34Design, 40..120 with default 80,
      // so printing matches what was saved.
      int dotsWide = (int)F34Num(design["paper"], 40, 120, 80);
      float margin = (float)F34Num(design["margin"], 0, 15, 2);
      var bands = F34Bands(design, sale);
      // K18F34Bands is applied only to sales with a receiptNo; the sample sale has one, so test
      // prints go through it too.
      if (sale != null && sale.Has("receiptNo")) bands = K18F34Bands(bands, sale, dotsWide, margin);
      OsPrintBands34(p, bands, doc, dotsWide, margin, copies);
      if (drawer)
      {
        // When drawer is true, this raw byte sequence is sent to the same printer after the bands
        // are printed.
        RawSend(p, new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, "BelvaTor Çekmece");
      }
    }

    /// <summary>Gelişmiş tasarım açıksa ve Windows ile yazdırma seçiliyse tasarımla, yoksa klasik fişle basar.</summary>
    public void SendSaleReceipt34(JObj sale, string doc, bool drawer)
    {
      var rp = sale.Obj("restaurantPayment");
      // The classic receipt is used when the design is off, when the restaurant payment mode is
      // "amount", or when the print method is anything other than "windows" (unset counts as
      // "windows").
      if (F34Enabled && (rp == null || rp.Str("mode") != "amount")
        && SettingText("receiptPrintMethod", "windows") == "windows")
      {
        SendF34Print(F34.Obj("receipt"), sale, doc, drawer);
        return;
      }
      SendReceipt(SaleReceipt(sale), doc, drawer);
    }

    static JObj ConvertToF34Design(JObj d)
    {
      // Rebuilds the design from a whitelist, so unknown properties never reach State.
      if (d == null) throw new UserError("Tasarım boş.");
      var bs = new JObj();
      var db = d.Obj("bands") ?? new JObj();
      // All three bands always exist in the result, even when they are missing from the input.
      foreach (string k in new[] { "header", "item", "footer" })
      {
        var band = db.Obj(k) ?? new JObj();
        var elems = new JArr();
        foreach (var e in (band.Arr("elems") ?? new JArr()).Objs())
        {
          string type = e.Str("type");
          if (!U.In(type, "text", "line", "rect", "image")) continue;
          var o = U.O("type", type, "x", F34Num(e["x"], -50, 400, 0), "y", F34Num(e["y"], -50, 400, 0),
            "w", F34Num(e["w"], 0.1, 400, 10), "h", F34Num(e["h"], 0.1, 400, 4));
          if (type == "text")
          {
            string tt = e.Str("text");
            // Text is cut to 2000 characters, and fonts must be 1–40 word characters, spaces or
            // hyphens, otherwise Arial is used.
            o.Set("text", tt.Substring(0, Math.Min(2000, tt.Length)));
            o.Set("font", Regex.IsMatch(e.Str("font"), "^[\\w \\-]{1,40}$") ? e.Str("font") : "Arial");
            o.Set("size", F34Num(e["size"], 4, 72, 9));
            foreach (string f in new[] { "bold", "italic", "underline", "strike", "grow", "fit", "invert", "keep" }) o.Set(f, e.Bool(f));
            o.Set("align", U.In(e.Str("align"), "left", "center", "right") ? e.Str("align") : "left");
          }
          if (type == "line" || type == "rect")
          {
            o.Set("lineWidth", F34Num(e["lineWidth"], 0.1, 5, 0.3));
            o.Set("dash", U.In(e.Str("dash"), "dash", "dot") ? e.Str("dash") : "solid");
            o.Set("invert", e.Bool("invert"));
          }
          // showIf is kept only when it is 1–30 letters, which matches the names F34SaleMap and
          // F34ItemMap use.
          if (Regex.IsMatch(e.Str("showIf"), "^[A-Za-z]{1,30}$")) o.Set("showIf", e.Str("showIf"));
          if (type == "image")
          {
            var m = Regex.Match(e.Str("src"), "^data:image/(png|jpeg|gif|bmp);base64,([A-Za-z0-9+/=]+)$");
            // Only PNG, JPEG, GIF or BMP data URIs are kept. Any other image is dropped silently
            // and does not count toward the limit.
            if (!m.Success) continue;
            o.Set("src", e.Str("src"));
          }
          elems.Add(o);
          // The check runs after adding, so the 151st element in a band is the one that throws.
          if (elems.Count > 150) throw new UserError("Bir bölümde en fazla 150 öğe olabilir.");
        }
        // Missing heights default to 6 for the item band and 20 for the others.
        bs.Set(k, U.O("height", F34Num(band["height"], 0, 400, k == "item" ? 6 : 20), "elems", elems));
      }
      // The paper width is stored as a whole number: 80.7 is saved as 80.
      var r = U.O("enabled", d.Bool("enabled"), "paper", (long)(int)F34Num(d["paper"], 40, 120, 80),
        "margin", F34Num(d["margin"], 0, 15, 2), "bands", bs, "savedAt", U.NowIso());
      // The limit applies to the serialized text length, which is mostly driven by Base64 images.
      if (Json.Write(r).Length > 900000) throw new UserError("Tasarım çok büyük. Logoyu daha küçük bir resimle değiştirin.");
      return r;
    }

    /// <summary>
    /// A fixed sale for test prints: a discount, change, fractional quantity and Turkish letters
    /// exercise the money formats, hiding rules and font coverage.
    /// </summary>
    static JObj F34SampleSale() => U.O(
      "date", U.NowIso(), "receiptNo", "TEST", "payment", "Nakit", "cashierName", "Kasiyer", "customerName", "",
      "subtotal", 72.5, "discountAmount", 2.5, "total", 70L, "received", 100L, "change", 30L,
      "items", new JArr(U.O("name", "Örnek ürün 1 (Türkçe: ÇĞİÖŞÜ çğıöşü)", "unit", "Adet", "qty", 2L,
        "unitPrice", 12.5, "vat", 10L, "total", 25L, "barcode", "8690000000011"),
        U.O("name", "Örnek ürün 2", "unit", "Kg", "qty", 1.25, "unitPrice", 38L, "vat", 1L, "total", 47.5, "barcode", "8690000000028")));

    bool HandleF34Api(Ctx c, string path, string method)
    {
      if (!path.StartsWith("/api/f34/", StringComparison.Ordinal)) return false;
      if (c.TerminalCapture) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
      AssertRole(c, "Yönetici");
      var body = c.ObjOrNull() ?? new JObj();
      var st = F34;
      switch (path)
      {
        case "/api/f34/save":
          // A missing or falsy receipt clears the design, so F34Enabled turns false and classic
          // receipts are used again.
          if (!U.B(body["receipt"]))
          {
            st.Set("receipt", null);
          }
          else
          {
            st.Set("receipt", ConvertToF34Design(body.Obj("receipt")));
          }
          Save();
          break;
        case "/api/f34/test":
          // A test print normalizes the submitted design but does not store it, and it never opens
          // the drawer.
          var d = ConvertToF34Design(body.Obj("receipt"));
          SendF34Print(d, F34SampleSale(), "BelvaTor Tasarım Testi", false);
          break;
        default: throw new UserError("İşlem bulunamadı.");
      }
      c.SendJson(U.O("ok", true, "f34", st));
      return true;
    }

    // ------------------------------------------------------------
    // F35 - Eski satışların aylık arşive taşınması ve tarih aralığı sorguları.
    // ------------------------------------------------------------

    /// <summary>Arayüzün varsayılan başlangıç tarihi: geçen ayın ilk günü; bellekte 5000'den fazla
    /// satış varsa son 5000 kaydın ilkinin tarihi (bugünü aşmadan), hangisi daha yeniyse.</summary>
    public string F35UiFrom()
    {
      DateTime t = DateTime.Now;
      // The first day of the previous month, as yyyy-MM-dd. Strings in this format compare
      // ordinally in date order, which the checks below depend on.
      string cutoff = new DateTime(t.Year, t.Month, 1).AddMonths(-1).ToString("yyyy-MM-dd", U.Inv);
      var rows = Arr("sales");
      if (rows.Count > 5000)
      {
        // With 7000 sales in memory, the row at index 2000 is checked. Its date is used only when
        // it is later than the cutoff, and it is capped at today.
        var falls = rows[rows.Count - 5000] as JObj;
        string d = falls != null ? F35Key(falls["date"]) : "";
        string today = t.ToString("yyyy-MM-dd", U.Inv);
        if (d.Length > 0 && string.CompareOrdinal(d, cutoff) > 0) return string.CompareOrdinal(d, today) <= 0 ? d : today;
      }
      return cutoff;
    }

    // Bellekte tutulan satışların başlangıç (kesim) tarihi.
    public string F35Cutoff() => Store.Cutoff;

    static string F35Key(object v)
    {
      string s = Json.ToStr(v);
      // Anything not starting with yyyy-MM-dd gives an empty key. An empty key sorts before every
      // date, so range checks exclude it and the future-date check ignores it.
      if (s.Length < 10 || !U.Match(s, "^\\d{4}-\\d{2}-\\d{2}")) return "";
      return s.Substring(0, 10);
    }

    /// <summary>Günde bir kez (ya da zorlanınca) kesim tarihinden eski satışları arşive taşır.
    /// Bellekte iki günden ileri tarihli kayıt varsa bilgisayar saati şüpheli sayılır ve
    /// taşıma ertelenir. True = kayıt taşındı.</summary>
    public bool InvokeF35Archive(bool force = false)
    {
      string today = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
      // _f35Day is set before any work, so a deferred or failed run is not retried the same day
      // unless force is true.
      if (!force && _f35Day == today) return false;
      _f35Day = today;
      try
      {
        // Any in-memory sale dated more than two days ahead stops archiving for today.
        string limit = DateTime.Now.AddDays(2).ToString("yyyy-MM-dd", U.Inv);
        foreach (var row in Arr("sales").Objs())
          if (string.CompareOrdinal(F35Key(row["date"]), limit) > 0)
          {
            F35LastError = "Bilgisayar saati kontrol edilmeli; arşivleme ertelendi.";
            return false;
          }
        // Eviction uses a cutoff computed from the current date; only a positive count reports
        // that records moved.
        int moved = Store.Evict(State, Store.ComputeCutoff(DateTime.Now));
        F35LastError = "";
        return moved > 0;
      }
      catch (Exception ex)
      {
        F35LastError = ex.Message;
        return false;
      }
    }

    /// <summary>from-to aralığındaki satışlar: arşivdekiler (bellekte aynı id'si olanlar atlanır)
    /// ve ardından bellekteki kayıtlar.</summary>
    public List<JObj> F35SalesRange(string from, string to)
    {
      // Ids of in-memory sales are collected so archived rows with the same id are skipped and the
      // in-memory version wins. Rows without an id are not collected.
      var mem = new HashSet<string>(StringComparer.Ordinal);
      foreach (var x in Arr("sales").Objs()) if (U.B(x["id"])) mem.Add(x.Str("id"));
      var res = Store.RangeExcept("sales", from, to, mem);
      foreach (var x in Arr("sales").Objs())
      {
        string k = F35Key(x["date"]);
        // Both ends are inclusive. The results are archive rows first, then memory rows, with no
        // sorting.
        if (string.CompareOrdinal(k, from) >= 0 && string.CompareOrdinal(k, to) <= 0) res.Add(x);
      }
      return res;
    }

    /// <summary>Satışı önce bellekte, bulunamazsa arşivde arar.</summary>
    public JObj FindSaleAnywhere(string id)
    {
      var mem = JArrExt.FindByIdCi(Arr("sales"), id);
      if (mem != null) return mem;
      return Store.FindRow("sales", id);
    }

    bool HandleF35Api(Ctx c, string path, string method)
    {
      if (!path.StartsWith("/api/f35/", StringComparison.Ordinal)) return false;
      // Only POST requests read the body; for GET, from and to are empty and the sales route
      // rejects them.
      var body = method == "POST" ? (c.ObjOrNull() ?? new JObj()) : new JObj();
      switch (path)
      {
        case "/api/f35/sales":
          {
            string from = body.Str("from"), to = body.Str("to");
            if (!U.Match(from, "^\\d{4}-\\d{2}-\\d{2}$") || !U.Match(to, "^\\d{4}-\\d{2}-\\d{2}$") || string.CompareOrdinal(from, to) > 0)
              throw new UserError("Tarih aralığı geçersiz.");
            DateTime df, dt;
            // Parsing also rejects dates that pass the pattern but do not exist, such as a 30th of
            // February.
            if (!DateTime.TryParse(from, U.Inv, System.Globalization.DateTimeStyles.None, out df) || !DateTime.TryParse(to, U.Inv, System.Globalization.DateTimeStyles.None, out dt))
              throw new UserError("Tarih aralığı geçersiz.");
            if ((dt - df).TotalDays > 1100) throw new UserError("En fazla 3 yıllık aralık seçilebilir.");
            bool isRestaurant = U.Eq(Settings.Str("businessSector"), "restaurant");
            // Restaurant businesses see only sales with a restaurantOrderId; all other businesses
            // see only sales without one.
            var sales = F35SalesRange(from, to).Where(s => U.B(s["restaurantOrderId"]) == isRestaurant).ToList();
            c.SendJson(U.O("ok", true, "from", from, "to", to, "sales", ArrOf(sales), "salesFrom", Store.Cutoff));
            return true;
          }
        case "/api/f35/status":
          c.SendJson(U.O("ok", true, "salesFrom", Store.Cutoff, "months", new JArr(Store.Months("sales").Cast<object>()),
            "lastError", F35LastError, "live", (long)Arr("sales").Count));
          return true;
        default: throw new UserError("İşlem bulunamadı.");
      }
    }

    // ------------------------------------------------------------
    // F29 - İşlem şifresiyle korunan işlemler.
    // ------------------------------------------------------------

    /// <summary>Korunan bir POST isteğinde işlem şifresini denetler; 5 dakikada 5 hatalı denemeden
    /// sonra kilitlenir. True = yanıt gönderildi, istek işlenmemeli.</summary>
    bool AssertF29Approval(Ctx c, string path, string method)
    {
      // Only POST requests to paths listed in F29Protected are checked, and the first matching
      // entry's action name is used.
      if (method != "POST") return false;
      string action = null;
      foreach (var p in F29Protected)
        if (p.Key == path) { action = p.Value; break; }
      if (action == null) return false;
      // Terminal-capture and F26Internal requests skip the password entirely.
      if (c.TerminalCapture || c.F26Internal) return false;
      DateTime now = DateTime.Now;
      // Failures older than five minutes are removed first. While five remain, the request is
      // refused before the password is read, so even the right password waits until the oldest
      // failure ages out.
      _f29Fails.RemoveAll(t => (now - t).TotalMinutes > 5);
      if (_f29Fails.Count >= 5)
      {
        c.SendJson(U.O("ok", false, "error", "Çok fazla hatalı şifre denemesi. 5 dakika sonra tekrar deneyin.", "approval", U.O("action", action, "locked", true)), 403);
        return true;
      }
      string header = c.Header("X-Belrevex-Approve");
      // A missing header asks for the password and is not counted as a failed attempt.
      if (header.Length == 0)
      {
        c.SendJson(U.O("ok", false, "error", "\"" + action + "\" için işlem şifresi gerekir.", "approval", U.O("action", action)), 403);
        return true;
      }
      string pass;
      // The header is URL-decoded. Malformed encoding becomes an empty password, which is then
      // hashed and compared like any other.
      try { pass = Uri.UnescapeDataString(header); } catch { pass = ""; }
      if (HashText(pass) != F29Hash())
      {
        _f29Fails.Add(now);
        c.SendJson(U.O("ok", false, "error", "İşlem şifresi hatalı.", "approval", U.O("action", action, "wrong", true)), 403);
        return true;
      }
      // Success resets the failure count. The audit entry is best-effort, and returning false lets
      // the request continue.
      _f29Fails.Clear();
      try
      {
        InitializeOperationsState();
        var user = SessionUser(c);
        AddOperationAudit("Şifreli işlem: " + action, user != null ? user.Str("displayName") : "", U.O("onay", "İşlem şifresi"));
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Uses the stored hash; when none is set, it falls back to the hash of a built-in default.
    /// </summary>
    string F29Hash()
    {
      var f = State.Obj("f29");
      if (f != null && f.Str("hash").Length > 0) return f.Str("hash");
      return HashText("1453");
    }

    void SetF29Password(Ctx c)
    {
      AssertRole(c, "Yönetici");
      var body = c.Obj();
      // The current password must match before anything is checked or changed.
      if (HashText(body.Str("current")) != F29Hash()) throw new UserError("Mevcut işlem şifresi hatalı.");
      string next = body.Str("new");
      // The new password must be 4–32 characters and match its repetition; only its hash is
      // stored.
      if (next.Length < 4 || next.Length > 32) throw new UserError("Yeni işlem şifresi 4–32 karakter olmalı.");
      if (next != body.Str("repeat")) throw new UserError("Yeni şifre ile tekrarı aynı değil.");
      State.ObjOrNew("f29").Set("hash", HashText(next));
      // Audit errors are ignored, so the password change is still saved.
      try
      {
        InitializeOperationsState();
        var user = SessionUser(c);
        AddOperationAudit("İşlem şifresi değiştirildi", user != null ? user.Str("displayName") : "", new JObj());
      }
      catch { }
      Save();
      c.SendJson(U.O("ok", true));
    }

    /// <summary>
    /// Adds only the missing collections and leaves existing data untouched, so repeated calls are
    /// harmless. It returns the live f91 object from State.
    /// </summary>
    public JObj InitializeF91()
    {
      InitializeOperationsState();
      var f = State.ObjOrNew("f91");
      foreach (string k in new[] { "coupons", "gifts", "giftLog", "serialProducts", "installments", "timeclock", "warehouses", "transfers" })
        if (!f.Has(k)) f.Set(k, new JArr());
      if (!f.Has("primRates")) f.Set("primRates", new JObj());
      if (!f.Has("whStock")) f.Set("whStock", new JObj());
      return f;
    }
  }
}
