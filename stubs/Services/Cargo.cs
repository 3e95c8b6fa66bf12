/*
 * More per-host work of the services stand-in (see Server.cs): the SOAP cargo services Yurtiçi
 * (KOPS createShipment / queryShipment / cancelShipment), Aras (SetOrder, CancelDispatch and the
 * GetQueryJSON tracking service) and Sürat (new order with barcode, detailed tracking, withdraw).
 * Shipments are kept in memory per carrier under the reference the engine sends; a tracking number
 * is issued when the parcel is handed in, and POST /_admin/<carrier>/status {ref, code} moves a
 * shipment on (code 0 created, 1 at the branch, 2 on the way, 5 delivered, 6 returned). Each call
 * checks the carrier's user name and password ("keys" in the --data file, "user:password").
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Belrevex.Core;

namespace ServicesStub
{
    public sealed partial class Services
    {
        /// <summary>
        /// Each carrier handler takes the first element inside the SOAP Body, checks its
        /// user:password pair against that carrier's key, branches on the element's local name and
        /// returns a hand-built envelope. A name that matches no branch gets a SOAP fault with
        /// status 500, once the credential check has passed. Shipments are JSON objects in a log
        /// kept for each carrier, holding code, tracking, events and the request XML, and are found
        /// by their reference. CargoSteps is indexed by status code; entry 4 is empty, so the admin
        /// status call rejects that code. Each carrier's cancel succeeds only at code 0 and sets
        /// code 3. Tracking numbers and job ids share the counter seq.
        /// </summary>
        static readonly string[] CargoSteps = { "Kargoya verilmedi", "Kargo şubede", "Kargo yolda", "İptal edildi", "", "Teslim edildi", "İade edildi" };

        // ------------------------------------------------------------ SOAP plumbing
        static XElement SoapCall(Request r)
        {
            XElement body = XDocument.Parse(r.Body).Descendants().FirstOrDefault(e => e.Name.LocalName == "Body");
            return body == null ? null : body.Elements().FirstOrDefault();
        }
        static string Leaf(XElement e, string name) { XElement x = e == null ? null : e.Descendants().FirstOrDefault(z => z.Name.LocalName == name); return x == null ? "" : x.Value.Trim(); }
        static Reply SoapOk(string inner)
        {
            return new Reply { Type = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + inner + "</s:Body></s:Envelope>") };
        }
        static Reply SoapFault(string msg)
        {
            Reply r = SoapOk("<s:Fault><faultcode>s:Client</faultcode><faultstring>" + Esc(msg) + "</faultstring></s:Fault>"); r.Status = 500; return r;
        }
        static string Esc(object v) { return System.Security.SecurityElement.Escape(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""); }
        static string Els(params object[] kv) { StringBuilder b = new StringBuilder(); for (int i = 0; i + 1 < kv.Length; i += 2) b.Append('<').Append(kv[i]).Append('>').Append(Esc(kv[i + 1])).Append("</").Append(kv[i]).Append('>'); return b.ToString(); }

        JArr Shipments(string carrier) { return Log(carrier + "Shipments"); }
        JObj Shipment(string carrier, string rf) { return Shipments(carrier).Objs().FirstOrDefault(x => x.Str("ref") == rf); }

        // /_admin/<carrier>/status {ref, code}: the parcel moves on; handing it in issues the tracking number.
        Reply CargoStatus(string carrier, JObj b)
        {
            JObj sh = Shipment(carrier, b.Str("ref"));
            int code = (int)b.Int("code");
            if (sh == null) return Reply.J(404, O("message", "gönderi yok"));
            if (code < 0 || code >= CargoSteps.Length || CargoSteps[code].Length == 0) return Reply.J(400, O("message", "durum kodu geçersiz"));
            if (sh.Str("tracking").Length == 0 && code != 0 && code != 3) sh.Set("tracking", (carrier == "aras" ? "4" : carrier == "surat" ? "7" : "1") + (++seq).ToString("00000000000"));
            sh.Set("code", (long)code).ArrOrNew("events").Add(O("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "name", CargoSteps[code], "unit", b.Str("unit").Length > 0 ? b.Str("unit") : "Merkez"));
            return Reply.J(200, sh);
        }

        JObj NewShipment(string carrier, string rf, XElement req)
        {
            JObj sh = O("ref", rf, "code", 0L, "tracking", "", "events", new JArr(), "request", req.ToString(SaveOptions.DisableFormatting));
            Shipments(carrier).Add(sh); return sh;
        }

        // ------------------------------------------------------------ Yurtiçi (KOPS)
        Reply Yurtici(Request r)
        {
            XElement m = SoapCall(r);
            if (m == null) return SoapFault("İstek okunamadı.");
            string Out(string flag, string result, string inner) { return "<ns1:" + m.Name.LocalName + "Response xmlns:ns1=\"http://yurticikargo.com.tr/ShippingOrderDispatcherServices\"><ShippingOrderResultVO>" + Els("outFlag", flag, "outResult", result) + inner + "</ShippingOrderResultVO></ns1:" + m.Name.LocalName + "Response>"; }
            if (Leaf(m, "wsUserName") + ":" + Leaf(m, "wsPassword") != Key("yurtici")) return SoapOk(Out("2", "Kullanıcı adı veya şifre hatalı.", ""));
            if (m.Name.LocalName == "createShipment")
            {
                XElement vo = m.Descendants().FirstOrDefault(e => e.Name.LocalName == "ShippingOrderVO");
                string rf = Leaf(vo, "cargoKey");
                string bad = rf.Length == 0 ? "cargoKey boş olamaz." : Shipment("yurtici", rf) != null ? "Bu kargo anahtarı ile daha önce gönderi oluşturulmuş." :
                    Leaf(vo, "receiverCustName").Length == 0 || Leaf(vo, "receiverAddress").Length == 0 ? "Alıcı adı ve adresi zorunludur." : Leaf(vo, "receiverPhone1").Length < 10 ? "Alıcı telefonu geçersiz." : "";
                if (bad.Length > 0) return SoapOk(Out("1", "Hata", "<shippingOrderDetailVO>" + Els("cargoKey", rf, "errCode", "60020", "errMessage", bad) + "</shippingOrderDetailVO>"));
                NewShipment("yurtici", rf, vo);
                return SoapOk(Out("0", "Başarılı", Els("jobId", (++seq).ToString()) + "<shippingOrderDetailVO>" + Els("cargoKey", rf, "invoiceKey", Leaf(vo, "invoiceKey"), "errCode", "0") + "</shippingOrderDetailVO>"));
            }
            if (m.Name.LocalName == "queryShipment")
            {
                StringBuilder b = new StringBuilder();
                foreach (string k in m.Elements().Where(e => e.Name.LocalName == "keys").Select(e => e.Value.Trim()))
                {
                    JObj sh = Shipment("yurtici", k);
                    if (sh == null) { b.Append("<shippingDeliveryDetailVO>").Append(Els("cargoKey", k, "errCode", "82500", "errMessage", "Kayıt bulunamadı.")).Append("</shippingDeliveryDetailVO>"); continue; }
                    int code = (int)sh.Int("code");
                    b.Append("<shippingDeliveryDetailVO>").Append(Els("cargoKey", k, "operationCode", code, "operationMessage", CargoSteps[code], "errCode", "0"));
                    if (sh.Str("tracking").Length > 0) b.Append("<shippingDeliveryItemDetailVO>").Append(Els("docId", sh.Str("tracking"), "trackingUrl", "https://www.yurticikargo.com/tr/online-servisler/gonderi-sorgula?code=" + sh.Str("tracking")));
                    if (Leaf(m, "addHistoricalData") == "true")
                        foreach (JObj ev in sh.Arr("events").Objs()) b.Append("<invDocCargoVOArray>").Append(Els("eventDate", ev.Str("date"), "eventName", ev.Str("name"), "unitName", ev.Str("unit"))).Append("</invDocCargoVOArray>");
                    if (sh.Str("tracking").Length > 0) b.Append("</shippingDeliveryItemDetailVO>");
                    b.Append("</shippingDeliveryDetailVO>");
                }
                return SoapOk(Out("0", "Başarılı", b.ToString()));
            }
            if (m.Name.LocalName == "cancelShipment")
            {
                string rf = Leaf(m, "cargoKeys"); JObj sh = Shipment("yurtici", rf);
                string err = sh == null ? "Kayıt bulunamadı." : sh.Int("code") != 0 ? "Gönderi şubede işlem görmüş, iptal edilemez." : "";
                if (err.Length > 0) return SoapOk(Out("1", "Hata", "<shippingCancelDetailVO>" + Els("cargoKey", rf, "errCode", "82510", "errMessage", err) + "</shippingCancelDetailVO>"));
                sh.Set("code", 3L).Arr("events").Add(O("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "name", CargoSteps[3], "unit", "Merkez"));
                return SoapOk(Out("0", "Başarılı", "<shippingCancelDetailVO>" + Els("cargoKey", rf, "operationCode", 3, "operationMessage", CargoSteps[3], "errCode", "0") + "</shippingCancelDetailVO>"));
            }
            return SoapFault("Bilinmeyen işlem: " + m.Name.LocalName);
        }

        // ------------------------------------------------------------ Aras
        Reply Aras(Request r)
        {
            XElement m = SoapCall(r);
            if (m == null) return SoapFault("İstek okunamadı.");
            string name = m.Name.LocalName;
            if (name == "GetQueryJSON")
            {
                XElement login = XElement.Parse(Leaf(m, "loginInfo")), query = XElement.Parse(Leaf(m, "queryInfo"));
                string pair = Leaf(login, "UserName") + ":" + Leaf(login, "Password");
                if (pair != Key("aras") && pair != Key("arasTrack")) return SoapFault("Kullanıcı bilgileri hatalı.");
                JObj sh = Leaf(query, "QueryType") == "1" ? Shipment("aras", Leaf(query, "IntegrationCode")) : null;
                JObj res = sh == null ? O("QueryResult", O("Cargo", null)) : O("QueryResult", O("Cargo", O("Table", new JArr(sh.Arr("events").Objs().Select(ev =>
                    (object)O("MUSTERI_OZEL_KODU", sh.Str("ref"), "KARGO_TAKIP_NO", sh.Str("tracking"), "DURUMU", ev.Str("name"), "ISLEM_TARIHI", ev.Str("date"), "BIRIM", ev.Str("unit")))))));
                return SoapOk("<GetQueryJSONResponse xmlns=\"http://tempuri.org/\">" + Els("GetQueryJSONResult", Json.Write(res)) + "</GetQueryJSONResponse>");
            }
            string Result(string code, string msg, string extra) { return "<" + name + "Response xmlns=\"http://tempuri.org/\"><" + name + "Result><OrderResultInfo>" + Els("ResultCode", code, "ResultMessage", msg) + extra + "</OrderResultInfo></" + name + "Result></" + name + "Response>"; }
            if (Leaf(m, "userName") + ":" + Leaf(m, "password") != Key("aras")) return SoapOk(Result("935", "Kullanıcı adı ya da şifre hatalı.", ""));
            if (name == "SetOrder")
            {
                XElement o = m.Descendants().FirstOrDefault(e => e.Name.LocalName == "Order");
                string rf = Leaf(o, "IntegrationCode");
                if (Leaf(o, "UserName") + ":" + Leaf(o, "Password") != Key("aras")) return SoapOk(Result("935", "Sipariş içindeki kullanıcı bilgileri hatalı.", ""));
                if (rf.Length == 0 || Shipment("aras", rf) != null) return SoapOk(Result("70022", rf.Length == 0 ? "Entegrasyon kodu boş olamaz." : "Bu entegrasyon kodu ile sipariş var.", ""));
                int pieces = (int)Json.ToNum(Leaf(o, "PieceCount")), details = o.Descendants().Count(e => e.Name.LocalName == "PieceDetail");
                if (pieces != details) return SoapOk(Result("70030", "Parça sayısı ile parça detayları uyuşmuyor.", ""));
                NewShipment("aras", rf, o);
                return SoapOk(Result("0", "Başarılı", Els("InvoiceKey", Leaf(o, "InvoiceNumber"), "OrgReceiverCustId", (++seq).ToString())));
            }
            if (name == "CancelDispatch")
            {
                JObj sh = Shipment("aras", Leaf(m, "integrationCode"));
                if (sh == null) return SoapOk(Result("70040", "Sipariş bulunamadı.", ""));
                if (sh.Int("code") != 0) return SoapOk(Result("70041", "Kargo işlem görmüş, iptal edilemez.", ""));
                sh.Set("code", 3L).Arr("events").Add(O("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "name", CargoSteps[3], "unit", "Merkez"));
                return SoapOk(Result("0", "Başarılı", ""));
            }
            return SoapFault("Bilinmeyen işlem: " + name);
        }

        // ------------------------------------------------------------ Sürat
        Reply Surat(Request r)
        {
            XElement m = SoapCall(r);
            if (m == null) return SoapFault("İstek okunamadı.");
            string name = m.Name.LocalName;
            string user = name == "KargoTakipHareketDetayliV2" ? Leaf(m, "CariKodu") : Leaf(m, "KullaniciAdi");
            bool ok = user + ":" + Leaf(m, "Sifre") == Key("surat");
            Func<string, Reply> result = inner => SoapOk("<" + name + "Response xmlns=\"http://tempuri.org/\"><" + name + "Result>" + inner + "</" + name + "Result></" + name + "Response>");
            if (name == "GonderiyiKargoyaGonderYeniSiparisBarkodOlustur")
            {
                XElement g = m.Elements().FirstOrDefault(e => e.Name.LocalName == "Gonderi");
                string rf = Leaf(g, "OzelKargoTakipNo");
                if (!ok) return result(Esc("Hata: kullanıcı adı veya şifre geçersiz."));
                if (rf.Length == 0 || Shipment("surat", rf) != null) return result(Esc(rf.Length == 0 ? "Hata: özel kargo takip numarası boş." : "Hata: bu özel kargo takip numarası daha önce kullanılmış."));
                if (Leaf(g, "KisiKurum").Length == 0 || Leaf(g, "Il").Length == 0 || Leaf(g, "Ilce").Length == 0) return result(Esc("Hata: alıcı, il ve ilçe zorunludur."));
                JObj sh = NewShipment("surat", rf, g).Set("tracking", "SRT" + (++seq).ToString("0000000000"));
                return result(Els("Sonuc", "Tamam", "Barkod", sh.Str("tracking")));
            }
            if (!ok) return SoapFault("Cari kodu veya şifre hatalı.");
            if (name == "KargoTakipHareketDetayliV2")
            {
                JObj sh = Shipment("surat", Leaf(m, "WebSiparisKodu"));
                if (sh == null) return result(Els("Durum", "Kayıt bulunamadı"));
                int code = (int)sh.Int("code");
                return result(Els("KargoTakipNo", sh.Str("tracking"), "Durum", CargoSteps[code]) + "<Hareketler>" + string.Concat(sh.Arr("events").Objs().Select(ev =>
                    "<Hareket>" + Els("IslemTarihi", ev.Str("date"), "IslemAciklama", ev.Str("name"), "Birim", ev.Str("unit")) + "</Hareket>")) + "</Hareketler>");
            }
            if (name == "GonderiGeriCek")
            {
                JObj sh = Shipment("surat", Leaf(m, "OzelKargoTakipNo"));
                if (sh == null) return result(Esc("Gönderi bulunamadı."));
                if (sh.Int("code") != 0) return result(Esc("Gönderi kargoya verilmiş, geri çekilemez."));
                sh.Set("code", 3L).Set("cancelReason", Leaf(m, "IptalNeden")).Arr("events").Add(O("date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "name", CargoSteps[3], "unit", "Merkez"));
                return result("İşlem başarılı");
            }
            return SoapFault("Bilinmeyen işlem: " + name);
        }
    }
}
