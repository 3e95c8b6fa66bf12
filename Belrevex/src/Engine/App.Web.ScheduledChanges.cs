/*
 * Routes of the scheduled price/VAT changes (sched37). Entries are stored in State.sched37 as
 * "waiting" and Sched37Pump applies them when their time comes. Only administrators plan,
 * cancel or delete changes.
 */
using System;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Returns false for paths outside /api/sched37/ so other handlers can try them. The
        /// terminal and administrator checks run before any list is read or changed.
        /// </summary>
        bool HandleP37(Ctx c, string path, string method)
        {
            if (!path.StartsWith("/api/sched37/", StringComparison.Ordinal)) return false;
            if (c.TerminalCapture) throw new UserError("Bu işlem yalnız ana kasadan yapılır.");
            AssertRole(c, "Yönetici");
            JArr list = Sched37();
            // The list is answered for any HTTP method; every other route below needs POST.
            if (path == "/api/sched37/list") { c.SendJson(U.O("ok", true, "items", list)); return true; }
            if (method != "POST") throw new UserError("İşlem yöntemi geçersiz.");
            JObj b = c.Obj();
            JObj user = SessionUser(c);
            switch (path)
            {
                case "/api/sched37/preview":
                    // NewSched37 validates the request and may throw, and only the count of
                    // matching products is sent back. Nothing is stored.
                    c.SendJson(U.O("ok", true, "count", (long)Sched37Targets(NewSched37(b)).Count()));
                    return true;
                case "/api/sched37/save":
                {
                    JObj s = NewSched37(b);
                    // An entry that matches no product at the time of saving is refused.
                    if (!Sched37Targets(s).Any()) throw new UserError("Seçime uyan ürün yok.");
                    s.Set("createdBy", user != null ? user.Str("displayName") : "");
                    list.Add(s);
                    break;
                }
                case "/api/sched37/cancel":
                {
                    JObj s = list.FindByIdCi(b.Str("id"));
                    if (s == null) throw new UserError("Planlı değişiklik bulunamadı.");
                    // Only a "waiting" entry can be cancelled, and only a non-waiting entry can be
                    // deleted. Removing a pending change therefore takes a cancel and then a
                    // delete.
                    if (s.Str("status") != "waiting") throw new UserError("Uygulanmış değişiklik iptal edilemez.");
                    s.Set("status", "cancelled").Set("cancelledAt", U.NowIso());
                    break;
                }
                case "/api/sched37/delete":
                {
                    JObj s = list.FindByIdCi(b.Str("id"));
                    if (s == null) throw new UserError("Planlı değişiklik bulunamadı.");
                    if (s.Str("status") == "waiting") throw new UserError("Bekleyen değişikliği önce iptal edin.");
                    list.Remove(s);
                    break;
                }
                default: throw new UserError("İşlem bulunamadı.");
            }
            // Substring(13) drops the 13 characters of "/api/sched37/", so the audit text ends
            // with the action name, for example "save".
            InitializeOperationsState(); AddOperationAudit("Planlı fiyat/KDV " + path.Substring(13), user != null ? user.Str("displayName") : "", U.O("id", b.Str("id")));
            // A single save writes the list change and the audit entry together.
            Save();
            c.SendJson(U.O("ok", true, "items", list));
            return true;
        }

        /// <summary>
        /// Checks a change request and builds the stored entry. The time is local "yyyy-MM-ddTHH:mm"
        /// and must lie ahead, the form Sched37Pump compares with.
        /// </summary>
        JObj NewSched37(JObj b)
        {
            string title = ReadRestaurantText(b["title"], 80, true);
            string kind = b.Str("kind");
            if (!U.In(kind, "price", "vat")) throw new UserError("Değişiklik türü geçersiz.");
            DateTime at;
            // Only the exact minute pattern parses; an input with seconds or any other layout is
            // refused.
            if (!DateTime.TryParseExact(b.Str("at"), "yyyy-MM-ddTHH:mm", U.Inv, System.Globalization.DateTimeStyles.None, out at)) throw new UserError("Uygulama zamanını seçin.");
            // The time is compared with the local clock, the same clock used to write "at".
            if (at <= DateTime.Now) throw new UserError("Uygulama zamanı ileride olmalıdır.");
            string rounding = b.Str("rounding");
            // These six strings are the only accepted rounding values.
            if (!U.In(rounding, "", "0.01", "1", "0.5", "0.25", "x.90")) throw new UserError("Yuvarlama seçimi geçersiz.");
            // Missing category or product lists are stored as empty arrays, and every element is
            // kept as a string.
            JObj s = U.O("id", U.NewId(), "title", title, "kind", kind, "at", at.ToString("yyyy-MM-ddTHH:mm", U.Inv), "status", "waiting", "rounding", rounding,
                "categories", new JArr((b.Arr("categories") ?? new JArr()).Select(x => (object)Json.ToStr(x))),
                "productIds", new JArr((b.Arr("productIds") ?? new JArr()).Select(x => (object)Json.ToStr(x))), "createdAt", U.NowIso());
            if (kind == "vat")
            {
                s.Set("fromVat", OperationNumber(b["fromVat"], 0, 100, "Eski KDV")).Set("toVat", OperationNumber(b["toVat"], 0, 100, "Yeni KDV")).Set("keepPrice", b.Bool("keepPrice"));
                // Rates that differ by less than 0.001 count as the same.
                if (Math.Abs(s.Num("fromVat") - s.Num("toVat")) < 0.001) throw new UserError("Yeni KDV eskisinden farklı olmalıdır.");
            }
            else
            {
                JObj prices = new JObj();
                // Each key of "prices" is kept as given. Its value must lie between 0.01 and
                // 10,000,000 and is rounded to 2 decimals.
                foreach (var kv in b.Obj("prices") ?? new JObj()) prices.Set(kv.Key, Math.Round(OperationNumber(kv.Value, 0.01, 10000000, "Yeni fiyat"), 2));
                // A missing percent counts as 0; a given one must lie between -90 and 1000.
                double pct = b["percent"] == null ? 0 : OperationNumber(b["percent"], -90, 1000, "Değişim oranı");
                // At least one explicit price or a non-zero percent is needed. A percent of
                // 0.00005 counts as zero.
                if (prices.Count == 0 && Math.Abs(pct) < 0.0001) throw new UserError("Yeni fiyat veya değişim oranı girin.");
                s.Set("percent", pct).Set("prices", prices);
            }
            return s;
        }
    }
}
