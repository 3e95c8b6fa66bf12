/*
 * Connects the point-of-sale data to two outside services. For the online shop, one SOAP entry
 * point does one of three things: it tests the link, turns recent orders into order objects, or
 * pages through the shop's product variants and pushes only the stock counts and prices that
 * differ from local items. For e-receipts, a second entry point either lists a day's table sales
 * with their send state, or builds a bill from a sale and posts it inline or on a background
 * thread. Background results are parked in _eaDone106 and are only written onto the sale when
 * EAdisyonDrain106 runs, so the worker thread never touches the sales list itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : System.IDisposable
    {
        // Ticimax (SOAP): bağlantı testi, son siparişlerin alınması, stok/fiyat gönderimi.
        object Tici106(JObj t, string act)
        {
            // test and orders share one SelectSiparis query. test looks back one day and asks for
            // a single record, while orders looks back fourteen days and asks for up to 100
            // records, highest ID first. Every other filter field is sent as -1.
            if(act=="test"||act=="orders")
            {
                // The data-contract namespace is looked up from the service URL and declared as
                // prefix a on both the filter element and the paging element.
                string ns=SoapTypeNs106("ticimax",TiciUrl(t,"SiparisServis"),"WebSiparisFiltre");
                DateTime now=DateTime.Now; DateTime from=now.AddDays(act=="test"?-1:-14);
                string body="<tem:f xmlns:a=\""+ns+"\"><a:EntegrasyonAktarildi>-1</a:EntegrasyonAktarildi><a:OdemeDurumu>-1</a:OdemeDurumu><a:OdemeTipi>-1</a:OdemeTipi><a:SiparisDurumu>-1</a:SiparisDurumu><a:SiparisID>-1</a:SiparisID><a:SiparisTarihiBas>"
                    +Iso(from)+"</a:SiparisTarihiBas><a:SiparisTarihiSon>"+Iso(now)+"</a:SiparisTarihiSon><a:TedarikciID>-1</a:TedarikciID><a:UyeID>-1</a:UyeID></tem:f><tem:s xmlns:a=\""
                    +ns+"\"><a:BaslangicIndex>0</a:BaslangicIndex><a:KayitSayisi>"+(act=="test"?1:100).ToString()+"</a:KayitSayisi><a:SiralamaDegeri>ID</a:SiralamaDegeri><a:SiralamaYonu>DESC</a:SiralamaYonu></tem:s>";
                // For test, only a call that returns without throwing matters; the response in doc
                // is not read.
                XDocument doc; TiciCall(t,"SiparisServis","ISiparisServis","SelectSiparis",body,out doc);
                if(act=="test") return U.O("message","Ticimax bağlantısı çalışıyor.");
                JArr orders=new JArr();
                // Matching on LocalName ignores namespaces, so orders and their lines are found
                // whatever prefix the response uses.
                foreach(XElement o in doc.Descendants().Where(x=>x.Name.LocalName=="WebSiparis"))
                { JArr lines=new JArr();
                  // Xn and Xv are given alternative element names for the same field. The quantity
                  // is floored at 1, so a missing or zero count becomes 1.
                  foreach(XElement l in o.Descendants().Where(x=>x.Name.LocalName=="WebSiparisUrun"))
                  { double qty=Math.Max(1,Xn(l,"Adet","Miktar")); double price=Xn(l,"Tutar","BirimFiyat","SatisFiyati");
                    lines.Add(MpLine(Xv(l,"Barkod"),Xv(l,"StokKodu"),Xv(l,"UrunAdi"),qty,price).Set("itemId",Xv(l,"ID"))); }
                  // The delivery address is preferred and the billing address is the fallback; adr
                  // can still be null when neither exists.
                  XElement adr=Xc(o,"TeslimatAdresi")??Xc(o,"FaturaAdresi");
                  JObj ord=Order(Xv(o,"ID"),Xv(o,"SiparisNo"),Xv(o,"SiparisTarihi"),Xv(o,"SiparisDurumu"),Xv(o,"AdiSoyadi"),Xv(adr,"Adres"),Xv(adr,"Il","Sehir"),Xv(adr,"Ilce"),
                    Xn(o,"SiparisToplamTutari","ToplamTutar"),lines,Xv(o,"KargoFirmaAdi"));
                  ord.Set("phone",Xv(adr,"Telefon","MobilTelefon")).Set("email",Xv(o,"Mail"));
                  orders.Add(ord); }
                return Orders(t,orders,"Ticimax");
            }
            // Any action other than test, orders or push is rejected.
            if(act!="push") throw new UserError("İşlem bulunamadı.");
            // Local push items are indexed case-insensitively by barcode and by stock code. A
            // barcode always overwrites an existing entry, but a code is added only when that key
            // is still free, so a barcode entry wins over an equal code.
            Dictionary<string,JObj> byKey=new Dictionary<string,JObj>(StringComparer.OrdinalIgnoreCase);
            foreach(JObj x in MpPushItems(t))
            { if(x.Str("barcode").Length>0)byKey[x.Str("barcode")]=x;
              if(x.Str("code").Length>0&&!byKey.ContainsKey(x.Str("code")))byKey[x.Str("code")]=x; }
            string fns=SoapTypeNs106("ticimax",TiciUrl(t,"UrunServis"),"UrunFiltre");
            string vns=SoapTypeNs106("ticimax",TiciUrl(t,"UrunServis"),"Varyasyon");
            List<KeyValuePair<string,JObj>> stock=new List<KeyValuePair<string,JObj>>(), prices=new List<KeyValuePair<string,JObj>>();
            // Products are fetched in pages of 100, with start indexes 0, 100, 200 and so on, up
            // to 200 pages. The loop stops early when a page returns fewer than 100 products.
            for(int page=0,start=0;page<200;page++,start+=100)
            {
                string q="<tem:f xmlns:a=\""+fns+"\"><a:Aktif>-1</a:Aktif><a:Firsat>-1</a:Firsat><a:Indirimli>-1</a:Indirimli><a:Vitrin>-1</a:Vitrin></tem:f><tem:s xmlns:a=\""+fns+"\"><a:BaslangicIndex>"
                    +start.ToString()+"</a:BaslangicIndex><a:KayitSayisi>100</a:KayitSayisi><a:SiralamaDegeri>ID</a:SiralamaDegeri><a:SiralamaYonu>ASC</a:SiralamaYonu></tem:s>";
                XDocument doc; TiciCall(t,"UrunServis","IUrunServis","SelectUrun",q,out doc);
                List<XElement> prods=doc.Descendants().Where(x=>x.Name.LocalName=="UrunKarti").ToList();
                // Variants without an ID are skipped because the update calls address variants
                // only by ID.
                foreach(XElement v in prods.SelectMany(p=>p.Descendants().Where(x=>x.Name.LocalName=="Varyasyon")))
                { string bc=Xv(v,"Barkod"), sk=Xv(v,"StokKodu"), id=Xv(v,"ID"); JObj it;
                  if(id.Length==0)continue;
                  // The barcode is tried first and the stock code second; && binds tighter than
                  // ||, so each lookup runs only when its key is non-empty.
                  if(bc.Length>0&&byKey.TryGetValue(bc,out it)||sk.Length>0&&byKey.TryGetValue(sk,out it))
                  { if(Math.Abs(Xn(v,"StokAdedi")-it.Int("quantity"))>0.001)stock.Add(new KeyValuePair<string,JObj>(id,it));
                    if(Math.Abs(Xn(v,"SatisFiyati")-it.Num("price"))>0.004)prices.Add(new KeyValuePair<string,JObj>(id,it)); } }
                // The stop test counts products, not variants.
                if(prods.Count<100)break;
            }
            // Stock changes go out in batches of 100 variants per StokAdediGuncelle call, each
            // carrying the ID and the local integer quantity.
            for(int i=0;i<stock.Count;i+=100)
            { StringBuilder sb=new StringBuilder("<tem:Urunler xmlns:a=\""+vns+"\">");
              foreach(KeyValuePair<string,JObj> kv in stock.Skip(i).Take(100))
                sb.Append("<a:Varyasyon><a:ID>").Append(X(kv.Key)).Append("</a:ID><a:StokAdedi>").Append(kv.Value.Int("quantity")).Append("</a:StokAdedi></a:Varyasyon>");
              XDocument r; TiciCall(t,"UrunServis","IUrunServis","StokAdediGuncelle",sb.Append("</tem:Urunler>").ToString(),out r); }
            // Price batches also hold 100 variants each and send prices as tax-included. Every
            // batch carries its own Ayar block asking the service to update the sale price.
            for(int i=0;i<prices.Count;i+=100)
            { StringBuilder sb=new StringBuilder("<tem:Varyasyonlar xmlns:a=\""+vns+"\">");
              foreach(KeyValuePair<string,JObj> kv in prices.Skip(i).Take(100))
                sb.Append("<a:Varyasyon><a:ID>").Append(X(kv.Key)).Append("</a:ID><a:KdvDahil>true</a:KdvDahil><a:SatisFiyati>").Append(Money(kv.Value.Num("price"))).Append("</a:SatisFiyati></a:Varyasyon>");
              sb.Append("</tem:Varyasyonlar><tem:Ayar xmlns:a=\""+SoapTypeNs106("ticimax",TiciUrl(t,"UrunServis"),"VaryasyonAyar")+"\"><a:SatisFiyatiGuncelle>true</a:SatisFiyatiGuncelle></tem:Ayar>");
              XDocument r; TiciCall(t,"UrunServis","IUrunServis","SaveVaryasyon",sb.ToString(),out r); }
            // The summary is stored on the shop config t. A variant queued for both stock and
            // price counts twice here.
            t.Set("lastPush",U.O("at",U.NowIso(),"count",(long)(stock.Count+prices.Count)));
            return U.O("message","Ticimax: "+stock.Count.ToString()+" stok, "+prices.Count.ToString()+" fiyat güncellendi (değişmeyenler atlandı).");
        }
        // e-Adisyon (Nilvera e-Belge API) — satış Nilvera'ya gönderilir, yanıttaki UUID ve numara satışa kaydedilir.
        // İstenirse arka plan iş parçacığında gönderilir; sonuç yoklamada birleşir.
        object InvokeEAdisyon106(string op, JObj b, string uname)
        {
            // c holds the e-receipt settings that are read below: serie, okcSerial and
            // templateUuid.
            JObj c=MpConf("eadisyon");
            // test requests one page holding one bill. Reaching the return means both the HTTP
            // call and the JSON parse did not throw.
            if(op=="eadisyon/test"){ NvReady(); NvJson(NvHttp("GET",NvBase("ebill")+"/Bills?PageSize=1&Page=1",null)); return U.O("message","Nilvera e-Adisyon servisi çalışıyor"+(NvConf().Bool("test")?" (test ortamı).":".")); }
            if(op=="eadisyon/pending")
            {
                // The requested date is used only when it is exactly 10 characters long; otherwise
                // today is used. Sales are kept when AccDay matches that day and they are not
                // cancelled, and are sorted newest first by ordinal comparison of the date string.
                string day=b.Str("date").Length==10?b.Str("date"):AccToday(); JArr o=new JArr();
                foreach(JObj s in Arr("sales").Objs().Where(x=>AccDay(x.Str("date"))==day&&!x.Bool("cancelled")).OrderByDescending(x=>x.Str("date"),StringComparer.Ordinal))
                { JObj loc=s.Obj("restaurantLocation")??new JObj(); if(loc.Str("type").Length>0&&loc.Str("type")!="table")continue;
                  JObj ea=s.Obj("eadisyon");
                  // sent is true only when a uuid exists, no send is running and no error is
                  // stored. A failed background send keeps its uuid along with the error, so it
                  // shows as not sent.
                  o.Add(U.O("id",s.Str("id"),"receiptNo",s.Str("receiptNo"),"date",s.Str("date"),"total",s.Num("total"),
                    "table",(loc.Str("sectionName")+" / "+loc.Str("tableName")).Trim(' ','/'),"payment",s.Str("payment"),
                    "sent",ea!=null&&ea.Str("uuid").Length>0&&!ea.Bool("sending")&&ea.Str("error").Length==0,"sending",ea!=null&&ea.Bool("sending"),"number",ea!=null?ea.Str("number"):"",
                    "error",ea!=null?ea.Str("error"):"")); }
                return U.O("sales",o);
            }
            if(op!="eadisyon/send") throw new UserError("İşlem bulunamadı.");
            NvReady(); JObj sale=Arr("sales").Objs().FirstOrDefault(x=>x.Str("id")==b.Str("saleId")); if(sale==null)throw new UserError("Satış bulunamadı.");
            if(sale.Bool("cancelled"))throw new UserError("İptal edilmiş satışın e-Adisyonu gönderilmez.");
            JObj prev=sale.Obj("eadisyon");
            // A resend is blocked only when both uuid and number are recorded. An earlier failed
            // or pending attempt has a uuid but no number, and its uuid is reused below, so the
            // service sees the same document UUID again.
            if(prev!=null&&prev.Str("uuid").Length>0&&prev.Str("number").Length>0)throw new UserError("Bu adisyon daha önce gönderildi ("+prev.Str("number")+").");
            JObj ord=JArrExt.FindByIdCi(ROrders,sale.Str("restaurantOrderId"));
            JObj loc2=sale.Obj("restaurantLocation")??new JObj();
            string uuid=(prev!=null&&prev.Str("uuid").Length>0)?prev.Str("uuid"):Guid.NewGuid().ToString().ToUpperInvariant();
            // The series must be exactly three characters after trimming and upper-casing;
            // anything else becomes ADS.
            string ser=c.Str("serie").Trim().ToUpperInvariant(); if(ser.Length!=3)ser="ADS";
            DateTime issue; if(!DateTime.TryParse(sale.Str("date"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out issue))issue=DateTime.Now;
            // The validity period starts at the linked restaurant order's createdAt. Without a
            // parseable one, it starts one minute before the issue time.
            DateTime start; if(ord==null||!DateTime.TryParse(ord.Str("createdAt"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out start))start=issue.AddMinutes(-1);
            // By default the related document is a sales slip. If the sale's invoice has an edoc
            // uuid, that invoice is referenced instead. Otherwise the slip code is the first
            // non-empty serial from hugin, then inpos, then okcSerial. Any exception keeps the
            // default with an empty code.
            JObj related=U.O("Type","SATIS_FISI","Code","");
            try{ JObj idoc=sale.Str("invoiceId").Length>0?JArrExt.FindByIdCi(InitializeF26().ArrOrNew("invoices"),sale.Str("invoiceId")):null; JObj ed=idoc!=null?idoc.Obj("edoc"):null;
              if(ed!=null&&ed.Str("uuid").Length>0)related=U.O("Type",ed.Str("kind")=="efatura"?"EFATURA":"EARSIV_FATURA","Code",ed.Str("uuid"));
              else { JObj okc=State.Obj("okc39")??new JObj(); string serial=(okc.Obj("hugin")??new JObj()).Str("serialNo"); if(serial.Length==0)serial=(okc.Obj("inpos")??new JObj()).Str("serialNo"); if(serial.Length==0)serial=c.Str("okcSerial"); related=U.O("Type","SATIS_FISI","Code",serial); } }catch{}
            // carpan scales the line totals so they add up to the sale total. For example, items
            // of 60 and 40 on a sale of 90 give 0.9, which yields lines of 54 and 36. An item sum
            // of zero gives 1.
            JArr lines=new JArr(); double tsum=0; foreach(JObj it in(sale.Arr("items")??new JArr()).Objs())tsum+=it.Num("total");
            double carpan=tsum>0?sale.Num("total")/tsum:1;
            foreach(JObj it in(sale.Arr("items")??new JArr()).Objs())
            { double qty=Math.Max(0.001,it.Num("qty")); double kdv=Math.Round(it.Num("vat")); double tot=Math.Round(it.Num("total")*carpan,2); double matrah=Math.Round(tot/(1+kdv/100),2);
              lines.Add(U.O("Name",Clip98(it.Str("name"),250),"Quantity",qty,"UnitType",NvUnit(it.Str("unit")),"Price",Math.Round(matrah/qty,4),"KDVPercent",kdv,"KDVTotal",Math.Round(tot-matrah,2))); }
            if(lines.Count==0)throw new UserError("Adisyonda ürün yok.");
            // The issue time is both the IssueDate and the end of the validity period, and the
            // customer is always the anonymous final consumer.
            JObj bill=U.O("BillInfo",U.O("UUID",uuid,"BillSerieOrNumber",ser,"IssueDate",issue.ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture),
                "CurrencyCode","TRY","ExchangeRate",1L,"RelatedDocument",related,"ValidityPeriod",U.O("StartDate",start.ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture),"EndDate",issue.ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture))),
                "CompanyInfo",null,
                "CustomerInfo",U.O("TaxNumber",AnonTaxNo99,"Name","Nihai Tüketici","Country","Türkiye"),
                "SellerInfo",U.O("User",Clip98(sale.Str("cashierName").Length>0?sale.Str("cashierName"):uname,60),"TableNo",Clip98(loc2.Str("tableName"),30)),
                "BillLines",lines,
                "Notes",new JArr(new object[]{"BelvaTor fiş "+sale.Str("receiptNo")}));
            if(c.Str("templateUuid").Length>0)((JObj)bill["BillInfo"]).Set("TemplateUUID",c.Str("templateUuid"));
            // bg asks for a background send.
            bool async=b.Bool("bg");
            if(async&&TestMarketTransport!=null&&!TestOnlineAsync99) async=false; // testlerde eşzamanlı yol
            if(async)
            {
                // An earlier record still counts as in progress only while sending is set and its
                // at timestamp parses and is under two minutes old. In that case the existing
                // record is returned and no second thread starts. After two minutes a new thread
                // may start with the same uuid.
                DateTime sAt; bool still=prev!=null&&prev.Bool("sending")&&DateTime.TryParse(prev.Str("at"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out sAt)&&(DateTime.Now-sAt).TotalMinutes<2;
                if(still) return U.O("message","e-Adisyon gönderiliyor.","eadisyon",prev);
                // The sale is marked as sending before the thread starts, so the pending list
                // shows it as sending and repeat calls hit the check above.
                sale.Set("eadisyon",U.O("uuid",uuid,"number","","at",U.NowIso(),"sending",true,"error",""));
                // The URL, API key and serialized bill are captured now; the worker does not
                // rebuild the bill.
                EAdisyonStart106(sale.Str("id"),uuid,uname,NvBase("ebill")+"/Send/Model",NvConf().Str("apiKey"),Json.Write(U.O("Bill",bill)));
                return U.O("message","e-Adisyon gönderiliyor.","eadisyon",sale["eadisyon"],"pending",true);
            }
            // The inline path prefers the UUID from the response over the local one. Only
            // UserError or an exception type named NvError is caught: the failure is stored on the
            // sale with its uuid kept, the state is saved, and the error is rethrown as UserError.
            // Other exceptions leave the sale unchanged.
            try
            {
                JObj res=NvJson(NvHttp("POST",NvBase("ebill")+"/Send/Model",Json.Write(U.O("Bill",bill)))) as JObj ?? new JObj();
                sale.Set("eadisyon",U.O("uuid",G(res,"UUID","uuid").Length>0?G(res,"UUID","uuid"):uuid,"number",G(res,"BillNumber","billNumber"),"at",U.NowIso(),"userName",uname,"error",""));
                return U.O("message","e-Adisyon gönderildi"+(G(res,"BillNumber","billNumber").Length>0?": "+G(res,"BillNumber","billNumber"):"")+".","eadisyon",sale["eadisyon"]);
            }
            catch(Exception e) when(e is UserError || e.GetType().Name=="NvError"){ sale.Set("eadisyon",U.O("uuid",uuid,"number","","at",U.NowIso(),"error",e.Message)); Save(); throw new UserError(e.Message); }
        }
        // e-Adisyon arka plan gönderimi: iş parçacığı → kuyruk; EAdisyonDrain106 ile satışa işlenir.
        void EAdisyonStart106(string saleId, string uuid, string uname, string url, string apiKey, string body)
        {
            // The thread uses the invariant culture and is a background thread, so it does not
            // keep the process alive.
            new Thread(delegate(){ Thread.CurrentThread.CurrentCulture=CultureInfo.InvariantCulture;
                EaJob106 job=new EaJob106{ SaleId=saleId, Uuid=uuid, User=uname };
                // Any exception from the call or the parse is kept only as its message in
                // job.Error.
                try{ JObj res=(NvJson(MpHttp("nilvera","Nilvera","POST",url,new Dictionary<string,string>{{"Authorization","Bearer "+apiKey}},body,"application/json; charset=utf-8",45000)) as JObj) ?? new JObj();
                    job.RUuid=G(res,"UUID","uuid"); job.Number=G(res,"BillNumber","billNumber");
                }catch(Exception e){ job.Error=e.Message; }
                // The job is always enqueued, whether the send succeeded or failed.
                _eaDone106.Enqueue(job);
            }){IsBackground=true,Name="eadisyon"}.Start();
        }
        /// <summary>
        /// Applies finished background jobs to their sales. It returns true when at least one job
        /// matched a sale that still exists; jobs for sales that are gone are dropped.
        /// </summary>
        bool EAdisyonDrain106()
        { EaJob106 job; bool any=false;
          while(_eaDone106.TryDequeue(out job))
          { JObj s=Arr("sales").Objs().FirstOrDefault(x=>x.Str("id")==job.SaleId);
            if(s==null)continue;
            // On success the returned UUID is preferred and the UUID generated at send time is the
            // fallback. On failure the number is cleared and the uuid is kept, so the next send
            // reuses it, and the failure is logged with the receipt number.
            if(job.Error==null)s.Set("eadisyon",U.O("uuid",(job.RUuid??"").Length>0?job.RUuid:job.Uuid,"number",job.Number??"","at",U.NowIso(),"userName",job.User,"error",""));
            else { s.Set("eadisyon",U.O("uuid",job.Uuid,"number","","at",U.NowIso(),"error",job.Error)); Log("e-Adisyon gönderilemedi ("+s.Str("receiptNo")+"): "+job.Error); }
            any=true; }
          return any; }
    }
}
