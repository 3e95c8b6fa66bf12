/*
 * Serves the licence endpoints of the local server: starting a sector trial, sending or queuing a
 * licence request, and reporting licence status with device-specific messages trimmed for the UI.
 * It also registers every API handler with the router, some through PreSession and the rest
 * through On. It builds the store state the browser loads, either in full, light, or as changes
 * since a stamp. The trial and request paths write into State's "license" object, call Save and
 * reset RequestLicenseStatus to null before answering. PublicState copies State minus a drop list,
 * cuts long logs to their tails and keeps only sales and stock movements dated from the F35UiFrom
 * cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
using static Belrevex.Core.U;

namespace Belrevex.Engine
{
    /// <summary>The server-side application: state, sessions and routing.</summary>
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Returns true once it has answered the request and false to let the next handler try; it
        /// is registered through PreSession in RegisterHandlers.
        /// </summary>
        bool HandleLicense85(Ctx c, string path, string method)
        {
            if (path == "/api/license/trial" && method == "POST")
            {
                // The sector is trimmed and lowercased before IsKind22, so " Retail " and "retail"
                // are checked alike.
                string sector = c.Obj().Str("sector").Trim().ToLowerInvariant();
                if (!IsKind22(sector)) throw new UserError("Deneme için iş kolunu seçin.");
                if (LicenseStatus().Bool("valid")) throw new UserError("Bu bilgisayarda lisans zaten açık.");
                string code = AutoLicenseCode(MachineCode());

                // A trial is only valid once the licence centre confirms it. If the
                // centre is unreachable, say so plainly and leave nothing behind, so
                // the same button can be pressed again.
                State.ObjOrNew("license").Set("code", code).Set("trialSector", sector);
                // The code and trial sector are stored and saved before the online check.
                Save();
                RequestLicenseStatus = null;

                JObj verdict;
                // If the online check throws, the locally computed LicenseStatus is used as the
                // verdict instead.
                try { verdict = OnlineLicenseStatus(code); }
                catch { verdict = LicenseStatus(); }

                if (verdict.Bool("valid"))
                {
                    // A failing sector sync is ignored; the trial is still reported as opened.
                    try { SyncLicenseSector(); } catch { }
                }
                else if (verdict.Str("reason") == "unavailable")
                {
                    // On "unavailable" the stored code is blanked and saved before throwing, so a
                    // later press starts clean; the message depends on the verdict's "internet"
                    // flag. Any other invalid reason falls through and still answers ok with that
                    // verdict.
                    State.ObjOrNew("license").Set("code", "");
                    Save();
                    RequestLicenseStatus = null;
                    throw new UserError(verdict.Bool("internet")
                        ? "Deneme açılamadı: lisans merkezi şu an yanıt vermiyor. Birkaç dakika sonra tekrar deneyin ya da 0500 000 00 00'ı arayın."
                        : "Deneme açmak için internet bağlantısı gerekir. Bağlantıyı kontrol edip tekrar deneyin.");
                }
                c.SendJson(O("ok", true, "license", LicenseForUi98(verdict)), 200);
                return true;
            }
            // Saves, marks the browser to close, replies, and only then sets Running to false.
            if (path == "/api/license/quit" && method == "POST") { Save(); CloseBrowserOnExit = true; c.SendJson(O("ok", true), 200); Running = false; return true; }
            if (path == "/api/license/request" && method == "POST")
            {
                JObj inB = c.Obj();
                // A request remembered on this machine is resent as-is; nothing is asked again.
                if (inB.Bool("retry"))
                {
                    // A retry only resends a saved request still marked pending; otherwise it
                    // answers pending false without contacting the licence centre.
                    JObj saved = State.ObjOrNew("license").Obj("request85");
                    if (saved == null || !saved.Bool("pending")) { c.SendJson(O("ok", true, "pending", false), 200); return true; }
                    inB = O("firma", saved.Str("firma"), "sahip", saved.Str("sahip"), "telefon", saved.Str("telefon"), "vergi", saved.Str("vergi"), "tc", saved.Str("tc"));
                }
                // Trims, turns control characters into spaces and rejects text longer than max;
                // the length is checked after the replacement.
                Func<string, int, string> clean = (k, max) => { string v = System.Text.RegularExpressions.Regex.Replace(inB.Str(k).Trim(), @"[\x00-\x1F]", " "); if (v.Length > max) throw new UserError("Girilen bilgi çok uzun."); return v; };
                string firma = clean("firma", 120), sahip = clean("sahip", 80);
                // Non-digits are stripped after the length check, so the 30-character limit
                // applies to the typed text; "0532 123 45 67" becomes 11 digits.
                string telefon = System.Text.RegularExpressions.Regex.Replace(clean("telefon", 30), @"\D", "");
                string vergi = System.Text.RegularExpressions.Regex.Replace(clean("vergi", 20), @"\D", "");
                string tc = System.Text.RegularExpressions.Regex.Replace(clean("tc", 20), @"\D", "");
                if (firma.Length < 2) throw new UserError("Firma adını yazın.");
                if (sahip.Length < 3) throw new UserError("Firma sahibinin adını soyadını yazın.");
                // Accepts 10 to 12 digits.
                if (telefon.Length < 10 || telefon.Length > 12) throw new UserError("Telefon numarasını 10 ya da 11 haneli yazın.");
                if (vergi.Length != 10) throw new UserError("Vergi numarası 10 haneli olmalı.");
                if (!ValidTc85(tc)) throw new UserError("T.C. kimlik numarası geçersiz. 11 haneyi kontrol edin.");
                string machine = MachineCode();
                // The payload carries the machine code, its derived licence code, the cleaned
                // fields, the build and PC info.
                string payload = Json.Write(O("machine", machine, "code", AutoLicenseCode(machine), "firma", firma, "sahip", sahip, "telefon", telefon, "vergi", vergi, "tc", tc, "appBuild", AppBuild, "pc", PcInfo85()));
                var netHelper = new BelrevexLicense65(AppDir, DataDir, machine, AutoLicenseCode(machine), AppBuild);
                JObj result = Json.ParseObj(netHelper.SendRequest(payload));
                JObj lic = State.ObjOrNew("license");
                // When the centre cannot be reached, the request is stored with pending true, a
                // code is set if none exists, and the reply is ok with queued true so the UI can
                // offer a retry.
                if (!result.Bool("ok") && result.Bool("unreachable"))
                {
                    // The licence centre could not be reached: keep the request so it can be resent later.
                    lic.Set("request85", O("firma", firma, "sahip", sahip, "telefon", telefon, "vergi", vergi, "tc", tc, "at", U.NowIso(), "pending", true));
                    if (lic.Str("code").Length == 0) lic.Set("code", AutoLicenseCode(machine));
                    Save(); RequestLicenseStatus = null;
                    c.SendJson(O("ok", true, "queued", true, "internet", result.Bool("internet")), 200); return true;
                }
                // Other failures surface the centre's own error text, or a generic message when it
                // is empty.
                if (!result.Bool("ok")) throw new UserError(result.Str("error").Length > 0 ? result.Str("error") : "Talep gönderilemedi.");
                // A sent request is stored without pending, so a later retry answers pending
                // false.
                lic.Set("request85", O("firma", firma, "sahip", sahip, "telefon", telefon, "vergi", vergi, "tc", tc, "at", U.NowIso()));
                if (lic.Str("code").Length == 0) lic.Set("code", AutoLicenseCode(machine));
                Save(); RequestLicenseStatus = null;
                // Refresh the licence right away so the new status shows.
                try { LicenseRefresh(); } catch { }
                c.SendJson(O("ok", true, "request", result["request"]), 200);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Registers the handlers; InitLicense85 runs just before the licence handler is added.
        /// </summary>
        public void RegisterHandlers()
        {
            // POST /api/f29/password
            On((c, p, m) =>
            {
                if (p == "/api/f29/password" && m == "POST")
                {
                    SetF29Password(c);
                    return true;
                }
                return false;
            });
            On(HandleP37);
            On(HandlePatronApi47);
            On(HandleWaiterManager);
            On(HandleMobileApi90);
            On(HandleQrMenuApi);
            On(HandleQrWeb66);
            On(HandlePrint68);
            On(HandleRestaurantApi);
            On(HandleOperationsApi);
            On(HandleF26Api);
            On(HandleF91Api);
            On(HandleS22Api);
            On(HandleAcc69);
            On(HandleOnline99);
            On(HandleF27Api);
            On(HandleF28Api);
            On(HandleF30Api);
            On(HandleF32Api);
            On(HandleF34Api);
            On(HandleF35Api);
            On(HandleK14);
            On(HandleK15);
            On(HandleK16);
            On(HandleK17);
            On(HandleExtras62);
            On(HandleMainApi);
            On(HandlePole86);
            PreSession((c, p, m) => HandleKasaClient37(c, p));
            PreSession(HandleResim86);
            InitLicense85();
            PreSession(HandleLicense85);
            On((c, p, m) => HandleKasa37Api(c, p, m));
            On((c, p, m) => HandleOkc39Api(c, p, m));
            On((c, p, m) => HandleOrnek(c, p, m));
            On((c, p, m) => HandleInt106(c, p, m));
            On((c, p, m) => HandleBarcode42Api(c, p, m));
            PreSession((c, p, m) => HandlePatronHost47(c, p));
            PreSession((c, p, m) => HandleWaiterHost(c, p));
            PreSession((c, p, m) =>
            {
                // Answers this path for any method, but only when HostSecret is set and the
                // X-Belrevex-Host header matches it; "bridge" is true when any OKC device uses one
                // of the four listed providers.
                if (p != "/api/okc39/host") return false;
                if (HostSecret.Length == 0 || c.Header("X-Belrevex-Host") != HostSecret) throw new UserError("Yerel uygulama yetkisi gerekli.");
                c.SendJson(O("ok", true, "bridge", OkcDeviceViews().Objs().Any(v => In(v.Str("provider"), "hugin", "inpos", "paygo", "token"))), 200); return true;
            });
            PreSession((c, p, m) => HandleQrMenuHost(c, p));
        }
        void LicenseStatusApi(Ctx c)
        {
            // The status is read before the optional refresh, so refresh=1 only affects later
            // calls, not this reply.
            JObj st0 = LicenseStatus();
            if (c.Q("refresh") == "1") { try { LicenseRefresh(); } catch { } }
            // An invalid licence clears all sessions, except when the reason is "unavailable".
            if (!st0.Bool("valid") && st0.Str("reason") != "unavailable") Sessions.Clear();
            ApplyLicenseBusinessName();
            JObj ls = State.ObjOrNew("license");
            JObj app = ls.Obj("application");
            // Application fields are copied one by one; "application" is null when none is stored.
            JObj b = O("name", Settings.Str("businessName"), "owner", Settings.Str("ownerName"), "branch", Settings.Str("branchName"), "code", ls.Str("code"), "application", app != null ? O("business", app.Str("business"), "owner", app.Str("owner"), "phone", app.Str("phone"), "taxOffice", app.Str("taxOffice"), "taxNumber", app.Str("taxNumber"), "address", app.Str("address"), "email", app.Str("email"), "sector", app.Str("sector"), "at", app.Str("at")) : null);
            JObj req = ls.Obj("request85"); if (req != null) b.Set("request85", O("firma", req.Str("firma"), "sahip", req.Str("sahip"), "telefon", req.Str("telefon"), "vergi", req.Str("vergi"), "tc", req.Str("tc"), "pending", req.Bool("pending"), "at", req.Str("at")));
            c.SendJson(O("ok", true, "license", LicenseForUi98(st0), "machineCode", MachineCode(), "business", b), 200);
        }
        /// <summary>
        /// Licence status for the UI; when a real OKC device is configured, the
        /// messages tagged "okc" are left out.
        /// </summary>
        JObj LicenseForUi98(JObj status)
        {
            // With no messages the status is returned as-is.
            var msgs = status.Arr("messages");
            if (msgs == null || msgs.Count == 0) return status;
            string okc = "none";
            // Takes the first non-simulator provider; any error leaves "none".
            try { okc = OkcDeviceViews().Objs().Select(v => v.Str("provider")).FirstOrDefault(x => x != "simulator") ?? "none"; } catch { }
            // Only a real device triggers filtering.
            if (okc == "none" || okc == "simulator" || okc.Length == 0) return status;
            // Copies into a new object so the caller's status is untouched; non-object messages
            // and messages not tagged "okc" are kept.
            var sc = new JObj();
            foreach (var kv in status.ToList()) sc.Set(kv.Key, kv.Value);
            var kept = new JArr();
            foreach (object m in msgs)
            {
                var mo = m as JObj;
                if (mo == null || mo.Str("tag") != "okc") kept.Add(m);
            }
            sc.Set("messages", kept);
            return sc;
        }
        /// <summary>
        /// Copies every key of ps except products and customers. For each of those two it adds a
        /// Delta of rows stamped after since plus the full Count; with since 100 and rows stamped
        /// 90 and 120, the delta holds one row and the count is 2. The row scan is skipped when the
        /// array's own stamp is not newer.
        /// </summary>
        JObj DeltaState35(JObj ps, long since)
        {
            var o = new JObj(ps.Count + 4);
            foreach (var kv in ps)
                if (kv.Key != "products" && kv.Key != "customers") o.SetRaw(kv.Key, kv.Value);
            foreach (string lk in new[] { "products", "customers" })
            {
                JArr a = Arr(lk);
                JArr delta = new JArr();
                if (a.Stamp > since) foreach (JObj r in a.Objs()) if (r.Stamp > since) delta.AddRaw(r);
                o.SetRaw(lk + "Delta", delta);
                o.SetRaw(lk + "Count", (long)a.Count);
            }
            o.SetRaw("deltaSince", since);
            return o;
        }
        /// <summary>
        /// Null gives an empty array; n or fewer items returns the same instance; otherwise a new
        /// array of the last n, so 250 items with n 200 yields items 50 to 249.
        /// </summary>
        static JArr Tail(JArr a, int n)
        {
            if (a == null) return new JArr();
            if (a.Count <= n) return a;
            var l = a.ToList();
            return new JArr(l.GetRange(l.Count - n, n));
        }

        JObj PublicState(bool lite)
        {
            InitializeOperationsState();
            bool restaurant = U.Eq(Settings.Str("businessSector"), "restaurant");
            // Keys in this set are never sent; "restaurant" is dropped outside the restaurant
            // sector, and lite also drops sales and stock movements.
            var drop = new HashSet<string> { "f29", "preparation83", "waiter", "patronCommandResults47", "k14", "k15", "k16" };
            if (!restaurant) drop.Add("restaurant");
            if (lite) { drop.Add("sales"); drop.Add("stockMovements"); }
            var s = new JObj();
            foreach (var kv in State) if (!drop.Contains(kv.Key)) s.SetRaw(kv.Key, kv.Value);
            // Users are replaced by their PublicUser form.
            s.SetRaw("users", new JArr(Arr("users").Objs().Select(u => (object)PublicUser(u))));
            JObj f27 = State.Obj("f27");
            if (f27 != null && f27.Has("cardTx"))
            {
                // A shallow copy keeps State's full cardTx while only the last 200 are sent;
                // priceLog below is cut to 1500 the same way.
                JObj light = f27.ShallowCopy();
                light.SetRaw("cardTx", Tail(f27.Arr("cardTx"), 200));
                s.SetRaw("f27", light);
            }
            JObj f31 = State.Obj("f31");
            if (f31 != null && f31.Has("priceLog"))
            {
                JObj light = f31.ShallowCopy();
                light.SetRaw("priceLog", Tail(f31.Arr("priceLog"), 1500));
                s.SetRaw("f31", light);
            }
            string uiFrom = F35UiFrom();
            if (!lite)
            {
                var salesLight = new JArr();
                // A sale is kept when having a restaurantOrderId matches the sector and its date
                // key sorts ordinally at or after uiFrom, so a restaurant gets only order sales
                // and a shop only the others.
                foreach (JObj sale in Arr("sales").Objs())
                    if (U.B(sale["restaurantOrderId"]) == restaurant && string.CompareOrdinal(F35Key(sale["date"]), uiFrom) >= 0)
                    {
                        JObj row = sale;
                        // A missing location is filled on a shallow copy, leaving the stored sale
                        // unchanged.
                        if (restaurant && !U.B(sale["restaurantLocation"]))
                        {
                            JObj location = SaleRestaurantLocation(sale);
                            if (location != null) { row = sale.ShallowCopy(); row.SetRaw("restaurantLocation", location); }
                        }
                        salesLight.AddRaw(row);
                    }
                s.SetRaw("sales", salesLight);
                var moveLight = new JArr();
                foreach (JObj mv in Arr("stockMovements").Objs())
                    if (string.CompareOrdinal(F35Key(mv["date"]), uiFrom) >= 0) moveLight.AddRaw(mv);
                s.SetRaw("stockMovements", moveLight);
            }
            else s.SetRaw("stockMovementsTail", Tail(Arr("stockMovements"), 40));
            // In restaurant mode heldSales is always sent empty.
            if (restaurant) s.SetRaw("heldSales", new JArr());
            s.SetRaw("salesFrom", uiFrom);
            if (!string.IsNullOrEmpty(Recovery)) s.SetRaw("recovery", Recovery);
            // Sanitizing runs last, after every key has been set.
            SanitizePublicState36(s);
            return s;
        }
    }
}
