/*
 * Runs the shipping workflow for the carriers "yurtici", "aras", "mng" and "surat" inside the
 * partial App class: listing shipments, creating, tracking and cancelling them, and testing
 * carrier credentials. InvokeCargo parses the operation and looks up the carrier configuration
 * with MpConf, then dispatches to CargoCreate, CargoTrack, CargoCancel or CargoTest, which switch
 * on the carrier key to its own SOAP or REST helpers. Shipment records are JObj entries in the
 * shared Shipments() list; helpers fill in tracking, status and URL fields in place. CargoCreate
 * also raises a shared sequence counter and can mark the linked store order as shipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    // Kargo: gönderi listesi/oluştur/takip/iptal + test.
    public sealed partial class App
    {
        // ===== Kargo =============================

        private object InvokeCargo(string mk, string op, JObj b, string uname)
        {
            // The plain "cargo" key serves only the combined listing; every carrier-specific
            // operation is handled below.
            if (mk == "cargo")
            {
                // ISO timestamps compare correctly as ordinal strings, so this puts the newest 300
                // shipments first; only carriers that pass CargoReady are offered.
                if (op == "cargo/list") return U.O("shipments", new JArr(Shipments().Objs().OrderByDescending(x => x.Str("createdAt"), StringComparer.Ordinal).Take(300).Cast<object>()), "carriers", new JArr(Cargo106.Where(c => CargoReady(c)).Cast<object>()));
                throw new UserError("İşlem bulunamadı.");
            }
            // Carrier settings holding credentials and the "stage" flag, passed to every helper
            // below.
            var t = MpConf(mk);
            // The operation is expected as "<carrier>/<action>", so for mk "aras" and op
            // "aras/track" this yields "track".
            var sub = op.Substring(mk.Length + 1);
            switch (sub)
            {
                case "test": return U.O("message", CargoTest(mk, t));
                case "create": return CargoCreate(mk, t, b, uname);
                case "track": case "cancel":
                    {
                        // The match needs both the id and the carrier, so an id recorded under
                        // another carrier is reported as not found.
                        var sh = Shipments().Objs().FirstOrDefault(x => x.Str("id") == b.Str("id") && x.Str("carrier") == mk);
                        if (sh == null) throw new UserError("Gönderi bulunamadı.");
                        if (sub == "track")
                        {
                            // CargoTrack updates sh in place; checkedAt is stamped only if it
                            // returns without throwing.
                            CargoTrack(mk, t, sh);
                            sh.Set("checkedAt", U.NowIso());
                            // Builds a one-line reply with a placeholder when no status has
                            // arrived yet and the tracking number only when known.
                            return U.O("message", Label(mk) + ": " + (sh.Str("status").Length > 0 ? sh.Str("status") : "durum bilgisi henüz yok") + (sh.Str("tracking").Length > 0 ? " · takip no " + sh.Str("tracking") : "") + ".", "shipment", sh);
                        }
                        // Repeat cancellations are refused locally, before any carrier call.
                        if (sh.Bool("cancelled")) throw new UserError("Gönderi zaten iptal edilmiş.");
                        // Local fields change only after the carrier call returns, so a refused
                        // cancellation leaves the record untouched.
                        CargoCancel(mk, t, sh);
                        sh.Set("cancelled", true).Set("status", "İptal edildi").Set("cancelledAt", U.NowIso()).Set("cancelledBy", uname);
                        return U.O("message", "Gönderi iptal edildi.", "shipment", sh);
                    }
                default: throw new UserError("İşlem bulunamadı.");
            }
        }
        /// <summary>
        /// A carrier counts as ready once its main login field is filled: customerNumber for "mng",
        /// username for the others; unknown keys are never ready.
        /// </summary>
        private bool CargoReady(string mk) { var t = MpConf(mk); switch (mk) { case "yurtici": return t.Str("username").Length > 0; case "aras": return t.Str("username").Length > 0; case "mng": return t.Str("customerNumber").Length > 0; case "surat": return t.Str("username").Length > 0; } return false; }

        private JObj CargoCreate(string mk, JObj t, JObj b, string uname)
        {
            // All checks below run on the cleaned values returned by Ascii and Digits, not on the
            // raw input.
            var name = Ascii(b.Str("name"), 100); var address = Ascii(b.Str("address"), 200); var city = Ascii(b.Str("city"), 40); var district = Ascii(b.Str("district"), 40); var phone = Digits106(b.Str("phone"));
            if (name.Length < 3) throw new UserError("Alıcı adını yazın.");
            if (address.Length < 5) throw new UserError("Alıcı adresini yazın (en az 5 karakter).");
            if (city.Length == 0 || district.Length == 0) throw new UserError("İl ve ilçeyi yazın.");
            // Exactly 10 digits are required, matching the 5xx xxx xx xx hint.
            if (phone.Length != 10) throw new UserError("Alıcı telefonunu 10 hane yazın (5xx xxx xx xx).");
            // Pieces are clamped to 1..99 after truncation: 0 becomes 1, 2.7 becomes 2, 150
            // becomes 99. Negative desi or kg become 0.
            int pieces = Math.Max(1, Math.Min(99, (int)b.Num("pieces"))); double desi = Math.Max(0, b.Num("desi")); double kg = Math.Max(0, b.Num("kg"));
            // The amount is rounded to two decimals before the check, so a COD amount of 0.004
            // rounds to 0 and is rejected.
            bool cod = b.Bool("cod"); double codAmount = Math.Round(b.Num("codAmount"), 2);
            if (cod && codAmount <= 0) throw new UserError("Kapıda ödeme tutarını yazın.");
            // The counter is raised before the carrier call, so a rejected shipment still uses up
            // its number.
            var cargo = MpConf("cargo"); long seq = cargo.Int("seq") + 1; cargo.Set("seq", seq);
            // The reference is "KP", the local date as yyMMdd and the counter padded to at least
            // four digits; seq 7 gives a "0007" suffix. The counter never resets per day.
            var refNo = ("KP" + DateTime.Now.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture) + seq.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)).ToUpperInvariant();
            // Tracking and barcode start empty for the carrier helpers to fill; codAmount is
            // stored as 0 unless COD is on.
            var sh = U.O("id", U.NewId(), "carrier", mk, "ref", refNo, "createdAt", U.NowIso(), "userName", uname, "name", name, "phone", phone, "address", address, "city", city, "district", district, "pieces", (long)pieces, "desi", desi, "kg", kg, "cod", cod, "codAmount", cod ? codAmount : 0, "note", Ascii(b.Str("note"), 120), "status", "Oluşturuldu", "tracking", "", "barcode", "", "sourceKey", b.Str("sourceKey"), "sourceId", b.Str("sourceId"), "orderNumber", Ascii(b.Str("orderNumber"), 40), "invoiceNo", Ascii(b.Str("invoiceNo"), 40));
            // If the carrier helper throws, the shipment is never added to the list below.
            switch (mk) { case "yurtici": YkCreate(t, sh); break; case "aras": ArasCreate(t, sh); break; case "mng": MngCreate(t, sh); break; case "surat": SuratCreate(t, sh); break; default: throw new UserError("Kargo firması geçersiz."); }
            // Until the carrier returns a tracking number, the tracking URL is built from the
            // reference.
            sh.Set("trackUrl", TrackUrl(mk, sh.Str("tracking").Length > 0 ? sh.Str("tracking") : sh.Str("ref")));
            // The list keeps at most 2000 records, dropping from index 0, which holds the earliest
            // added.
            Shipments().Add(sh); while (Shipments().Count > 2000) Shipments().RemoveAt(0);
            string note = ""; // kaynak siparişe gönderildi olarak işaretle
            // Only "woocommerce" and "shopify" orders with a source id are reported back to the
            // store.
            if (U.In(sh.Str("sourceKey"), new[] { "woocommerce", "shopify" }) && sh.Str("sourceId").Length > 0)
            {
                // Sends the tracking number, or the reference when there is none, through the
                // store's "/ship" operation; platformNotified is set only on success.
                try { InvokeMarket(sh.Str("sourceKey"), sh.Str("sourceKey") + "/ship", U.O("id", sh.Str("sourceId"), "carrier", Label(mk), "tracking", sh.Str("tracking").Length > 0 ? sh.Str("tracking") : sh.Str("ref"), "trackingUrl", sh.Str("trackUrl")), uname); note = " Sipariş " + Label(sh.Str("sourceKey")) + "’da gönderildi olarak işaretlendi."; sh.Set("platformNotified", true); }
                catch (UserError e) { note = " Platforma bildirilemedi: " + e.Message; }
            }
            // Copies carrier, reference and tracking onto the matching stored order; a missing
            // orders array becomes an empty one, so nothing is matched.
            if (sh.Str("sourceKey").Length > 0) { var so = MpConf(sh.Str("sourceKey")).Arr("orders") ?? new JArr(); var o = so.Objs().FirstOrDefault(x => x.Str("id") == sh.Str("sourceId")); if (o != null) o.Set("shipment", U.O("carrier", mk, "ref", sh.Str("ref"), "tracking", sh.Str("tracking"))); }
            return U.O("message", Label(mk) + " gönderisi oluşturuldu: " + sh.Str("ref") + (sh.Str("tracking").Length > 0 ? " · takip no " + sh.Str("tracking") : "") + "." + note, "shipment", sh);
        }
        private string CargoTest(string mk, JObj t)
        {
            switch (mk)
            {
                // Queries a dummy key; a "not found" answer still proves login works, so only
                // outFlag "2" or credential-related wording in outResult counts as failure.
                case "yurtici": { var doc = YkCall(t, "queryShipment", "<keys>KAYRATEST000</keys><keyType>0</keyType><addHistoricalData>false</addHistoricalData><onlyTracking>false</onlyTracking>"); var code = Xd(doc, "outFlag"); var msg = Xd(doc, "outResult"); if (code == "2" || msg.IndexOf("yetki", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("şifre", StringComparison.OrdinalIgnoreCase) >= 0 || (msg.IndexOf("hatal", StringComparison.OrdinalIgnoreCase) >= 0 && msg.IndexOf("kullan", StringComparison.OrdinalIgnoreCase) >= 0)) throw new UserError("Yurtiçi Kargo: " + msg); return "Yurtiçi Kargo bağlantısı çalışıyor" + (t.Bool("stage") ? " (test ortamı)." : "."); }
                // Only the Aras tracking service is checked here; creation credentials are first
                // used by the first real shipment.
                case "aras": ArasTrackCall(t, "KAYRATEST000"); return "Aras Kargo takip servisi yanıt verdi" + (t.Bool("stage") ? " (test ortamı)." : ".") + " Gönderi oluşturma bilgileri ilk gönderide denenir.";
                // fresh=true skips the token cache, so the credentials are really sent to the
                // token endpoint.
                case "mng": MngToken(t, true); return "MNG Kargo bağlantısı çalışıyor" + (t.Bool("stage") ? " (test ortamı)." : ".");
                case "surat": SuratTrack(t, "KAYRATEST000"); return "Sürat Kargo servisi yanıt verdi" + (t.Bool("stage") ? " (test ortamı)." : ".");
                default: throw new UserError("Kargo firması geçersiz.");
            }
        }
        private void CargoTrack(string mk, JObj t, JObj sh)
        {
            switch (mk)
            {
                case "yurtici": YkTrack(t, sh); break;
                // The Aras service returns JSON text inside the GetQueryJSONResult element, which
                // ArasParseTrack decodes.
                case "aras": { var doc = ArasTrackCall(t, sh.Str("ref")); ArasParseTrack(Xd(doc, "GetQueryJSONResult"), sh); break; }
                case "mng": MngTrack(t, sh); break;
                case "surat":
                    {
                        // The last element in document order that has a movement child is taken as
                        // the newest event.
                        var doc = SuratTrack(t, sh.Str("ref")); var last = doc.Descendants().LastOrDefault(e => e.Elements().Any(c => c.Name.LocalName == "Hareket" || c.Name.LocalName == "IslemAciklama" || c.Name.LocalName == "Aciklama"));
                        // Without such an element the status falls back to Durum or SonDurum; an
                        // empty result leaves the old status in place.
                        var st = last != null ? Xv(last, "IslemAciklama", "Aciklama", "Hareket") : Xd(doc, "Durum", "SonDurum"); if (st.Length > 0) sh.Set("status", st);
                        var no = Xd(doc, "KargoTakipNo", "TakipNo"); if (no.Length > 0) sh.Set("tracking", no); break;
                    }
            }
            // Rebuilds the tracking URL once a tracking number is known, replacing the
            // reference-based one set at creation.
            if (sh.Str("tracking").Length > 0) sh.Set("trackUrl", TrackUrl(mk, sh.Str("tracking")));
        }
        private void CargoCancel(string mk, JObj t, JObj sh)
        {
            switch (mk)
            {
                // Success requires errCode empty or "0" and operationCode empty or "3", the code
                // YkTrack maps to "İptal edildi". With no error text, the message suggests the
                // parcel may already have been processed at the branch.
                case "yurtici": { var doc = YkCall(t, "cancelShipment", "<cargoKeys>" + X(sh.Str("ref")) + "</cargoKeys>"); string op = Xd(doc, "operationCode"), ec = Xd(doc, "errCode"); if ((ec.Length > 0 && ec != "0") || (op.Length > 0 && op != "3")) throw new UserError("Yurtiçi Kargo iptal etmedi: " + (Xd(doc, "errMessage", "operationMessage", "outResult").Length > 0 ? Xd(doc, "errMessage", "operationMessage", "outResult") : "gönderi şubede işlem görmüş olabilir.")); break; }
                // An empty ResultCode is treated as success, as are "0" values.
                case "aras": { var doc = Soap("aras", ArasUrl(t), "http://tempuri.org/CancelDispatch", "<CancelDispatch xmlns=\"http://tempuri.org/\"><userName>" + X(Need(t, "username", "Aras kullanıcı adını")) + "</userName><password>" + X(Need(t, "password", "Aras şifresini")) + "</password><integrationCode>" + X(sh.Str("ref")) + "</integrationCode></CancelDispatch>"); string c = Xd(doc, "ResultCode"); if (c.Length > 0 && c != "0") throw new UserError("Aras Kargo iptal etmedi: " + Xd(doc, "ResultMessage")); break; }
                // The response is not inspected here; the order reference goes in the path,
                // escaped.
                case "mng": MngCall(t, "PUT", "/standardcmdapi/cancelorder/" + Uri.EscapeDataString(sh.Str("ref")), null); break;
                // Accepted when the result is empty, contains "başar" or "tamam", or equals "true"
                // or "1"; any other text is shown as the error.
                case "surat": { var doc = Soap("surat", SuratUrl(t), "http://tempuri.org/GonderiGeriCek", "<GonderiGeriCek xmlns=\"http://tempuri.org/\"><KullaniciAdi>" + X(Need(t, "username", "Sürat cari kodunu")) + "</KullaniciAdi><Sifre>" + X(Need(t, "password", "Sürat şifresini")) + "</Sifre><OzelKargoTakipNo>" + X(sh.Str("ref")) + "</OzelKargoTakipNo><IptalNeden>Müşteri iptali</IptalNeden></GonderiGeriCek>"); string res = Xd(doc, "GonderiGeriCekResult"); if (res.Length > 0 && res.IndexOf("başar", StringComparison.OrdinalIgnoreCase) < 0 && res.IndexOf("tamam", StringComparison.OrdinalIgnoreCase) < 0 && res != "true" && res != "1") throw new UserError("Sürat Kargo: " + res); break; }
            }
        }
        /// <summary>
        /// Tries each name in order and returns the first leaf element with non-blank text, matched
        /// by local name so namespaces are ignored; returns "" when none match. Xd(doc,
        /// "errMessage", "outResult") therefore falls back to outResult only when errMessage is
        /// absent or blank.
        /// </summary>
        private static string Xd(System.Xml.Linq.XDocument x, params string[] names) { foreach (var n in names) { var h = x.Descendants().FirstOrDefault(z => z.Name.LocalName == n && !z.HasElements && z.Value.Trim().Length > 0); if (h != null) return h.Value.Trim(); } return ""; }

        // --- Yurtiçi Kargo (KOPS SOAP) ---
        private System.Xml.Linq.XDocument YkCall(JObj t, string method, string inner) { var url = t.Bool("stage") ? "https://testws.yurticikargo.com/KOPSWebServices/ShippingOrderDispatcherServices" : "https://ws.yurticikargo.com/KOPSWebServices/ShippingOrderDispatcherServices"; var user = Need(t, "username", "Yurtiçi web servis kullanıcı adını"); var pass = Need(t, "password", "Yurtiçi web servis şifresini"); return Soap("yurtici", url, "", "<ship:" + method + " xmlns:ship=\"http://yurticikargo.com.tr/ShippingOrderDispatcherServices\"><wsUserName>" + X(user) + "</wsUserName><wsPassword>" + X(pass) + "</wsPassword><wsLanguage>TR</wsLanguage>" + inner + "</ship:" + method + ">"); }
        /// <summary>
        /// Builds the ShippingOrderVO body; the KP reference serves as both cargoKey and
        /// invoiceKey, and later queries and cancellations look the shipment up by it.
        /// </summary>
        private void YkCreate(JObj t, JObj sh)
        {
            // The local helper appends <k>value</k>, passing every value through X.
            var b = new System.Text.StringBuilder("<ShippingOrderVO>"); Action<string, object> a = (k, v) => { b.Append('<').Append(k).Append('>').Append(X(v)).Append("</").Append(k).Append('>'); };
            a("cargoKey", sh.Str("ref")); a("invoiceKey", sh.Str("ref")); a("receiverCustName", sh.Str("name")); a("receiverAddress", sh.Str("address")); a("cityName", sh.Str("city")); a("townName", sh.Str("district")); a("receiverPhone1", sh.Str("phone")); a("cargoCount", sh.Int("pieces"));
            // Desi and kg are sent only when positive, formatted invariantly with up to two
            // decimals: 2.5 gives "2.5" and 3 gives "3".
            if (sh.Num("desi") > 0) a("desi", sh.Num("desi").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); if (sh.Num("kg") > 0) a("kg", sh.Num("kg").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            a("waybillNo", sh.Str("invoiceNo").Length > 0 ? sh.Str("invoiceNo") : sh.Str("ref")); a("taxOfficeId", 0); a("description", sh.Str("note"));
            // For COD the collection type is 1 when codCard is set, else 0, and the amount always
            // has two decimals, so 150 gives "150.00".
            if (sh.Bool("cod")) { a("ttCollectionType", t.Bool("codCard") ? 1 : 0); a("ttInvoiceAmount", sh.Num("codAmount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); a("ttDocumentId", 0); a("ttDocumentSaveType", 0); a("dcSelectedCredit", 0); a("dcCreditRule", 0); }
            else { a("ttDocumentId", 0); a("dcSelectedCredit", 0); a("dcCreditRule", 0); }
            var doc = YkCall(t, "createShipment", b.Append("</ShippingOrderVO>").ToString()); string ec = Xd(doc, "errCode"), of = Xd(doc, "outFlag");
            // A non-zero errCode or outFlag "1" or "2" counts as refusal; the error code is
            // appended when present.
            if ((ec.Length > 0 && ec != "0") || of == "1" || of == "2") throw new UserError("Yurtiçi Kargo gönderiyi kabul etmedi: " + (Xd(doc, "errMessage", "outResult").Length > 0 ? Xd(doc, "errMessage", "outResult") : "bilinmeyen hata") + (ec.Length > 0 && ec != "0" ? " (" + ec + ")" : ""));
            // The returned jobId is kept; the status tells the user the parcel must still be
            // handed in at a branch.
            sh.Set("jobId", Xd(doc, "jobId")).Set("status", "Kargoya hazır (şubeye teslim edin)");
        }
        private void YkTrack(JObj t, JObj sh)
        {
            // Historical data is requested so the event list below is available.
            var doc = YkCall(t, "queryShipment", "<keys>" + X(sh.Str("ref")) + "</keys><keyType>0</keyType><addHistoricalData>true</addHistoricalData><onlyTracking>false</onlyTracking>");
            string bn = Xd(doc, "docId"), msg = Xd(doc, "operationMessage", "operationStatus"), url = Xd(doc, "trackingUrl"), code = Xd(doc, "operationCode");
            // Maps known operation codes to Turkish labels; any other code falls back to the
            // service's own message.
            string master = code == "0" ? "Kargoya verilmedi" : code == "1" ? "Kargo işlemde" : code == "2" ? "Kargo yolda" : code == "3" ? "İptal edildi" : code == "5" ? "Teslim edildi" : code == "6" ? "İade" : msg;
            if (bn.Length > 0) sh.Set("tracking", bn); if (master.Length > 0) sh.Set("status", master); if (url.Length > 0) sh.Set("trackUrl", url);
            // The newest event is taken as the last detail element, or the last element with an
            // eventName child.
            var last = doc.Descendants().LastOrDefault(e => e.Name.LocalName == "shippingDeliveryItemDetailVO" || e.Elements().Any(c => c.Name.LocalName == "eventName"));
            if (last != null && Xv(last, "eventName").Length > 0) sh.Set("lastEvent", (Xv(last, "eventDate") + " " + Xv(last, "eventName") + " " + Xv(last, "unitName")).Trim());
            // Code "5" is the same code labelled "Teslim edildi" above.
            if (code == "5") sh.Set("delivered", true);
        }

        // --- Aras Kargo ---
        private string ArasUrl(JObj t) { return t.Bool("stage") ? "https://customerservicestest.araskargo.com.tr/arascargoservice/arascargoservice.asmx" : "https://customerws.araskargo.com.tr/arascargoservice.asmx"; }
        /// <summary>
        /// Credentials go both inside the Order element and as separate SetOrder parameters.
        /// </summary>
        private void ArasCreate(JObj t, JObj sh)
        {
            string user = Need(t, "username", "Aras kullanıcı adını"), pass = Need(t, "password", "Aras şifresini");
            var o = new System.Text.StringBuilder("<Order>"); Action<string, object> a = (k, v) => { o.Append('<').Append(k).Append('>').Append(X(v)).Append("</").Append(k).Append('>'); };
            a("UserName", user); a("Password", pass); a("TradingWaybillNumber", sh.Str("invoiceNo").Length > 0 ? sh.Str("invoiceNo") : sh.Str("ref")); a("InvoiceNumber", sh.Str("invoiceNo").Length > 0 ? sh.Str("invoiceNo") : sh.Str("ref")); a("IntegrationCode", sh.Str("ref"));
            a("ReceiverName", sh.Str("name")); a("ReceiverAddress", sh.Str("address")); a("ReceiverPhone1", sh.Str("phone")); a("ReceiverCityName", sh.Str("city")); a("ReceiverTownName", sh.Str("district"));
            a("VolumetricWeight", sh.Num("desi").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); a("Weight", sh.Num("kg").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); a("PieceCount", sh.Int("pieces"));
            // COD fields are always sent, with IsCod "0" and amount "0.00" when COD is off.
            a("IsCod", sh.Bool("cod") ? "1" : "0"); a("CodAmount", sh.Num("codAmount").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); a("CodCollectionType", t.Bool("codCard") ? "1" : "0"); a("CodBillingType", "0"); a("Description", sh.Str("note")); a("PayorTypeCode", "1");
            // One PieceDetail per piece, each with the same desi and kg and a barcode of the
            // reference plus a two-digit index: "01", "02" and so on up to "99".
            o.Append("<PieceDetails>"); for (int i = 1; i <= sh.Int("pieces"); i++) o.Append("<PieceDetail><VolumetricWeight>").Append(X(sh.Num("desi").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))).Append("</VolumetricWeight><Weight>").Append(X(sh.Num("kg").ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))).Append("</Weight><BarcodeNumber>").Append(X(sh.Str("ref") + i.ToString("00", System.Globalization.CultureInfo.InvariantCulture))).Append("</BarcodeNumber></PieceDetail>"); o.Append("</PieceDetails></Order>");
            var doc = Soap("aras", ArasUrl(t), "http://tempuri.org/SetOrder", "<SetOrder xmlns=\"http://tempuri.org/\"><orderInfo>" + o + "</orderInfo><userName>" + X(user) + "</userName><password>" + X(pass) + "</password></SetOrder>"); string code = Xd(doc, "ResultCode");
            // An empty ResultCode counts as accepted.
            if (code.Length > 0 && code != "0") throw new UserError("Aras Kargo gönderiyi kabul etmedi: " + Xd(doc, "ResultMessage") + " (" + code + ")");
            // Aras gets no tracking number here; the reference doubles as barcode and is also what
            // tracking queries by.
            sh.Set("barcode", sh.Str("ref")).Set("status", "Kargoya hazır (şubeye teslim edin)");
        }
        private System.Xml.Linq.XDocument ArasTrackCall(JObj t, string code)
        {
            // Separate tracking credentials are used when set; otherwise the main username and
            // password are required.
            var u = t.Str("trackUser").Length > 0 ? t.Str("trackUser") : Need(t, "username", "Aras kullanıcı adını"); var p = t.Str("trackPassword").Length > 0 ? t.Str("trackPassword") : Need(t, "password", "Aras şifresini");
            var login = "<LoginInfo><UserName>" + X(u) + "</UserName><Password>" + X(p) + "</Password><CustomerCode>" + X(t.Str("customerCode")) + "</CustomerCode></LoginInfo>"; var query = "<QueryInfo><QueryType>1</QueryType><IntegrationCode>" + X(code) + "</IntegrationCode></QueryInfo>";
            // Login and query are built as XML text and then escaped with X, so the service
            // receives them as string content rather than child elements.
            return Soap("aras", "https://customerservices.araskargo.com.tr/ArasCargoCustomerIntegrationService/ArasCargoIntegrationService.svc", "http://tempuri.org/IArasCargoIntegrationService/GetQueryJSON", "<GetQueryJSON xmlns=\"http://tempuri.org/\"><loginInfo>" + X(login) + "</loginInfo><queryInfo>" + X(query) + "</queryInfo></GetQueryJSON>");
        }
        private static void ArasParseTrack(string json, JObj sh)
        {
            // Unparseable JSON leaves n null instead of throwing, so tracking simply changes
            // nothing.
            object n = null; try { n = Json.Parse(json); } catch { }
            // Uses the last row of QueryResult.Cargo.Table, or the root object itself when there
            // are no rows.
            var rows = Arr(n, "QueryResult", "Cargo", "Table"); var r = rows.Objs().LastOrDefault() ?? (n as JObj); if (r == null) return;
            string no = G(r, "KARGO_TAKIP_NO", "TrackingNumber", "KargoTakipNo"), st = G(r, "DURUMU", "DURUM", "Status", "CargoStatus");
            // Delivery is inferred from "teslim edildi" appearing in the status text.
            if (no.Length > 0) sh.Set("tracking", no); if (st.Length > 0) sh.Set("status", st); if (st.IndexOf("teslim edildi", StringComparison.OrdinalIgnoreCase) >= 0) sh.Set("delivered", true);
        }

        // --- MNG Kargo ---
        private string MngBase(JObj t) { return t.Bool("stage") ? "https://testapi.mngkargo.com.tr/mngapi/api" : "https://api.mngkargo.com.tr/mngapi/api"; }
        /// <summary>
        /// A new dictionary is built per call, so MngCall can add Authorization without affecting
        /// other requests.
        /// </summary>
        private Dictionary<string, string> MngHdr(JObj t) { return new Dictionary<string, string> { { "X-IBM-Client-Id", Need(t, "clientId", "MNG uygulama kimliğini (Client Id)") }, { "X-IBM-Client-Secret", Need(t, "clientSecret", "MNG uygulama gizli anahtarını (Client Secret)") }, { "x-api-version", "1.0" } }; }
        private string MngToken(JObj t, bool fresh = false)
        {
            // Tokens are cached per customer number, so different MNG accounts don't share a
            // token.
            string key = "mng:" + t.Str("customerNumber");
            // The cache is read under the lock and used only while its UTC expiry is still ahead.
            if (!fresh) { lock (_tok106) { KeyValuePair<string, DateTime> cached; if (_tok106.TryGetValue(key, out cached) && cached.Value > DateTime.UtcNow) return cached.Key; } }
            var r = Call("mng", "POST", MngBase(t) + "/token", MngHdr(t), U.O("customerNumber", Need(t, "customerNumber", "MNG müşteri numarasını"), "password", Need(t, "password", "MNG şifresini"), "identityType", 1L), "Müşteri numarası, şifre ya da uygulama anahtarları hatalı.");
            // Accepts the token under any of the three field names; an empty result is an error.
            string tok = G(r as JObj, "jwt", "token", "access_token"); if (tok.Length == 0) throw new UserError("MNG oturum anahtarı alınamadı.");
            // The new token is stored even when fresh is true, replacing any cached one for 50
            // minutes.
            lock (_tok106) _tok106[key] = new KeyValuePair<string, DateTime>(tok, DateTime.UtcNow.AddMinutes(50));
            return tok;
        }
        /// <summary>
        /// Every MNG request carries the client headers plus a bearer token taken from the cache or
        /// fetched anew.
        /// </summary>
        private object MngCall(JObj t, string method, string path, object body) { var h = MngHdr(t); h["Authorization"] = "Bearer " + MngToken(t); return Call("mng", method, MngBase(t) + path, h, body, "Oturum anahtarı geçersiz ya da uygulama bu ürüne abone değil."); }
    }
}
