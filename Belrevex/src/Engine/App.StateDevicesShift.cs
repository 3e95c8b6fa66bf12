/*
 * Keeps the application state tree (JObj/JArr nodes) in a usable shape and runs device, licence,
 * stock and cash-shift operations against it. MigrateState adds missing collections, settings,
 * hardware defaults and a seed admin user, and its true result tells the caller the state changed.
 * The price log compares node stamps with a saved clock, so only products touched since the last
 * call are examined. Scale TCP reads and fiscal posts resolve their address through
 * LocalDeviceAddress63, which admits only loopback, private or link-local IPs. File housekeeping
 * moves system files into a Sistem folder, flattens backup subfolders and clears Hidden
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Hardware settings used when the state holds no hardware object: scale and fiscal device
        /// off, drawer on, scale on COM3 at 9600 baud or TCP port 5000. Numbers are stored as long
        /// values.
        /// </summary>
        private static Belrevex.Core.JObj DefaultHardware()=>U.O(new object[]{"scaleEnabled",false,"scaleConnection","Serial","scaleHost","127.0.0.1","scalePort","COM3","scaleTcpPort",5000L,"scaleBaud",9600L,"scaleUnit","Kg","scaleStableMs",500L,"fiscalEnabled",false,"fiscalConnection","HTTP","fiscalHost","127.0.0.1","fiscalPort",8080L,"fiscalEndpoint","/api/sale","drawerEnabled",true,"drawerPulse",120L,"poleEnabled",false,"poleProtocol","led8","polePort","auto","poleBaud",2400L});

        /// <summary>
        /// Every step is guarded by a presence or type test, so a second run on already migrated
        /// state sets nothing and returns false.
        /// </summary>
        private bool MigrateState()
        {
            Belrevex.Core.JObj S=State;bool changed=false;
            foreach(string k in new string[]{"products","customers","sales","heldSales"})if(!(S[k] is Belrevex.Core.JArr)){S.Set(k,new Belrevex.Core.JArr());changed=true;}
            // Rebuilds the receipt counter as the highest numeric receiptNo plus one. For receipts
            // "12", "x" and "40" the result is 41; with no numeric receipt it is 1.
            if(!S.Has("sequence")||U.L(S["sequence"])<1L){long max=0;foreach(Belrevex.Core.JObj s in S.Arr("sales").Objs()){long n;if(long.TryParse(s.Str("receiptNo"),System.Globalization.NumberStyles.Integer,U.Inv,out n)&&n>max)max=n;}S.Set("sequence",max+1L);changed=true;}
            Belrevex.Core.JObj st=S.ObjOrNew("settings");
            // The first time marketLayoutVersion is missing, shortcutColumns is set to 3 even if a
            // value was already stored.
            if(!st.Has("marketLayoutVersion")){st.Set("shortcutColumns",3L).Set("marketLayoutVersion",1L);changed=true;}
            // A hardware object that already exists is kept as it is, and only scaleTcpPort is
            // backfilled into it. The full defaults are used only when the value is absent or not
            // an object.
            if(!(S["hardware"] is Belrevex.Core.JObj)){S.Set("hardware",DefaultHardware());changed=true;}if(!S.Obj("hardware").Has("scaleTcpPort")){S.Obj("hardware").Set("scaleTcpPort",5000L);changed=true;}
            if(!st.Has("appLogo")){st.Set("appLogo","");changed=true;}
            // Any state below brandingVersion 2 gets appLogo cleared once, even when a logo was
            // set. After that the version stays at 2 and the logo is left alone.
            if(!st.Has("brandingVersion")||U.L(st["brandingVersion"])<2){st.Set("appLogo","").Set("brandingVersion",2L);changed=true;}
            // These keys are tested only for presence, while the four above are also replaced when
            // they hold a non-array value.
            foreach(string k in new string[]{"stockMovements","users","suppliers","purchaseReceipts","cashShifts"})if(!S.Has(k)){S.Set(k,new Belrevex.Core.JArr());changed=true;}
            // Seeds a single active admin user with AdminDefaultHash when users is missing or
            // empty, so the app is never left without a login.
            if(S.Arr("users")==null||S.Arr("users").Count==0){S.Set("users",new Belrevex.Core.JArr(new object[]{U.O(new object[]{"id",U.NewId(),"username","admin","displayName","Yönetici","role","Yönetici","passwordHash",AdminDefaultHash,"active",true})}));changed=true;}
            if(!S.Has("activeShiftId")){S.Set("activeShiftId","");changed=true;}
            // Backfills each product's second and third sale prices as 0 and marks it as not
            // weighed.
            foreach(Belrevex.Core.JObj p in S.Arr("products").Objs()){if(!p.Has("salePrice2")){p.Set("salePrice2",0d);changed=true;}if(!p.Has("isWeighed")){p.Set("isWeighed",false);changed=true;}if(!p.Has("salePrice3")){p.Set("salePrice3",0d);changed=true;}}
            return changed;
        }

        // ===================== 19.0.27 — HIZLI FİYAT GÖR FİYAT GÜNLÜĞÜ =====================
        // Bu yol her ürüne bir yazı anahtarı (stamp) veren "saat"e dayanır: en son ne zaman düştüyse o ağacın etiketi de o sayıyı alır.

        public void UpdateF31PriceLog(){
            // The first call only records every product's sale price, rounded to 2 places, and
            // writes no log entries. Later calls return at once unless the products array stamp
            // has moved past _f31Clock.
            Belrevex.Core.JArr products=State.Arr("products");if(products==null)return;
            bool first=_f31Prices==null;if(first)_f31Prices=new Dictionary<string,double>(StringComparer.Ordinal);
            if(!first&&products.Stamp<=_f31Clock)return;
            // The clock is read before the scan, so edits stamped during the scan are picked up by
            // the next call.
            long since=first?0L:_f31Clock;_f31Clock=JNode.Clock;
            List<object> entries=new List<object>();
            foreach(Belrevex.Core.JObj p in products.Objs()){
                // Only products stamped after the previous clock are compared. A product missing
                // from the dictionary is recorded silently without a log entry.
                if(!first&&p.Stamp<=since)continue;
                string pid=p.Str("id");if(pid.Length==0)continue;
                double price=U.Round(p.Num("salePrice"),2);double old;
                // The threshold ignores rounding noise. An old price of 10.00 against a new 10.004
                // rounds to 10.00 and logs nothing, while 10.01 differs by 0.01 and is logged.
                if(!first&&_f31Prices.TryGetValue(pid,out old)&&Math.Abs(old-price)>=0.005)
                    entries.Add(U.O(new object[]{"id",U.NewId(),"date",U.NowIso(),"productId",pid,"name",p.Str("name"),"barcode",p.Str("barcode"),"oldPrice",old,"newPrice",price,"userName",F31User}));
                _f31Prices[pid]=price;
            }
            if(entries.Count==0)return;
            Belrevex.Core.JArr log=State.ObjOrNew("f31").ArrOrNew("priceLog");
            foreach(object e in entries)log.Add(e);
            // Keeps only the newest 5000 entries. With 5003 entries, the first 3 are dropped.
            if(log.Count>5000){List<object> all=log.ToList();log.ReplaceAll(all.GetRange(all.Count-5000,5000));}
        }

        public void InitializeV24()
        {
            InitializeRestaurant();
            // The text repair runs once per state, and textRepairVersion 24 marks it as done.
            if(U.L(Settings["textRepairVersion"])<24L){RepairStoredDisplayFields(State);Settings.Set("textRepairVersion",24L);}
        }
        public static string RepairDisplayText(string text)
        {
            string s=text??"";
            // Each RepairPairs row lists character codes in which all but the last form the
            // sequence to find, and the last code is its one-character replacement. Three passes
            // catch matches that earlier replacements create. Null input yields "".
            for(int pass=0;pass<3;pass++)foreach(int[] pair in RepairPairs){StringBuilder bad=new StringBuilder();for(int i=0;i<pair.Length-1;i++)bad.Append((char)pair[i]);s=s.Replace(bad.ToString(),((char)pair[pair.Length-1]).ToString());}
            return s;
        }
        private static void RepairStoredDisplayFields(object node)
        {
            Belrevex.Core.JObj o=node as Belrevex.Core.JObj;
            // In objects, string values are repaired only under keys listed in RepairKeys, and
            // other values are searched recursively. Keys are copied to a list first because
            // values are set during the loop.
            if(o!=null){foreach(string key in new List<string>(o.Keys)){object v=o[key];if(v is string){if(Array.IndexOf(RepairKeys,key)>=0){string f=RepairDisplayText((string)v);if(f!=(string)v)o.Set(key,f);}}else RepairStoredDisplayFields(v);}return;}
            Belrevex.Core.JArr a=node as Belrevex.Core.JArr;
            // In arrays, every string element is repaired whatever key holds the array.
            if(a!=null)for(int i=0;i<a.Count;i++){object v=a[i];if(v is string){string f=RepairDisplayText((string)v);if(f!=(string)v)a[i]=f;}else RepairStoredDisplayFields(v);}
        }

        /// <summary>
        /// Call this after changing stock, because stockAfter copies the product's current stock.
        /// An unknown product yields an empty name and a stockAfter of 0.
        /// </summary>
        public void AddStockMovement(string productId,double quantity,string type,string reason="",object reference=null)
        {
            Belrevex.Core.JObj p=FindProduct(productId);
            Belrevex.Core.JObj move=U.O(new object[]{"id",U.NewId(),"date",U.NowIso(),"productId",productId,"productName",p!=null?p.Str("name"):"","quantity",U.Round(quantity,3),"type",type,"reason",reason??"","reference",reference??"","stockAfter",p!=null?U.Round(p.Num("stock"),3):0d});
            Arr("stockMovements").Add(move);
        }

        /// <summary>
        /// Uses the 64-bit registry view on 64-bit Windows to read MachineGuid, and registry errors
        /// are swallowed. The fallback is the computer name and user name joined by "|". The value
        /// is hashed with a fixed prefix and cut to 16 hex characters.
        /// </summary>
        public static string MachineCode()
        {
            string raw=null;
            try{using(Microsoft.Win32.RegistryKey baseKey=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem?Microsoft.Win32.RegistryView.Registry64:Microsoft.Win32.RegistryView.Default))using(Microsoft.Win32.RegistryKey key=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))if(key!=null)raw=key.GetValue("MachineGuid") as string;}catch{}
            if(String.IsNullOrEmpty(raw))raw=Environment.GetEnvironmentVariable("COMPUTERNAME")+"|"+Environment.GetEnvironmentVariable("USERNAME");
            return U.Sha256HexUpper("BELVATOR-V9|"+raw).Substring(0,16);
        }

        public static string AutoLicenseCode(string machine)
        {
            // The machine code is trimmed and upper-cased first, so "abc " and "ABC" give the same
            // 48-character code after the prefix.
            return "KPOS10-"+U.Sha256HexUpper("BELVATOR-AUTO-LIC-1|"+(machine??"").Trim().ToUpperInvariant()).Substring(0,48);
        }

        object NewLicenseClient(string code)
        {
            return new BelrevexLicense65(AppDir,DataDir,MachineCode(),code,AppBuild);
        }

        public Belrevex.Core.JObj LicenseStatus()
        {
            // A non-null RequestLicenseStatus short-circuits the client entirely. Otherwise one
            // client is cached per normalized stored code and rebuilt when that code changes. Its
            // GetStatus method is called by reflection and returns JSON text.
            if(RequestLicenseStatus!=null)return RequestLicenseStatus;
            string code=State.ObjOrNew("license").Str("code").Trim().ToUpperInvariant();
            if(_licClient==null||!U.CEq(_licCode,code)){_licClient=NewLicenseClient(code);_licCode=code;}
            return Json.ParseObj((string)_licClient.GetType().GetMethod("GetStatus").Invoke(_licClient,null));
        }
        public void LicenseRefresh(){if(_licClient!=null)_licClient.GetType().GetMethod("Refresh").Invoke(_licClient,null);}

        /// <summary>
        /// Reuses the cached client only when its code matches. A client built for another code
        /// replaces the cache only if the online check reports valid, so a failed check leaves the
        /// current licence state in place.
        /// </summary>
        public Belrevex.Core.JObj OnlineLicenseStatus(string code)
        {
            string c=(code??"").Trim().ToUpperInvariant();
            object client=_licClient!=null&&U.CEq(_licCode,c)?_licClient:NewLicenseClient(code);
            Belrevex.Core.JObj res=Json.ParseObj((string)client.GetType().GetMethod("CheckOnline").Invoke(client,null));
            if(res.Bool("valid")){_licClient=client;_licCode=c;}
            return res;
        }

        // 55.98.1 — paralı modüllerin (patron paneli + garson) asıl koruması. Temel satış akışına müdahale etmez.
        public void AssertApplicationLicense49(string module)
        {
            // A module passes only when the overall licence is valid and its own entry is valid
            // with expiresAt, in epoch milliseconds, later than now. An expiry equal to now fails.
            Belrevex.Core.JObj ls=LicenseStatus();if(!ls.Bool("valid"))throw new UserError(ls.Str("message"));
            Belrevex.Core.JObj m=ls.Obj("modules");Belrevex.Core.JObj one=m!=null?m.Obj(module):null;
            long now=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;
            if(one==null||!one.Bool("valid")||one.Int("expiresAt")<=now)
            {
                // Module names other than the three listed are all labelled Garson in the message.
                string label=module=="patron"?"Patron":module=="callerid"?"BelvaTor Caller ID":module=="fiyatgor"?"Fiyat Gör":"Garson";
                string why=one!=null&&one.Str("message").Length>0?one.Str("message"):"Belrevex Bilişim lisans panelinden yıllık onay bekleniyor.";
                throw new UserError(label+" lisansı: "+why);
            }
        }

        // ===================== 17 — DONANIM (terazi, yazıcı, kasa) =====================
        public Belrevex.Core.JObj HardwareStatus()
        {
            Belrevex.Core.JObj h=Hardware;
            // Builds a status snapshot of the scale, fiscal device, drawer and printer list. Ports
            // and baud rates are read as integers and stored as long values.
            return U.O(new object[]{"scale",U.O(new object[]{"enabled",h.Bool("scaleEnabled"),"connection",h.Str("scaleConnection"),"port",h.Str("scalePort"),"baud",(long)U.I(h["scaleBaud"])}),"fiscal",U.O(new object[]{"enabled",h.Bool("fiscalEnabled"),"connection",h.Str("fiscalConnection"),"host",h.Str("fiscalHost"),"port",(long)U.I(h["fiscalPort"]),"endpoint",h.Str("fiscalEndpoint")}),"drawer",U.O(new object[]{"enabled",h.Bool("drawerEnabled")}),"printers",GetPrinters()});
        }

        public Belrevex.Core.JObj ReadScale()
        {
            Belrevex.Core.JObj h=Hardware;
            if(!h.Bool("scaleEnabled"))throw new UserError("Terazi bağlantısı etkin değil.");
            // Serial scales go through the external reader. Every other connection value is
            // treated as TCP.
            if(h.Str("scaleConnection")=="Serial")return ReadScaleSerial();
            int port=h["scaleTcpPort"]!=null?U.I(h["scaleTcpPort"]):5000;
            using(System.Net.Sockets.TcpClient client=ConnectDeviceTcp(h.Str("scaleHost"),port))
            {
                System.Net.Sockets.NetworkStream s=client.GetStream();s.ReadTimeout=2000;s.WriteTimeout=2000;
                // The command defaults to READ followed by CRLF. If GetScaleCommand returns an
                // empty string, nothing is sent and the scale is expected to push data unprompted.
                string cmd=GetScaleCommand("READ\r\n");if(cmd.Length>0){byte[] bytes=System.Text.Encoding.ASCII.GetBytes(cmd);s.Write(bytes,0,bytes.Length);}
                // A single Read returns whatever bytes have arrived, up to 1024, so a reply split
                // across packets is parsed from its first part only.
                byte[] buf=new byte[1024];int n=s.Read(buf,0,buf.Length);
                return ConvertScaleResponse(System.Text.Encoding.ASCII.GetString(buf,0,n),"TCP");
            }
        }

        // 22.18.25 - Gerçek terazi
        private Belrevex.Core.JObj ReadScaleSerial()
        {
            Belrevex.Core.JObj h=Hardware;
            // Loads the scale reader from native/BelvaTor.Scale.dll next to the app. A missing
            // type throws because throwOnError is true.
            Type reader=System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(AppDir,"native","BelvaTor.Scale.dll")).GetType("BelvaTor.Hardware.ScaleReader",true);
            string parity=h.Str("scaleParity").Length>0?h.Str("scaleParity"):"None";
            // When these settings are not usable, the defaults are 8 data bits, parity None, one
            // stop bit, a 3000 ms timeout and a 500 ms stable time.
            int dataBits=U.B(h["scaleDataBits"])?U.I(h["scaleDataBits"]):8;
            string stopBits=h.Str("scaleStopBits").Length>0?h.Str("scaleStopBits"):"One";
            int timeout=U.B(h["scaleTimeoutMs"])?U.I(h["scaleTimeoutMs"]):3000;
            int stable=U.B(h["scaleStableMs"])?U.I(h["scaleStableMs"]):500;
            // Reflection wraps the reader's exceptions, so the catch unwraps to the innermost
            // message and rethrows it as a UserError.
            try
            {
                object result=reader.GetMethod("ReadSerial").Invoke(null,new object[]{h.Str("scalePort"),U.I(h["scaleBaud"]),parity,dataBits,stopBits,GetScaleCommand("\r\n"),timeout,stable,h.Str("scalePattern"),h.Str("scaleUnit")});
                Type rt=result.GetType();return U.O(new object[]{"ok",true,"value",rt.GetProperty("Value").GetValue(result,null),"unit",rt.GetProperty("Unit").GetValue(result,null),"raw",rt.GetProperty("Raw").GetValue(result,null),"source","Serial"});
            }
            catch(System.Reflection.TargetInvocationException ex){Exception inner=ex;while(inner.InnerException!=null)inner=inner.InnerException;throw new UserError(inner.Message);}
        }

        public static System.Net.IPAddress LocalDeviceAddress63(string hostName)
        {
            System.Net.IPAddress address;
            // Only literal IP addresses are accepted, and host names are rejected before any DNS
            // lookup.
            if(!System.Net.IPAddress.TryParse((hostName??"").Trim(), out address))throw new UserError("Cihaz bağlantısı için yerel IP adresini yazın. İnternet adresleri ve alan adları kapalıdır.");
            if(address.IsIPv4MappedToIPv6)address=address.MapToIPv4();
            byte[] b=address.GetAddressBytes();
            bool local=System.Net.IPAddress.IsLoopback(address);
            if(b.Length==4)local=local||b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168)||(b[0]==169&&b[1]==254);
            else local=local||address.IsIPv6LinkLocal||(b[0]&0xfe)==0xfc;
            if(!local)throw new UserError("Ana kasa yalnızca yerel ağdaki cihazlara bağlanır. Genel internet IP adresi kullanılamaz.");
            return address;
        }

        public static Uri LocalFiscalUri63(Belrevex.Core.JObj h)
        {
            System.Net.IPAddress address=LocalDeviceAddress63(h.Str("fiscalHost"));
            int port=U.I(h["fiscalPort"]);
            string path=h.Str("fiscalEndpoint");
            // The path must start with a single slash not followed by / or \, and may contain no
            // control characters, space, DEL, # or backslash. "/api/sale" passes and "//x" fails.
            if(port<1||port>65535||!U.Match(path,@"^/(?![/\\])")||U.Match(path,@"[\x00-\x20\x7f#\\]"))throw new UserError("POS portunu ve / ile başlayan yerel satış yolunu kontrol edin.");
            // IPv6 hosts need brackets inside a URI.
            string host=address.ToString();if(address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6)host="["+host+"]";
            return new Uri("http://"+host+":"+port+path);
        }

        public string SendFiscalSale(Belrevex.Core.JObj sale)
        {
            Belrevex.Core.JObj h=Hardware;
            // An empty string means success or nothing to do. Any other return value is an error
            // message, because exceptions are caught and turned into text.
            if(!h.Bool("fiscalEnabled") || OkcOffFlag39())return "";
            if(h.Str("fiscalConnection")!="HTTP")return "Serial POS protokolü cihaz modeline göre ayrıca eşleştirilmelidir.";
            try
            {
                System.Net.HttpWebRequest request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(LocalFiscalUri63(h));
                // With the proxy and redirects off, the request goes only to the validated local
                // address. A 3xx reply reaches the status check and counts as failure.
                request.Proxy=null;request.AllowAutoRedirect=false;request.Method="POST";request.ContentType="application/json; charset=utf-8";request.Timeout=5000;request.ReadWriteTimeout=5000;
                byte[] body=System.Text.Encoding.UTF8.GetBytes(Belrevex.Core.Json.Write(sale));request.ContentLength=body.Length;
                using(System.IO.Stream s=request.GetRequestStream())s.Write(body,0,body.Length);
                using(System.Net.HttpWebResponse response=(System.Net.HttpWebResponse)request.GetResponse())
                {
                    if((int)response.StatusCode<200||(int)response.StatusCode>=300)throw new UserError("Yerel POS yanıtı uygun değil. Başka adrese yönlendirme yapılmadı.");
                }
                return "";
            }
            catch(Exception ex){return ex.Message;}
        }

        /// <summary>
        /// Waits 2500 ms for the connection, then sets 2000 ms send and receive timeouts. On any
        /// failure the client is closed and the exception is rethrown, and on success the caller
        /// owns and must dispose the client.
        /// </summary>
        public static System.Net.Sockets.TcpClient ConnectDeviceTcp(string hostName, int port)
        {
            System.Net.IPAddress address=LocalDeviceAddress63(hostName);
            System.Net.Sockets.TcpClient client=new System.Net.Sockets.TcpClient(address.AddressFamily);
            IAsyncResult wait=null;
            try
            {
                wait=client.BeginConnect(address,port,null,null);
                if(!wait.AsyncWaitHandle.WaitOne(2500,false))throw new UserError("Cihaz bağlantısı zaman aşımına uğradı. IP adresi ve portu kontrol edin.");
                client.EndConnect(wait);client.ReceiveTimeout=2000;client.SendTimeout=2000;return client;
            }
            catch{client.Close();throw;}
            finally{if(wait!=null)wait.AsyncWaitHandle.Close();}
        }

        public Belrevex.Core.JObj OpenCashDrawer()
        {
            if(!Hardware.Bool("drawerEnabled"))throw new UserError("Para çekmecesi bağlantısı etkin değil.");
            string printerName=SelectedPrinter();
            // Without a selected printer, the drawer can still be triggered when print capture is
            // active.
            if(string.IsNullOrWhiteSpace(printerName) && _printCapture37==null)throw new UserError("Para çekmecesi için yazıcı seçilmemiş.");
            RawSend(printerName,new byte[]{27,112,0,25,250},"BelvaTor Para Cekmecesi");
            return U.O(new object[]{"ok",true,"printer",printerName});
        }

        /// <summary>
        /// Checks all inputs before changing anything. Settlement must be empty, "paid" or
        /// "credit", and credit requires an existing supplier.
        /// </summary>
        public Belrevex.Core.JObj ReceiveStock(string productId,double quantity,double purchasePrice,string supplierId="",string note="",string settlement="")
        {
            InitializeOperationsState();supplierId=supplierId??"";note=note??"";settlement=settlement??"";
            if(!U.In(settlement,new string[]{"","paid","credit"}))throw new UserError("Alış ödeme durumu geçersiz.");
            if(settlement=="credit" && supplierId.Length==0)throw new UserError("Vadeli alış için tedarikçi seçin.");
            if(U.Bad(quantity)||quantity<=0)throw new UserError("Alış miktarı sıfırdan büyük olmalıdır.");
            if(U.Bad(purchasePrice)||purchasePrice<0)throw new UserError("Alış fiyatı sıfır veya pozitif olmalıdır.");
            if(!string.IsNullOrWhiteSpace(supplierId)&&JArrExt.FindByIdCi(Arr("suppliers"),supplierId)==null)throw new UserError("Tedarikçi bulunamadı. Listeden seçin veya yeni tedarikçi ekleyin.");
            Belrevex.Core.JObj product=FindProduct(productId);if(product==null)throw new UserError("Ürün bulunamadı.");
            product.Set("stock",U.Round(product.Num("stock")+quantity,3));
            // The previous quantity is recovered from the rounded new stock: stock 4 plus 2 gives
            // 6, so oldQty is 4.
            double oldQty=product.Num("stock")-quantity;
            // With average costing, 10 units at 5.00 plus 30 units at 7.00 cost (50+210)/40 =
            // 6.50. Otherwise the latest purchase price replaces the old one.
            if(Settings.Str("productCostMethod")=="average" && oldQty>0 && product.Num("purchasePrice")>0)
                product.Set("purchasePrice",U.Round((oldQty*product.Num("purchasePrice")+quantity*purchasePrice)/(oldQty+quantity),2));
            else product.Set("purchasePrice",U.Round(purchasePrice,2));
            // The movement is logged after the stock update, so its stockAfter already includes
            // this receipt.
            AddStockMovement(product.Str("id"),quantity,"Alış","Mal kabul"+(note.Length>0?" • "+note:""),"");
            Belrevex.Core.JObj receipt=U.O(new object[]{"id",U.NewId(),"date",U.NowIso(),"productId",product.Str("id"),"productName",product.Str("name"),"quantity",quantity,"purchasePrice",purchasePrice,"supplierId",supplierId,"note",note,"settlement",settlement});
            // A credit purchase adds a supplier debt of quantity times price, rounded to 2 places,
            // linked to the receipt by its id.
            if(settlement=="credit"){Belrevex.Core.JObj sup=JArrExt.FindByIdCi(Arr("suppliers"),supplierId);Arr("supplierLedger").Add(U.O(new object[]{"id",U.NewId(),"date",receipt.Str("date"),"supplierId",supplierId,"supplierName",sup!=null?sup["name"]:null,"type","Vadeli alış","amount",U.Round(quantity*purchasePrice,2),"method","Vadeli","note",note,"userName","","reference",receipt.Str("id")}));}
            Arr("purchaseReceipts").Add(receipt);return receipt;
        }

        // ===================== 39 — OTURUM & VARDİYA =====================
        public Belrevex.Core.JObj ActiveShift()
        {
            // A stored id that points to a missing or closed shift counts as no active shift.
            string id=State.Str("activeShiftId");if(string.IsNullOrWhiteSpace(id))return null;
            foreach(Belrevex.Core.JObj s in Arr("cashShifts").Objs())if(U.Eq(s.Str("id"),id)&&!s.Bool("closed"))return s;
            return null;
        }
        public Belrevex.Core.JObj OpenCashShift(double openingCash,string note="",string userName="",double carryCash=0)
        {
            if(ActiveShift()!=null)throw new UserError("Açık bir kasa vardiyası zaten var.");
            if(openingCash<0)throw new UserError("Açılış kasası negatif olamaz.");
            // Expected cash starts at opening plus carried cash: 100 plus 50 gives 150. Sales
            // totals start at zero.
            Belrevex.Core.JObj shift=U.O(new object[]{"id",U.NewId(),"openedAt",U.NowIso(),"closedAt","","openingCash",U.Round(openingCash,2),"carryCash",U.Round(carryCash,2),"expectedCash",U.Round(openingCash+carryCash,2),"cashierName",userName??"","cardTotal",0d,"creditTotal",0d,"salesCount",0L,"closed",false,"closingCash",0d,"difference",0d,"note",note??""});
            Arr("cashShifts").Add(shift);State.Set("activeShiftId",shift.Str("id"));return shift;
        }
        public Belrevex.Core.JObj CloseCashShift(double closingCash,string note="")
        {
            Belrevex.Core.JObj s=ActiveShift();if(s==null)throw new UserError("Kapatılacak açık kasa vardiyası yok.");
            if(closingCash<0)throw new UserError("Kapanış kasası negatif olamaz.");
            // The difference is counted minus expected cash, so 140 counted against 150 expected
            // gives -10. The note replaces the opening note.
            s.Set("closingCash",U.Round(closingCash,2)).Set("difference",U.Round(closingCash-s.Num("expectedCash"),2)).Set("closedAt",U.NowIso()).Set("closed",true).Set("note",note??"");
            State.Set("activeShiftId","");return s;
        }

        /// <summary>
        /// Resolved once and cached, so the folder creation in SysDirOf runs only on first access.
        /// </summary>
        public string SysDir{get{if(_sysDir==null)_sysDir=SysDirOf(DataDir);return _sysDir;}}
        static bool IsWin{get{return Environment.OSVersion.Platform==PlatformID.Win32NT;}}

        public static string SysDirOf(string dataDir)
        {
            string d=System.IO.Path.Combine(dataDir,"Sistem");
            try
            {
                // The folder is created, and on Windows an attempt is made to mark it hidden and
                // system. Errors are ignored and the path is returned either way.
                System.IO.Directory.CreateDirectory(d);
                // KRP15A-10: Sistem'i gizli hale getirmeye calis; izin vermezse normal kalir
                if(IsWin){var di=new System.IO.DirectoryInfo(d);di.Attributes=di.Attributes|System.IO.FileAttributes.Hidden|System.IO.FileAttributes.System;}
            }catch{}
            return d;
        }

        private void TidyDataMove()
        {
            // Besides SysFiles, any lisans-*.bin files in the data folder are also moved.
            var moved=new System.Collections.Generic.List<string>(SysFiles);
            try{foreach(string f in System.IO.Directory.GetFiles(DataDir,"lisans-*.bin"))moved.Add(System.IO.Path.GetFileName(f));}catch{}
            foreach(string f in moved)
            {
                string s=System.IO.Path.Combine(DataDir,f);string d=System.IO.Path.Combine(SysDir,f);
                try
                {
                    if(!System.IO.File.Exists(s))continue;
                    // When both copies exist, the newer write time wins and the older copy is
                    // deleted. Failures are logged per file and do not stop the loop.
                    if(!System.IO.File.Exists(d))System.IO.File.Move(s,d);
                    else if(System.IO.File.GetLastWriteTimeUtc(s)>System.IO.File.GetLastWriteTimeUtc(d)){System.IO.File.Delete(d);System.IO.File.Move(s,d);}
                    else System.IO.File.Delete(s);
                }catch(Exception e){Log("Data düzeni: "+f+" taşınamadı: "+e.Message);}
            }
            TidyDataHide();
        }
        private void TidyDataHide()
        {
          // _tidyNext acts as a run-once flag: MinValue means not yet run, and MaxValue blocks
          // later calls. On Windows it clears Hidden from every data-folder entry except Sistem.
          if(!IsWin||_tidyNext!=DateTime.MinValue)return;_tidyNext=DateTime.MaxValue;
          try{foreach(string p in System.IO.Directory.GetFileSystemEntries(DataDir)){
            if(String.Equals(System.IO.Path.GetFileName(p),"Sistem",StringComparison.OrdinalIgnoreCase))continue;
            try{System.IO.FileAttributes a=System.IO.File.GetAttributes(p);
              if((a&System.IO.FileAttributes.Hidden)!=0)System.IO.File.SetAttributes(p,a&~System.IO.FileAttributes.Hidden);
            }catch{}}}catch{}
        }
        void TidyDataIdle(){}

        /// <summary>
        /// Makes sure the backup folder exists on each access. The daily, manual and pre-change
        /// backup paths all resolve to this same folder.
        /// </summary>
        private string BkRoot{get{try{System.IO.Directory.CreateDirectory(BackupDir);}catch{}return BackupDir;}}
        public string BkDaily{get{return BkRoot;}}
        public string BkManual{get{return BkRoot;}}
        public string BkBefore{get{return BkRoot;}}

        /// <summary>
        /// On a name clash, a folder gets a 6-hex-digit suffix, a .txt file is appended to the
        /// existing one, and another file is renamed, for example a.zip to a_1f2e3d.zip. Errors
        /// leave the entry where it was.
        /// </summary>
        static void MoveInto(string e,string dstDir)
        {
          string name=System.IO.Path.GetFileName(e);string target=System.IO.Path.Combine(dstDir,name);
          try{
            if(System.IO.Directory.Exists(e)){ if(!System.IO.Directory.Exists(target))System.IO.Directory.Move(e,target);else System.IO.Directory.Move(e,target+"_"+System.Guid.NewGuid().ToString("N").Substring(0,6)); }
            else if(System.IO.File.Exists(target))
            { if(name.EndsWith(".txt",StringComparison.OrdinalIgnoreCase)){System.IO.File.AppendAllText(target,System.IO.File.ReadAllText(e));System.IO.File.Delete(e);}
              else System.IO.File.Move(e,System.IO.Path.Combine(dstDir,System.IO.Path.GetFileNameWithoutExtension(name)+"_"+System.Guid.NewGuid().ToString("N").Substring(0,6)+System.IO.Path.GetExtension(name))); }
            else System.IO.File.Move(e,target);
          }catch{}
        }
        /// <summary>
        /// Moves the contents of each Old2615Subs subfolder up into root, then deletes the
        /// subfolder once it is empty.
        /// </summary>
        public static void FlattenBackups(string root)
        {
          if(String.IsNullOrEmpty(root)||!System.IO.Directory.Exists(root))return;
          foreach(string t in Old2615Subs){
            string d=System.IO.Path.Combine(root,t);if(!System.IO.Directory.Exists(d))continue;
            foreach(string e in System.IO.Directory.GetFileSystemEntries(d))MoveInto(e,root);
            try{if(System.IO.Directory.GetFileSystemEntries(d).Length==0)System.IO.Directory.Delete(d);}catch{}
          }
        }

        /// <summary>
        /// On Windows, clears Hidden from the folder's direct children only, without recursion.
        /// </summary>
        static void Unhide(string dir){if(!IsWin||String.IsNullOrEmpty(dir)||!System.IO.Directory.Exists(dir))return;
          try{foreach(string e in System.IO.Directory.GetFileSystemEntries(dir))try{System.IO.FileAttributes a=System.IO.File.GetAttributes(e);
              if((a&System.IO.FileAttributes.Hidden)!=0)System.IO.File.SetAttributes(e,a&~System.IO.FileAttributes.Hidden);}catch{}}catch{}
        }
        void TidyAppDir()
        {
          // Runs once per instance. Backups are always flattened, and the rest runs only when
          // BelvaTor.exe is in AppDir.
          if(_appDirDone)return;_appDirDone=true;FlattenBackups(BackupDir);
          if(!System.IO.File.Exists(System.IO.Path.Combine(AppDir,"BelvaTor.exe")))return;
          try{if(System.IO.File.Exists(System.IO.Path.Combine(AppDir,"Sürüm Notları.txt"))){foreach(string f in System.IO.Directory.GetFiles(AppDir,"SURUM_*.txt")){try{System.IO.File.SetAttributes(f,System.IO.FileAttributes.Normal);System.IO.File.Delete(f);}catch{}}}}catch{}
          // A marker file in SysDir makes the unhide step run once per data folder, not once per
          // start.
          string flag=System.IO.Path.Combine(SysDir,"kurulum_klasoru_acik.txt");if(System.IO.File.Exists(flag))return;
          Unhide(AppDir);Unhide(BackupDir);
          try{System.IO.File.WriteAllText(flag,DateTime.Now.ToString("o"));}catch{}
        }

        public static void MigrateBackups(string oldDir,string newRoot)
        {
          if(String.IsNullOrEmpty(oldDir)||!System.IO.Directory.Exists(oldDir))return;
          // The same folder is skipped, with a case-insensitive comparison that ignores trailing
          // slashes. The old folder is flattened first, so nested backups arrive flat in the new
          // root.
          if(String.Equals(System.IO.Path.GetFullPath(oldDir).TrimEnd('\\','/'),System.IO.Path.GetFullPath(newRoot).TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase))return;
          System.IO.Directory.CreateDirectory(newRoot);
          FlattenBackups(oldDir);
          foreach(string e in System.IO.Directory.GetFileSystemEntries(oldDir))MoveInto(e,newRoot);
          try{if(System.IO.Directory.GetFileSystemEntries(oldDir).Length==0)System.IO.Directory.Delete(oldDir);}catch{}
        }

        /// <summary>
        /// Reads the "efatura" module config and builds API URLs on the test or live base address,
        /// chosen by its "test" flag.
        /// </summary>
        Belrevex.Core.JObj NvConf()=>MpConf("efatura");string NvBase(string api)=>(NvConf().Bool("test")?"https://apitest.nilvera.com/":"https://api.nilvera.com/")+api;
    }
}
