/*
 * Turns completed sales and returns into local invoice records and converts those records into the
 * JSON bodies the e-invoicing provider's web API expects. InvoiceFromSale99 and ReturnInvoice99
 * write into the shared invoices array from InitializeF26 and draw numbers from one shared
 * invoiceSeq counter. ReturnInvoice99 then passes its new record straight to the send action
 * through InvokeEDoc99Core. NvReady, NvCustomer, NvAlias and NvInvoicePayload supply what a send
 * needs: a settings check, the recipient block, the mailbox label and the document body. Every
 * request goes through NvHttp and NvJson, which turn status codes and the provider's structured
 * errors (NvErrorText, NvErrorCode) into UserError or NvError exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Acts purely as a guard and returns nothing. It throws UserError unless the configured
        /// provider is the supported one and an API key is set.
        /// </summary>
        private void NvReady()
        {
            var p = NvConf();
            // The provider setting must match this value through U.Eq, and any other integrator
            // stops here.
            if (!U.Eq(p.Str("provider"), "Nilvera"))
                throw new UserError("Programdan doğrudan gönderim şu an Nilvera ile çalışır. " +
                    "Entegratör olarak Nilvera’yı seçin; diğer entegratörler için Belrevex Bilişim’le görüşün.");
            // An empty key is rejected here, before any request, rather than surfacing later as
            // the 401 message in NvJson.
            if (p.Str("apiKey").Length == 0)
                throw new UserError("Nilvera API anahtarı girilmemiş (Nilvera Portal › API Tanımları › Yeni Anahtar).");
        }

        // ════════════════════════════════ NİLVERA (doğrudan API) ════════════════════════════════
        // Nilvera HTTP Header Bearer ApiKey. Her ortamın (test/canlı) kendi API anahtarı vardır; ikisi ayrıdır.
        private App.MpResponse NvHttp(string method, string url, string body)
        {
            // Every request carries the API key as a bearer token and declares a JSON body. The
            // key is read from settings on each call, so a changed key applies to the next
            // request.
            return MpHttp("nilvera", "Nilvera", method, url,
                new Dictionary<string, string> { { "Authorization", "Bearer " + NvConf().Str("apiKey") } },
                body, "application/json; charset=utf-8", 45000);
        }

        /// <summary>Nilvera'nın yapılandırılmış hatalarından insan diline (neden + besleme).</summary>
        private static string NvErrorText(object o)
        {
            // The payload may be an object or an array. An array whose first element is an object
            // is read as that object. Otherwise the elements are joined as text, so ["a","b"]
            // gives "a · b".
            var j = o as JObj; var arr = o as JArr;
            if (arr != null && arr.Count > 0)
            {
                if (arr[0] is JObj) j = (JObj)arr[0];
                else return Clip98(string.Join(" · ", arr.Select(x => Json.ToStr(x))), 300);
            }
            // Text, numbers and null give an empty string, which lets NvJson fall back to its
            // generic message.
            if (j == null) return "";
            // Both capitalisations of the errors key are accepted.
            var errs = j.Arr("Errors") ?? j.Arr("errors");
            if (errs != null && errs.Count > 0)
            {
                var parts = new List<string>();
                // At most three errors are shown, and the joined text is clipped to 300 characters
                // through Clip98, so a long validation list stays readable.
                foreach (var e in errs.Take(3))
                {
                    var em = e as JObj;
                    if (em == null) { parts.Add(Json.ToStr(e)); continue; }
                    var txt = (em.Str("Description") + " " + em.Str("Detail")).Trim();
                    var code = Json.ToStr(em["Code"]);
                    // For example, Code 5 with Description "Duplicate" becomes "[5] Duplicate",
                    // while an entry without a code shows only its text.
                    parts.Add((code.Length > 0 ? "[" + code + "] " : "") + txt);
                }
                return Clip98(string.Join(" · ", parts), 300);
            }
            // When there is no errors array, the first non-empty field among these message-style
            // keys is used, in this order.
            foreach (var k in new[] { "Message", "message", "title", "detail" })
                if (j.Str(k).Length > 0) return Clip98(j.Str(k), 300);
            return "";
        }

        /// <summary>Nilvera hatasındaki kod (6: nihai tüketici reddi, 5/13: mükerrer…).</summary>
        private static string NvErrorCode(object o)
        {
            // Only an object payload is inspected, and only the first error's code is returned.
            // Arrays and plain text give an empty code.
            var j = o as JObj;
            if (j == null) return "";
            var errs = j.Arr("Errors") ?? j.Arr("errors");
            if (errs == null || errs.Count == 0) return "";
            var em = errs[0] as JObj;
            return em == null ? "" : Json.ToStr(em["Code"]);
        }

        /// <summary>Nilvera cevabını tek düze çözer; hatayı kullanıcının anlayacağı dilde verir.</summary>
        private object NvJson(App.MpResponse r)
        {
            // 401 and 403 are checked before the body is parsed, so key problems always produce
            // these fixed guidance messages whatever the server sent.
            if (r.Status == 401) throw new UserError("Nilvera API anahtarı geçersiz ya da süresi dolmuş. " +
                "Nilvera Portal › API Tanımları’ndan yeni anahtar oluşturun (test ve canlı anahtarlar ayrıdır).");
            if (r.Status == 403) throw new UserError("Nilvera API anahtarının bu işlem için yetkisi yok. " +
                "Anahtarı oluştururken e-Fatura ve e-Arşiv yetkilerini seçin.");
            object data = null;
            var t = r.Text.Trim();
            // A body that fails to parse is kept as raw text only on success. On an error status
            // it stays null, so the thrown message falls back to the generic text.
            if (t.Length > 0) { try { data = Json.Parse(t); } catch { if (r.Status < 400) data = t; } }
            // Any status of 400 or more throws NvError carrying the status and the first error
            // code, which lets callers such as NvAlias branch on specific statuses.
            if (r.Status >= 400)
            {
                var msg = NvErrorText(data);
                throw new NvError(r.Status, NvErrorCode(data),
                    "Nilvera hatası (" + r.Status + "): " + (msg.Length > 0 ? msg : "işlem yapılamadı."));
            }
            // A successful empty body comes back as an empty object, so callers can read fields
            // without null checks.
            return data ?? new JObj();
        }

        /// <summary>
        /// Keeps only digit characters, and null becomes an empty string. For example, "123
        /// 456-7890" gives "1234567890".
        /// </summary>
        private static string NvDigits(string s)
        {
            return new string((s ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>Kalem birimi: Nilvera UBL birim kodu (undefined birim reddediliyor).</summary>
        private static string NvUnit(string u)
        {
            // Trims, lowercases invariantly and maps dotless ı to i, so "Kılo" and "KILO" both
            // reach the kilo check.
            var k = (u ?? "").Trim().ToLowerInvariant().Replace("ı", "i");
            // Empty and piece-like units map to C62. C62 is also the fallback at the end, so an
            // unrecognised unit is never sent undefined.
            if (k.Length == 0 || k.StartsWith("adet") || k == "ad" || k == "porsiyon" || k == "tane") return "C62";
            if (k == "kg" || k.StartsWith("kilo")) return "KGM";
            if (k == "g" || k == "gr" || k.StartsWith("gram")) return "GRM";
            if (k == "lt" || k == "l" || k.StartsWith("litre")) return "LTR";
            if (k == "ml") return "MLT";
            // metrekare is tested before the metre prefix below. Swapping the two checks would map
            // square metres to MTR.
            if (k.StartsWith("metrekare")) return "MTK";
            if (k == "gece") return "DAY";
            // m and mt are compared for equality, not as prefixes, so m2 and m3 fall through to
            // their own checks.
            if (k == "m" || k == "mt" || k.StartsWith("metre")) return "MTR";
            if (k == "m2" || k == "m²") return "MTK";
            if (k == "m3" || k == "m³") return "MTQ";
            if (k.StartsWith("paket")) return "PA";
            if (k.StartsWith("kutu") || k.StartsWith("koli")) return "BX";
            if (k.StartsWith("set") || k.StartsWith("takim")) return "SET";
            // ç is not normalised above, so both the ASCII and the Turkish spellings are listed;
            // the same applies to gün below.
            if (k.StartsWith("cift") || k.StartsWith("çift")) return "PR";
            if (k.StartsWith("saat")) return "HUR";
            if (k.StartsWith("gun") || k.StartsWith("gün")) return "DAY";
            // Any unit starting with ay maps to months.
            if (k.StartsWith("ay")) return "MON";
            return "C62";
        }

        /// <summary>
        /// Rounds halves away from zero instead of Math.Round's default to-even. For example, 1.125
        /// gives 1.13 here but 1.12 by default.
        /// </summary>
        private static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>Nilvera müşteri bilgisi: vergi/kimlik numarası yoksa nihai tüketici numarasıyla,
        /// il/ilçe yoksa adresin sonundan ya da ayarlardaki varsayılanlardan doldurulur.</summary>
        private JObj NvCustomer(JObj inv, JObj c)
        {
            // The saved customer record is consulted only when the invoice is linked to a
            // customer. Otherwise everything comes from the invoice's party fields.
            var cust = inv.Str("partyType") == "customer" ? FindCustomer(inv.Str("partyId")) : null;
            // A stored tax number is used only if it has 10 or 11 digits. Otherwise the free-text
            // partyTax is searched.
            var tax = NvDigits(cust != null ? cust.Str("taxNumber") : "");
            if (tax.Length != 10 && tax.Length != 11)
            {
                // The lookarounds require a standalone run of exactly 11 or 10 digits. So "Kadıköy
                // 1234567890" yields 1234567890, while a 12-digit run matches nothing.
                var tm = Regex.Match(inv.Str("partyTax"), @"(?<!\d)(\d{11}|\d{10})(?!\d)");
                tax = tm.Success ? tm.Groups[1].Value : "";
            }
            // GİB'in bilinen nihai tüketici VKN'si (11111111111) — kimliksiz satış.
            if (tax.Length == 0) tax = AnonTaxNo99;
            // With the fallback below, partyTax "Kadıköy 1234567890" leaves office "Kadıköy".
            // Digits, slashes and hyphens become spaces, and only the ends are trimmed.
            var office = (cust != null ? cust.Str("taxOffice") : "");
            // Vergi dairesi kayıtlı değilse "Vergi dairesi + numara" metninden numara ayıklanır.
            if (office.Length == 0)
                office = Regex.Replace(inv.Str("partyTax"), @"[\d/\-]+", " ").Trim();
            var name = inv.Str("partyName").Trim();
            // A nameless recipient is sent as a final consumer instead of failing.
            if (name.Length == 0) name = "Nihai Tüketici";
            var addr = inv.Str("partyAddress").Trim();
            // The invoice's own address takes precedence, and the customer record only fills a
            // blank.
            if (addr.Length == 0 && cust != null) addr = cust.Str("address").Trim();
            var city = inv.Str("partyCity"); var district = inv.Str("partyDistrict");
            // Adres defterinde ilçe/il ayrı alanlarda yok ("… Sokak/Kadıköy/İstanbul" biçiminde geliyor).
            var tail = Regex.Match(addr, @"(\p{L}[\p{L}.]*)\s*/\s*(\p{L}[\p{L}.]*)\s*$");
            // The parsed tail is used only when no city was given explicitly, and it then replaces
            // the district as well.
            if (city.Length == 0 && tail.Success)
            {
                district = tail.Groups[1].Value.Trim();
                city = tail.Groups[2].Value.Trim();
            }
            if (city.Length == 0)
            {
                // The settings defaults replace city and district together. With no default city,
                // the recipient block cannot be built.
                city = c.Str("city"); district = c.Str("district");
                if (city.Length == 0)
                    throw new UserError("Alıcının ilini yazın: adresin sonuna “İlçe/İl” ekleyin " +
                        "(ör. Kadıköy/İstanbul) ya da e-Fatura ayarlarına varsayılan il ve ilçe girin.");
            }
            // İlçe bilinmiyorsa genel ilçe olarak Merkez yazılır.
            if (district.Length == 0) district = "Merkez";
            // A recipient with no address gets district and city as the address, for example
            // "Merkez Ankara".
            if (addr.Length == 0) addr = district + " " + city;
            // The email prefers the invoice value over the customer record, while the phone comes
            // only from the customer record.
            return new JObj {
                { "TaxNumber", tax }, { "Name", name },
                { "TaxOffice", office }, { "Address", addr }, { "District", district }, { "City", city },
                { "Country", "Türkiye" },
                { "Mail", inv.Str("partyEmail").Length > 0 ? inv.Str("partyEmail") : ((cust != null) ? cust.Str("email") : "") },
                { "Phone", cust != null ? cust.Str("phone") : "" }
            };
        }

        /// <summary>Alıcının e-fatura posta adresi (pk etiketli olanı öncelikli).</summary>
        private string NvAlias(string tax) { return NvAlias(tax, "Invoice"); }

        /// <summary>
        /// Returns the recipient's active mailbox label for the given user type. It returns an
        /// empty string for the anonymous number, a malformed number or an unregistered one.
        /// </summary>
        private string NvAlias(string tax, string userType)
        {
            if (tax == AnonTaxNo99) return ""; // nihai tüketici — gerçek VKN değil, sorgulanmaz
            // Numbers of any other length return empty without a request.
            if (tax.Length != 10 && tax.Length != 11) return "";
            var r = NvHttp("GET", NvBase("general") + "/GlobalCompany/GetGlobalCustomerInfo/" + tax + "?globalUserType=" + userType, null);
            // No content or not found means no mailbox of this type, so an empty label is returned
            // instead of an error.
            if (r.Status == 404 || r.Status == 204) return "";
            object data;
            // NvJson also throws for 404 and 422, and those are treated here as not registered.
            // Every other failure, including the key errors raised as UserError, still propagates.
            try { data = NvJson(r); } catch (NvError e) { if (e.Status == 404 || e.Status == 422) return ""; throw; }
            // The service may answer with one object or an array, and only the first array element
            // is used.
            var o = data as JObj ?? ((data as JArr != null && ((JArr)data).Count > 0) ? ((JArr)data)[0] as JObj : null);
            if (o == null) return "";
            var aliases = o.Arr("Aliases");
            if (aliases == null) return "";
            // Aliases with a non-empty DeletionTime are dropped, as are nameless ones, and the
            // remaining order is kept.
            var list = aliases.Objs().Where(x => x["DeletionTime"] == null || Json.ToStr(x["DeletionTime"]).Length == 0)
                .Select(x => x.Str("Name")).Where(n => n.Length > 0).ToList();
            // A label containing defaultpk is preferred, otherwise the first remaining one. For
            // example, ["a", "x:defaultpk"] yields the second.
            return list.FirstOrDefault(n => n.IndexOf("defaultpk", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? list.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Builds the request body. Kind efatura wraps the document under EInvoice together with
        /// the mailbox label taken from cust's _alias field; any other kind goes under
        /// ArchiveInvoice. cust is the block built by NvCustomer.
        /// </summary>
        private JObj NvInvoicePayload(JObj inv, JObj cust, string kind, string uuid, JObj c)
        {
            var lines = new JArr();
            double total = 0, vat = 0, disc = 0;
            var rateAmt = new Dictionary<int, double>();
            var exempt = false; int idx = 0;
            // ArrOrNew turns a missing lines array into an empty one, which then hits the no-lines
            // error below.
            foreach (var L in inv.ArrOrNew("lines").Objs())
            {
                double qty = L.Num("qty"); double pr = L.Num("price"); double vr = L.Num("vat");
                // A line that carries discount was precomputed by InvoiceFromSale99 or
                // ReturnInvoice99, so its stored net and VAT are used as they are. Plain lines are
                // recomputed from quantity, price and rate.
                double d = L.Has("discount") ? L.Num("discount") : 0; // İskontolu satırda ne gelirse onu kullan
                double net = L.Has("discount") ? L.Num("net") : R2(qty * pr);
                // For a plain line with qty 3, price 7.25 and VAT 8, this gives net 21.75 and VAT
                // R2(1.74) = 1.74.
                double vatA = L.Has("discount") ? L.Num("vatAmount") : R2(net * vr / 100);
                // The rate is rounded to an integer key, so 18.0 and 17.99 share bucket 18. A zero
                // rate marks the whole invoice as VAT exempt.
                int ri = (int)Math.Round(vr);
                if (ri == 0) exempt = true;
                total += net; vat += vatA; disc += d;
                // VAT is summed per integer rate for the per-rate totals set after the loop.
                rateAmt[ri] = (rateAmt.ContainsKey(ri) ? rateAmt[ri] : 0) + vatA;
                var prod = FindProduct(L.Str("productId"));
                // Index is one-based. SellerCode prefers the product barcode, then its id, and is
                // empty when FindProduct returns null.
                lines.Add(new JObj {
                    { "Index", (++idx).ToString(CultureInfo.InvariantCulture) },
                    { "SellerCode", prod != null ? (prod.Str("barcode").Length > 0 ? prod.Str("barcode") : prod.Str("id")) : "" },
                    { "Name", Clip98(L.Str("desc"), 250) },
                    { "Quantity", qty }, { "UnitType", NvUnit(L.Str("unit")) },
                    { "Price", pr },
                    { "AllowanceTotal", R2(d) }, { "KDVPercent", (double)ri }, { "KDVTotal", vatA }
                });
            }
            // An invoice with no lines is rejected before any totals are built.
            if (lines.Count == 0) throw new UserError("Faturada satır yok.");
            // Totals are rounded once after summing, so per-line rounding is not compounded again.
            total = R2(total); vat = R2(vat);
            var serie = kind == "efatura" ? c.Str("efaturaSerie") : c.Str("earsivSerie");
            // The series falls back to EFT or EAR when the settings leave it blank.
            if (serie.Length == 0) serie = kind == "efatura" ? "EFT" : "EAR";
            var isReturn = inv.Str("type") == "return";
            // IssueDate joins the record's own date with the current clock time, so resending an
            // older record keeps its date but gets a new time. LineExtensionAmount is the base
            // before discount: net 90 with discount 10 gives 100.
            var invoiceInfo = new JObj {
                { "UUID", uuid }, { "InvoiceType", isReturn ? "IADE" : "SATIS" }, { "InvoiceSerieOrNumber", serie },
                { "IssueDate", inv.Str("date") + "T" + DateTime.Now.ToString("HH:mm:ss", U.Inv) },
                { "CurrencyCode", "TRY" },
                { "LineExtensionAmount", R2(total + disc) }, { "GeneralAllowanceTotal", R2(disc) },
                { "KdvTotal", vat },
                // Ödeme vergi dahil satır toplamı — kalem iskontosu uygulandıktan sonraki tutar.
                { "PayableAmount", R2(total + vat) }
            };
            // Only these five rates get a per-rate total field. Other buckets, including 0, still
            // count in KdvTotal.
            foreach (var rr in new[] { 1, 8, 10, 18, 20 })
                if (rateAmt.ContainsKey(rr)) invoiceInfo.Set("GeneralKDV" + rr + "Total", R2(rateAmt[rr]));
            if (exempt)
            {
                // When any line is zero-rated, the exemption code from settings is attached, or
                // 351 when none is set.
                var code = c.Str("kdvExemption").Length > 0 ? c.Str("kdvExemption") : "351";
                invoiceInfo.Set("TaxExemptionReasonInfo", new JObj { { "KDVExemptionReasonCode", code } });
            }
            // Called once the base totals and lines exist, and before the return, fiscal receipt
            // and profile fields are added.
            K16NvTaxes(inv, invoiceInfo, lines);
            if (isReturn)
            {
                // A return record without returnOf still produces a reference entry, with a blank
                // number and a date of only T00:00:00.
                var ro = inv.Obj("returnOf") ?? new JObj();
                invoiceInfo.Set("ReturnInvoiceInfo", new JArr {
                    new JObj { { "InvoiceNumber", ro.Str("number") }, { "IssueDate", ro.Str("date") + "T00:00:00" } }
                });
            }
            var okcInfo = inv.Obj("okc");
            // Fiscal receipt details are added only when the stored okc object has a fiscal
            // number. InvoiceFromSale99 writes that object in this shape.
            if (okcInfo != null && okcInfo.Str("fiscalNo").Length > 0)
            {
                invoiceInfo.Set("OKCInfo", new JObj {
                    { "ID", okcInfo.Str("fiscalNo") },
                    { "IssueDate", okcInfo.Str("date") },
                    { "Time", okcInfo.Str("time") },
                    { "ZNo", okcInfo.Str("zNo") },
                    { "EndPointID", okcInfo.Str("serialNo") },
                    { "DocumentDescription", "Yazarkasa fişi" }
                });
            }
            // The e-invoice profile must be one of the two accepted values, and anything else in
            // settings falls back to TEMELFATURA.
            if (kind == "efatura")
                invoiceInfo.Set("InvoiceProfile", U.In(c.Str("profile"), "TEMELFATURA", "TICARIFATURA") ? c.Str("profile") : "TEMELFATURA");
            else
            {
                // İnternet satışlarında e-arşiv, satış platformu/gönderim türü ve internet satışı
                // bilgisini (web sitesi, ödeme aracısı, taşıyıcı) ister; diğer satışlar NORMAL gider.
                if (U.In(inv.Str("source"), "trendyol", "hepsiburada", "n11"))
                {
                    var plat = inv.Str("source");
                    var site = plat == "trendyol" ? "https://www.trendyol.com"
                               : plat == "n11" ? "https://www.n11.com" : "https://www.hepsiburada.com";
                    var payer = plat == "trendyol" ? "Trendyol" : plat == "n11" ? "n11" : "Hepsiburada";
                    // The order date is reformatted to yyyy-MM-dd when it parses. Otherwise the
                    // invoice date serves as the payment date.
                    var od = DateTime.TryParse(inv.Str("orderDate"), U.Inv, DateTimeStyles.AssumeLocal, out var odd)
                             ? odd.ToString("yyyy-MM-dd", U.Inv) : inv.Str("date");
                    invoiceInfo.Set("SalesPlatform", "INTERNET");
                    invoiceInfo.Set("SendType", "ELEKTRONIK");
                    // The payment agent is the marketplace name, and the carrier falls back to
                    // that name plus " kargo" when the record has no cargo value.
                    invoiceInfo.Set("InternetInfo", new JObj {
                        { "WebSite", site },
                        { "PaymentMethod", "ODEMEARACISI" },
                        { "PaymentAgentName", payer },
                        { "PaymentDate", od },
                        { "TransporterName", inv.Str("cargo").Length > 0 ? inv.Str("cargo") : payer + " kargo" },
                        { "TransportDate", inv.Str("date") }
                    });
                }
                else
                {
                    invoiceInfo.Set("SalesPlatform", "NORMAL");
                    invoiceInfo.Set("SendType", "ELEKTRONIK");
                }
            }
            var notes = new JArr();
            // The user's note comes first, clipped to 300 characters, followed by the program's
            // own invoice number for cross-reference.
            if (inv.Str("note").Length > 0) notes.Add(Clip98(inv.Str("note"), 300));
            notes.Add("Program fatura no: " + inv.Str("no"));
            var root = new JObj { { "InvoiceInfo", invoiceInfo }, { "CompanyInfo", null }, { "CustomerInfo", cust },
                                  { "InvoiceLines", lines }, { "Notes", notes } };
            // Any kind other than efatura is built as an e-archive document.
            if (kind != "efatura")
                return new JObj { { "ArchiveInvoice", root } };
            // e-Fatura alıcının posta kutusu etiketine gönderilir.
            return new JObj { { "EInvoice", root }, { "CustomerAlias", cust.Str("_alias") } };
        }

        /// <summary>Satıştan yerel fatura kaydı üretir (ödeme satıştan alınır); Nilvera'ya göndermez.</summary>
        private JObj InvoiceFromSale99(JObj b, string uname)
        {
            // The sale is matched by id in the sales array. Cancelled sales are refused at once.
            var sale = Arr("sales").Objs().FirstOrDefault(x => x.Str("id") == b.Str("saleId"));
            if (sale == null) throw new UserError("Satış bulunamadı.");
            if (sale.Bool("cancelled")) throw new UserError("İptal edilmiş satışa fatura kesilmez.");
            var saleData = InitializeF26();
            // A sale links to at most one invoice through invoiceId. That record is reused instead
            // of duplicated when an earlier attempt did not finish.
            var existing = sale.Str("invoiceId").Length > 0 ? saleData.ArrOrNew("invoices").FindByIdCi(sale.Str("invoiceId")) : null;
            if (existing != null)
            {
                var edocExisting = existing.Obj("edoc");
                if (edocExisting != null && edocExisting.Str("number").Length > 0 && edocExisting.Str("status") != "cancelled")
                    throw new UserError("Bu satışın faturası zaten kesildi: " + edocExisting.Str("number") + ".");
                // A cancelled e-document frees the sale, so a brand-new record is created below.
                if (edocExisting != null && edocExisting.Str("status") == "cancelled")
                    existing = null;
                // A send left in sending or unknown state without a number is checked with
                // NvFillNumber first. If it returns true, the record is set to waiting, saved, and
                // the user is stopped so no second document is created. Otherwise the record is
                // marked error and reused below.
                if (edocExisting != null && U.In(edocExisting.Str("status"), "sending", "unknown") && edocExisting.Str("number").Length == 0)
                {
                    if (NvFillNumber(edocExisting))
                    {
                        edocExisting.Set("status", "waiting");
                        // Saved before throwing so the waiting status survives the exception.
                        Save();
                        throw new UserError("Bu satışın faturası daha önce gönderilmiş" + (edocExisting.Str("number").Length > 0 ? ": " + edocExisting.Str("number") : "") + ". Muhasebe › Faturalar’dan görüntüleyin.");
                    }
                    edocExisting.Set("status", "error");
                }
            }
            var cust = FindCustomer(b.Str("customerId"));
            // The sale's own customer is used only when the request named no customer at all. A
            // requested id that is not found leaves cust null.
            if (cust == null && sale.Str("customerId").Length > 0 && b.Str("customerId").Length == 0) cust = FindCustomer(sale.Str("customerId"));
            // Request fields go through ReadRestaurantText with limits of 120, 60, 200 and 120
            // characters. Blank ones are filled from the customer below.
            var partyName = ReadRestaurantText(b["name"], 120, false);
            var partyTax = NvDigits(b.Str("taxNumber"));
            var partyOffice = ReadRestaurantText(b["taxOffice"], 60, false);
            var partyAddress = ReadRestaurantText(b["address"], 200, false);
            var partyEmail = ReadRestaurantText(b["email"], 120, false);
            if (cust != null)
            {
                if (partyName.Length == 0) partyName = cust.Str("name");
                if (partyTax.Length == 0) partyTax = NvDigits(cust.Str("taxNumber"));
                if (partyOffice.Length == 0) partyOffice = cust.Str("taxOffice");
                if (partyAddress.Length == 0) partyAddress = cust.Str("address");
                if (partyEmail.Length == 0) partyEmail = cust.Str("email");
                // With saveCustomer set, the non-empty entered values are written back onto the
                // customer record.
                if (b.Bool("saveCustomer"))
                {
                    if (partyTax.Length > 0) cust.Set("taxNumber", partyTax);
                    if (partyOffice.Length > 0) cust.Set("taxOffice", partyOffice);
                    if (partyAddress.Length > 0) cust.Set("address", partyAddress);
                    if (partyEmail.Length > 0) cust.Set("email", partyEmail);
                }
            }
            // An empty tax number is allowed, and NvCustomer later substitutes the final-consumer
            // number.
            if (partyTax.Length > 0 && partyTax.Length != 10 && partyTax.Length != 11)
                throw new UserError("Vergi numarası 10, T.C. kimlik numarası 11 hane olmalı.");
            if (partyEmail.Length > 0 && !Regex.IsMatch(partyEmail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                throw new UserError("E-posta adresi geçersiz.");
            if (partyName.Length == 0) throw new UserError("Faturadaki alıcının adını yazın.");
            // Lines with a quantity of zero or less are dropped before any totals are taken.
            var lines = sale.ArrOrNew("items").Objs().Where(x => x.Num("qty") > 0).ToList();
            if (lines.Count == 0) throw new UserError("Satışta ürün yok.");
            var lineTotal = lines.Sum(x => x.Num("total"));
            var grand = sale.Num("total");
            if (grand <= 0) throw new UserError("Tutarı sıfır olan satışa fatura kesilmez.");
            // factor spreads the sale total over the lines in proportion, carrying sale-level
            // discounts or surcharges into each line. Lines of 60 and 40 with a sale total of 90
            // give factor 0.9.
            var factor = lineTotal > 0 ? grand / lineTotal : 1;
            var remaining = grand; var jlines = new JArr();
            double netT = 0, vatT = 0, discT = 0;
            for (int k = 0; k < lines.Count; k++)
            {
                var L = lines[k];
                var vr = L.Num("vat"); var qty = L.Num("qty"); var lineGross = L.Num("total");
                // The last line takes whatever remains, so the rounded gross amounts add up
                // exactly to the sale total. Three lines of 10 with a total of 20 get 6.67, 6.67
                // and 6.66.
                var gross = k == lines.Count - 1 ? R2(remaining) : R2(lineGross * factor);
                remaining -= gross;
                // Gross amounts include VAT, so the net is found by dividing out the rate. Gross
                // 108 at 8% gives net 100 and VAT 8.
                var lineNet = R2(lineGross / (1 + vr / 100.0));
                var net = R2(gross / (1 + vr / 100.0));
                var vatAmount = R2(gross - net);
                // The discount is the net lost to the factor. When the factor raised the line, the
                // discount is zero and the list net drops to the charged net, so price times qty
                // still matches.
                var disc = R2(lineNet - net);
                if (disc < 0) { lineNet = net; disc = 0; }
                // The unit price keeps eight decimals so that qty × price reproduces the net
                // before discount. qty is positive after the filter above.
                var price = Math.Round(lineNet / qty, 8, MidpointRounding.AwayFromZero);
                jlines.Add(new JObj { { "desc", Clip98(L.Str("name"), 120) }, { "qty", qty }, { "unit", L.Str("unit") }, { "price", price }, { "vat", vr }, { "discount", disc }, { "net", net }, { "vatAmount", vatAmount }, { "productId", L.Str("productId") } });
                netT += net; vatT += vatAmount; discT += disc;
            }
            JObj okc = null;
            var okc39 = sale.Obj("okc39");
            // Receipt details are copied only from an approved fiscal receipt that has a fiscal
            // number.
            if (okc39 != null && okc39.Str("status") == "done" && okc39.Str("fiscalNo").Length > 0)
            {
                // Fişin tarihi ve saati satışın tarihinden alınır.
                DateTime.TryParse(sale.Str("date"), U.Inv, DateTimeStyles.RoundtripKind, out var dt);
                // The stored timestamp is converted to local time. If it does not parse, dt stays
                // DateTime.MinValue.
                var sd = dt.ToLocalTime();
                // The serial number falls back to the one in the shared okc39 hugin settings when
                // the receipt lacks it.
                okc = new JObj {
                    { "fiscalNo", okc39.Str("fiscalNo") }, { "zNo", okc39.Str("zNo") },
                    { "date", sd.ToString("yyyy-MM-dd", U.Inv) }, { "time", sd.ToString("HH:mm:ss", U.Inv) },
                    { "serialNo", okc39.Str("serialNo").Length > 0 ? okc39.Str("serialNo")
                      : ((State.Obj("okc39") ?? new JObj()).Obj("hugin") ?? new JObj()).Str("serialNo") }
                };
            }
            // Gönderilemeyen önceki fatura kaydı varsa o yeniden kullanılır.
            JObj inv = existing;
            if (inv == null)
            {
                // invoiceSeq is shared with ReturnInvoice99, so SF and IF numbers come from one
                // sequence. The 42nd record gets SF, the four-digit year and 00042.
                saleData.Set("invoiceSeq", (long)(U.I(saleData["invoiceSeq"]) + 1));
                inv = new JObj {
                    { "id", U.NewId() }, { "type", "sales" }, { "no", "SF" + DateTime.Now.ToString("yyyy", U.Inv) + Tf("{0:00000}", new object[] { U.I(saleData["invoiceSeq"]) }) },
                    { "createdAt", U.NowIso() }, { "userName", uname },
                    { "source", "sale" }, { "saleId", sale.Str("id") }
                };
                saleData.ArrOrNew("invoices").Add(inv);
            }
            // All party, line and total fields are rewritten on every call, so a reused record
            // reflects the latest input. partyTax is stored as office followed by number, the form
            // NvCustomer takes apart again.
            inv.Set("date", DateTime.Now.ToString("yyyy-MM-dd", U.Inv)).Set("dueDate", "")
             .Set("partyType", cust != null ? "customer" : "other").Set("partyId", cust != null ? cust.Str("id") : "")
             .Set("partyName", partyName)
             .Set("partyTax", (partyOffice.Length > 0 ? partyOffice + " " : "") + partyTax)
             .Set("partyAddress", partyAddress)
             .Set("partyEmail", partyEmail).Set("lines", jlines)
             .Set("net", R2(netT)).Set("vat", R2(vatT)).Set("discount", R2(discT)).Set("total", R2(netT + vatT)).Set("paid", R2(netT + vatT))
             .Set("payments", new JArr { new JObj { { "date", sale.Str("date") }, { "amount", R2(netT + vatT) }, { "method", sale.Str("payment") }, { "note", "Satış fişi " + sale.Str("receiptNo") } } })
             .Set("note", "Satış fişi " + sale.Str("receiptNo")).Set("posted", false).Set("stockApplied", false);
            // Onaylı yazarkasa fişi varsa önbilgisi faturaya eklenir.
            if (okc != null) inv.Set("okc", okc); else inv.Remove("okc");
            // edoc is kept only on a reused record whose previous edoc is not cancelled, so its
            // state, such as the error status set above, carries over.
            if (existing == null || existing.Obj("edoc") == null || existing.Obj("edoc").Str("status") == "cancelled") inv.Remove("edoc");
            // The sale is linked to the invoice here. Save is not called on this path.
            sale.Set("invoiceId", inv.Str("id")).Set("invoiceNo", inv.Str("no"));
            return inv;
        }

        /// <summary>Tamamlanmış satış iadesi için e-Fatura/e-Arşiv UBL-TR iade belgesi üretir.</summary>
        private JObj ReturnInvoice99(JObj b, string uname)
        {
            var data = InitializeF26();
            var original = data.ArrOrNew("invoices").FindByIdCi(b.Str("id"));
            // Only sales invoices issued as e-documents with a number, and neither in error nor
            // cancelled, can be returned against.
            if (original == null || original.Str("type") != "sales") throw new UserError("Asıl satış faturası bulunamadı.");
            var edoc = original.Obj("edoc");
            if (edoc == null || edoc.Str("number").Length == 0 || edoc.Str("status") == "error")
                throw new UserError("Asıl fatura e-Fatura / e-Arşiv olarak kesilmemiş; iade faturası kesilmez.");
            if (edoc.Str("status") == "cancelled")
                throw new UserError("Asıl e-Arşiv fatura iptal edilmiş; iade faturası gerekmez.");
            var sourceLines = original.ArrOrNew("lines").Objs().ToList();
            // returnedQty runs parallel to the original lines by index and is padded with zeros so
            // every line has a counter.
            var returned = original.ArrOrNew("returnedQty");
            while (returned.Count < sourceLines.Count) returned.Add(0.0);
            var lines = new JArr(); double net = 0, vat = 0, disc = 0;
            var counted = new List<KeyValuePair<int, double>>();
            foreach (var L in (b.Arr("lines") ?? new JArr()).Objs())
            {
                // Request lines refer to the originals by index. Out-of-range indexes and
                // non-positive quantities are skipped without error.
                var i = U.I(L["index"]);
                // Quantities are rounded to three decimals, and a 0.0005 tolerance absorbs float
                // drift. With 2 sold and 1.5 already returned, 0.5 more passes and 0.6 fails.
                var qty = Math.Round(L.Num("qty"), 3);
                if (i < 0 || i >= sourceLines.Count || qty <= 0) continue;
                var src = sourceLines[i];
                var available = Math.Round(src.Num("qty") - Json.ToNum(returned[i]) - counted.Where(x => x.Key == i).Sum(x => x.Value), 3);
                if (qty > available + 0.0005) throw new UserError(src.Str("desc") + " için en fazla " + available.ToString("0.###", U.Tr) + " iade edilebilir.");
                // Discounted source lines are scaled by the returned share. Returning 1 of 4 from
                // net 100, discount 8 and VAT 20 gives 25, 2 and 5.
                var ratio = qty / src.Num("qty");
                var lineNet = src.Has("discount") ? R2(src.Num("net") * ratio) : R2(qty * src.Num("price"));
                var lineDisc = src.Has("discount") ? R2(src.Num("discount") * ratio) : 0;
                var lineVat = src.Has("discount") ? R2(src.Num("vatAmount") * ratio) : R2(lineNet * src.Num("vat") / 100);
                lines.Add(new JObj { { "desc", src.Str("desc") }, { "qty", qty }, { "unit", src.Str("unit") }, { "price", src.Num("price") }, { "vat", src.Num("vat") }, { "discount", lineDisc }, { "net", lineNet }, { "vatAmount", lineVat }, { "productId", src.Str("productId") } });
                net += lineNet; vat += lineVat; disc += lineDisc;
                // Accepted quantities are applied to returnedQty only after every line has passed
                // validation, so a line that throws leaves all counters unchanged.
                counted.Add(new KeyValuePair<int, double>(i, qty));
            }
            if (lines.Count == 0) throw new UserError("İade edilecek satır ve adet seçin.");
            // Shares the invoiceSeq counter with sales invoices.
            data.Set("invoiceSeq", (long)(U.I(data["invoiceSeq"]) + 1));
            // Party details are copied from the original so the return goes to the same recipient.
            // returnOf keeps the e-document number and date that NvInvoicePayload places in
            // ReturnInvoiceInfo.
            var inv = new JObj {
                { "id", U.NewId() }, { "type", "return" },
                { "no", "IF" + DateTime.Now.ToString("yyyy", U.Inv) + Tf("{0:00000}", new object[] { U.I(data["invoiceSeq"]) }) },
                { "date", DateTime.Now.ToString("yyyy-MM-dd", U.Inv) }, { "dueDate", "" },
                { "partyType", original.Str("partyType") }, { "partyId", original.Str("partyId") },
                { "partyName", original.Str("partyName") }, { "partyTax", original.Str("partyTax") },
                { "partyAddress", original.Str("partyAddress") }, { "partyEmail", original.Str("partyEmail") },
                { "partyCity", original.Str("partyCity") }, { "partyDistrict", original.Str("partyDistrict") },
                { "lines", lines }, { "net", R2(net) }, { "vat", R2(vat) }, { "discount", R2(disc) },
                { "total", R2(net + vat) }, { "paid", R2(net + vat) }, { "payments", new JArr() },
                { "note", "İade: " + edoc.Str("number") + (b.Str("reason").Length > 0 ? " · " + ReadRestaurantText(b["reason"], 120, false) : "") },
                { "posted", false }, { "stockApplied", false },
                { "createdAt", U.NowIso() }, { "userName", uname },
                { "returnOf", new JObj { { "id", original.Str("id") }, { "no", original.Str("no") }, { "number", edoc.Str("number") }, { "date", original.Str("date") }, { "kind", edoc.Str("kind") }, { "alias", edoc.Str("alias") } } },
                { "saleReturnId", b.Str("saleReturnId") }
            };
            data.ArrOrNew("invoices").Add(inv);
            foreach (var k in counted)
                returned[k.Key] = Math.Round(Json.ToNum(returned[k.Key]) + k.Value, 3);
            original.ArrOrNew("returns").Add(inv.Str("id"));
            // The record and counters are saved before sending, so the return stays recorded even
            // if the send fails.
            Save();
            string message;
            // NvError and UserError from the send become the returned message instead of an
            // exception. inv["edoc"] is read after the attempt.
            try { message = (string)InvokeEDoc99Core("efatura/send", new JObj { { "id", inv.Str("id") } }, uname); }
            catch (App.NvError e) { message = e.Message; }
            catch (UserError e) { message = e.Message; }
            return new JObj { { "message", message }, { "invoiceId", inv.Str("id") }, { "invoiceNo", inv.Str("no") }, { "edoc", inv["edoc"] } };
        }

        /// <summary>Gönderilecek yerel fatura kaydını bulur; yalnız satış ve iade faturaları kabul edilir.</summary>
        private JObj NvFindInvoice(JObj b)
        {
            var inv = InitializeF26().ArrOrNew("invoices").FindByIdCi(b.Str("id"));
            if (inv == null) throw new UserError("Fatura bulunamadı.");
            // Any invoice type other than sales or return is refused.
            if (inv.Str("type") != "sales" && inv.Str("type") != "return") throw new UserError("Yalnız satış ve iade faturaları e-Fatura / e-Arşiv olarak gönderilir.");
            return inv;
        }
    }
}
