/*
 * Handles the delivery-platform order flow and business configuration. HandleOnline99 accepts only
 * POST calls from a signed-in user under /api/online99/ and routes them to polling, reporting,
 * menu availability, accept/reject and store open/close. Order state lives in OnlineOrders99 and
 * Online99, and per-platform settings come from MpConf. Reports read per-day counters keyed as
 * date|platform, which accept, reject and status changes increment through OnlineStat99.
 * SaveConfiguration validates patched copies of Settings and Hardware and writes them to State
 * only after every check passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {

        /// <summary>
        /// from and to are yyyy-MM-dd strings compared ordinally, with both ends inclusive. This
        /// works because that format sorts the same way as the dates themselves.
        /// </summary>
        JObj OnlineReport99(string from,string to)
        {
            var stats=Online99.ObjOrNew("stats");
            // The first call backfills the counters from every stored order and then sets
            // statsSeeded, so later reports rely only on the counters added as orders change. Save
            // keeps the flag, so the backfill is not repeated and does not count orders twice. A
            // cancelled order counts as accepted only if it has an acceptedAt value.
            if(!Online99.Bool("statsSeeded")){foreach(var o in OnlineOrders99.Objs()){OnlineStat99(o,"received");if(U.In(o.Str("status"),"accepted","ready","onTheWay","delivered")||(o.Str("status")=="cancelled"&&o.Str("acceptedAt").Length>0))OnlineStat99(o,"accepted");if(o.Str("status")=="rejected")OnlineStat99(o,"rejected");if(o.Str("status")=="cancelled")OnlineStat99(o,"cancelled");if(o.Str("status")=="delivered")OnlineStat99(o,"delivered");}Online99.Set("statsSeeded",true);Save();}
            var rows=new JArr();var days=new JArr();
            foreach(var fk in OnlinePlatforms99)
            {
                // Counters restart for each platform, so every row covers exactly one platform.
                long received=0,accepted=0,rejected=0,cancelled=0,del=0;double turnover=0,cancelT=0;
                foreach(var kv in stats)
                {
                    // Keys look like YYYY-MM-DD|platform. A key without a '|' is skipped, and the
                    // part after the first '|' must equal the platform key exactly. Entries
                    // outside the range, or that are not objects, add nothing.
                    var sep=kv.Key.IndexOf('|');if(sep<0)continue;if(kv.Key.Substring(sep+1)!=fk)continue;var date=kv.Key.Substring(0,sep);if(string.CompareOrdinal(date,from)<0||string.CompareOrdinal(date,to)>0)continue;var s=kv.Value as JObj;if(s==null)continue;
                    // days gets one flat entry per matching date and platform, across all
                    // platforms, with no merging.
                    received+=U.I(s["received"]);accepted+=U.I(s["accepted"]);rejected+=U.I(s["rejected"]);cancelled+=U.I(s["cancelled"]);del+=U.I(s["delivered"]);turnover+=s.Num("total");cancelT+=s.Num("cancelledTotal");days.Add(U.O("date",date,"platform",fk,"accepted",U.I(s["accepted"]),"total",s.Num("total")));
                }
                // Net turnover is gross minus cancelled, and the fee is a percentage of net.
                // Example: total 1000 and cancelledTotal 100 give net 900; with commission 15 the
                // fee is 135 and the remaining net is 765.
                var net=Math.Round(turnover-cancelT,2);var rate=MpConf(fk).Num("commission");var fee=Math.Round(net*rate/100.0,2);
                // The row's "total" is the net figure, not the gross. The average is 0 when
                // nothing was accepted, which avoids dividing by zero.
                rows.Add(U.O("platform",fk,"label",OnlineLabels99[fk],"received",received,"accepted",accepted,"rejected",rejected,"cancelled",cancelled,"delivered",del,"total",net,"avg",accepted>0?Math.Round(net/accepted,2):0.0,"commission",rate,"fee",fee,"net",Math.Round(net-fee,2),"ready",OnlineReady99(fk)));
            }
            return U.O("ok",true,"rows",rows,"days",days,"from",from,"to",to);
        }

        JArr OnlineView99()
        {
            // Orders still in "new" are always listed whatever their age. Other orders appear only
            // if receivedAt parses and falls within the last 12 hours, so an unparseable time
            // hides them.
            var cut=DateTime.Now.AddHours(-12);var list=new JArr();
            // The deep copy lets itemIds be removed from the response without changing the stored
            // order.
            foreach(var o in OnlineOrders99.Objs()){DateTime d;if(o.Str("status")!="new"&&(!DateTime.TryParse(o.Str("receivedAt"),U.Inv,DateTimeStyles.None,out d)||d<=cut))continue;var c=o.DeepCopy();c.Remove("itemIds");list.Add(c);}return list;
        }

        JArr OnlineSummary99()
        {
            var list=new JArr();
            foreach(var k in OnlinePlatforms99)
            {
                var c=MpConf(k);
                // A platform counts as open until storeOpen has been set explicitly.
                list.Add(U.O("key",k,"label",OnlineLabels99[k],"ready",OnlineReady99(k),"lastPoll",c.Str("lastPoll"),"lastError",c.Str("lastError"),"open",c["storeOpen"]==null||c.Bool("storeOpen")));
            }
            return list;
        }

        /// <summary>
        /// Maps a restaurant status label to a platform action and sends it at most once per
        /// action, using the order's sent_ flag. It returns an empty string on success or when
        /// there is nothing to do. If the platform call fails, it returns a warning text instead of
        /// throwing. The method does not call Save itself.
        /// </summary>
        string OnlineRestStatus99(JObj ro,string status)
        {
            var link=ro.Obj("online99");if(link==null)return "";
            var ok=OnlineOrders99.Objs().FirstOrDefault(x=>x.Str("id")==link.Str("id"));if(ok==null)return "";
            // Any other status label maps to no action, and the method returns at once.
            var act=status=="Hazır"?"ready":status=="Yolda"?"onTheWay":status=="Teslim"?"delivered":status=="İptal"?"reject":"";
            if(act.Length==0||ok.Str("sent_"+act)=="1")return "";
            // An order already cancelled or rejected is not rejected again on the platform.
            if(act=="reject"&&U.In(ok.Str("status"),"cancelled","rejected"))return "";
            // The sent_ flag and the new status are written only after the platform call returns.
            // A failed call therefore leaves them unset, and the next status change tries again.
            // Delivered orders are counted here, not at acceptance.
            try{OnlinePlatformAction99(ok,act,(int)ok.Num("prepMin"),"item");if(act=="delivered")OnlineStat99(ok,"delivered");if(act=="reject")OnlineStat99(ok,"rejected");ok.Set("sent_"+act,"1").Set("status",act=="ready"?"ready":act=="onTheWay"?"onTheWay":act=="delivered"?"delivered":"rejected").Set("updatedAt",U.NowIso());return "";}
            catch(UserError e){ok.Set("error",e.Message);return (OnlineLabels99.ContainsKey(ok.Str("platform"))?OnlineLabels99[ok.Str("platform")]:"Platform")+" bildirilemedi: "+e.Message;}
        }

        bool HandleOnline99(Ctx c,string path,string method)
        {
            // Returning false for other paths lets other handlers try them. Every action needs a
            // session, and the user's display name is recorded on accept and reject.
            if(!path.StartsWith("/api/online99/",StringComparison.Ordinal))return false;if(method!="POST")throw new UserError("POST gerekli.");var u=SessionUser(c);if(u==null)throw new UserError("Oturum açın.");var uname=u.Str("displayName");var b=c.Obj();
            switch(path)
            {
                case "/api/online99/poll":c.SendJson(OnlinePoll99(b.Bool("force"),uname),200);return true;
                // A missing or badly shaped from or to falls back to the last 30 days through
                // today. The pattern checks only the shape, not whether the date exists.
                case "/api/online99/report":c.SendJson(OnlineReport99(U.Match(b.Str("from"),@"^\d{4}-\d{2}-\d{2}$")?b.Str("from"):DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd",U.Inv),U.Match(b.Str("to"),@"^\d{4}-\d{2}-\d{2}$")?b.Str("to"):DateTime.Today.ToString("yyyy-MM-dd",U.Inv)),200);return true;
                case "/api/online99/avail":c.SendJson(MenuAvailAll99(b.Str("productId"),b.Bool("available")),200);return true;
                case "/api/online99/offline":
                    var offList=new JArr();var seen=new HashSet<string>();
                    // Collects products mapped on any ready platform. The seen set lists a product
                    // mapped on several platforms once, and map entries whose product no longer
                    // exists are skipped.
                    foreach(var fk in OnlinePlatforms99)if(OnlineReady99(fk))foreach(var kv in MpConf(fk).ObjOrNew("productMap")){var pid=Json.ToStr(kv.Value);var pr=FindProduct(pid);if(pr!=null&&seen.Add(pid))offList.Add(U.O("id",pid,"name",pr.Str("name"),"category",pr.Str("category")));}
                    c.SendJson(U.O("ok",true,"offline",MpConf("menu99").ObjOrNew("offline"),"products",offList),200);return true;
                case "/api/online99/accept":case "/api/online99/reject":
                    var so=OnlineOrders99.Objs().FirstOrDefault(x=>x.Str("id")==b.Str("id"));if(so==null)throw new UserError("Sipariş bulunamadı.");
                    var warns=new List<string>();string msg;
                    // A prepMin below 5 or above 120, including a missing value read as 0, becomes
                    // 20.
                    if(path.EndsWith("/accept")){int pm=(int)b.Num("prepMin");if(pm<5||pm>120)pm=20;var tab=OnlineAccept99(so,pm,uname,warns);msg="Sipariş kabul edildi; adisyon "+tab+" mutfağa gönderildi.";}
                    else{if(so.Str("status")!="new")throw new UserError("Yalnız bekleyen sipariş reddedilir.");var reason=U.In(b.Str("reason"),"closed","busy","area","item")?b.Str("reason"):"item";OnlinePlatformAction99(so,"reject",20,reason);so.Set("status","rejected").Set("rejectedAt",U.NowIso()).Set("rejectReason",reason).Set("rejectedBy",uname);OnlineStat99(so,"rejected");msg="Sipariş reddedildi.";}
                    // The order change is saved before InvokePreparationSafe83 runs. Its warnings
                    // join the accept warnings, and the refreshed order view goes back to the
                    // client.
                    Save();warns.AddRange(InvokePreparationSafe83(false));c.SendJson(U.O("ok",true,"message",msg,"warnings",new JArr(warns.Cast<object>()),"orders",OnlineView99(),"restaurant",Restaurant),200);return true;
                case "/api/online99/store":
                    // The platform must be both listed and ready, or nothing is sent.
                    var plat=b.Str("platform");if(!OnlinePlatforms99.Contains(plat)||!OnlineReady99(plat))throw new UserError("Platform bağlı değil.");var pconf=MpConf(plat);var want=b.Bool("open");
                    // One platform needs a configured store id for its status endpoint. Another
                    // gets an open or close call, with a 45-minute time off when closing. Any
                    // other platform goes through the YsRelay availability relay.
                    if(plat=="tgo"){if(pconf.Str("storeId").Length==0)throw new UserError("Trendyol Go mağaza ID’sini ayarlardan girin.");TgoCall(pconf,"PUT","/store/meal/suppliers/{sid}/stores/"+Uri.EscapeDataString(pconf.Str("storeId"))+"/status",U.O("status",want?"OPEN":"CLOSED"));}
                    else if(plat=="getir")GetirCall(pconf,"PUT","/restaurants/status/"+(want?"open":"close"),want?null:U.O("timeOffAmount",45L));
                    else YsRelay("/api/ys/availability",U.O("open",want));
                    // storeOpen is recorded only after the platform call returned without
                    // throwing, so the summary matches what was sent.
                    pconf.Set("storeOpen",want);Save();c.SendJson(U.O("ok",true,"message",OnlineLabels99[plat]+(want?" siparişe açıldı.":" siparişe kapatıldı."),"platforms",OnlineSummary99()),200);return true;
                default:throw new UserError("İşlem bulunamadı.");
            }
        }

        /// <summary>
        /// op must be mk followed by one separator character and the action name, because the
        /// switch reads everything after mk plus one character.
        /// </summary>
        JObj InvokeOnline99(string mk,string op,JObj b,string uname)
        {
            JObj conf=MpConf(mk);
            switch(op.Substring(mk.Length+1))
            {
                case "test":
                    // Reads up to 50 stores and accepts either a "content" or a "stores" array; a
                    // missing list gives zero stores. The list is cached in conf.stores. storeId
                    // is filled in automatically only when it is empty and exactly one store came
                    // back.
                    if(mk=="tgo"){var r=TgoCall(conf,"GET","/store/meal/suppliers/{sid}/stores?page=0&size=50",null) as JObj;var sa=r==null?null:(r.Arr("content")??r.Arr("stores"));var arr=new JArr();if(sa==null)sa=new JArr();foreach(var s in sa.Objs())arr.Add(U.O("id",Json.ToStr(s["id"]),"name",s.Str("name"),"status",s.Str("workingStatus")));conf.Set("stores",arr);if(conf.Str("storeId").Length==0&&arr.Count==1)conf.Set("storeId",((JObj)arr[0]).Str("id"));return U.O("message","Trendyol Go bağlantısı çalışıyor. "+arr.Count+" restoran bulundu"+(arr.Count>0?": "+string.Join(", ",arr.Objs().Select(x=>x.Str("name")+" ("+x.Str("id")+")")):"")+".");}
                    // A token is obtained before the restaurant call, and the restaurant name is
                    // added to the message only when one comes back.
                    if(mk=="getir"){GetirToken(conf,true);var rr=GetirCall(conf,"GET","/restaurants",null) as JObj;return U.O("message","Getir Yemek bağlantısı çalışıyor."+(rr!=null&&rr.Str("name").Length>0?" Restoran: "+rr.Str("name"):""));}
                    // Any other platform key is tested through the relay's hello call, and its
                    // message is appended when present.
                    var ping=YsRelay("/api/ys/hello",new JObj()) as JObj;return U.O("message","Belrevex Lisans Merkezi aktarıcısına bağlanıldı. "+(ping!=null?ping.Str("message"):""));
                // Menu, map and price actions go to MenuOp99. A result that is not an object is
                // wrapped as a message string.
                case "menu":case "map":case "prices":var res=MenuOp99(mk,op.Substring(mk.Length+1),b);return res as JObj ?? U.O("message",Json.ToStr(res));
                // Forces a poll and reports the number of new orders, followed by any poll
                // warnings joined with spaces.
                case "orders":var p=OnlinePoll99(true,uname);var w=string.Join(" ",((JArr)p["warnings"]).Select(x=>Json.ToStr(x)));return U.O("message",p.Int("added")+" yeni sipariş."+(w.Length>0?" "+w:""));
                default:throw new UserError("İşlem bulunamadı.");
            }
        }

        /// <summary>
        /// Patches are applied to copies, so a failed check throws before State changes (the okc39
        /// flag removal is the one exception). Only keys listed in SettingKeys or HardwareKeys are
        /// taken.
        /// </summary>
        public JObj SaveConfiguration(JObj settingsPatch,JObj hardwarePatch)
        {
            var settings=Settings.ShallowCopy();var hardware=Hardware.ShallowCopy();
            // A null patch, or a null value in it, leaves the current setting in place, so a patch
            // cannot clear a key.
            foreach(var key in SettingKeys) if(settingsPatch!=null&&settingsPatch[key]!=null) settings.Set(key,settingsPatch[key]);
            foreach(var key in HardwareKeys) if(hardwarePatch!=null&&hardwarePatch[key]!=null) hardware.Set(key,hardwarePatch[key]);
            if(string.IsNullOrWhiteSpace(settings.Str("businessName")))throw new UserError("İşletme / fiş başlığı boş olamaz.");
            if(settings.Has("receiptMode")&&!U.In(settings.Str("receiptMode"),"ask","always","never")) throw new UserError("Fiş yazdırma seçimi geçersiz.");
            // An empty default VAT is allowed and means unset. Any other value must be between 0
            // and 100.
            if(settings.Has("productDefaultVat")&&settings.Str("productDefaultVat")!=""&&(settings.Num("productDefaultVat")<0||settings.Num("productDefaultVat")>100)) throw new UserError("Varsayılan KDV 0–100 arasında olmalıdır.");
            if(settings.Has("productAutoBarcode")&&!U.In(settings.Str("productAutoBarcode"),"none","ean8")) throw new UserError("Otomatik barkod seçimi geçersiz.");
            if(settings.Has("productCostMethod")&&!U.In(settings.Str("productCostMethod"),"last","average")) throw new UserError("Alış fiyatı hesaplama seçimi geçersiz.");
            foreach(var k in new[]{"productDefaultCategory","productDefaultUnit"})if(settings.Has(k)&&settings.Str(k).Length>80)throw new UserError("Varsayılan kategori / birim çok uzun.");
            if(settings.Has("ownerName")&&settings.Str("ownerName").Length>80)throw new UserError("Yetkili adı çok uzun.");
            if(settings.Has("alcoholLock")&&!U.In(settings.Str("alcoholLock"),"off","block","approve"))throw new UserError("Alkol satış kuralı geçersiz.");
            // Times use 24-hour HH:MM, so 22:00 passes and 24:00 or 9:00 fails.
            foreach(var k in new[]{"alcoholFrom","alcoholTo"})if(settings.Has(k)&&!U.Match(settings.Str(k),@"^([01][0-9]|2[0-3]):[0-5][0-9]$"))throw new UserError("Alkol satış saati SS:DD biçiminde olmalı (ör. 22:00).");
            if(settings.Has("bagProductId")&&settings.Str("bagProductId").Length>80)throw new UserError("Poşet ürünü geçersiz.");
            if(settings.Has("screenGroups")){
                var g=settings["screenGroups"] as JArr;if(g==null)throw new UserError("Ana ekran grupları geçersiz.");
                if(g.Count>50)throw new UserError("En fazla 50 kategori olabilir.");
                if(g.Count==0)throw new UserError("En az bir kategori olmalı.");
                // Each group name must be 1–40 characters, not blank, and free of control
                // characters.
                foreach(var ov in g){var n=Json.ToStr(ov);if(n.Trim().Length==0||n.Length>40||U.Match(n,"[\\x00-\\x1f]"))throw new UserError("Ana ekran grubu adı geçersiz: "+n);}
            }
            if(settings.Has("categoryColors")){
                var cc=settings["categoryColors"] as JObj;if(cc==null)throw new UserError("Kategori renkleri geçersiz.");
                if(cc.Keys.Count>500)throw new UserError("Kategori renkleri çok fazla.");
                // Keys are copied to a list before the loop. An empty colour is allowed; otherwise
                // it must be #RRGGBB.
                foreach(var name in new List<string>(cc.Keys)){var color=cc.Str(name);if(name.Length>80||(color.Length!=0&&!U.Match(color,@"^#[0-9a-fA-F]{6}$")))throw new UserError("Kategori rengi geçersiz: "+name);}
            }
            if(settings.Has("customReports")){
                var list=settings["customReports"] as JArr;if(list==null)throw new UserError("Özel rapor listesi geçersiz.");
                if(list.Count>50)throw new UserError("En fazla 50 özel rapor kaydedilebilir.");
                // Besides the 50-item limit, the whole serialized list is capped at 60000
                // characters.
                if(Json.Write(list).Length>60000)throw new UserError("Özel rapor tanımları çok uzun.");
                foreach(var item in list){var r=item as JObj;if(r==null||r.Str("name").Trim().Length==0||r.Str("name").Length>80)throw new UserError("Özel rapor adı 1–80 karakter olmalıdır.");}
            }
            if(settings.Has("voiceCommands")&&!U.In(settings.Str("voiceCommands"),"on","off"))throw new UserError("Sesli komut seçeneği geçersiz.");
            foreach(var k in new[]{"storeSizeSets","storeColors"})if(settings.Has(k)&&settings.Str(k).Length>4000)throw new UserError("Beden / renk listesi çok uzun.");
            if(settings.Has("paperWidth")&&!U.In(settings.Str("paperWidth"),"58","80")) throw new UserError("Fiş kâğıdı 58 veya 80 mm olmalıdır.");
            if(settings.Has("shortcutColumns")){ if(U.I(settings["shortcutColumns"])<2||U.I(settings["shortcutColumns"])>6) throw new UserError("Hızlı ürün sütunu 2 ile 6 arasında olmalıdır."); }
            // The following helpers apply further checks, and any exception they throw stops the
            // save the same way.
            AssertReceiptSettings(settings);
            K14CheckSettings(settings);
            K17CheckSettings(settings);
            K18CheckSettings(settings);
            // An empty or zero printable width means not set. Any other value must be 30–80 mm.
            if(settings.Has("receiptPrintableMm") && settings.Str("receiptPrintableMm")!="" && U.D(settings["receiptPrintableMm"])!=0) { if(U.D(settings["receiptPrintableMm"])<30||U.D(settings["receiptPrintableMm"])>80) throw new UserError("Baskı genişliği 30–80 mm olmalıdır."); }

            if(settings.Has("unknownBarcodeMode")&&!U.In(settings.Str("unknownBarcodeMode"),"ask","open","warn")) throw new UserError("Kayıtsız barkod seçeneği geçersiz.");
            if(settings.Has("negativeStockMode")&&!U.In(settings.Str("negativeStockMode"),"allow","warn","block")) throw new UserError("Stoksuz satış seçeneği geçersiz.");
            if(settings.Has("creditLimitMode")&&!U.In(settings.Str("creditLimitMode"),"warn","block")) throw new UserError("Veresiye limiti seçeneği geçersiz.");
            if(settings.Has("scanSound")&&!U.In(settings.Str("scanSound"),"off","error","all")) throw new UserError("Okutma sesi seçeneği geçersiz.");
            if(settings.Has("cashierMaxDiscount")){ if(U.Bad(U.D(settings["cashierMaxDiscount"]))||U.D(settings["cashierMaxDiscount"])<0||U.D(settings["cashierMaxDiscount"])>100) throw new UserError("Kasiyer iskonto sınırı 0–100 arasında olmalıdır."); }
            if(settings.Has("lockMinutes")){ if(U.I(settings["lockMinutes"])<0||U.I(settings["lockMinutes"])>240) throw new UserError("Ekran kilidi süresi 0–240 dakika olmalıdır."); }
            if(settings.Has("productMargin")){ if(U.Bad(U.D(settings["productMargin"]))||U.D(settings["productMargin"])<0||U.D(settings["productMargin"])>1000) throw new UserError("Kâr oranı 0–1000 arasında olmalıdır."); }
            // Connection checks run only when the scale is enabled. The field checks below apply
            // whether it is enabled or not.
            if(hardware.Bool("scaleEnabled")){
                if(!U.In(hardware.Str("scaleConnection"),"Serial","TCP")) throw new UserError("Terazi bağlantı türü geçersiz.");
                if(!U.In(hardware.Str("scaleUnit"),"Kg","Gram")) throw new UserError("Terazi birimi Kg veya Gram olmalıdır.");
                if(hardware.Str("scaleConnection")=="Serial"){
                    // Accepts names such as COM3 or com12, but rejects COM0 and leading zeros.
                    if(!System.Text.RegularExpressions.Regex.IsMatch(hardware.Str("scalePort"),@"^COM[1-9][0-9]*$",System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new UserError("Terazi COM portunu COM3 gibi yazın.");
                    if(Array.IndexOf(new[]{1200,2400,4800,9600,19200,38400,57600,115200},U.I(hardware["scaleBaud"]))<0) throw new UserError("Terazi baud hızı geçersiz.");
                } else {LocalDeviceAddress63(hardware.Str("scaleHost")); if(string.IsNullOrWhiteSpace(hardware.Str("scaleHost"))||U.I(hardware["scaleTcpPort"])<1||U.I(hardware["scaleTcpPort"])>65535) throw new UserError("Terazi IP adresini ve 1–65535 arasındaki TCP portunu kontrol edin.");}
            }
            // The pattern is compiled against a sample string with a 100 ms timeout. Any
            // exception, including a syntax error, becomes a user error.
            if(hardware.Has("scalePattern")&&hardware.Str("scalePattern").Length>0){if(hardware.Str("scalePattern").Length>256)throw new UserError("Yanıt deseni en çok 256 karakter olabilir.");try{System.Text.RegularExpressions.Regex.Match("test",hardware.Str("scalePattern"),System.Text.RegularExpressions.RegexOptions.None,TimeSpan.FromMilliseconds(100));}catch{throw new UserError("Terazi yanıt deseni geçersiz.");}}
            if(hardware.Has("scaleCommand")&&hardware.Str("scaleCommand").Length>100)throw new UserError("Terazi komutu çok uzun.");
            if(hardware.Has("scaleStableMs")){if(U.I(hardware["scaleStableMs"])<100||U.I(hardware["scaleStableMs"])>2000)throw new UserError("Terazi bekleme süresi 100–2000 ms olmalıdır.");}
            if(hardware.Has("scaleTimeoutMs")){if(U.I(hardware["scaleTimeoutMs"])<1000||U.I(hardware["scaleTimeoutMs"])>10000)throw new UserError("Terazi okuma süresi 1000–10000 ms olmalıdır.");}
            if(hardware.Has("scaleBrand") && hardware.Str("scaleBrand").Length>80) throw new UserError("Terazi marka adı çok uzun.");
            if(hardware.Has("scaleCatalogId") && hardware.Str("scaleCatalogId").Length>0 && !U.Match(hardware.Str("scaleCatalogId"),@"^[a-z0-9-]{1,100}$")) throw new UserError("Terazi model seçimi geçersiz.");
            if(hardware.Has("scaleTransport") && !U.In(hardware.Str("scaleTransport"),"","rs232","usb","lan","wireless","wifi","custom-tcp")) throw new UserError("Terazi bağlantı seçimi geçersiz.");
            if(hardware.Has("scaleProfile") && !U.In(hardware.Str("scaleProfile"),"custom","continuous","cas-er-jr-continuous")) throw new UserError("Terazi okuma şekli geçersiz.");
            if(hardware.Has("scaleParity") && !U.In(hardware.Str("scaleParity"),"None","Even","Odd")) throw new UserError("Parite geçersiz.");
            if(hardware.Has("scaleDataBits") && U.I(hardware["scaleDataBits"])!=7 && U.I(hardware["scaleDataBits"])!=8) throw new UserError("Veri biti 7 veya 8 olmalıdır.");
            if(hardware.Has("scaleStopBits") && !U.In(hardware.Str("scaleStopBits"),"One","Two")) throw new UserError("Dur biti geçersiz.");
            if(hardware.Bool("weightedBarcodeEnabled")){
                var div=hardware.Num("weightedBarcodeDivisor");
                // The prefix field takes one to five two-digit prefixes, comma separated with
                // optional spaces, such as "27, 28". PLU length must be 3–6, and the divisor must
                // be 1, 10, 100, 1000 or 10000.
                if(!U.Match(hardware.Str("weightedBarcodePrefix"),@"^\d{2}( ?, ?\d{2}){0,4}$") || U.I(hardware["weightedBarcodePluLength"])<3 || U.I(hardware["weightedBarcodePluLength"])>6 || (div!=1&&div!=10&&div!=100&&div!=1000&&div!=10000)) throw new UserError("Tartı barkodu düzenini kontrol edin.");
            }
            if(hardware.Bool("fiscalEnabled"))
            {
                // Enabling the device removes userOff directly in State. This happens before the
                // remaining checks, so the flag stays removed even if a later check throws.
                var o=State.Obj("okc39");if(o!=null&&o.Bool("userOff"))o.Remove("userOff");
                // Only the HTTP connection is accepted. Any other value stops the save.
                if(hardware.Str("fiscalConnection")!="HTTP")throw new UserError("Seri yazarkasa POS için cihaz protokolü henüz tanımlı değil. HTTP bağlantısını kullanın veya bu bağlantıyı pasif yapın.");
                LocalFiscalUri63(hardware);
                // The endpoint must begin with "/", and the port must be 1–65535.
                if(string.IsNullOrWhiteSpace(hardware.Str("fiscalHost"))||U.I(hardware["fiscalPort"])<1||U.I(hardware["fiscalPort"])>65535||!hardware.Str("fiscalEndpoint").StartsWith("/")) throw new UserError("POS IP adresini, portunu ve / ile başlayan satış yolunu kontrol edin.");
            }
            // Both objects are replaced together. This method does not call Save.
            State.Set("settings",settings);State.Set("hardware",hardware);return U.O("ok",true,"settings",settings,"hardware",hardware);
        }

        public JObj TestFiscalConnection()
        {
            // Both checks read the stored Hardware, so values that have not been saved yet are not
            // tested.
            var h=Hardware;if(!h.Bool("fiscalEnabled"))throw new UserError("Yazarkasa POS bağlantısı etkin değil.");if(h.Str("fiscalConnection")!="HTTP")throw new UserError("Bu cihazın seri POS protokolü henüz tanımlı değil.");
            // Only opens the TCP connection and disposes it at once. This proves the port can be
            // reached, not that the device protocol works.
            using(ConnectDeviceTcp(h.Str("fiscalHost"),U.I(h["fiscalPort"]))){}
            return U.O("ok",true,"message","POS ağ portuna ulaşıldı. Bu test satış protokolünü veya ödeme onayını doğrulamaz.");
        }

        public void InitializeOperationsState()
        {
            // Missing arrays are created and existing ones are never replaced. Calling it again
            // changes nothing once they exist.
            foreach(var key in new[]{"inventoryCounts","supplierLedger","cashEntries","orders","auditLog","recipes","invoiceImports","invoiceMappings"}) if(State[key]==null) State.Set(key,new JArr());
        }

        public static double OperationNumber(object value,double min,double max,string label)
        {
            // A null or blank value fails before parsing and gets its own message.
            if(value==null||string.IsNullOrWhiteSpace(Json.ToStr(value))) throw new UserError(label+" boş bırakılamaz.");
            // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" passes and
            // "1,5" fails. The bounds are inclusive. With min 0 and max 100, "100" passes and
            // "150" throws.
            double n;if(!double.TryParse(Json.ToStr(value),System.Globalization.NumberStyles.Float,U.Inv,out n)||U.Bad(n)||n<min||n>max) throw new UserError(label+" geçersiz veya sınır dışında.");return n;
        }

        public void AddOperationAudit(string type,string userName,object details)
        {
            // Each entry gets a new id and timestamp, and a null userName is stored as an empty
            // string. The entry is not saved here.
            Arr("auditLog").Add(U.O("id",U.NewId(),"date",U.NowIso(),"type",type,"userName",userName??"","details",details));
        }

        public void BackupBeforeOperation(string name)
        {
            // The file name adds a timestamp down to milliseconds after name, for example
            // name_yyyyMMdd_HHmmss_fff.json. Backups taken in quick succession therefore get
            // different files in BkBefore.
            WriteFullJson(Path.Combine(BkBefore,name+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff",U.Inv)+".json"),false);
        }

    }
}
