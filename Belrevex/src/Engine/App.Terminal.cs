/*
 * Waiter terminal sign-in and the terminal's API channel. Each paired device may carry a user name
 * and a PIN; the PIN is kept only as a salted TerminalPinHash. A login opens a 12-hour session
 * whose token hash keys _termSessions; changing the PIN bumps pinVersion and drops the device's
 * sessions. "api" requests run an engine route as the device's own cashier user, limited by the
 * TerminalApiRules path patterns and the device permissions they name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        JObj TerminalLogin(JObj device, JObj b)
        {
            if (!U.B(device["pinHash"])) return U.O("ok", false, "loginRequired", true, "pinConfigured", false, "error", "Bu cihaz için giriş şifresi belirlenmemiş. Ana kasada Garson ayarlarından şifre verin.");
            if (TerminalPinHash(b.Str("pin"), device.Str("pinSalt")) != device.Str("pinHash"))
                return U.O("ok", false, "loginRequired", true, "pinConfigured", true, "error", "Giriş şifresi hatalı.");
            string session = NewWaiterSecret();
            _termSessions[WaiterHash(session)] = new TermSession { DeviceId = device.Str("id"), PinVersion = U.I(device["pinVersion"]), PinHash = device.Str("pinHash"), Expires = DateTime.UtcNow.AddHours(12) };
            JObj info = TerminalInfo(device);
            info.Set("session", session);
            return info;
        }

        /// <summary>
        /// True while the session belongs to this device, its PIN is unchanged and it has not
        /// expired; each successful check extends it by 12 hours.
        /// </summary>
        bool TestTerminalSession(JObj device, JObj b)
        {
            if (!U.B(device["pinHash"]) || b.Str("session").Length != 64) return false;
            string key = WaiterHash(b.Str("session"));
            TermSession t;
            if (!_termSessions.TryGetValue(key, out t)) return false;
            if (t.DeviceId != device.Str("id") || t.PinVersion != U.I(device["pinVersion"]) || t.PinHash != device.Str("pinHash") || t.Expires <= DateTime.UtcNow) { _termSessions.Remove(key); return false; }
            t.Expires = DateTime.UtcNow.AddHours(12);
            return true;
        }

        /// <summary>
        /// Runs one engine route for the terminal. Only paths matching a TerminalApiRules pattern
        /// are allowed, and a rule naming a permission needs it on the device.
        /// </summary>
        JObj InvokeTerminalApi(JObj device, JObj b)
        {
            string target = b.Str("path"), query = "";
            int q = target.IndexOf('?');
            if (q >= 0) { query = target.Substring(q + 1); target = target.Substring(0, q); }
            string method = b.Str("method").Length > 0 ? b.Str("method").ToUpperInvariant() : "GET";
            var rule = TerminalApiRules.FirstOrDefault(r => r.Key.IsMatch(target));
            if (rule.Key == null) throw new UserError("Bu işlem garson cihazından yapılamaz.");
            if (rule.Value.Length > 0 && !WaiterPermissions(device).Bool(rule.Value)) throw new UserError("Bu cihazın bu işlem için yetkisi kapalı.");
            Ctx ctx = Ctx.Internal(method, target, b["body"]);
            if (query.Length > 0) ctx.Query = System.Web.HttpUtility.ParseQueryString(query);
            string name = U.B(device["username"]) ? device.Str("username") + " · " + device.Str("name") : device.Str("name");
            ctx.TerminalUser = U.O("id", "garson-" + device.Str("id"), "displayName", name, "role", "Kasiyer", "username", "garson-" + device.Str("id"), "active", true);
            HandleApi(ctx, target);
            return ctx.JsonValue as JObj ?? U.O("ok", false, "error", "İşlem yanıt vermedi.");
        }

        /// <summary>
        /// Sets a device's user name and, when a PIN is given, its new PIN. A new PIN signs the
        /// device out everywhere.
        /// </summary>
        void SaveTerminalProfile(JObj d)
        {
            JObj target = Waiter.ArrOrNew("devices").Objs().FirstOrDefault(x => x.Str("id") == d.Str("id") && x.Bool("active"));
            if (target == null) throw new UserError("Cihaz bulunamadı.");
            if (d.Has("username")) target.Set("username", ReadRestaurantText(d["username"], 40, false));
            string pin = d.Str("pin");
            if (pin.Length > 0)
            {
                if (!U.Match(pin, "^[0-9]{2}$")) throw new UserError("Giriş şifresi 2 rakam olmalıdır.");
                string salt = NewWaiterSecret();
                target.Set("pinSalt", salt).Set("pinHash", TerminalPinHash(pin, salt)).Set("pinLength", 2L).Set("pinVersion", (long)(U.I(target["pinVersion"]) + 1));
                RemoveTerminalSessions(target.Str("id"));
            }
            Save();
        }

        /// <summary>
        /// The main screen groups from settings, in their saved order.
        /// </summary>
        List<string> ScreenGroups37()
        {
            var g = Settings.Arr("screenGroups");
            return g == null ? new List<string>() : g.Select(x => Json.ToStr(x)).Where(x => x.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// The tab a product shows under on a terminal: its screen group when that group exists,
        /// else its category.
        /// </summary>
        static string ScreenCat37(JObj p, List<string> groups)
        {
            string g = p.Str("screenGroup").Trim();
            string hit = g.Length > 0 ? groups.FirstOrDefault(x => U.Eq(x, g)) : null;
            return hit ?? p.Str("category");
        }
    }
}
