/*
 * Links a main till with secondary tills over a pinned TLS socket. On the main side, InvokeKasa37
 * redeems one-time invite codes into device tokens and replays a secondary till's API calls
 * through the normal Handle pipeline, returning the status, the body and any captured print jobs.
 * On the client side, HandleKasaClient37 answers a few local routes and forwards the rest through
 * KasaProxy37 and KasaSend37, which exchange UTF-8 JSON framed by a 4-byte big-endian length.
 * Client mode depends on the "kasaClient37" record in State holding a 64-character token. The rest
 * of the file gathers cached machine details and a hardware hash for license requests, and adds
 * ID-number and license-code helpers.
 */
#pragma warning disable CS0219, CS0649
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Belrevex.Core;
using static Belrevex.Core.U;
using Reg = System.Text.RegularExpressions.Regex;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable {
        /// <summary>
        /// Dispatches on the "kasa" field: "pair" turns an invite into a device token, and "api"
        /// runs a proxied request; any other value falls through to the "not supported" reply at
        /// the end.
        /// </summary>
        public JObj InvokeKasa37(JObj b) {
            var devices=Kasa37.ArrOrNew("devices");
            switch(b.Str("kasa")) {
                case "pair": {
                    var code=b.Str("code").Trim(); var hash=Hash37(code);
                    // Expired invites are pruned before the lookup, so an expired code can never
                    // match. Invites are found by the hash of the typed code, not the code itself.
                    _kasaInvites37.RemoveAll(i=>i.Expires<=DateTime.UtcNow);
                    var inv=_kasaInvites37.FirstOrDefault(i=>i.Hash==hash);
                    // A code that is not exactly 8 characters or has no matching invite counts as
                    // a failure. Five failures in a row discard every pending invite, so new codes
                    // must be created on the main till.
                    if(code.Length!=8||inv==null){ _kasaBadCodes37++; if(_kasaBadCodes37>=5){ _kasaInvites37.Clear(); _kasaBadCodes37=0; } return O("ok",false,"error","Davet kodu hatalı veya süresi dolmuş. Ana kasada yeni kod oluşturun."); }
                    // Removing the invite makes each code single-use, and a success resets the
                    // failure counter.
                    _kasaBadCodes37=0; _kasaInvites37.Remove(inv);
                    // With two devices already paired, an unnamed device becomes "Ek kasa 3";
                    // names are then cut to 40 characters.
                    var name=b.Str("name").Trim(); if(name.Length==0)name="Ek kasa "+(devices.Count+1);
                    if(name.Length>40)name=name.Substring(0,40);
                    // The plain token leaves only in this response. The device record keeps its
                    // hash, and the "api" branch matches devices by hashing the token they
                    // present.
                    var token=Secret37(32);
                    var dev=O("id",NewId(),"name",name,"hash",Hash37(token),"active",true,"createdAt",NowIso());
                    devices.Add(dev);
                    InitializeOperationsState();
                    AddOperationAudit("Ek kasa eşleştirildi","",O("kasa",name));
                    Save();
                    return O("ok",true,"token",token,"deviceId",dev["id"],"name",name,"businessName",Settings.Str("businessName"),"version",AppBuild);
                }
                case "api": {
                    // Only active devices whose stored hash equals the hash of the presented token
                    // are accepted. The "unpaired" flag lets the client answer 401 and ask for
                    // re-pairing.
                    string token=Hash37(b.Str("token"));
                    var dev=devices.Objs().FirstOrDefault(d=>d.Bool("active") && d.Str("hash")==token);
                    if(dev==null)return O("ok",false,"unpaired",true,"error","Bu ek kasanın bağlantısı ana kasada kaldırılmış. Yeniden eşleştirin.");
                    // Last-seen time per device id, updated on every accepted call.
                    _kasaSeen37[dev.Str("id")]=NowIso();
                    var path=b.Str("path");
                    // Only /api/ paths are replayed; the till routes and the listed host, restore,
                    // shutdown and sample-data routes are refused. The refusal is a
                    // transport-level ok with status 403 inside, so the client relays it as an
                    // HTTP 403.
                    if(!path.StartsWith("/api/",StringComparison.Ordinal)||path.StartsWith("/api/kasa37/",StringComparison.Ordinal)||U.In(path,"/api/waiter/bridge","/api/waiter/host","/api/restore","/api/shutdown","/api/ornek/load","/api/ornek/clear"))
                        return O("ok",true,"status",403L,"type","application/json; charset=utf-8","text",Json.Write(O("ok",false,"error",path=="/api/restore"?"Yedekten geri yükleme yalnız ana kasada yapılabilir.":"Bu işlem ek kasadan yapılamaz.")));
                    // Builds a synthetic request context: the method defaults to GET, and the
                    // remote address is tagged with the device id so handlers can tell which till
                    // it came from.
                    var c=new Ctx(); c.Method=b.Str("method").Length>0?b.Str("method").ToUpperInvariant():"GET"; c.Path=path;
                    c.RemoteAddress="kasa:"+dev.Str("id"); c.Query=new NameValueCollection(); var q=b.Obj("query"); if(q!=null)foreach(var kv in q)c.Query[kv.Key]=Json.ToStr(kv.Value);
                    c.Headers=new NameValueCollection(); if(b.Str("session").Length>0)c.Headers["X-Belrevex-Session"]=b.Str("session");
                    // Çevrimdışı satış kuyruğu: son 7 gün içinde bu ek kasada oturum açmış etkin
                    // kullanıcı adına geçici oturum açılır; oturum işlem sonunda hemen düşürülür.
                    string offlineSession="";
                    // An offline sale is accepted only under four conditions: the user's recorded
                    // login time on this device parses, it is no more than 7 days old, the request
                    // is POST /api/sale, and the user exists and is active. A login recorded 8
                    // days ago gets a 403.
                    if(b.Bool("offlineSync")){
                        DateTime asOf;
                        var offU=(dev.Obj("offlineUsers")??new JObj()).Str(b.Str("offlineUserId"));
                        var offUser=(DateTime.TryParse(offU,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out asOf)
                            && (DateTime.Now-asOf).TotalDays<=7d
                            && path=="/api/sale" && c.Method=="POST")
                            ? Arr("users").Objs().FirstOrDefault(u=>Eq(u.Str("id"),b.Str("offlineUserId")) && u.Bool("active")) : null;
                        if(offUser==null)return O("ok",true,"status",403L,"type","application/json; charset=utf-8","text",Json.Write(O("ok",false,"error","Satışı yapan kullanıcı ana kasada bulunamadı veya pasif.")));
                        // The temporary session overrides any session header sent by the client
                        // and is removed in the finally block below, even when Handle throws.
                        offlineSession=NewSession(offUser.Str("id"));
                        c.Headers["X-Belrevex-Session"]=offlineSession;
                    }
                    if(b.Str("approve").Length>0)c.Headers["X-Belrevex-Approve"]=b.Str("approve");
                    c.RemoteKasa=dev.Str("name"); c.SetBody(b.Str("body"));
                    // Yazdırma işleri toplanır ve yanıtla birlikte ek kasaya gönderilir;
                    // ek kasa bunları kendi yazıcısında basar.
                    var sink=_printCapture37; _printCapture37=new List<JObj>();
                    try { Handle(c); } finally { var caught=new JArr(_printCapture37.Cast<object>()); _printCapture37=sink; c.PrintJobs37=caught; if(offlineSession.Length>0)Sessions.Remove(offlineSession); }
                    var bytes=c.Bytes??new byte[0]; var type=c.ContentType??"application/json; charset=utf-8";
                    // A successful proxied login records the user id and time in this device's
                    // offlineUsers; that record is what the offline-sync check above reads. Parse
                    // failures are ignored so the login reply is still returned.
                    if(path=="/api/auth/login" && c.Status==200) try {
                        var login=Json.Parse(Encoding.UTF8.GetString(bytes)) as JObj; var us=login==null?null:login.Obj("user");
                        if(us!=null){ var offu=dev.Obj("offlineUsers"); if(offu==null){offu=new JObj();dev.Set("offlineUsers",offu);} offu.Set(us.Str("id"),NowIso()); Save(); }
                    }catch{}
                    bool text=type.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)||type.StartsWith("text/",StringComparison.OrdinalIgnoreCase);
                    var resp2=O("ok",true,"status",(long)c.Status,"type",type,"printJobs",c.PrintJobs37,"version",AppBuild);
                    if(text)resp2.Set("text",Encoding.UTF8.GetString(bytes)); else resp2.Set("b64",Convert.ToBase64String(bytes));
                    return resp2;
                }
            }
            return O("ok",false,"error","İşlem desteklenmiyor.");
        }

        // ---------------- Ek kasa (istemci bilgisayar) ----------------
        public JObj KasaClient37 { get { var k=State.Obj("kasaClient37"); return k!=null && k.Str("token").Length==64 ? k : null; } }

        /// <summary>
        /// Returns true when the request was answered here. When unpaired, only the client-status,
        /// pair and printer-list routes are served, and false lets normal handling continue.
        /// </summary>
        bool HandleKasaClient37(Ctx c, string path) {
            var kc=KasaClient37;
            if(kc==null) {
                if(path=="/api/kasa37/client")c.SendJson(O("ok",true,"client",false,"version",AppBuild));
                else if(path=="/api/kasa37/pair"&&c.Method=="POST")KasaPair37(c);
                else if(path=="/api/kasa37/printers")c.SendJson(O("ok",true,"printers",new JArr(InstalledPrinters37().Cast<object>())));
                else return false; return true;
            }
            // When K16OffApi reports the request handled, nothing else runs.
            if(K16OffApi(c)) return true;
            // Paths outside KasaLocal37 go to the main till. A local path with no case in the
            // switch below returns false and is handled normally.
            if(!KasaLocal37.Contains(path)){ KasaProxy37(c); return true; }
            switch(path) {
                case "/api/kasa37/client": c.SendJson(O("ok",true,"client",true,"server",kc.Str("server"),"name",kc.Str("name"),"printer",kc.Str("printer"),"drawer",kc.Bool("drawer"),"error",_kasaLastError37,"version",AppBuild,"serverVersion",_kasaServerVersion37,"businessName",kc.Str("businessName"))); return true;
                case "/api/kasa37/printers": c.SendJson(O("ok",true,"printers",new JArr(InstalledPrinters37().Cast<object>()),"selected",kc.Str("printer"))); return true;
                case "/api/kasa37/local": {
                    // Only keys present in the body are changed, so sending just "printer" leaves
                    // "drawer" as it was.
                    var b=c.Obj(); var x=State.Obj("kasaClient37");
                    if(b.Has("printer"))x.Set("printer",b.Str("printer"));
                    if(b.Has("drawer"))x.Set("drawer",b.Bool("drawer"));
                    Save(); c.SendJson(O("ok",true)); return true; }
                case "/api/kasa37/testprint": {
                    var r=new BelrevexReceiptRows76();
                    var lines=new string[]{"BelvaTor EK KASA",kc.Str("name"),"Ana kasa: "+kc.Str("server"),DateTime.Now.ToString("dd.MM.yyyy HH:mm"),"","Yazıcı testi başarılı."};
                    foreach(var l in lines)r.Add(l);
                    // The printer check runs before printing, and a missing printer surfaces as a
                    // UserError to the caller.
                    var p=kc.Str("printer"); if(p.Length==0)throw new UserError("Önce bu ek kasa için yazıcı seçin.");
                    OsPrintRows76(p,r.ToArray(),"BelvaTor Ek Kasa Testi",80,3.0f,1.2f,1);
                    c.SendJson(O("ok",true)); return true; }
                // Dropping the record turns this machine back into a standalone till; the restart
                // flag tells the UI to restart.
                case "/api/kasa37/unpair": State.Remove("kasaClient37"); Save(); c.SendJson(O("ok",true,"restart",true)); return true;
                case "/api/kasa37/pair": throw new UserError("Bu bilgisayar zaten ek kasa olarak bağlı. Önce bağlantıyı kaldırın.");
                // Ana kasanın kendine ait sunucu özellikleri bu istemcide çalışmaz/anlamsız.
                case "/api/qr-menu/host": case "/api/waiter/host": case "/api/patron/host": c.SendJson(O("ok",true,"enabled",false)); return true;
                case "/api/okc39/host": c.SendJson(O("ok",true,"bridge",false)); return true;
                case "/api/patron/execute": c.SendJson(O("ok",false,"error","Ek kasada uzaktan işlem yapılmaz.")); return true;
                case "/api/waiter/bridge": c.SendJson(O("ok",false,"error","Bu bilgisayar ek kasadır; garson cihazlarını ana kasaya bağlayın.")); return true;
            }
            return false;
        }
        /// <summary>
        /// Enumeration failures are swallowed, giving an empty or partial list rather than an
        /// error.
        /// </summary>
        static List<string> InstalledPrinters37() {
            var list=new List<string>();
            try { foreach(string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)list.Add(p); } catch {}
            return list;
        }
        /// <summary>
        /// Pairing stores the main till's address, pinned fingerprint and token. With no sales
        /// recorded, pairing is allowed without a session; once sales exist, it needs a session
        /// with the Yönetici role.
        /// </summary>
        void KasaPair37(Ctx c) {
            // Veri içeren kurumdaki eşleştirme ilk kurulum değildir; oturum + yönetici şart.
            if((Arr("sales")??new JArr()).Count>0){ AssertSession(c,"/api/kasa37/pair"); AssertRole(c,"Yönetici"); }
            var b=c.Obj();
            // Normalises input, e.g. a security code "AB12-CD34-EF56" becomes "ab12cd34ef56" and
            // "1234 5678" becomes "12345678".
            var host=b.Str("server").Trim(); var code=b.Str("code").Trim().Replace(" ",""); var fp=b.Str("security").Trim().ToLowerInvariant().Replace("-","").Replace(" ","");
            // Only an IPv4 literal is accepted; host names and IPv6 addresses are rejected.
            IPAddress ip; if(!IPAddress.TryParse(host,out ip)||ip.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork)throw new UserError("Ana kasanın IP adresini yazın (örn. 192.168.1.20).");
            if(!Reg.IsMatch(code,@"\A\d{8}\z"))throw new UserError("Davet kodu 8 rakamdan oluşur.");
            if(!Reg.IsMatch(fp,@"\A[0-9a-f]{12}\z"))throw new UserError("Güvenlik kodunu ana kasadaki Ek Kasalar ekranında göründüğü gibi yazın (XXXX-XXXX-XXXX).");
            string seen;
            var req=O("action","kasa","kasa","pair","code",code,"name",b.Str("name"));
            // The server is accepted when its full fingerprint starts with the 12 typed hex
            // characters. The full fingerprint it showed is stored, and later proxied calls
            // require an exact match with it.
            var r=KasaSend37(host,48750,seen2=>seen2.StartsWith(fp,StringComparison.Ordinal),req,20000,out seen);
            if(!r.Bool("ok"))throw new UserError(r.Str("error").Length>0?r.Str("error"):"Eşleştirme yapılamadı.");
            State.Set("kasaClient37",O("server",host,"port",48750L,"fingerprint",seen,"token",r.Str("token"),"name",r.Str("name"),"printer",b.Str("printer"),"drawer",b.Bool("drawer"),"pairedAt",NowIso(),"businessName",r.Str("businessName")));
            _kasaServerVersion37=r.Str("version");
            Save();
            c.SendJson(O("ok",true,"name",r.Str("name"),"restart",true));
        }
        void KasaProxy37(Ctx c) {
            var kc=KasaClient37;
            // Null keys are skipped; each remaining query key is copied with its combined value.
            var query=new JObj(); foreach(string k in c.Query.AllKeys) if(k!=null)query.Set(k,c.Query[k]);
            var req=O("action","kasa","kasa","api","token",kc.Str("token"),"method",c.Method,"path",c.Path,"query",query,"session",c.Header("X-Belrevex-Session"),"approve",c.Header("X-Belrevex-Approve"),"body",c.Method=="GET"?"":c.Body);
            // Falls back to port 48750 when the stored port is missing or not positive.
            int port=I(kc["port"])>0?I(kc["port"]):48750;
            string fpin=kc.Str("fingerprint");
            JObj r=null; string seen;
            // Up to two attempts. A connect or handshake failure (KasaConnectError37) is retried
            // once after 400 ms; any other exception, including a fingerprint mismatch or a read
            // error after connecting, stops at once.
            for(int attempt=0;attempt<2 && r==null;attempt++){
                try{ r=KasaSend37(kc.Str("server"),port,f=>f==fpin,req,120000,out seen); _kasaLastError37=""; }
                catch(KasaConnectError37 ke){ _kasaLastError37=ke.Message; if(attempt==0)System.Threading.Thread.Sleep(400); }
                catch(Exception ex){ _kasaLastError37=ex.Message; break; }
            }
            // Ana kasaya ulaşılamazsa çevrimdışı katman denenir.
            if(r==null && K16OffHandle(c)) return;
            // After both attempts fail and the offline layer declines, the browser gets a 503 with
            // an offline flag.
            if(r==null){ c.SendJson(O("ok",false,"offline",true,"error","Ana kasaya bağlanılamıyor ("+kc.Str("server")+"). Ana kasa bilgisayarının açık, BelvaTor'un çalıştığını ve ağ bağlantısını kontrol edin."),503); return; }
            // A main-till refusal becomes 401 when the device is unpaired, otherwise 502.
            if(!r.Bool("ok")){ c.SendJson(O("ok",false,"unpaired",r.Bool("unpaired"),"error",r.Str("error")),r.Bool("unpaired")?401:502); return; }
            _kasaServerVersion37=r.Str("version");
            // Bayt dizisi ham aktarılır; metin olarak yeniden kodlanmaz.
            byte[] bytes=r.Has("b64")?Convert.FromBase64String(r.Str("b64")):Encoding.UTF8.GetBytes(r.Str("text"));
            string type=r.Str("type");
            var jobs=r.Arr("printJobs");
            // Print jobs run on this till's printer. A printing error is added as "printError" to
            // a JSON reply; if the reply cannot be parsed, the bytes stay unchanged.
            if(jobs!=null&&jobs.Count>0) { var pe=RunPrintJobs37(jobs); if(pe.Length>0 && type.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)) try { var o=Json.Parse(Encoding.UTF8.GetString(bytes)) as JObj; if(o!=null){o.Set("printError",pe);bytes=Encoding.UTF8.GetBytes(Json.Write(o));} }catch(Exception){} }
            c.SendBytes(bytes,type,I(r["status"])>0?I(r["status"]):200);
            // Remembering the response happens after it is sent, and its failures are ignored so
            // they cannot affect the reply.
            try { K16OffRemember(c,bytes,type,I(r["status"])>0?I(r["status"]):200); } catch(Exception){}
        }
        /// <summary>
        /// Connects with a fixed 4-second connect timeout, then applies the per-call timeout to
        /// socket and stream. The validation callback ignores chain and name errors and decides
        /// only by the fingerprint test. A rejected handshake becomes a UserError; other connect or
        /// handshake errors become KasaConnectError37, which the caller may retry.
        /// </summary>
        static JObj KasaSend37(string host,int port,Func<string,bool> accept,JObj request,int timeoutMs,out string seen) {
            string fpSeen=""; seen="";
            using(var tcp=new TcpClient()) {
                SslStream ssl;
                try {
                    var ar=tcp.BeginConnect(host,port,null,null);
                    if(!ar.AsyncWaitHandle.WaitOne(4000))throw new IOException("Bağlantı zaman aşımı.");
                    tcp.EndConnect(ar);
                    tcp.ReceiveTimeout=timeoutMs; tcp.SendTimeout=timeoutMs;
                    ssl=new SslStream(tcp.GetStream(),false,(sender,cert,chain,errors)=>{
                        if(cert==null)return false;
                        fpSeen=Fingerprint37(cert);
                        return accept(fpSeen);
                    });
                    ssl.ReadTimeout=timeoutMs; ssl.WriteTimeout=timeoutMs;
                    try { ssl.AuthenticateAsClient("belvator-kasa",null,SslProtocols.Tls12,false); }
                    catch(AuthenticationException){ throw new UserError("Ana kasanın güvenlik kodu uyuşmuyor. IP adresini ve güvenlik kodunu kontrol edin."); }
                }
                catch(UserError){ throw; }
                catch(Exception ex){ throw new KasaConnectError37(ex.Message); }
                // The fingerprint captured in the callback is exposed only after a successful
                // handshake.
                seen=fpSeen;
                using(ssl) {
                    WriteMsg37(ssl,Json.Write(request));
                    // A reply that is not a JSON object is turned into an ok=false result.
                    return Json.Parse(ReadMsg37(ssl)) as JObj ?? O("ok",false,"error","Ana kasadan geçersiz yanıt.");
                }
            }
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the certificate's raw data, 64 characters long; pairing
        /// compares its first 12.
        /// </summary>
        static string Fingerprint37(X509Certificate cert) {
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Read may return fewer bytes than asked, so it loops until n bytes arrive; a zero-byte
        /// read means the peer closed.
        /// </summary>
        static byte[] ReadN37(Stream s,int n) {
            var buf=new byte[n]; int got=0;
            while(got<n){ int r=s.Read(buf,got,n-got); if(r==0)throw new IOException("Bağlantı kapandı."); got+=r; }
            return buf;
        }
        static string ReadMsg37(Stream s) {
            var h=ReadN37(s,4);
            // Big-endian length, e.g. header bytes 00 00 01 02 give 258. Lengths below 2 are
            // rejected; "{}" is the shortest JSON object.
            int len=h[0]<<24|h[1]<<16|h[2]<<8|h[3];
            if(len<2||len>134217728)throw new IOException("Yanıt boyutu geçersiz.");
            return Encoding.UTF8.GetString(ReadN37(s,len));
        }
        static void WriteMsg37(Stream s,string text) {
            var data=Encoding.UTF8.GetBytes(text);
            // Writes the same 4-byte big-endian header that ReadMsg37 expects, then the body, then
            // flushes.
            s.Write(new byte[]{(byte)(data.Length>>24),(byte)(data.Length>>16),(byte)(data.Length>>8),(byte)data.Length},0,4);
            s.Write(data,0,data.Length);
            s.Flush();
        }
        public JObj PcInfo85() {
            // The result is cached for 10 minutes in shared fields, so repeated license requests
            // do not re-read the registry or the adapters.
            if(_pc85!=null && (DateTime.UtcNow-_pc85At).TotalMinutes<10)return _pc85;
            string os="",cpu="",ram="",disk="",hw="",screen="";
            bool win=Environment.OSVersion.Platform==PlatformID.Win32NT;
            try {
                if(win){
                    string product=Reg85(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion","ProductName");
                    string display=Reg85(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion","DisplayVersion");
                    string build=Reg85(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion","CurrentBuild");
                    // Relabels by build number, e.g. "Windows 10 Pro" with build 22631 becomes
                    // "Windows 11 Pro".
                    int buildNo; if(int.TryParse(build,out buildNo) && buildNo>=22000)product=product.Replace("Windows 10","Windows 11");
                    // Produces text such as "Windows 11 Pro 23H2 (22631) 64 bit".
                    os=(product+(display.Length>0?" "+display:"")+(build.Length>0?" ("+build+")":"")+(Environment.Is64BitOperatingSystem?" 64 bit":" 32 bit")).Trim();
                    cpu=Reg.Replace(Reg85(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0","ProcessorNameString"),@"\s+"," ").Trim();
                    MemStatus85 ms=new MemStatus85();
                    // Converts bytes to whole GB, e.g. 17079205888 bytes is about 15.9 and shows
                    // as "16 GB".
                    if(GlobalMemoryStatusEx(ms)) ram=Math.Round(ms.ullTotalPhys/1073741824.0)+" GB";
                    int w=GetSystemMetrics(0),h=GetSystemMetrics(1),mons=GetSystemMetrics(80);
                    // The screen text is set only when the width is positive; the monitor count is
                    // added only when it is above one.
                    if(w>0)screen=w+"×"+h+(mons>1?" ("+mons+" ekran)":"");
                } else { os=RuntimeInformation.OSDescription; cpu=Environment.ProcessorCount+" çekirdek"; }
            }catch(Exception){}
            // Uses the drive of the system directory, falling back to DataDir and then C:\.
            try { var di=new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory.Length>0?Environment.SystemDirectory:DataDir)??"C:\\");
                  // Produces text such as "C: 120 / 476 GB boş", rounded to whole GB.
                  if(di.IsReady)disk=di.Name.TrimEnd('\\')+" "+Math.Round(di.AvailableFreeSpace/1073741824.0)+" / "+Math.Round(di.TotalSize/1073741824.0)+" GB boş"; }catch(Exception){}
            try {
                // Donanım parmak izi: fiziksel MAC adresleri + anakart/üretici.
                var macs=System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x=>(x.NetworkInterfaceType==System.Net.NetworkInformation.NetworkInterfaceType.Ethernet||x.NetworkInterfaceType==System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        && !Reg.IsMatch(x.Description??"","virtual|vmware|hyper-v|virtualbox|tap|vpn|bluetooth|loopback|wan miniport",RegexOptions.IgnoreCase))
                    .Select(x=>x.GetPhysicalAddress().ToString()).Where(x=>x.Length==12&&x!="000000000000").Distinct().OrderBy(x=>x).ToList();
                var board=Reg85(@"HARDWARE\DESCRIPTION\System\BIOS","SystemManufacturer")+"|"+Reg85(@"HARDWARE\DESCRIPTION\System\BIOS","SystemProductName")+"|"+Reg85(@"HARDWARE\DESCRIPTION\System\BIOS","BaseBoardProduct");
                // The hash is cut to 32 hex characters. With no qualifying adapter, hw stays empty
                // even when board data exists.
                if(macs.Count>0)hw=U.Sha256HexUpper("BELVATOR-HW-1|"+string.Join(",",macs)+"|"+board).Substring(0,32);
            }catch(Exception){}
            _pc85=O("name",Environment.MachineName,"os",os,"cpu",cpu,"ram",ram,"disk",disk,"screen",screen,"user",Environment.UserName,"hw",hw);
            _pc85At=DateTime.UtcNow; return _pc85;
        }
        static string Reg85(string key,string name) {
            // Uses the 64-bit view on a 64-bit OS so a 32-bit process reads the native keys; any
            // failure or missing key returns "".
            try { using(RegistryKey r=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem?RegistryView.Registry64:RegistryView.Default))
                  using(RegistryKey k=r.OpenSubKey(key))return k==null?"":Convert.ToString(k.GetValue(name)??"");
            }catch(Exception){return "";}
        }
        /// <summary>
        /// Checks an 11-digit number: the first digit is nonzero, the 10th digit comes from the odd
        /// and even position sums, and the 11th is the sum of the first ten mod 10. For
        /// 10000000146, odd=2 and even=0, so 14 mod 10 = 4 matches, and the digit sum 6 matches the
        /// last digit.
        /// </summary>
        static bool ValidTc85(string v) {
            if(v==null||v.Length!=11||v[0]=='0')return false;
            int[] d=new int[11];
            for(int i=0;i<11;i++){ if(v[i]<'0'||v[i]>'9')return false; d[i]=v[i]-'0'; }
            int odd=d[0]+d[2]+d[4]+d[6]+d[8], even=d[1]+d[3]+d[5]+d[7];
            // The double modulo keeps the result non-negative: odd=1 and even=36 give -29, then
            // -9, then 1.
            if(((odd*7-even)%10+10)%10!=d[9])return false;
            int sum=0; for(int i=0;i<10;i++)sum+=d[i];
            return sum%10==d[10];
        }
        // Sekiz haneli kodlar ayraçsız rakamlar olarak, diğerleri büyük harfle döner.
        static string NormLicenseCode85(string code) {
            // "1234-5678" and "12.34 56 78" both return "12345678", while "ab-12" returns "AB-12"
            // with its separators kept.
            string raw=(code??"").Trim();
            string digits=Reg.Replace(raw,@"[\s\-.]","");
            return Reg.IsMatch(digits,"^[0-9]{8}$")?digits:raw.ToUpperInvariant();
        }
        // Lisans isteğine bilgisayar bilgisi ve (varsa) deneme sektörü eklenir.
        void InitLicense85() {
            // The callback runs at request time, so it reads the current license state each call;
            // the PC details come from the 10-minute cache.
            BelrevexLicense65.Extra=()=>{
                var lic0=State.ObjOrNew("license");
                var ex=O("pc",PcInfo85());
                if(lic0.Str("trialSector").Length>0)ex.Set("sector",lic0.Str("trialSector"));
                return ex;
            };
        }
    }
}
