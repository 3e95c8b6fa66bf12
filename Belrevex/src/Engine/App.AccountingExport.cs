/*
 * Turns one calendar day of stored sales and returns into a balanced list of journal lines, then
 * reuses that builder for two outputs. The first is spreadsheet, CSV or XML voucher files over a
 * date range; the second is a daily sales invoice with collection payments posted to the online
 * accounting service's v4 API. ZJournal106 is the shared core: Days106 validates and expands the
 * range, InvokeAccExport106 renders the lines per format, and InvokeParasut106 combines the
 * journal summary with per-rate net bases taken from the same sales. Both paths read settings
 * objects from MpConf and write back into them: the last export record, the resolved contact id
 * and the list of already-posted days. A lock-guarded token cache sits in front of every API call,
 * and two static helpers normalize free text and parse amount strings written in mixed notations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Belrevex.Core;
namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        // ==================================================================
        // Muhasebe Paketi
        //
        // 1) ACCEXPORT — gün sonu satışları, muhasebecinin programına aktarabildiği
        //    biçimlerde (Luca / Excel / Mikro / Logo) yevmiye fişi olarak üretilir.
        // 2) PARASUT — Paraşüt’ün v4 API’sine günlük satış faturası; o gün gelen
        //    ödeme türleri kasa / banka hesaplarına tahsilat olarak yazılır.
        // ==================================================================

        private List<JObj> ZJournal106(string day, JObj c, out JObj sum)
        {
            // Running totals per collection channel for the day; cnt counts the non-cancelled
            // sales that fall on the day and later becomes the summary's count.
            double cash = 0;
            double card = 0;
            double cre = 0;
            double meal = 0;
            double gift = 0;
            double other = 0;
            double cnt = 0;
            // Keyed by VAT rate rounded to two decimals, so 20 and 20.001 land in the same bucket;
            // element 0 accumulates the net base and element 1 the VAT amount.
            Dictionary<double, double[]> vat = new Dictionary<double, double[]>();
            // Meal-card totals per brand, used only when the mealSplit setting asks for one
            // journal line per brand.
            Dictionary<string, double> meals = new Dictionary<string, double>();
            foreach (JObj s in Arr("sales").Objs())
            {
                // Cancelled sales are skipped entirely, and a sale is counted only when AccDay of
                // its date equals the requested day string.
                if (s.Bool("cancelled") || AccDay(s["date"]) != day)
                {
                    continue;
                }

                if (s.Obj("restaurantPayment") != null) { s.Obj("restaurantPayment").Num("advanceApplied"); }
                cnt++;
                double total0 = s.Num("total");
                // The payment label decides which channel receives the money; any label not listed
                // falls to other, which is posted to the accOther account.
                switch (s.Str("payment"))
                {
                    case "Nakit": cash += total0; break;
                    case "Kart": card += total0; break;
                    // A mixed sale contributes its cash and card parts instead of its total, so
                    // those parts must add up to the total for the journal to balance.
                    case "Karma":
                        cash += s.Num("mixedCash");
                        card += s.Num("mixedCard");
                        break;
                    case "Veresiye": cre += total0; break;
                    case "Yemek kartı":
                        meal += total0;
                        string b = s.Str("mealBrand");
                        // An empty brand is filed under Diğer. Example: two unbranded sales of 50
                        // and 30 give meals["Diğer"] = 80.
                        meals[b.Length > 0 ? b : "Diğer"] = (meals.ContainsKey(b.Length > 0 ? b : "Diğer") ? meals[b.Length > 0 ? b : "Diğer"] : 0) + total0;
                        break;
                    case "Hediye çeki":
                        // Hediye çeki karma ödenebilir: nakit ve POS kısmı kendi
                        // kanalına, çekle ödenen kısım hediye çeki hesabına yazılır.
                        cash += s.Num("mixedCash");
                        card += s.Num("mixedCard");
                        gift += s.Num("giftPaid");
                        break;
                    default: other += total0; break;
                }
                // A stored per-rate breakdown is preferred; VatBreakdown36 derives one from the
                // sale only when none is stored or it is empty.
                JArr bk = s.Arr("vatBreakdown");
                if (bk == null || bk.Count == 0)
                {
                    bk = VatBreakdown36(s);
                }

                foreach (JObj x in bk.Objs())
                {
                    double rate = Math.Round(x.Num("rate"), 2);
                    double[] air;
                    if (!vat.TryGetValue(rate, out air))
                    {
                        vat[rate] = air = new double[2];
                    }

                    // The sales and VAT credits come from these sums, not from the payment totals,
                    // so a sale whose breakdown disagrees with its total leaves a gap for the
                    // rounding step below.
                    air[0] += x.Num("base");
                    air[1] += x.Num("vat");
                }
            }

            // --- Hesap kodları ayarlardan okunur; tanımlı değilse varsayılan kod kullanılır.
            string aC = AccCode106(c, "accCash", "100.01");
            string aCC = AccCode106(c, "accCard", "108.01");
            string aCr = AccCode106(c, "accCredit", "120.01");
            string aM = AccCode106(c, "accMeal", "108.02");
            string aG = AccCode106(c, "accGift", "340.01");
            string aO = AccCode106(c, "accOther", "340.02");
            // Sales, VAT and return codes are prefixes: a suffix from Rate106 is appended per
            // line, so each rate posts to its own sub-account.
            string aSa = AccCode106(c, "accSales", "600");
            string aV = AccCode106(c, "accVat", "391");
            string aIa = AccCode106(c, "accReturn", "610");
            List<JObj> L = new List<JObj>();
            // Adds one journal line after passing both sides through AccR. A line whose debit and
            // credit are both 0.004 or less is dropped, so empty channels never appear and a day
            // without activity yields an empty list.
            Action<string, string, double, double> Jr = delegate(string acc, string desc, double dr, double cr)
            {
                dr = AccR(dr);
                cr = AccR(cr);
                if (dr > 0.004 || cr > 0.004)
                {
                    L.Add(U.O("account", acc, "desc", desc, "debit", dr, "credit", cr));
                }

                return;
            };
            Jr(aC, "Nakit satışlar", cash, 0);
            Jr(aCC, "Kredi kartı satışları (POS)", card, 0);
            Jr(aCr, "Veresiye satışlar", cre, 0);
            if (c.Bool("mealSplit"))
            {
                // Yemek kartı satışları markaya göre ayrı satırlara yazılır.
                foreach (KeyValuePair<string, double> mb in meals)
                {
                    Jr(aM, "Yemek kartı " + mb.Key, mb.Value, 0);
                }
            }
            else
            {
                // Without the split, one line carries the meal-card total of all brands.
                Jr(aM, "Yemek kartı satışları", meal, 0);
            }

            Jr(aG, "Hediye çeki ile ödenen", gift, 0);
            Jr(aO, "Diğer ödemeler (kartlı müşteri)", other, 0);

            // --- Satış matrahı ve hesaplanan KDV, oran bazında alt hesaplara alacak yazılır.
            foreach (KeyValuePair<double, double[]> vk in vat.OrderBy(delegate(KeyValuePair<double, double[]> x)
            {
                return x.Key;
            }))
            {
                // Rates are emitted in ascending order, so the same rates appear in the same order
                // every day regardless of which sale used them first.
                Jr(aSa + "." + Rate106(vk.Key), "Satış %" + vk.Key.ToString("0.##", CultureInfo.InvariantCulture) + " matrah", 0, vk.Value[0]);
                Jr(aV + "." + Rate106(vk.Key), "Hesaplanan KDV %" + vk.Key.ToString("0.##", CultureInfo.InvariantCulture), 0, vk.Value[1]);
            }

            // --- iadeler aynı takvim gününde de ters kayda geçer.
            double ret = 0;
            // Returns are not filtered by any cancelled flag; every return dated on the day is
            // reversed.
            foreach (JObj r in Arr("saleReturns").Objs())
            {
                if (AccDay(r["date"]) != day)
                {
                    continue;
                }

                // Item amounts are treated as VAT-inclusive and grouped by their rounded rate
                // before the base is split out.
                Dictionary<double, double> rb = new Dictionary<double, double>();
                foreach (JObj x in (r.Arr("items") ?? new JArr()).Objs())
                {
                    double rate = Math.Round(x.Num("vat"), 2);
                    double cur;
                    rb.TryGetValue(rate, out cur);
                    rb[rate] = cur + x.Num("amount");
                }

                foreach (KeyValuePair<double, double> vk in rb)
                {
                    // The base is backed out of the gross amount. Example: 120 at rate 20 gives b
                    // = 120 / 1.2 = 100, so 100 is debited to the return sub-account and 20 to the
                    // VAT sub-account.
                    double b = vk.Value / (1 + (vk.Key / 100));
                    Jr(aIa + "." + Rate106(vk.Key), "İade " + r.Str("returnNo") + " matrah", b, 0);
                    Jr(aV + "." + Rate106(vk.Key), "İade " + r.Str("returnNo") + " KDV", vk.Value - b, 0);
                }
                {
                    string pm = r.Str("method");
                    // The refund is credited to the channel it went back through: Kart to card,
                    // Veresiye to the credit account, Yemek kartı to the meal account, and
                    // anything else, including an empty method, to cash.
                    string acc = pm == "Kart" ? aCC : (pm == "Veresiye" ? aCr : (pm == "Yemek kartı" ? aM : aC));
                    // The credit uses the return's total while the debits come from its item
                    // amounts, so any mismatch between them feeds the balancing step.
                    Jr(acc, "İade " + r.Str("returnNo") + " ödemesi", 0, r.Num("total"));
                    ret += r.Num("total");
                }
            }

            // --- para farkı kuruş kaydırma ---
            double td = AccR(L.Sum(delegate(JObj x)
            {
                return x.Num("debit");
            }));
            double tcR = AccR(L.Sum(delegate(JObj x)
            {
                return x.Num("credit");
            }));
            // Difference between total debit and total credit; a positive value means credits are
            // short.
            double dif = AccR(td - tcR);
            // Only a gap above 0.004 and below 1 is absorbed. A gap of 1 or more is left visible,
            // and the summary then shows unequal debit and credit2.
            if (Math.Abs(dif) > 0.004 && Math.Abs(dif) < 1 && L.Count > 0)
            {
                // The gap goes onto the largest credit line. Example: debits 1000.00 and credits
                // 999.99 with a largest credit of 800.00 give dif 0.01, and that line becomes
                // 800.01; a negative gap lowers it instead.
                JObj last = L.Where(delegate(JObj x)
                {
                    return x.Num("credit") > 0;
                }).OrderByDescending(delegate(JObj x)
                {
                    return x.Num("credit");
                }).FirstOrDefault();
                // When no line has a positive credit, nothing is adjusted.
                if (last != null)
                {
                    last.Set("credit", AccR(last.Num("credit") + dif));
                }
            }

            // Summary totals are taken after the adjustment; credit2 holds the total credit
            // because the credit key already carries the Veresiye channel total.
            sum = U.O("day", day, "count", cnt, "cash", AccR(cash), "card", AccR(card), "credit", AccR(cre), "meal", AccR(meal), "gift", AccR(gift), "other", AccR(other), "returns", AccR(ret), "debit", AccR(L.Sum(delegate(JObj x)
            {
                return x.Num("debit");
            })), "credit2", AccR(L.Sum(delegate(JObj x)
            {
                return x.Num("credit");
            })));
            return L;
        }

        /// <summary>
        /// Expands an inclusive yyyy-MM-dd range into day strings. Being an iterator, it runs these
        /// checks only when enumeration starts, so the errors surface inside the caller's foreach.
        /// </summary>
        private IEnumerable<string> Days106(string from, string to)
        {
            DateTime a, b;
            if (!DateTime.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out a) || !DateTime.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out b))
            {
                throw new UserError("Tarih aralığını seçin.");
            }

            if (b < a)
            {
                throw new UserError("Bitiş tarihi başlangıçtan önce olamaz.");
            }

            // A span of exactly 92 days is still accepted and yields 93 day strings; anything
            // longer is refused.
            if ((b - a).TotalDays > 92)
            {
                throw new UserError("En fazla 3 aylık aktarım yapılabilir.");
            }

            for (DateTime d = a; d <= b; d = d.AddDays(1))
            {
                yield return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Handles both export operations with the same settings object c. Preview returns per-day
        /// summaries with their lines, and file renders all non-empty days into one downloadable
        /// document returned as base64.
        /// </summary>
        private object InvokeAccExport106(string op, JObj b, string uname)
        {
            JObj c = MpConf("accexport");
            if (op == "accexport/preview")
            {
                JArr days = new JArr();
                foreach (string d in Days106(b.Str("from"), b.Str("to")))
                {
                    JObj sum;
                    var jr = ZJournal106(d, c, out sum);
                    // Days without journal lines are left out of the preview instead of being
                    // shown with zero totals.
                    if (jr.Count == 0)
                    {
                        continue;
                    }

                    sum.Set("lines", new JArr(jr.Cast<object>()));
                    days.Add(sum);
                }
                return U.O("days", days);
            }

            if (op != "accexport/file")
            {
                throw new UserError("İşlem bulunamadı.");
            }
            string format = b.Str("format");
            // Voucher numbers start at the configured startNo, with 0, negative or missing values
            // raised to 1.
            int startNo = Math.Max(1, (int)c.Num("startNo"));
            string docType = c.Str("docType").Length > 0 ? c.Str("docType") : "Z raporu";
            var groups = new List<KeyValuePair<string, List<JObj>>>();
            foreach (string d in Days106(b.Str("from"), b.Str("to")))
            {
                JObj sum;
                var jr = ZJournal106(d, c, out sum);
                // Each day with lines becomes one group keyed by its day string; days without
                // lines take no voucher number.
                if (jr.Count > 0) { groups.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<JObj>>(d, jr)); }
            }
            if (groups.Count == 0) { throw new UserError("Seçilen tarihlerde satış yok."); }
            // A single-day export names the file by that day alone; a range joins from and to with
            // an underscore.
            string range = b.Str("from") + (b.Str("to") != b.Str("from") ? "_" + b.Str("to") : "");
            // Reorders yyyy-MM-dd into dd.MM.yyyy by fixed positions, so it relies on the strict
            // format that Days106 produces.
            Func<string, string> trDay = d => d.Substring(8, 2) + "." + d.Substring(5, 2) + "." + d.Substring(0, 4);
            byte[] body; string fileName; string mime;
            if (format == "luca" || format == "excel")
            {
                JArr rows = new JArr();
                int no = startNo;
                foreach (var g in groups)
                {
                    foreach (JObj l in g.Value)
                    {
                        // The luca layout has fourteen columns matching the headers below, with
                        // the document number built as Z- plus the day's digits and the quantity,
                        // rate and foreign-amount columns left empty; the excel layout keeps six
                        // columns.
                        rows.Add(format == "luca"
                            ? new JArr(new object[] { (long)no, trDay(g.Key), "Gün sonu satışları " + trDay(g.Key), l.Str("account"), "Z-" + g.Key.Replace("-", ""), trDay(g.Key), l.Str("desc"), l.Num("debit"), l.Num("credit"), "", docType, "TL", "", "" })
                            : new JArr(new object[] { (long)no, trDay(g.Key), l.Str("account"), l.Str("desc"), l.Num("debit"), l.Num("credit") }));
                    }
                    // The number advances once per day after all its lines, so every line of a day
                    // shares one voucher number.
                    no++;
                }
                JArr headers = format == "luca"
                    ? new JArr(new object[] { "Fiş No", "Fiş Tarihi", "Fiş Açıklama", "Hesap Kodu", "Evrak No", "Evrak Tarihi", "Detay Açıklama", "Borç", "Alacak", "Miktar", "Belge Türü", "Para Birimi", "Kur", "Döviz Tutar" })
                    : new JArr(new object[] { "Fiş No", "Tarih", "Hesap Kodu", "Açıklama", "Borç", "Alacak" });
                body = ExcelIO.NewXlsx(new List<JObj> { U.O("name", format == "luca" ? "Luca" : "Yevmiye", "headers", headers, "rows", rows) });
                fileName = (format == "luca" ? "Luca_Fis_" : "Yevmiye_") + range + ".xlsx";
                mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            }
            else if (format == "mikro")
            {
                StringBuilder sb = new StringBuilder("Fiş No;Fiş Tarihi;Hesap Kodu;Açıklama;Borç;Alacak\r\n");
                int no = startNo;
                // Amounts use the tr-TR culture, which writes a decimal comma, so fields are
                // separated by semicolons; txt turns semicolons and line breaks inside text into
                // commas and spaces to keep one record per line.
                Func<double, string> num = v => v.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR"));
                Func<string, string> txt = s => (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
                foreach (var g in groups)
                {
                    foreach (JObj l in g.Value)
                    {
                        sb.Append(no).Append(';').Append(trDay(g.Key)).Append(';').Append(txt(l.Str("account"))).Append(';').Append(txt(l.Str("desc"))).Append(';').Append(num(l.Num("debit"))).Append(';').Append(num(l.Num("credit"))).Append("\r\n");
                    }
                    no++;
                }
                body = new UTF8Encoding(true).GetBytes(sb.ToString());
                fileName = "Mikro_Fis_" + range + ".csv"; mime = "text/csv";
            }
            else if (format == "logo")
            {
                // The header declares ISO-8859-9, and the finished text is passed to Latin5 for
                // its bytes; amounts here use the invariant culture with a decimal point.
                StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"ISO-8859-9\"?>\r\n<GL_VOUCHERS>\r\n");
                Func<double, string> num = v => v.ToString("0.00", CultureInfo.InvariantCulture);
                foreach (var g in groups)
                {
                    sb.Append(" <GL_VOUCHER DBOP=\"INS\">\r\n  <TYPE>4</TYPE>\r\n  <NUMBER>~</NUMBER>\r\n  <DATE>").Append(trDay(g.Key)).Append("</DATE>\r\n  <NOTES1>").Append(X("Gün sonu satışları " + trDay(g.Key))).Append("</NOTES1>\r\n  <TRANSACTIONS>\r\n");
                    foreach (JObj l in g.Value)
                    {
                        // Each line is written on one side only: a positive debit makes it a debit
                        // with SIGN 0, and otherwise it is a credit with SIGN 1.
                        bool deb = l.Num("debit") > 0;
                        sb.Append("   <TRANSACTION>\r\n    <GLACCCODE>").Append(X(l.Str("account"))).Append("</GLACCCODE>\r\n    <SIGN>").Append(deb ? 0 : 1).Append("</SIGN>\r\n    <").Append(deb ? "DEBIT" : "CREDIT").Append('>').Append(num(deb ? l.Num("debit") : l.Num("credit"))).Append("</").Append(deb ? "DEBIT" : "CREDIT").Append(">\r\n    <LINENO>").Append(X(l.Str("desc"))).Append("</LINENO>\r\n   </TRANSACTION>\r\n");
                    }
                    sb.Append("  </TRANSACTIONS>\r\n </GL_VOUCHER>\r\n");
                }
                sb.Append("</GL_VOUCHERS>\r\n");
                // Description text is first emitted inside LINENO elements and then renamed to
                // DESCRIPTION across the whole string, so the file carries DESCRIPTION elements
                // only.
                body = Latin5(sb.ToString().Replace("<LINENO>", "<DESCRIPTION>").Replace("</LINENO>", "</DESCRIPTION>"));
                fileName = "Logo_Fis_" + range + ".xml"; mime = "application/xml";
            }
            else { throw new UserError("Dosya biçimini seçin."); }
            // The last-export record is set only after a format produced a body, so an unknown
            // format or a range without sales leaves it unchanged; preview never sets it.
            c.Set("lastExport", U.O("at", U.NowIso(), "format", format, "from", b.Str("from"), "to", b.Str("to"), "days", (long)groups.Count, "userName", uname));
            return U.O("fileName", fileName, "mime", mime, "base64", Convert.ToBase64String(body), "message", groups.Count + " günlük fiş hazırlandı.");
        }

        /// <summary>
        /// Returns a bearer token for the configured user, reusing a cached one until its stored
        /// expiry; the key combines ps: with the username, so different users do not share tokens.
        /// </summary>
        private string ParasutToken(JObj t)
        {
            string k = "ps:" + t.Str("username");
            KeyValuePair<string, DateTime> cached;
            bool found;
            // The lock guards only the shared dictionary; the token request itself runs outside
            // it.
            lock (_tok106) { found = _tok106.TryGetValue(k, out cached); if (found && cached.Value > DateTime.UtcNow) return cached.Key; }
            // Uses the OAuth password grant with form-encoded fields; each required setting is
            // read through Need106 with a label naming that setting.
            MpResponse r = MpHttp("parasut", "Paraşüt", "POST", "https://api.parasut.com/oauth/token", null, Form(
                "grant_type", "password", "client_id", Need(t, "clientId", "Paraşüt Client ID’yi"), "client_secret", Need(t, "clientSecret", "Paraşüt Client Secret’ı"),
                "username", Need(t, "username", "Paraşüt kullanıcı e-postasını"), "password", Need(t, "password", "Paraşüt şifresini"), "redirect_uri", "urn:ietf:wg:oauth:2.0:oob"), "application/x-www-form-urlencoded", 30000);
            JObj j = MpJson("Paraşüt", r, "E-posta, şifre ya da API bilgileri hatalı.") as JObj;
            string tok = G(j, "access_token");
            if (tok.Length == 0) { throw new UserError("Paraşüt oturum anahtarı alınamadı."); }
            // Expiry is stored 120 seconds early, with the reported lifetime raised to at least
            // 600 seconds. Example: expires_in 7200 keeps the token for 7080 seconds, and a
            // lifetime under 600 keeps it for 480.
            lock (_tok106) { _tok106[k] = new System.Collections.Generic.KeyValuePair<string, DateTime>(tok, DateTime.UtcNow.AddSeconds(Math.Max(600, N(j, "expires_in")) - 120)); }
            return tok;
        }

        /// <summary>
        /// Builds the company-scoped v4 URL with the escaped company id in the path and attaches a
        /// bearer token on every call; path must start with a slash and carry any query string
        /// already encoded.
        /// </summary>
        private object PsCall(JObj t, string method, string path, object body)
        {
            string companyId = Need(t, "companyId", "Paraşüt firma numarasını (adres çubuğundaki sayı)");
            return Call("parasut", method, "https://api.parasut.com/v4/" + Uri.EscapeDataString(companyId) + path,
                new Dictionary<string, string> { { "Authorization", "Bearer " + ParasutToken(t) } }, body, "Oturum anahtarı geçersiz ya da firma numarası yanlış.");
        }

        private object InvokeParasut106(string op, JObj b, string uname)
        {
            JObj t = MpConf("parasut");
            if (op == "parasut/test")
            {
                // page%5Bsize%5D is the percent-encoded form of page[size]; a one-item list is
                // enough to prove both the token and the company id.
                PsCall(t, "GET", "/accounts?page%5Bsize%5D=1", null);
                return U.O("message", "Paraşüt bağlantısı çalışıyor.");
            }
            if (op == "parasut/accounts")
            {
                JArr ac = new JArr();
                // Only the first page of up to 100 accounts is read.
                foreach (JObj x in Arr(PsCall(t, "GET", "/accounts?page%5Bsize%5D=100", null), "data").Objs())
                {
                    JObj a = x.Obj("attributes") ?? new JObj();
                    ac.Add(U.O("id", x.Str("id"), "name", a.Str("name"), "type", a.Str("account_type"), "currency", a.Str("currency")));
                }
                return U.O("accounts", ac, "message", ac.Count + " kasa / banka hesabı bulundu.");
            }
            if (op != "parasut/day") { throw new UserError("İşlem bulunamadı."); }
            string day = b.Str("date");
            DateTime pd;
            if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out pd)) { throw new UserError("Günü seçin."); }
            // Days already posted are listed in the settings object. A repeat is refused unless
            // the request sets again, and a repeat with again adds a second record for the same
            // day.
            JArr done = t.ArrOrNew("days");
            if (done.Objs().Any(delegate(JObj x) { return x.Str("day") == day; }) && !b.Bool("again")) { throw new UserError("Bu günün satışları Paraşüt’e daha önce aktarıldı."); }
            JObj sum;
            // The journal is built only for its summary: the count and the cash, card and meal
            // totals used for payments below. It uses the export settings, so these totals match
            // the export.
            ZJournal106(day, MpConf("accexport"), out sum);
            if (sum.Num("count") <= 0) { throw new UserError("Bu günde satış yok."); }
            Dictionary<double, double> mat = new Dictionary<double, double>();
            // Net bases per rate are summed again from the same sales with the same skip rules and
            // rate rounding, because the summary carries no per-rate figures; returns are not
            // included here.
            foreach (JObj s in Arr("sales").Objs())
            {
                if (s.Bool("cancelled") || AccDay(s["date"]) != day) { continue; }
                JArr vb = s.Arr("vatBreakdown");
                if (vb == null || vb.Count == 0) { vb = VatBreakdown36(s); }
                foreach (JObj x in vb.Objs())
                {
                    double rate = Math.Round(x.Num("rate"), 2), cur; mat.TryGetValue(rate, out cur); mat[rate] = cur + x.Num("base");
                }
            }
            string cust = t.Str("contactName").Length > 0 ? t.Str("contactName") : "Perakende Satışlar", contact = t.Str("contactId");
            // Contact resolution runs only when no contact id is stored: search by name, otherwise
            // create a person customer, and save the id so later days skip the lookup.
            if (contact.Length == 0)
            {
                JArr found = Arr(PsCall(t, "GET", "/contacts?filter%5Bname%5D=" + Uri.EscapeDataString(cust) + "&page%5Bsize%5D=1", null), "data");
                if (found.Count > 0) { contact = G(found[0] as JObj, "id"); }
                else
                {
                    JObj cr = PsCall(t, "POST", "/contacts", U.O("data", U.O("type", "contacts", "attributes", U.O("name", cust, "contact_type", "person", "account_type", "customer")))) as JObj ?? new JObj();
                    contact = G(cr.Obj("data"), "id");
                }
                if (contact.Length == 0) { throw new UserError("Paraşüt’te perakende müşteri kaydı açılamadı."); }
                t.Set("contactId", contact);
            }
            JArr details = new JArr();
            foreach (KeyValuePair<double, double> vk in mat.OrderBy(delegate(KeyValuePair<double, double> x) { return x.Key; }))
            {
                // Rates whose net base is 0.004 or less are left off the invoice.
                if (vk.Value <= 0.004) { continue; }
                // Each rate becomes one line of quantity 1 whose unit price is the net base, with
                // the rate carried in vat_rate.
                details.Add(U.O("type", "sales_invoice_details", "attributes", U.O("quantity", 1L, "unit_price", AccR(vk.Value), "vat_rate", vk.Key, "description", "Perakende satış %" + vk.Key.ToString("0.##", CultureInfo.InvariantCulture))));
            }
            JObj inv = PsCall(t, "POST", "/sales_invoices", U.O("data", U.O("type", "sales_invoices",
                "attributes", U.O("item_type", "invoice", "description", "BelvaTor gün sonu " + day + " (" + ((long)sum.Num("count")).ToString() + " fiş)", "issue_date", day, "due_date", day, "currency", "TRL"),
                "relationships", U.O("contact", U.O("data", U.O("type", "contacts", "id", contact)), "details", U.O("data", details))))) as JObj ?? new JObj();
            string invId = G(inv.Obj("data"), "id");
            if (invId.Length == 0) { throw new UserError("Paraşüt faturası oluşturulamadı."); }
            List<string> paid = new List<string>();
            // Posts one payment against the new invoice. It is skipped when the account setting is
            // empty or the amount is 0.004 or less, and each posted payment is listed in the reply
            // message.
            Action<string, double, string> Pay = delegate(string acc, double amt, string label)
            {
                if (acc.Length == 0 || amt <= 0.004) { return; }
                PsCall(t, "POST", "/sales_invoices/" + invId + "/payments", U.O("data", U.O("type", "payments", "attributes", U.O("account_id", acc, "date", day, "amount", AccR(amt), "description", label, "exchange_rate", 1L))));
                paid.Add(label + " " + AccR(amt).ToString("N2", U.Tr));
            };
            // Only cash, card and meal totals are collected; credit, gift, other and return
            // amounts get no payment.
            Pay(t.Str("cashAccountId"), sum.Num("cash"), "Nakit");
            Pay(t.Str("bankAccountId"), sum.Num("card"), "Kredi kartı");
            Pay(t.Str("mealAccountId"), sum.Num("meal"), "Yemek kartı");
            // The day is recorded only after the invoice and all payments calls return, and its
            // total is the sum of net bases rather than gross amounts.
            done.Add(U.O("day", day, "invoiceId", invId, "at", U.NowIso(), "userName", uname, "total", AccR(mat.Sum(delegate(System.Collections.Generic.KeyValuePair<double, double> x) { return x.Value; }))));
            return U.O("message", day + " satışları Paraşüt’e aktarıldı (satış faturası " + invId + ")." + (paid.Count > 0 ? " Tahsilat: " + string.Join(", ", paid) + "." : " Tahsilat hesabı seçilmediği için tahsilat girilmedi."));
        }

        private JArr Statements106() { return MpConf("bank").ArrOrNew("statements"); }
        /// <summary>
        /// Produces a comparable key by taking the Turkish uppercase, folding Turkish letters to
        /// Latin ones, turning every non-letter non-digit into a space, collapsing whitespace and
        /// adding one space at each end. Example: "Şeker A.Ş." becomes " SEKER A S ".
        /// </summary>
        private static string Norm106(string s)
        {
            // The tr-TR culture maps i to İ and ı to I, and the switch then folds İ to I, so both
            // spellings meet on I.
            s = (s ?? "").ToUpper(new CultureInfo("tr-TR"));
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s)
            {
                char c = ch;
                switch (c) { case 'İ': c = 'I'; break; case 'Ş': c = 'S'; break; case 'Ğ': c = 'G'; break; case 'Ü': c = 'U'; break; case 'Ö': c = 'O'; break; case 'Ç': c = 'C'; break; }
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            // The padding spaces let a containment test with a space-padded term match whole words
            // only.
            return " " + System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "\\s+", " ").Trim() + " ";
        }
        /// <summary>
        /// Parses an amount written in Turkish or English grouping after removing currency marks
        /// and spaces; empty or unparseable input returns 0.
        /// </summary>
        private static double Amt106(string s)
        {
            s = (s ?? "").Trim().Replace("TL", "").Replace("TRY", "").Replace(" ", "");
            if (s.Length == 0) { return 0; }
            // A leading or trailing minus, or surrounding parentheses, mark a negative; the signs
            // and brackets are then stripped before parsing.
            bool neg = s.StartsWith("-") || s.EndsWith("-") || (s.StartsWith("(") && s.EndsWith(")"));
            s = s.Trim('-', '+', '(', ')');
            int lc = s.LastIndexOf(','), ld = s.LastIndexOf('.');
            // When the last comma follows the last dot, the comma is the decimal mark, so 1.234,56
            // becomes 1234.56. When the last dot follows a comma, commas are grouping, so 1,234.56
            // becomes 1234.56. With dots only and exactly three digits after the last dot, dots
            // count as grouping when there are several or the text is longer than four characters,
            // so 1.234 becomes 1234 while 12.50 stays 12.50.
            if (lc > ld) { s = s.Replace(".", "").Replace(',', '.'); }
            else if (ld > lc && lc >= 0) { s = s.Replace(",", ""); }
            else if (lc < 0 && ld >= 0 && s.Length - ld - 1 == 3 && s.Count(delegate(char c) { return c == '.'; }) >= 1 && !s.Substring(ld + 1).Contains(".") && (s.Count(delegate(char c) { return c == '.'; }) > 1 || s.Length > 4)) { s = s.Replace(".", ""); }
            double v;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { return 0; }
            return neg ? -v : v;
        }
    }
}
