/*
 * Builds receipt output and checks and applies product, set-menu and extra-checkout data on the
 * shared App state. Receipts get an optional QR block, either as rows or as a design band, and can
 * be turned into a raw printer byte stream. Set-menu products are validated when saved; at sale or
 * payment time they are expanded into stock movements for fixed components and chosen options.
 * Extra checkouts are managed through invite codes and a device list stored in State. Print jobs
 * for them are captured as JSON and later rebuilt and printed on the client's own printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine {
    public sealed partial class App : IDisposable {
        string K18QrSize() {
            // The size is read from the receiptQrSize setting. A value flagged by U.Bad, or one
            // outside 15–45, falls back to 25, so 50 becomes "25" while 22.5 stays "22.5".
            double v = U.D(SettingText("receiptQrSize", "25"));
            if (U.Bad(v) || v < 15 || v > 45) v = 25;
            return v.ToString("0.#", U.Inv);
        }
        void K18AddQr(BelrevexReceiptRows76 rows, JObj sale, int width) {
            string text = K18QrText(sale);
            // An empty QR text adds nothing at all, not even the caption.
            if (text.Length == 0) return;
            // Field is set before each add, so the QR row and the caption rows carry different
            // labels.
            rows.Field = "qr";
            rows.AddQr(text, K18QrSize());
            string caption = SettingText("receiptQrCaption", "");
            if (caption.Length > 0) { rows.Field = "qrCaption"; AddCentered(rows, caption, width); }
        }
        BelrevexDBand34[] K18F34Bands(BelrevexDBand34[] bands, JObj sale, int paper, float margin) {
            string text = K18QrText(sale);
            // With no QR text the caller's array is returned unchanged, not a copy.
            if (text.Length == 0) return bands;
            float mm = (float)U.D(K18QrSize());
            // The content width is the paper width minus both margins. For paper 80, margin 4 and
            // a size of 25 it is 72, so the image X is (72−25)/2 = 23.5.
            float cw = paper - margin * 2f;
            var elems = new List<BelrevexDElem34>();
            elems.Add(new BelrevexDElem34 { Type = "image", X = Math.Max(0f, (cw - mm) / 2f), Y = 1f, W = mm, H = mm, Image = BelrevexQr18.Png(BelrevexQr18.Encode(text, -1), 6, 2) });
            string caption = SettingText("receiptQrCaption", "");
            // The caption sits 1.5 below the image, inside the band's extra height.
            if (caption.Length > 0) elems.Add(new BelrevexDElem34 { Type = "text", X = 0f, Y = mm + 1.5f, W = cw, H = 4f, Text = caption, Align = "center", Size = 8f });
            // A new list is built so the passed array is never modified. The QR band is always
            // appended after the existing bands.
            var copy = bands.ToList();
            // The band height is the QR size plus 7 with a caption or plus 3 without, so a size of
            // 25 gives 32 or 28.
            copy.Add(new BelrevexDBand34 { Height = mm + (caption.Length > 0 ? 7 : 3), Elems = elems.ToArray() });
            return copy.ToArray();
        }
        byte[] K18EscPosBytes(BelrevexReceiptRow76[] rows, bool openDrawer) {
            Encoding enc;
            // Any failure to resolve the configured encoding number falls back to UTF-8 instead of
            // aborting the receipt.
            try { enc = Encoding.GetEncoding(U.I(SettingText("receiptEncoding", "857"))); } catch { enc = Encoding.UTF8; }
            var data = new List<byte>();
            // The stream starts with a fixed header whose third part takes the receiptCodePage
            // setting as its byte.
            data.Add(27); data.Add(64); data.Add(27); data.Add(116); data.Add((byte)U.I(SettingText("receiptCodePage", "13")));
            // The byte after this prefix comes from receiptBold. The same prefix is sent again
            // with 0 after the rows, so the setting covers only the receipt body.
            data.Add(27); data.Add(69); data.Add((byte)(SettingBool("receiptBold", true) ? 1 : 0));
            foreach (var row in rows) {
                if (row.Kind == "qr") {
                    // A QR row carries its size in Right. A missing or bad value uses 25.
                    double mm = U.D(row.Right);
                    // The size is scaled by 8/33 and rounded, so 25 gives 6, 15 gives 4 and 45
                    // gives 11.
                    data.AddRange(BelrevexQr18.EscPos(row.Text, (int)Math.Round((U.Bad(mm) ? 25 : mm) * 8.0 / 33.0)));
                    continue;
                }
                // Control characters are replaced by spaces so row text cannot put control bytes
                // into the stream. Each row ends with one newline.
                data.AddRange(enc.GetBytes(Regex.Replace(row.Text ?? "", @"[\x00-\x1F\x7F]", " ") + "\n"));
            }
            // The receiptFeedLines setting (default 3) adds blank lines before the closing
            // commands.
            data.AddRange(enc.GetBytes(new string('\n', U.I(SettingText("receiptFeedLines", "3")))));
            data.Add(27); data.Add(69); data.Add(0);
            // This five-byte sequence is added only when openDrawer is set. RunPrintJobs37
            // recognises it by its length and first two bytes.
            if (openDrawer) { data.Add(27); data.Add(112); data.Add(0); data.Add(25); data.Add(250); }
            // The closing sequence is added unless receiptCut is turned off.
            if (SettingBool("receiptCut", true)) { data.Add(29); data.Add(86); data.Add(1); }
            return data.ToArray();
        }

        /// <summary>
        /// Only fields present in body are changed, so a partial body leaves other product fields
        /// as they are. Every violation throws UserError before the offending field is set. Fields
        /// validated earlier in the body may already have been written to p.
        /// </summary>
        void K19ProductFields(JObj body, JObj p) {
            if (body["isExtra"] != null) p.Set("isExtra", U.B(body["isExtra"]));
            if (body["isService"] != null) p.Set("isService", U.B(body["isService"]));
            if (body["sx"] != null) {
                // The sx value is cleaned with S22Clean. It is rejected when its serialized JSON
                // is longer than 4000 characters.
                var sx = S22Clean(body["sx"] as JObj ?? new JObj(), 1) as JObj ?? new JObj();
                if (Json.Write(sx).Length > 4000) throw new UserError("Ürün ek bilgileri çok uzun.");
                p.Set("sx", sx);
            }
            if (body["extras"] != null) {
                var raw = body["extras"] as JArr ?? new JArr();
                var ids = new JArr();
                foreach (var v in raw) {
                    string id = Json.ToStr(v);
                    var ex = FindProduct(id);
                    // Each extra must be an existing product, must not be p itself, and must not
                    // be a set menu.
                    if (ex == null) throw new UserError("Ekstra ürün bulunamadı.");
                    if (U.Eq(id, p.Str("id"))) throw new UserError("Ürün kendisinin ekstrası olamaz.");
                    if (ex.Obj("menu") != null) throw new UserError(ex.Str("name") + " menü ürünü; ekstra olarak seçilemez.");
                    // Duplicate ids are dropped, and the stored id comes from the product found,
                    // not from the request.
                    if (!ids.Any(y => U.Eq(Json.ToStr(y), id))) ids.Add(ex.Str("id"));
                }
                // The 24 limit is checked after duplicates are removed, so repeated ids do not
                // count against it.
                if (ids.Count > 24) throw new UserError("Bir ürüne en fazla 24 ekstra bağlanabilir.");
                p.Set("extras", ids);
            }
            if (body["menu"] != null) {
                var full = body["menu"] as JObj;
                // A menu with neither components nor groups removes the menu from the product. The
                // return is safe because menu is the last field handled.
                if (full == null || ((full.Arr("components") ?? new JArr()).Count == 0 && (full.Arr("groups") ?? new JArr()).Count == 0)) { p.Remove("menu"); return; }
                var comps = new JArr();
                foreach (var rc in (full.Arr("components") ?? new JArr()).Objs()) {
                    var mp = FindProduct(rc.Str("productId"));
                    if (mp == null) throw new UserError("Menüdeki ürün bulunamadı.");
                    // Neither p nor any menu product may be a component, so menus never nest.
                    if (U.Eq(mp.Str("id"), p.Str("id")) || mp.Obj("menu") != null) throw new UserError("Menünün içine menü ürünü konamaz.");
                    double q = U.D(rc["qty"]);
                    // A quantity must be above 0 and at most 1000. It is stored rounded to 3
                    // decimals, so 0.3333 becomes 0.333.
                    if (U.Bad(q) || q <= 0 || q > 1000) throw new UserError(mp.Str("name") + ": menüdeki miktar geçersiz.");
                    // Name and id are copied from the product found, so the component keeps the
                    // name it had when it was saved.
                    comps.Add(U.O("productId", mp["id"], "name", mp["name"], "qty", Math.Round(q, 3)));
                }
                var groups = new JArr();
                foreach (var g in (full.Arr("groups") ?? new JArr()).Objs()) {
                    // Group names pass through U.TrimMax with 40 and must not end up empty.
                    string gname = U.TrimMax(g.Str("name"), 40);
                    if (gname.Length == 0) throw new UserError("Seçim grubuna ad verin (ör. İçecek).");
                    // Group names must be unique within the menu, because K19Choices and
                    // K19PayStock look groups up by name.
                    if (groups.Objs().Any(x => U.Eq(x.Str("name"), gname))) throw new UserError("Seçim grubu adı tekrar ediyor: " + gname);
                    var opts = new JArr();
                    foreach (var ov in g.Arr("options") ?? new JArr()) {
                        var op = FindProduct(Json.ToStr(ov));
                        if (op == null) throw new UserError(gname + ": seçenek ürünü bulunamadı.");
                        if (U.Eq(op.Str("id"), p.Str("id")) || op.Obj("menu") != null) throw new UserError("Seçenek olarak menü ürünü konamaz.");
                        // Repeated options are dropped before the 2–20 count is checked.
                        if (!opts.Any(y => U.Eq(Json.ToStr(y), op.Str("id")))) opts.Add(op.Str("id"));
                    }
                    if (opts.Count < 2) throw new UserError(gname + ": en az 2 seçenek ekleyin.");
                    if (opts.Count > 20) throw new UserError(gname + ": en fazla 20 seçenek olabilir.");
                    // required defaults to true when the request leaves it out.
                    groups.Add(U.O("name", gname, "required", g["required"] == null || U.B(g["required"]), "options", opts));
                }
                // These limits are checked after all entries are built, so bad entries are
                // reported before a count overflow.
                if (comps.Count > 20 || groups.Count > 6) throw new UserError("Menüde en fazla 20 sabit ürün ve 6 seçim grubu olabilir.");
                p.Set("menu", U.O("components", comps, "groups", groups));
            }
        }

        /// <summary>
        /// Checks the requested choices against the product's saved menu. It returns at most one
        /// choice per group for each started unit of qty.
        /// </summary>
        JArr K19Choices(JObj product, JArr src, double qty) {
            var menu = product.Obj("menu");
            var chosen = new JArr();
            if (menu == null || src == null) return chosen;
            // The small epsilon keeps float noise from adding a copy: qty 2 gives 2, qty 2.5 gives
            // 3, and 1.0000000001 gives 1.
            int copies = (int)Math.Ceiling(qty - 1e-9);
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in src.Objs()) {
                var g = (menu.Arr("groups") ?? new JArr()).Objs().FirstOrDefault(gg => U.Eq(gg.Str("name"), ch.Str("g")));
                // An unknown group or option throws, which asks the caller to pick the menu again
                // after it has changed.
                if (g == null) throw new UserError(product.Str("name") + ": seçim grubu bulunamadı (" + ch.Str("g") + "). Menüyü yeniden seçin.");
                if (!(g.Arr("options") ?? new JArr()).Any(o => U.Eq(Json.ToStr(o), ch.Str("p")))) throw new UserError(product.Str("name") + ": " + g.Str("name") + " için geçersiz seçim.");
                int used; counts.TryGetValue(g.Str("name"), out used);
                // Choices beyond the number of copies for a group are dropped silently, not
                // rejected.
                if (used >= copies) continue;
                counts[g.Str("name")] = used + 1;
                var pp = FindProduct(ch.Str("p"));
                // The display name is stored with the choice. It is empty if the option product
                // can no longer be found.
                chosen.Add(U.O("g", g.Str("name"), "p", ch.Str("p"), "n", pp != null ? pp.Str("name") : ""));
            }
            return chosen;
        }

        public static string K19ChoicesText(JArr ch) {
            if (ch == null || ch.Count == 0) return "";
            // Choices are grouped by display name across all groups, so two Colas and one Fanta
            // give "2× Cola, Fanta".
            return string.Join(", ", ch.Objs().GroupBy(x => x.Str("n")).Select(gr => (gr.Count() > 1 ? gr.Count() + "× " : "") + gr.Key));
        }

        static string K19Note(JObj item) {
            string n = item.Str("note"), ct = item.Str("choicesText");
            if (ct.Length == 0) return n;
            if (n.Length == 0) return ct;
            // The choices text comes first, then the free note, joined by a middle dot.
            return ct + " · " + n;
        }

        /// <summary>
        /// Returns the stock movements for paying qty units of an order item of which paidBefore
        /// units were already paid. Only the choices that belong to the units now being paid are
        /// applied.
        /// </summary>
        List<KeyValuePair<JObj, double>> K19PayStock(JObj product, JObj orderItem, double paidBefore, double qty, JObj saleItem) {
            var ops = new List<KeyValuePair<JObj, double>>();
            var menu = product.Obj("menu");
            // Non-menu products move by qty. Unlike K19StockOps, service products are not skipped
            // here.
            if (menu == null) { ops.Add(new KeyValuePair<JObj, double>(product, qty)); return ops; }
            foreach (var c in (menu.Arr("components") ?? new JArr()).Objs()) {
                var cp = FindProduct(c.Str("productId"));
                // Component stock scales with qty and is rounded to 3 decimals, so a component qty
                // of 2 paid 1.5 times moves 3.
                if (cp != null) ops.Add(new KeyValuePair<JObj, double>(cp, Math.Round(c.Num("qty") * qty, 3)));
            }
            // lo and hi bound the unit indexes being paid. For paidBefore 1 and qty 2 they are 1
            // and 3, so the second and third choice of each group are used.
            int lo = (int)Math.Floor(paidBefore + 1e-9), hi = (int)Math.Ceiling(paidBefore + qty - 1e-9);
            var chosen = new JArr();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in (orderItem == null ? new JArr() : (orderItem.Arr("choices") ?? new JArr())).Objs()) {
                // c is the choice's index within its own group, counted in the order the choices
                // were stored.
                int c; counts.TryGetValue(ch.Str("g"), out c); counts[ch.Str("g")] = c + 1;
                if (c < lo || c >= hi) continue;
                var op = FindProduct(ch.Str("p")); if (op != null) ops.Add(new KeyValuePair<JObj, double>(op, 1));
                // Deep copies keep the sale item from sharing JSON nodes with the order item.
                chosen.Add(ch.DeepCopy());
            }
            if (chosen.Count > 0) saleItem.Set("choices", chosen).Set("choicesText", K19ChoicesText(chosen));
            saleItem.Set("isMenu", true);
            return ops;
        }

        /// <summary>Stok işletmek gereken ürünler + miktarlar.</summary>
        void K19StockOps(JObj product, JObj ri, double qty, JObj item, List<KeyValuePair<JObj, double>> stockOps) {
            var menu = product.Obj("menu");
            // A plain product moves by qty, unless it is marked as a service, in which case
            // nothing moves.
            if (menu == null) { if (!product.Bool("isService")) stockOps.Add(new KeyValuePair<JObj, double>(product, qty)); return; }
            foreach (var c in (menu.Arr("components") ?? new JArr()).Objs()) {
                var cp = FindProduct(c.Str("productId"));
                if (cp != null) stockOps.Add(new KeyValuePair<JObj, double>(cp, Math.Round(c.Num("qty") * qty, 3)));
            }
            // Choices are checked and capped by K19Choices. Each kept option then moves one unit
            // of stock.
            var chosen = K19Choices(product, ri.Arr("choices"), qty);
            foreach (var ch in chosen.Objs()) {
                var cp = FindProduct(ch.Str("p"));
                if (cp != null) stockOps.Add(new KeyValuePair<JObj, double>(cp, 1));
            }
            // The sale item records the kept choices and their text only when there are some. It
            // is always flagged as a menu.
            if (chosen.Count > 0) item.Set("choices", chosen).Set("choicesText", K19ChoicesText(chosen));
            item.Set("isMenu", true);
        }

        /// <summary>
        /// The first read creates and stores an empty devices container in State, so later changes
        /// to it are kept by Save.
        /// </summary>
        JObj Kasa37 { get { var k = State.Obj("kasa37"); if (k == null) { k = U.O("devices", new JArr()); State.Set("kasa37", k); } return k; } }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 text. A null input is hashed as an empty
        /// string.
        /// </summary>
        static string Hash37(string s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Returns bytes random bytes as lowercase hex, two characters per byte.
        /// </summary>
        static string Secret37(int bytes) { var b = new byte[bytes]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Reads State directly, so checking does not create the kasa37 entry. It is true while any
        /// device is active or any invite has not expired.
        /// </summary>
        public bool KasaGatewayWanted37() {
            var k = State.Obj("kasa37");
            if (k != null && (k.Arr("devices") ?? new JArr()).Objs().Any(d => d.Bool("active"))) return true;
            return _kasaInvites37.Any(i => i.Expires > DateTime.UtcNow);
        }
        bool HandleKasa37Api(Ctx c, string path, string method) {
            // Paths outside this prefix return false so the caller can try other handlers.
            if (!path.StartsWith("/api/kasa37/", StringComparison.Ordinal)) return false;
            // The role check runs before any route. Unknown paths under the prefix still require
            // it and then return false.
            AssertRole(c, "Yönetici");
            var devs = Kasa37.ArrOrNew("devices");
            var host = WaiterManagerHost() as JObj;
            switch (path) {
                case "/api/kasa37/state":
                    // lastSeen comes from the in-memory _kasaSeen37 map and is empty for devices
                    // not seen.
                    c.SendJson(U.O("ok", true, "devices", new JArr(devs.Objs().Select(d => (object)U.O("id", d["id"], "name", d["name"], "active", d["active"], "createdAt", d["createdAt"], "lastSeen", _kasaSeen37.ContainsKey(d.Str("id")) ? _kasaSeen37[d.Str("id")] : ""))), "host", host, "invite", _kasaInvites37.Any(i => i.Expires > DateTime.UtcNow), "security", SecurityCode37(host)));
                    return true;
                case "/api/kasa37/invite": {
                    // Only active devices count toward the 40 limit. Revoked ones stay in the
                    // list.
                    if (devs.Objs().Count(d => d.Bool("active")) >= 40) throw new UserError("En fazla 40 ek kasa bağlanabilir.");
                    // Expired invites are dropped before a new one is added, so the list stays
                    // short.
                    _kasaInvites37.RemoveAll(i => i.Expires <= DateTime.UtcNow);
                    // Each of 8 random bytes gives one digit through modulo 10, so the code is
                    // always 8 digits.
                    string code = ""; using (var r = RandomNumberGenerator.Create()) { var b = new byte[8]; r.GetBytes(b); foreach (var x in b) code += (x % 10).ToString(); }
                    // Only the hash of the code is kept. The plain code appears only in this
                    // response.
                    _kasaInvites37.Add(new KasaInvite37 { Hash = Hash37(code), Expires = DateTime.UtcNow.AddMinutes(15) });
                    var who = SessionUser(c); InitializeOperationsState(); AddOperationAudit("Ek kasa davet kodu oluşturuldu", who != null ? who.Str("displayName") : "", U.O("gecerlilik", "15 dakika")); Save();
                    c.SendJson(U.O("ok", true, "code", code, "minutes", 15L, "host", host, "security", SecurityCode37(host)));
                    return true;
                }
                case "/api/kasa37/revoke": {
                    var b = c.Obj(); var d = devs.FindByIdCi(b.Str("id")); if (d == null) throw new UserError("Ek kasa bulunamadı.");
                    // Revoking keeps the device entry and marks it inactive with a timestamp, so
                    // it stays in the state list.
                    d.Set("active", false).Set("revokedAt", U.NowIso());
                    var who = SessionUser(c); InitializeOperationsState(); AddOperationAudit("Ek kasa bağlantısı kaldırıldı", who != null ? who.Str("displayName") : "", U.O("kasa", d.Str("name"))); Save();
                    c.SendJson(U.O("ok", true));
                    return true;
                }
                case "/api/kasa37/rename": {
                    var b = c.Obj(); var d = devs.FindByIdCi(b.Str("id")); if (d == null) throw new UserError("Ek kasa bulunamadı.");
                    // The name is trimmed first. It must then be 1–40 characters long.
                    var name = b.Str("name").Trim(); if (name.Length == 0 || name.Length > 40) throw new UserError("Kasa adı 1–40 karakter olmalı.");
                    d.Set("name", name); Save(); c.SendJson(U.O("ok", true));
                    return true;
                }
            }
            return false;
        }
        static string SecurityCode37(JObj host) {
            // The first 12 fingerprint characters are uppercased and grouped, so
            // "abcdef0123456789" gives "ABCD-EF01-2345".
            string hex = (host != null ? host.Str("fingerprint") : "").ToUpperInvariant();
            // A fingerprint shorter than 12 characters, or a missing host, gives an empty code.
            if (hex.Length < 12) return "";
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
        }

        bool CapturePrint37(string printer, JObj job) {
            // Jobs are captured only while a capture list exists and no printer is named. A named
            // printer always prints locally.
            if (_printCapture37 == null || !string.IsNullOrEmpty(printer)) return false;
            _printCapture37.Add(job);
            return true;
        }
        void OsPrintRows76(string printer, BelrevexReceiptRow76[] rows, string doc, int paper, float margin, float spacing, short copies) {
            // When captured, the rows are stored as JSON so RunPrintJobs37 can rebuild them.
            if (CapturePrint37(printer, U.O("kind", "rows76", "rows", new JArr(rows.Select(r => (object)RowToJson37(r))), "doc", doc,
                "paper", (long)paper, "margin", (double)margin, "spacing", (double)spacing, "copies", (long)copies))) return;
            // The printable width is set from the setting before every print, because it is static
            // and shared by all print paths.
            BelrevexPrintArea47.PrintableMm = (float)U.D(SettingText("receiptPrintableMm", "0"));
            BelrevexReceiptPrinter76.Print(printer, rows, doc, paper, margin, spacing, copies);
        }
        void OsPrintBands34(string printer, BelrevexDBand34[] bands, string doc, int paper, float margin, short copies) {
            // Bands are captured as JSON the same way, to be rebuilt with BandFromJson37.
            if (CapturePrint37(printer, U.O("kind", "bands34", "bands", new JArr(bands.Select(b => (object)BandToJson37(b))), "doc", doc,
                "paper", (long)paper, "margin", (double)margin, "copies", (long)copies))) return;
            BelrevexPrintArea47.PrintableMm = (float)U.D(SettingText("receiptPrintableMm", "0"));
            BelrevexDesignPrinter34.Print(printer, bands, doc, paper, margin, copies);
        }

        // ---- Ağ kasası kuyruğu: satırları, desen bantlarını ve hazır fiş işlerini yeniden kurabilmek için JSON ----
        static JObj RowToJson37(BelrevexReceiptRow76 r) => U.O("key", r.Key, "text", r.Text, "left", r.Left, "right", r.Right, "kind", r.Kind,
            "align", r.Align, "font", r.FontFamily, "size", (double)r.FontSize, "bold", r.Bold, "italic", r.Italic, "underline", r.Underline);
        /// <summary>
        /// This must stay field-for-field in step with RowToJson37, or captured rows print
        /// differently.
        /// </summary>
        static BelrevexReceiptRow76 RowFromJson37(JObj o) => new BelrevexReceiptRow76 {
            Key = o.Str("key"), Text = o.Str("text"), Left = o.Str("left"), Right = o.Str("right"), Kind = o.Str("kind"),
            Align = o.Str("align"), FontFamily = o.Str("font"), FontSize = (float)o.Num("size"),
            Bold = o.Bool("bold"), Italic = o.Bool("italic"), Underline = o.Bool("underline")
        };
        static JObj BandToJson37(BelrevexDBand34 b) {
            var es = new JArr();
            // Images are stored as Base64, with an empty string for none. BandFromJson37 turns an
            // empty string back into null.
            foreach (var e in b.Elems) es.Add(U.O("type", e.Type, "x", (double)e.X, "y", (double)e.Y, "w", (double)e.W, "h", (double)e.H,
                "text", e.Text, "font", e.Font, "size", (double)e.Size, "bold", e.Bold, "italic", e.Italic, "underline", e.Underline,
                "strike", e.Strike, "grow", e.Grow, "fit", e.Fit, "invert", e.Invert, "align", e.Align,
                "image", e.Image != null ? Convert.ToBase64String(e.Image) : "", "lineWidth", (double)e.LineWidth, "dash", e.Dash));
            return U.O("height", (double)b.Height, "elems", es);
        }
        static BelrevexDBand34 BandFromJson37(JObj o) {
            var b = new BelrevexDBand34 { Height = (float)o.Num("height") };
            var list = new List<BelrevexDElem34>();
            foreach (var e in (o.Arr("elems") ?? new JArr()).Objs()) list.Add(new BelrevexDElem34 {
                Type = e.Str("type"), X = (float)e.Num("x"), Y = (float)e.Num("y"), W = (float)e.Num("w"), H = (float)e.Num("h"),
                Text = e.Str("text"), Font = e.Str("font"), Size = (float)e.Num("size"), Bold = e.Bool("bold"), Italic = e.Bool("italic"),
                Underline = e.Bool("underline"), Strike = e.Bool("strike"), Grow = e.Bool("grow"), Fit = e.Bool("fit"), Invert = e.Bool("invert"),
                Align = e.Str("align"), Image = e.Str("image").Length > 0 ? Convert.FromBase64String(e.Str("image")) : null,
                LineWidth = (float)e.Num("lineWidth"), Dash = e.Str("dash")
            });
            b.Elems = list.ToArray();
            return b;
        }

        /// <summary>
        /// Prints captured jobs on this extra checkout's own printer. It returns the distinct error
        /// messages joined by spaces, or an empty string when all succeed.
        /// </summary>
        string RunPrintJobs37(JArr jobs) {
            string printer = KasaClient37 != null ? KasaClient37.Str("printer") : "";
            // With no printer chosen, no job runs and the whole batch returns a single message.
            if (printer.Length == 0) return "Bu ek kasada fiş yazıcısı seçilmemiş. Giriş ekranındaki Ek kasa ayarlarından yazıcıyı seçin.";
            var errors = new List<string>();
            foreach (var job in jobs.Objs()) {
                try {
                    string kind = job.Str("kind");
                    string doc = job.Str("doc");
                    // Copies is at least 1, even when the job says 0 or leaves it out.
                    short copies = (short)Math.Max(1, U.I(job["copies"]));
                    if (kind == "rows76") {
                        var rows = (job.Arr("rows") ?? new JArr()).Objs().Select(RowFromJson37).ToArray();
                        // Because a printer name is passed, CapturePrint37 never captures the job
                        // again.
                        OsPrintRows76(printer, rows, doc, U.I(job["paper"]), (float)job.Num("margin"), (float)job.Num("spacing"), copies);
                    } else if (kind == "raw") {
                        byte[] b = Convert.FromBase64String(job.Str("bytes"));
                        // The five-byte drawer sequence built by K18EscPosBytes is skipped when
                        // this checkout's drawer flag is off.
                        if (b.Length == 5 && b[0] == 27 && b[1] == 112 && KasaClient37 != null && !KasaClient37.Bool("drawer")) continue;
                        RawSend(printer, b, doc);
                    } else if (kind == "image68") {
                        OsPrintImage68(printer, ((job.Arr("pages") ?? new JArr()).Objs()).Select(o => new object[] { Convert.FromBase64String(o.Str("png")), (float)o.Num("wMm"), (float)o.Num("hMm") }).ToList(),
                            doc, copies, true, U.I(job["paper"]));
                    } else if (kind == "bands34") {
                        OsPrintBands34(printer, (job.Arr("bands") ?? new JArr()).Objs().Select(BandFromJson37).ToArray(), doc, U.I(job["paper"]), (float)job.Num("margin"), copies);
                    } else if (kind == "text") {
                        // Jobs of any other kind are ignored without an error.
                        PrintTextLines(printer, (job.Arr("lines") ?? new JArr()).Select(x => Json.ToStr(x)).ToArray(), doc, U.I(job["paper"]), (float)job.Num("fontSize"),
                            (float)job.Num("margin"), (float)job.Num("spacing"), copies, U.I(job["columns"]), job.Bool("bold"), job.Str("family"), job.Bool("italic"), job.Bool("underline"));
                    }
                } catch (Exception ex) { errors.Add(ex.Message); }
            }
            return string.Join(" ", errors.Distinct().ToArray());
        }
    }
}
