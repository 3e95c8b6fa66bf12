/*
 * The owner-cloud (patron) link of one branch. The pairing and its token live in a file in the
 * system folder, not in State, so backups and restores never carry them to another machine.
 * InvokePatronService52 posts JSON to PatronServiceUrl (or TestPatronService when set).
 * PatronSnapshot47 is what the host sends to the cloud: products with their price versions,
 * daily sales and the permissions the branch granted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        string PatronFile { get { return Path.Combine(SysDir, "patron.json"); } }

        /// <summary>
        /// Null when the branch has no link or the file cannot be read.
        /// </summary>
        JObj ReadPatronConfig47()
        {
            try { return File.Exists(PatronFile) ? Json.ParseObj(File.ReadAllText(PatronFile, Encoding.UTF8)) : null; }
            catch { return null; }
        }

        void WritePatronConfig47(JObj config)
        {
            string tmp = PatronFile + ".tmp";
            File.WriteAllText(tmp, Json.Write(config), Encoding.UTF8);
            if (File.Exists(PatronFile)) File.Delete(PatronFile);
            File.Move(tmp, PatronFile);
        }

        static bool PatronPending52(JObj config) { return config != null && config.Bool("pending"); }

        /// <summary>
        /// Asks the service whether a pending pairing was approved in the owner app. An approved
        /// pairing is stored as connected; a refused or expired one keeps its state for the screen.
        /// A pairing past its local expiry is not asked about.
        /// </summary>
        JObj ResolvePatronPending52(JObj config)
        {
            if (!PatronPending52(config) || config.Str("pairState") != "pending") return config;
            if (U.L(config["expiresAt"]) <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return config;
            JObj r = InvokePatronService52("/pair/status", U.O("branchId", config["branchId"], "machineId", config["machineId"]), config.Str("token"));
            if (!r.Bool("ok")) throw new UserError(r.Str("error").Length > 0 ? r.Str("error") : "Patron hizmetinden eşleştirme durumu alınamadı.");
            string state = r.Str("state");
            if (state == "paired")
            {
                config.Set("pending", false).Set("pairState", "paired").Set("pairedAt", U.NowIso());
                config.Remove("code");
                if (r.Str("name").Length > 0) config.Set("name", r.Str("name"));
                WritePatronConfig47(config);
            }
            else if (U.In(state, "rejected", "expired", "cancelled")) { config.Set("pairState", state); WritePatronConfig47(config); }
            return config;
        }

        /// <summary>
        /// Posts body as JSON to the patron service; token goes in the Authorization header when
        /// given. HTTP errors come back as ok:false with the service's message.
        /// </summary>
        JObj InvokePatronService52(string path, JObj body, string token)
        {
            if (TestPatronService != null) return TestPatronService(path, body, token) ?? U.O("ok", false, "error", "Patron hizmeti yanıt vermedi.");
            if (string.IsNullOrWhiteSpace(PatronServiceUrl)) throw new UserError("Patron hizmeti adresi ayarlanmamış.");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var http = (HttpWebRequest)WebRequest.Create(PatronServiceUrl.TrimEnd('/') + path);
            http.Method = "POST"; http.ContentType = "application/json; charset=utf-8"; http.Accept = "application/json";
            http.Timeout = 20000; http.ReadWriteTimeout = 20000;
            if (!string.IsNullOrEmpty(token)) http.Headers["Authorization"] = "Bearer " + token;
            byte[] data = Encoding.UTF8.GetBytes(Json.Write(body ?? new JObj()));
            string text;
            try
            {
                using (var s = http.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var res = (HttpWebResponse)http.GetResponse()) using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var rd = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
                JObj e = null; try { e = Json.ParseObj(text); } catch { }
                return U.O("ok", false, "error", e != null && e.Str("error").Length > 0 ? e.Str("error") : "Patron hizmeti isteği reddetti (" + (int)((HttpWebResponse)ex.Response).StatusCode + ").");
            }
            catch (Exception ex) { throw new UserError("Patron hizmetine bağlanılamadı: " + ex.Message); }
            try { return Json.ParseObj(text); } catch { throw new UserError("Patron hizmetinden geçersiz yanıt alındı."); }
        }

        /// <summary>
        /// A version text of the three sale prices; the owner app sends it back with a price change
        /// so a price changed at the till in between is noticed.
        /// </summary>
        static string PatronPriceVersion47(JObj p)
        {
            return string.Join("|", new[] { "salePrice", "salePrice2", "salePrice3" }.Select(k => Math.Round(p.Num(k), 2).ToString("0.00", U.Inv)));
        }

        /// <summary>
        /// Products go out when products or stock may be managed, the last 30 business days of
        /// sales when reports are allowed.
        /// </summary>
        JObj PatronSnapshot47(JObj config)
        {
            JObj perms = config.Obj("permissions") ?? new JObj();
            var products = new JArr();
            if (perms.Bool("products") || perms.Bool("stock"))
                foreach (JObj p in Arr("products").Objs().Where(x => !x.Bool("passive")))
                    products.Add(U.O("id", p["id"], "name", p["name"], "barcode", p["barcode"], "category", p["category"], "unit", p["unit"], "vat", p["vat"],
                        "salePrice", p.Num("salePrice"), "salePrice2", p.Num("salePrice2"), "salePrice3", p.Num("salePrice3"), "purchasePrice", p.Num("purchasePrice"),
                        "stock", p.Num("stock"), "criticalStock", p.Num("criticalStock"), "priceVersion", PatronPriceVersion47(p)));
            var days = new JArr();
            if (perms.Bool("reports"))
            {
                string from = DateTime.Now.AddDays(-29).ToString("yyyy-MM-dd", U.Inv);
                var byDay = new SortedDictionary<string, double[]>(StringComparer.Ordinal);
                foreach (JObj s in Arr("sales").Objs().Where(x => !x.Bool("cancelled")))
                {
                    string k = BizKey(s["date"]);
                    if (string.CompareOrdinal(k, from) < 0) continue;
                    double[] v; if (!byDay.TryGetValue(k, out v)) byDay[k] = v = new double[2];
                    v[0] += s.Num("total"); v[1] += 1;
                }
                foreach (var kv in byDay) days.Add(U.O("date", kv.Key, "total", Math.Round(kv.Value[0], 2), "count", (long)kv.Value[1]));
            }
            return U.O("products", products, "days", days, "permissions", perms, "businessName", Settings.Str("businessName"), "sector", Settings.Str("businessSector"));
        }
    }
}
