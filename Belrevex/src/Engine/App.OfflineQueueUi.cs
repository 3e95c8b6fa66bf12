/*
 * Serves the HTTP endpoints of the offline sales queue: a status listing, a retry of a failed
 * entry and a drop of a failed entry. Each request loads the queue object, moves entries between
 * its "pending", "failed" and "dropped" arrays, and writes it back with K16OffSaveQueue. A path
 * outside the prefix, or a POST-only route called with another method, returns false so that other
 * handlers can take the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        // --------------------------- 16. Çevrimdışı sıra (UI) ---------------------------
        bool K16OffApi(Ctx c)
        {
            if (!c.Path.StartsWith("/api/kasa37/offline", StringComparison.Ordinal)) return false;
            JObj b = K16OffQueue();
            switch (c.Path)
            {
                case "/api/kasa37/offline":
                    // The listing returns only summary fields for each pending or failed entry, so
                    // the full stored sale stays on the server, while "sent" is passed through as
                    // stored.
                    c.SendJson(U.O("ok", true,
                        "pending", b.Arr("pending").Objs().Select(x => (object)U.O("id", x["id"], "no", x["no"], "at", x["at"], "total", x["total"], "payment", x["payment"])).Aggregate(new JArr(), (a, o) => { a.Add(o); return a; }),
                        "failed", b.Arr("failed").Objs().Select(x => (object)U.O("id", x["id"], "no", x["no"], "at", x["at"], "total", x["total"], "payment", x["payment"], "error", x["error"])).Aggregate(new JArr(), (a, o) => { a.Add(o); return a; }),
                        "sent", b.ArrOrNew("sent"),
                        "hasCache", File.Exists(K16OffCacheFile)), 200);
                    return true;
                case "/api/kasa37/offline/retry":
                    if (c.Method != "POST") return false;
                    string id = c.Obj().Str("id");
                    string u = c.Header("X-Belrevex-Session");
                    // Only entries in "failed" can be retried, and if more than one shares the id,
                    // the first match is used.
                    JObj ret = b.Arr("failed").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), id));
                    if (ret == null) throw new UserError("Kayıt bulunamadı.");
                    b.Arr("failed").Remove(ret);
                    ret.Remove("error");
                    // The session header is hashed and looked up in the offline user map. If no
                    // user is found, any userId already on the entry is kept.
                    string uid = K16OffUsers().Str(K16Hash(u));
                    if (uid.Length > 0) ret.Set("userId", uid);
                    ret.Set("approve", c.Header("X-Belrevex-Approve"));
                    b.Arr("pending").Add(ret);
                    K16OffSaveQueue(b);
                    // Setting the next attempt time to now lets the queue sender try the re-queued
                    // entry without waiting for a later scheduled time.
                    _k16OffNextTry = DateTime.Now;
                    c.SendJson(U.O("ok", true), 200);
                    return true;
                case "/api/kasa37/offline/drop":
                    if (c.Method != "POST") return false;
                    string id2 = c.Obj().Str("id");
                    JObj d = b.Arr("failed").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), id2));
                    if (d == null) throw new UserError("Kayıt bulunamadı.");
                    b.Arr("failed").Remove(d);
                    // A dropped entry is moved to a separate "dropped" array instead of being
                    // deleted, so it stays in the saved queue.
                    b.ArrOrNew("dropped").Add(d);
                    K16OffSaveQueue(b);
                    c.SendJson(U.O("ok", true), 200);
                    return true;
            }
            return false;
        }
    }
}
