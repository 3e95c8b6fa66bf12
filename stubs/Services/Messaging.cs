/*
 * More per-host work of the services stand-in (see Server.cs): WhatsApp Cloud template messages,
 * Netgsm İYS consent records, Getir Yemek (login token, restaurant, menu and product status,
 * unapproved orders and their steps, cancel, open/close) and the Open Food/Beauty/Pet/Products
 * Facts barcode sources. All of it reads and changes the same in-memory data as Services.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed partial class Services
    {
        readonly Dictionary<string, DateTime> getirTokens = new Dictionary<string, DateTime>();

        // ------------------------------------------------------------ WhatsApp Cloud
        Reply WhatsApp(Request r)
        {
            string[] key = Key("whatsapp").Split(':');        // phone number id : access token
            Match m = Regex.Match(r.Path, "^/v[0-9.]+/([^/]+)/messages$");
            if (r.Method != "POST" || !m.Success) return Reply.J(404, O("error", O("message", "Unknown path components: " + r.Path, "code", 2500L)));
            if (key.Length != 2 || r.H("Authorization") != "Bearer " + key[1]) return Reply.J(401, O("error", O("message", "Invalid OAuth access token.", "type", "OAuthException", "code", 190L)));
            if (m.Groups[1].Value != key[0]) return Reply.J(400, O("error", O("message", "Unsupported post request. Object with ID '" + m.Groups[1].Value + "' does not exist.", "code", 100L)));
            JObj b = r.Json(); JObj tpl = b.Obj("template") ?? new JObj();
            if (!(d.Obj("keys").Arr("whatsappTemplates") ?? new JArr()).Select(Json.ToStr).Contains(tpl.Str("name")))
                return Reply.J(404, O("error", O("message", "(#132001) Template name does not exist in the translation", "code", 132001L)));
            // Only Turkish mobile numbers (905 followed by nine digits) are accepted in this stub,
            // and any other recipient gets error 131026; the WhatsApp Cloud API itself takes
            // numbers from any country.
            if (!Regex.IsMatch(b.Str("to"), "^905[0-9]{9}$")) return Reply.J(400, O("error", O("message", "(#131026) Message undeliverable", "code", 131026L)));
            // Message ids here are "wamid." plus a nine-digit counter that other services in this
            // stub also advance, unlike the long opaque ids the WhatsApp Cloud API issues.
            string id = "wamid." + (++seq).ToString("000000000");
            Log("whatsapp").Add(O("id", id, "to", b.Str("to"), "template", tpl.Str("name"), "components", tpl["components"]));
            return Reply.J(200, O("messaging_product", "whatsapp", "contacts", new JArr(O("input", b.Str("to"), "wa_id", b.Str("to"))), "messages", new JArr(O("id", id))));
        }

        // ------------------------------------------------------------ Netgsm İYS
        Reply Iys(Request r)
        {
            JObj b = r.Json(), h = b.Obj("header") ?? new JObj();
            if (h.Str("username") + ":" + h.Str("password") != Key("netgsm")) return Reply.J(200, O("code", "30", "error", "true"));
            if (h.Str("brandCode") != Key("iysBrand")) return Reply.J(200, O("code", "60", "error", "true"));
            JArr data = (b.Obj("body") ?? new JObj()).Arr("data") ?? new JArr();
            if (data.Count == 0 || data.Count > 500) return Reply.J(200, O("code", "70", "error", "true"));
            JObj bad = new JObj(); int i = 0;
            foreach (JObj x in data.Objs())
            {
                i++;
                if (!Regex.IsMatch(x.Str("recipient"), @"^\+905[0-9]{9}$") || !new[] { "ONAY", "RET" }.Contains(x.Str("status"))) { bad.Set(i.ToString(), O("message", "Alıcı ya da durum hatalı.")); continue; }
                JObj rec = Log("iys").Objs().FirstOrDefault(y => y.Str("recipient") == x.Str("recipient") && y.Str("type") == x.Str("type"));
                if (rec == null) Log("iys").Add(x); else foreach (KeyValuePair<string, object> kv in x) rec.Set(kv.Key, kv.Value);
            }
            return Reply.J(200, O("code", "0", "error", "false", "uid", Guid.NewGuid().ToString(), "erroritem", bad));
        }

        // ------------------------------------------------------------ Getir Yemek
        Reply Getir(Request r)
        {
            if (r.Method == "POST" && r.Path == "/auth/login")
            {
                JObj b = r.Json();
                if (b.Str("appSecretKey") + ":" + b.Str("restaurantSecretKey") != Key("getir")) return Reply.J(401, O("message", "Kimlik bilgileri hatalı."));
                string tok = Guid.NewGuid().ToString("N"); getirTokens[tok] = DateTime.UtcNow.AddHours(1);
                return Reply.J(200, O("token", tok));
            }
            DateTime until;
            if (!getirTokens.TryGetValue(r.H("token"), out until) || until < DateTime.UtcNow) return Reply.J(401, O("message", "Token geçersiz."));
            JObj rest = d.ObjOrNew("getir").ObjOrNew("restaurant");
            if (r.Method == "GET" && r.Path == "/restaurants") return Reply.J(200, rest);
            if (r.Method == "PUT" && r.Path.StartsWith("/restaurants/status/")) { rest.Set("status", r.Path.EndsWith("/open") ? "open" : "closed").Set("timeOffAmount", r.Json()["timeOffAmount"]); return Reply.J(200, rest); }
            if (r.Method == "GET" && r.Path == "/restaurants/menu") return Reply.J(200, d.ObjOrNew("getir").ObjOrNew("menu"));
            Match pm = Regex.Match(r.Path, "^/products/([^/]+)/status$");
            if (r.Method == "PUT" && pm.Success)
            {
                JObj pr = d.ObjOrNew("getir").ObjOrNew("menu").ArrOrNew("productCategories").Objs().SelectMany(c => c.ArrOrNew("products").Objs()).FirstOrDefault(x => x.Str("id") == pm.Groups[1].Value);
                long st = (long)r.Json().Num("status");
                if (pr == null) return Reply.J(404, O("message", "Ürün bulunamadı."));
                if (st != 100 && st != 400) return Reply.J(400, O("message", "Ürün durumu geçersiz."));   // 100 on sale, 400 off
                pr.Set("status", st); return Reply.J(200, new JObj());
            }
            if (r.Method == "POST" && r.Path == "/food-orders/periodic/unapproved")
                return Reply.J(200, new JArr(Orders("getir").Objs().Where(o => GetirStep(o) == "new").Cast<object>()));
            Match m = Regex.Match(r.Path, "^/food-orders/([^/]+)/([a-z-]+)$");
            JObj ord = m.Success ? Orders("getir").Objs().FirstOrDefault(o => o.Str("id") == m.Groups[1].Value) : null;
            if (ord == null) return Reply.J(404, O("message", "Sipariş bulunamadı."));
            string step = m.Groups[2].Value, now = GetirStep(ord);
            if (r.Method == "GET" && step == "cancel-options") return Reply.J(200, d.ObjOrNew("getir").ArrOrNew("cancelOptions"));
            if (r.Method == "POST" && step == "cancel")
            {
                if (now == "cancelled" || now == "delivered") return Reply.J(400, O("message", "Sipariş iptal edilemez."));
                if (!d.ObjOrNew("getir").ArrOrNew("cancelOptions").Objs().Any(x => x.Str("id") == r.Json().Str("cancelReasonId"))) return Reply.J(400, O("message", "İptal nedeni geçersiz."));
                ord.Set("_step", "cancelled").Set("cancel", r.Json()); return Reply.J(200, new JObj());
            }
            // verify / verify-scheduled → prepare → handover (Getir courier) or deliver (own courier)
            string from = step == "verify" || step == "verify-scheduled" ? "new" : step == "prepare" ? "verified" : step == "handover" || step == "deliver" ? "prepared" : null;
            if (r.Method != "POST" || from == null) return Reply.J(404, O("message", "Yol bulunamadı."));
            if (now != from) return Reply.J(400, O("message", "Sipariş bu adıma uygun değil (" + now + ")."));
            ord.Set("_step", step == "prepare" ? "prepared" : step == "handover" ? "handedOver" : step == "deliver" ? "delivered" : "verified");
            return Reply.J(200, new JObj());
        }

        static string GetirStep(JObj o) { return o.Str("_step").Length > 0 ? o.Str("_step") : "new"; }

        // ------------------------------------------------------------ barcode sources
        Reply OpenFacts(Request r)
        {
            Match m = Regex.Match(r.Path, "^/api/v[0-9]+/product/([0-9]+)\\.json$");
            if (!m.Success) return Reply.J(404, O("status", 0L, "status_verbose", "no route"));
            string source = r.Host.Split('.')[1];           // openfoodfacts, openbeautyfacts …
            // Only barcodes listed in the data file are found; any other barcode answers status 0
            // here, whereas the public Open Facts databases answer for every product they hold.
            JObj p = (d.ObjOrNew("openfacts").Obj(source) ?? new JObj()).Obj(m.Groups[1].Value);
            return p == null ? Reply.J(200, O("code", m.Groups[1].Value, "status", 0L, "status_verbose", "product not found"))
                : Reply.J(200, O("code", m.Groups[1].Value, "status", 1L, "status_verbose", "product found", "product", p));
        }
    }
}
