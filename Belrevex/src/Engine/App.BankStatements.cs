/*
 * Turns uploaded bank statement files into stored statement lines and posts chosen lines as
 * bookkeeping movements. An import decodes the upload, picks a parser by content, and gets plain
 * line objects with a date, a signed amount (positive is money in), a description and a reference.
 * Each line gets a duplicate key that is checked against every stored statement before the new
 * statement is stored. Listing attaches a suggestion from Suggest106 to each open line. Apply and
 * ignore change line states, and delete is refused once any line has a posted movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belrevex.Core;
using Belrevex.Security;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // ---------- 16) BANKA EKSTRESİ ----------
        private static string Date106(string s)
        {
            // Null or blank input gives an empty string, which callers treat as "no date"; every
            // successful path returns yyyy-MM-dd.
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";
            string[] fmts = { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy", "dd/MM/yyyy HH:mm",
                              "dd-MM-yyyy", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
                              "d.M.yyyy", "dd.MM.yy", "yyMMdd" };
            DateTime d;
            // Input longer than 19 characters is cut so a timestamp with fractional seconds or an
            // offset can still match the seconds-precision formats.
            if (DateTime.TryParseExact(s.Length > 19 ? s.Substring(0, 19) : s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            double serial;
            // Plain numbers in this range are read as spreadsheet date serials; the bounds keep
            // values like a bare year of 2024 or a small amount from being taken as dates.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 30000 && serial < 80000)
                return DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Last fallback is a culture-aware parse with Turkish conventions.
            if (DateTime.TryParse(s, new CultureInfo("tr-TR"), DateTimeStyles.None, out d)) return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return "";
        }
        /// <summary>
        /// Reads the text line by line as a small state machine: tag and buf hold the field being
        /// read until the next tag line, and flush then turns it into output.
        /// </summary>
        private static List<JObj> ParseMt940(string text)
        {
            List<JObj> outl = new List<JObj>();
            JObj cur = null;
            string tag = "", buf = "";
            // Closure over tag, buf, cur and outl: a :61: field starts a new line, :86: text is
            // added to that line's description, and a closing balance is stored on the last line
            // read. It must run before each new tag and once after the loop.
            Action flush = delegate
            {
                if (tag == "61")
                {
                    // Groups: 1 value date, 2 optional entry date, 3 debit/credit mark with
                    // optional R for reversal, 4 amount with a decimal comma, 5 optional code, 6
                    // reference up to a slash, 8 text after a double slash.
                    Match m = Regex.Match(buf, @"^(\d{6})(\d{4})?(R?[CD])[A-Z]?([\d,]+)N?([A-Z0-9]{3})?([^/]*)(//(.*))?", RegexOptions.Singleline);
                    if (m.Success)
                    {
                        DateTime vd; DateTime.TryParseExact(m.Groups[1].Value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out vd);
                        double amt = Amt106(m.Groups[4].Value); string ind = m.Groups[3].Value;
                        // Debits and reversed credits become negative, so an amount of 125,50 with
                        // mark D is stored as -125.5; C and RD stay positive.
                        if (ind == "D" || ind == "RC") amt = -amt;
                        // If the date fails to parse, vd stays MinValue and the date is stored
                        // empty; the reference joins groups 6 and 8.
                        cur = U.O("date", vd == DateTime.MinValue ? "" : vd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "amount", Math.Round(amt, 2), "desc", "", "ref", (m.Groups[6].Value + " " + m.Groups[8].Value).Trim());
                        outl.Add(cur);
                    }
                }
                else if (tag == "86" && cur != null) cur.Set("desc", (cur.Str("desc") + " " + Regex.Replace(buf, @"\s+", " ")).Trim());
                else if (tag == "62F" || tag == "62M")
                {
                    // The balance goes to the most recent line, and it is dropped when no line has
                    // been read yet. A D mark makes it negative.
                    if (outl.Count > 0)
                    {
                        // Expects the mark, a six-digit date, a three-letter currency and the
                        // amount.
                        Match m = Regex.Match(buf, @"^([CD])\d{6}[A-Z]{3}([\d,]+)");
                        if (m.Success) outl[outl.Count - 1].Set("balance", Amt106(m.Groups[2].Value) * (m.Groups[1].Value == "D" ? -1 : 1));
                    }
                }
                // Clearing the field makes a second flush with no new tag do nothing.
                tag = ""; buf = "";
            };
            // Carriage returns are removed first so CRLF and LF files split the same way.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.TrimEnd();
                // Skips bare "-" terminator lines and lines opening or closing brace-delimited
                // blocks.
                if (line == "-" || line.StartsWith("{") || line.StartsWith("}")) continue;
                // A tag is two digits plus an optional letter, as in :61: or :62F:.
                Match tm = Regex.Match(line, @"^:(\d{2}[A-Z]?):(.*)$");
                // Untagged lines continue the current field: :86: text is joined with a space,
                // other fields with a newline, and lines before the first tag are ignored.
                if (tm.Success)
                {
                    flush();
                    tag = tm.Groups[1].Value; buf = tm.Groups[2].Value;
                    // A new statement or account clears cur, so a later :86: cannot attach to the
                    // previous statement's last line.
                    if (tag == "20" || tag == "25") cur = null;
                }
                else if (tag.Length > 0) buf += (tag == "86" ? " " : "\n") + line;
            }
            flush();
            return outl;
        }
        /// <summary>
        /// Matches elements by local name only, so the namespace of the file does not matter; each
        /// Ntry element becomes one line.
        /// </summary>
        private static List<JObj> ParseCamt(string text)
        {
            List<JObj> outl = new List<JObj>();
            XDocument doc = XDocument.Parse(text);
            foreach (XElement ntry in doc.Descendants().Where(e => e.Name.LocalName == "Ntry"))
            {
                // Searches every descendant of the entry, so nested transaction details count too;
                // the first match wins.
                Func<string, XElement> F = delegate(string n) { return ntry.Descendants().FirstOrDefault(e => e.Name.LocalName == n); };
                // A missing element is replaced by an empty one, so its value reads as an empty
                // string.
                double amt = Amt106((F("Amt") ?? new XElement("Amt")).Value);
                // Only DBIT makes the amount negative; any other or missing indicator keeps it
                // positive.
                if ((F("CdtDbtInd") ?? new XElement("CdtDbtInd")).Value == "DBIT") amt = -amt;
                XElement bd = F("BookgDt");
                // Value joins the text of any child (date or date-time), and only its first 10
                // characters go to Date106.
                string date = bd != null ? Date106(bd.Value.Trim().Substring(0, Math.Min(10, bd.Value.Trim().Length))) : "";
                // Unstructured remittance text, additional entry info and party names are trimmed,
                // blanks and repeats removed, and the rest joined with spaces.
                string info = string.Join(" ", ntry.Descendants().Where(e => e.Name.LocalName == "Ustrd" || e.Name.LocalName == "AddtlNtryInf" || (e.Name.LocalName == "Nm" && e.Parent != null)).Select(e => e.Value.Trim()).Where(v => v.Length > 0).Distinct());
                XElement iban = ntry.Descendants().FirstOrDefault(e => e.Name.LocalName == "IBAN");
                // The first IBAN found is appended to the description; the reference prefers
                // AcctSvcrRef, then EndToEndId, else empty.
                outl.Add(U.O("date", date, "amount", Math.Round(amt, 2), "desc", (info + (iban != null ? " " + iban.Value : "")).Trim(), "ref", (F("AcctSvcrRef") ?? F("EndToEndId") ?? new XElement("R")).Value));
            }
            return outl;
        }
        /// <summary>
        /// Maps header-keyed rows to line objects by trying likely Turkish and English column names
        /// for date, amounts, description, counterparty, balance and reference.
        /// </summary>
        private static List<JObj> ParseTable106(List<JObj> rows)
        {
            // Tries keys in the given order and allows a match that differs only in spaces; the
            // first non-blank value wins.
            Func<JObj, string[], string> Find = delegate(JObj r, string[] keys)
            {
                foreach (string k in keys)
                    foreach (KeyValuePair<string, object> kv in r)
                        if (kv.Key == k || kv.Key.Replace(" ", "") == k.Replace(" ", ""))
                        {
                            string v = Json.ToStr(kv.Value);
                            if (v.Trim().Length > 0) return v;
                        }
                return "";
            };
            // Substring match, looping over columns first, so the leftmost matching non-blank
            // column wins.
            Func<JObj, string[], string> FindLike = delegate(JObj r, string[] keys)
            {
                foreach (KeyValuePair<string, object> kv in r)
                    foreach (string k in keys)
                        if (kv.Key.Contains(k)) { string v = Json.ToStr(kv.Value); if (v.Trim().Length > 0) return v; }
                return "";
            };
            List<JObj> outl = new List<JObj>();
            foreach (JObj r in rows)
            {
                string date = Date106(Find(r, new string[] { "tarih", "islem tarihi", "islem tarih", "valor", "date" }));
                if (date.Length == 0) date = Date106(FindLike(r, new string[] { "tarih" }));
                // Rows with no parsable date in any candidate column are dropped.
                if (date.Length == 0) continue;
                double amount;
                string dr = Find(r, new string[] { "borc", "cikan", "giden", "harcama", "borc tutari" });
                string cr = Find(r, new string[] { "alacak", "giren", "gelen", "yatan", "alacak tutari" });
                // With separate debit and credit columns, amount = |credit| - |debit|; for
                // example, a blank credit and a debit of 150 give -150.
                if (dr.Length > 0 || cr.Length > 0) amount = Math.Abs(Amt106(cr)) - Math.Abs(Amt106(dr));
                else amount = Amt106(Find(r, new string[] { "tutar", "islem tutari", "miktar", "amount" }).Length > 0 ? Find(r, new string[] { "tutar", "islem tutari", "miktar", "amount" }) : FindLike(r, new string[] { "tutar" }));
                // Amounts under half a cent are treated as zero and the row is dropped.
                if (Math.Abs(amount) < 0.005) continue;
                string desc = Find(r, new string[] { "aciklama", "islem aciklamasi", "detay", "aciklama 1", "description" });
                if (desc.Length == 0) desc = FindLike(r, new string[] { "aciklama" });
                string karsi = FindLike(r, new string[] { "karsi", "gonderen", "alici", "unvan" });
                // Counterparty text is appended only if the description does not already contain
                // it (case-insensitive).
                if (karsi.Length > 0 && desc.IndexOf(karsi, StringComparison.OrdinalIgnoreCase) < 0) desc = (desc + " " + karsi).Trim();
                outl.Add(U.O("date", date, "amount", Math.Round(amount, 2), "desc", desc.Trim(), "balance", Amt106(Find(r, new string[] { "bakiye", "balance" })), "ref", Find(r, new string[] { "dekont no", "referans", "referans no", "fis no", "islem no", "dekont" })));
            }
            return outl;
        }
        /// <summary>
        /// Builds a suggested posting for one line: inflows are checked for card-settlement words,
        /// then scored against customers, and fall back to other income. Outflows are scored
        /// against suppliers and then put into an expense category by keywords.
        /// </summary>
        private JObj Suggest106(JObj l)
        {
            string desc = Norm106(l.Str("desc"));
            double amount = l.Num("amount");
            if (amount > 0)
            {
                // Each pattern needs a space on both sides of the word, so a match at the start or
                // end depends on the normalised text carrying those spaces.
                if (Regex.IsMatch(desc, @" (POS|UYE ISYERI|ÜYE İŞYERİ|BATCH|GUN SONU|SLIP|PROVIZYON|PESIN SATIS) "))
                    return U.O("kind", "pos", "label", "POS / kart yatışı");
                JObj bestC = null; int bestC2 = 0;
                foreach (JObj c in Arr("customers").Objs())
                {
                    int s = 0; string nm = Norm106(c.Str("name")).Trim();
                    string[] parts = nm.Split(' ').Where(p => p.Length >= 3).ToArray();
                    // Scores use the highest signal: full name 10, all name words of three or more
                    // letters 8, phone 9, tax number 10.
                    if (nm.Length >= 4 && desc.Contains(" " + nm + " ")) s = 10;
                    else if (parts.Length >= 2 && parts.All(p => desc.Contains(" " + p + " "))) s = 8;
                    string gsm = Digits106(c.Str("phone"));
                    // Spaces are removed from the description so a phone number written in groups
                    // still matches the 10 digits from Digits106.
                    if (gsm.Length == 10 && desc.Replace(" ", "").Contains(gsm)) s = Math.Max(s, 9);
                    string vkn = System.Text.RegularExpressions.Regex.Replace(c.Str("taxNumber"), "\\D", "");
                    if (vkn.Length >= 10 && desc.Contains(vkn)) s = Math.Max(s, 10);
                    // Bonuses apply only after a match: +1 for a positive balance, +2 if the
                    // balance equals the amount. A word match (8) with balance 500 against an
                    // inflow of 500 scores 11.
                    if (s > 0 && c.Num("balance") > 0) s++;
                    if (s > 0 && Math.Abs(c.Num("balance") - amount) < 0.01) s += 2;
                    // Only a strictly higher score replaces the best, so on a tie the earlier
                    // customer is kept.
                    if (s > bestC2) { bestC2 = s; bestC = c; }
                }
                if (bestC != null) return U.O("kind", "customer", "partyId", bestC.Str("id"), "label", bestC.Str("name"), "score", (long)bestC2);
                return U.O("kind", "income", "label", "Diğer gelir");
            }
            // Zero and negative amounts reach here. Suppliers score 10 for the full name or 7 when
            // their first two long words appear, with no balance bonus.
            JObj bestS = null; int bestS2 = 0;
            foreach (JObj s in Arr("suppliers").Objs())
            {
                int sc = 0; string nm = Norm106(s.Str("name")).Trim();
                string[] parts = nm.Split(' ').Where(p => p.Length >= 3).ToArray();
                if (nm.Length >= 4 && desc.Contains(" " + nm + " ")) sc = 10;
                else if (parts.Length >= 2 && parts.Take(2).All(p => desc.Contains(" " + p + " "))) sc = 7;
                if (sc > bestS2) { bestS2 = sc; bestS = s; }
            }
            if (bestS != null) return U.O("kind", "supplier", "partyId", bestS.Str("id"), "label", bestS.Str("name"), "score", (long)bestS2);
            // Without a supplier, keyword groups are tried in this order and the first match names
            // the category.
            string cat2 = Regex.IsMatch(desc, @" (KOMISYON|MASRAF|UCRET|BSMV|EFT UCRETI|HAVALE UCRETI) ") ? "Banka masrafı"
                          : Regex.IsMatch(desc, @" (KIRA) ") ? "Kira"
                          : Regex.IsMatch(desc, @" (ELEKTRIK|ENERJISA|CK ENERJI|DOGALGAZ|IGDAS|SU|ISKI|TURKCELL|VODAFONE|TURK TELEKOM) ") ? "Fatura"
                          : Regex.IsMatch(desc, @" (SGK|VERGI|GIB|MUHTASAR|KDV) ") ? "Vergi / SGK" : "Diğer";
            return U.O("kind", "expense", "category", cat2, "label", cat2);
        }
        private object InvokeBank106(string op, JObj b, string uname)
        {
            JObj _c = MpConf("bank");

            if (op == "bank/list")
            {
                JArr stmts = new JArr();
                // Returns at most the 60 most recent statements by importedAt, compared as
                // strings.
                foreach (JObj s in Statements106().Objs().OrderByDescending(x => x.Str("importedAt"), StringComparer.Ordinal).Take(60))
                {
                    // A JSON round-trip gives a deep copy, so suggestions added for the response
                    // are never written into the stored statements.
                    JObj c2 = (JObj)Json.Parse(Json.Write(s));
                    foreach (JObj l in (c2.Arr("lines") ?? new JArr()).Objs())
                        if (l.Str("state") == "open") l.Set("suggest", Suggest106(l));
                    stmts.Add(c2);
                }
                return U.O("statements", stmts);
            }
            if (op == "bank/import")
            {
                string fname = ReadRestaurantText(b["fileName"], 120, false);
                byte[] data;
                try { data = Convert.FromBase64String(b.Str("base64")); } catch { throw new UserError("Dosya okunamadı."); }
                // The limit is 15 × 1024 × 1024 = 15728640 bytes.
                if (data.Length == 0 || data.Length > 15728640) throw new UserError("Dosya boş ya da çok büyük (en fazla 15 MB).");
                List<JObj> rows; string kind;
                string ext = (Path.GetExtension(fname) ?? "").ToLowerInvariant();
                // Treated as xlsx by extension or by the ZIP signature bytes that an xlsx package
                // starts with.
                if (ext == ".xlsx" || (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B))
                {
                    List<string[]> raw = ExcelIO.XlsxToTable(data);
                    List<JObj> tab = HeaderRows106(raw);
                    rows = ParseTable106(tab); kind = "Excel";
                }
                else
                {
                    string text = DecodeText106(data);
                    // MT940 needs both a :61: and a :20: tag, CAMT.053 needs leading markup and
                    // BkToCstmrStmt, and anything else is parsed as CSV.
                    if (text.Contains(":61:") && text.Contains(":20:")) { rows = ParseMt940(text); kind = "MT940"; }
                    else if (text.TrimStart().StartsWith("<") && text.Contains("BkToCstmrStmt")) { rows = ParseCamt(text); kind = "CAMT.053"; }
                    else { rows = ParseTable106(HeaderRows106(ExcelIO.CsvToTable(text))); kind = "CSV"; }
                }
                if (rows.Count == 0) throw new UserError("Dosyada banka hareketi bulunamadı. Bankanızın internet şubesinden Excel, CSV ya da MT940 biçiminde ekstre indirin.");
                // Holds the key of every stored line; adding to the same set also catches repeats
                // within this file.
                HashSet<string> exist = new HashSet<string>(Statements106().Objs().SelectMany(s => (s.Arr("lines") ?? new JArr()).Objs()).Select(l => l.Str("key")));
                JArr lines = new JArr(); int dup = 0;
                foreach (JObj r in rows)
                {
                    // Key is date|amount with two invariant decimals|normalised
                    // description|reference, so -125.5 becomes "-125.50"; it is built before the
                    // description is clipped to 400 characters.
                    string key = r.Str("date") + "|" + r.Num("amount").ToString("0.00", CultureInfo.InvariantCulture) + "|" + Norm106(r.Str("desc")).Trim() + "|" + r.Str("ref");
                    if (!exist.Add(key)) { dup++; continue; }
                    r.Set("id", U.NewId()).Set("key", key).Set("state", "open").Set("desc", Clip98(r.Str("desc"), 400));
                    lines.Add(r);
                }
                // When every row is a duplicate, nothing is stored.
                if (lines.Count == 0) throw new UserError("Bu dosyadaki " + dup + " hareketin hepsi daha önce aktarılmış.");
                // from and to use string min/max, which follow date order for yyyy-MM-dd values;
                // out is the outflow total as a positive number.
                JObj stm = U.O("id", U.NewId(), "fileName", fname, "kind", kind, "bankId", b.Str("bankId"), "importedAt", U.NowIso(),
                               "userName", uname, "lines", lines, "from", lines.Objs().Min(x => x.Str("date")),
                               "to", lines.Objs().Max(x => x.Str("date")),
                               "in", AccR(lines.Objs().Where(x => x.Num("amount") > 0).Sum(x => x.Num("amount"))),
                               "out", AccR(-lines.Objs().Where(x => x.Num("amount") < 0).Sum(x => x.Num("amount"))));
                Statements106().Add(stm);
                while (Statements106().Count > 60) Statements106().RemoveAt(0);
                return U.O("message", kind + " ekstresinden " + lines.Count + " hareket aktarıldı" + (dup > 0 ? " (" + dup + " tekrar atlandı)" : "") + ".", "statementId", stm.Str("id"));
            }
            if (op == "bank/apply" || op == "bank/ignore")
            {
                JObj sel = b;
                JObj stm = Statements106().Objs().FirstOrDefault(x => x.Str("id") == sel.Str("statementId"));
                if (stm == null) throw new UserError("Ekstre bulunamadı.");
                int done = 0; List<string> errs = new List<string>();
                // The request lists line ids with a chosen kind; lines not found or no longer open
                // are skipped without error.
                foreach (JObj h in (sel.Arr("lines") ?? new JArr()).Objs())
                {
                    JObj l = (stm.Arr("lines") ?? new JArr()).Objs().FirstOrDefault(x => x.Str("id") == h.Str("id"));
                    if (l == null || l.Str("state") != "open") continue;
                    if (op == "bank/ignore") { l.Set("state", "ignored").Set("doneBy", uname); done++; continue; }
                    string kind = h.Str("kind"); double amt = l.Num("amount");
                    // Only UserError is caught per line, leaving that line open; any other
                    // exception ends the loop after earlier lines have already changed.
                    try
                    {
                        if (kind == "pos")
                        {
                            // POS lines are marked matched without a movement or moveId, so they
                            // never block deleting the statement.
                            l.Set("state", "matched").Set("note", "POS yatışı (kart satışları zaten satışlarda)"); done++; continue;
                        }
                        // A bank account chosen in the request overrides the one stored on the
                        // statement.
                        string bankId = h.Str("bankId").Length > 0 ? h.Str("bankId") : stm.Str("bankId");
                        if (bankId.Length == 0) throw new UserError("Ekstrenin banka hesabını seçin.");
                        // The movement amount is always positive; its direction comes from the
                        // type set below.
                        JObj mv = U.O("date", l.Str("date"), "amount", Math.Abs(amt), "accountType", "bank", "accountId", bankId,
                                      "note", Clip98("Banka: " + l.Str("desc"), 200), "docNo", Clip98(l.Str("ref"), 40));
                        // Customer and income need an inflow, supplier and expense need an
                        // outflow; any other combination raises an error for this line only.
                        if (kind == "customer" && amt > 0) mv.Set("type", "tahsilat").Set("partyType", "customer").Set("partyId", h.Str("partyId"));
                        else if (kind == "supplier" && amt < 0) mv.Set("type", "odeme").Set("partyType", "supplier").Set("partyId", h.Str("partyId"));
                        else if (kind == "expense" && amt < 0) mv.Set("type", "masraf").Set("category", h.Str("category").Length > 0 ? h.Str("category") : "Diğer");
                        else if (kind == "income" && amt > 0) mv.Set("type", "gelir").Set("category", h.Str("category").Length > 0 ? h.Str("category") : "Diğer");
                        else throw new UserError("Hareket türü tutarla uyuşmuyor.");
                        JObj m = AccSaveMove(mv, uname);
                        // The stored moveId links the line to the posted movement and later blocks
                        // deleting the statement.
                        l.Set("state", "matched").Set("moveId", m.Str("id")).Set("kind", kind).Set("partyId", h.Str("partyId")).Set("doneBy", uname).Set("doneAt", U.NowIso());
                        done++;
                    }
                    catch (UserError ex) { errs.Add(l.Str("date") + " " + amt.ToString("N2", U.Tr) + ": " + ex.Message); }
                }
                // At most three failure messages are included in the reply.
                return U.O("message", (op == "bank/ignore" ? done + " hareket yok sayıldı." : done + " hareket muhasebeye işlendi.") + (errs.Count > 0 ? " İşlenemeyen: " + string.Join(" · ", errs.Take(3)) : ""));
            }
            if (op == "bank/delete")
            {
                JObj stm = Statements106().Objs().FirstOrDefault(x => x.Str("id") == b.Str("statementId"));
                if (stm == null) throw new UserError("Ekstre bulunamadı.");
                // Only posted lines (those with a moveId) block deletion; ignored and POS lines do
                // not.
                if ((stm.Arr("lines") ?? new JArr()).Objs().Any(x => x.Str("moveId").Length > 0)) throw new UserError("Muhasebeye işlenmiş hareketi olan ekstre silinemez. Önce muhasebe hareketlerini silin.");
                Statements106().Remove(stm);
                return U.O("message", "Ekstre silindi.");
            }
            throw new UserError("İşlem bulunamadı.");
        }
        /// <summary>
        /// Searches the first 40 rows for a header that has a date column and an amount, debit or
        /// credit column. Rows above it are dropped and every row is padded or cut to the header
        /// width; if none is found, the whole table is used as is.
        /// </summary>
        private static List<JObj> HeaderRows106(List<string[]> raw)
        {
            for (int i = 0; i < Math.Min(40, raw.Count); i++)
            {
                string[] h = raw[i].Select(ExcelIO.NormalizeHeader).ToArray();
                if (h.Any(x => x.Contains("tarih")) && h.Any(x => x.Contains("tutar") || x == "borc" || x == "alacak" || x.Contains("borc") || x.Contains("alacak")))
                {
                    List<string[]> cut = raw.Skip(i).ToList();
                    int w = cut[0].Length;
                    return ExcelIO.TabularRows(cut.Select(r => { string[] row = new string[w]; for (int c = 0; c < w; c++) row[c] = c < r.Length ? r[c] : ""; return row; }).ToList());
                }
            }
            return ExcelIO.TabularRows(raw);
        }
        private static string DecodeText106(byte[] b)
        {
            // Strict UTF-8 decoding throws on invalid bytes, which triggers the fallback; a
            // leading BOM is removed.
            try { return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); } catch { }
            // UTF-8 değilse Windows-1254 (Türkçe) varsay.
            char[] map = new char[256];
            // Every byte starts out mapped to the character with the same code.
            for (int i = 0; i < 256; i++) map[i] = (char)i;
            int[] t = { 0x11E, 0x130, 0x15E, 0x11F, 0x131, 0x15F, 0x20AC };
            int[] pos = { 208, 221, 222, 240, 253, 254, 128 };
            // The listed positions are then overridden with the paired characters; bytes not
            // listed keep the same-code mapping.
            for (int i = 0; i < pos.Length; i++) map[pos[i]] = (char)t[i];
            StringBuilder sb = new StringBuilder(b.Length);
            foreach (byte x in b) sb.Append(map[x]);
            return sb.ToString();
        }
        // ---------- 18) KARGO TAKİBİ ----------
        private JArr Shipments() { return MpConf("cargo").ArrOrNew("shipments"); }
        /// <summary>
        /// Returns a carrier-specific tracking page address for the shipment number.
        /// </summary>
        private static string TrackUrl(string carrier, string no)
        {
            if (string.IsNullOrEmpty(no)) return "";
            // The number is escaped so any character is safe inside the query string.
            string n = Uri.EscapeDataString(no);
            switch (carrier)
            {
                case "yurtici": return "https://www.yurticikargo.com/tr/online-servisler/gonderi-sorgula?code=" + n;
                case "aras": return "https://kargotakip.araskargo.com.tr/mainpage.aspx?code=" + n;
                case "mng": return "https://kargotakip.mngkargo.com.tr/?takipNo=" + n;
                case "surat": return "https://suratkargo.com.tr/KargoTakip/?kargotakipno=" + n;
                // An unknown carrier or an empty number gives an empty string.
                default: return "";
            }
        }
        /// <summary>
        /// Keeps digits only, then drops a leading 90 from 12 digits and a leading 0 from 11
        /// digits, so "+90" plus ten digits becomes those ten digits.
        /// </summary>
        private static string Digits106(string s) { string d = Regex.Replace(s ?? "", "\\D", ""); if (d.StartsWith("90") && d.Length == 12) d = d.Substring(2); if (d.StartsWith("0") && d.Length == 11) d = d.Substring(1); return d; }
        /// <summary>
        /// Trims the text and cuts it to at most max characters; null gives an empty string.
        /// </summary>
        private static string Ascii(string s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s.Substring(0, max); }
    }
}
