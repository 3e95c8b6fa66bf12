/*
 * Serves the restaurant screens' HTTP requests and drives kitchen-ticket printing through a saved
 * job queue. HandleRestaurantApi routes each request. Mutating routes change the shared Restaurant
 * state, call Save, then run InvokePreparationSafe83 so any pending preparation jobs print, and
 * return warnings with the refreshed state. Jobs live in Prep's jobs array and move from pending
 * to sending to sent, or to failed or uncertain, with a Save between steps so an interrupted print
 * leaves a visible record. Receipts go through SendTextReceipt, and the licence helpers copy the
 * licensed kind and customer name into Settings.
 */
namespace Belrevex.Engine
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Belrevex.Core;

  public sealed partial class App : IDisposable
{
// Restaurant work area: adisyon API, kitchen tickets and printer bridge.
private List<string> InvokePreparationQueue83() {
  // Warnings collect one message for each job that did not end cleanly as sent; they are returned,
  // never thrown.
  JObj P=Prep; List<string> warnings=new List<string>();
  // ToList snapshots the pending jobs, so status changes made inside the loop cannot disturb the
  // enumeration.
  foreach(JObj job in P.ArrOrNew("jobs").Objs().Where(j=>j.Str("status")=="pending").ToList()) {
    string[] lines;
    try {
      List<string> printers=new List<string>();
      // Printer names are fetched fresh for every job, so a printer added or removed during the
      // run is noticed.
      foreach(JObj printer in GetPrinters().Arr("printers").Objs()) printers.Add(printer.Str("name"));
      // Matches with U.Eq against the printer saved on the job's station copy; an empty printer
      // name gets the no-printer-on-this-computer message, otherwise the missing printer is named.
      if(!printers.Exists(x=>U.Eq(x,job.Obj("station").Str("printerName")))) throw new UserError(job.Obj("station").Str("printerName").Length==0?"Bu bilgisayarda yazıcı yok; fiş yazdırılamadı. Ayarlar → Cihazlar → Yazıcı bölümünden yazıcı seçin.":"Windows yazıcısı bulunamadı: "+job.Obj("station").Str("printerName"));
      // Rendering happens before any status change, so a rendering error marks the job failed
      // without counting an attempt.
      lines=PreparationReceipt83(job);
    } catch(Exception ex) { job.Set("status","failed").Set("error",ex.Message); try{ Save(); }catch{} warnings.Add(job.Obj("station").Str("name")+": "+ex.Message); continue; }
    // Attempts is raised and the status set to sending before the spool write, so a job
    // interrupted mid-print stays sending and is not picked up again as pending; for example,
    // attempts goes from 0 to 1 here.
    job.Set("status","sending").Set("attempts",(long)(U.I(job["attempts"])+1)).Set("error","");
    // If this record cannot be saved, the job goes back to pending with attempts restored (1 back
    // to 0) and nothing is printed, so the stored state never claims a print that was not
    // attempted.
    try{ Save(); }catch{ job.Set("status","pending").Set("attempts",(long)(U.I(job["attempts"])-1)); warnings.Add(job.Obj("station").Str("name")+": Baskı kaydı saklanamadı; yazıcıya gönderilmedi."); continue; }
    // An exception after spooling has begun makes the job uncertain rather than failed, because
    // the ticket may already have come out; retrying it then needs explicit confirmation.
    try { WritePreparationSpool83(job,lines); job.Set("status","sent").Set("sentAt",U.NowIso()); Save(); }
    catch(Exception ex) { job.Set("status","uncertain").Set("error","Baskı sonucu doğrulanamadı. Çıkan fişi kontrol edin. "+ex.Message); try{ Save(); }catch{} warnings.Add(job.Obj("station").Str("name")+": "+job.Str("error")); }
  }
  return warnings;
}
/// <summary>
/// With force set, the gate is skipped; otherwise the queue runs when preparation printing is on,
/// or when the kitchen fallback is on and at least one pending job exists. Any exception becomes a
/// single warning, so callers that already saved an order are not failed by printing.
/// </summary>
public List<string> InvokePreparationSafe83(bool force=false) {
  if(!force && !PrepOn60() && (!KitchenFallbackOn45() || !Prep.ArrOrNew("jobs").Objs().Any(j=>j.Str("status")=="pending"))) return new List<string>();
  try { return InvokePreparationQueue83(); }
  catch(Exception ex) { return new List<string>{"Sipariş kaydedildi. Hazırlık fişleri ekranını kontrol edin: "+ex.Message}; }
}
private JObj PreparationStatus83() {
  JObj P=Prep;
  // Every job that is neither sent nor cancelled is listed, newest first by an ordinal comparison
  // of the createdAt strings.
  var jobs=P.ArrOrNew("jobs").Objs().Where(j=>j.Str("status")!="sent" && j.Str("status")!="cancelled").OrderByDescending(j=>j.Str("createdAt"),StringComparer.Ordinal).ToList();
  var recent=P.ArrOrNew("jobs").Objs().Where(j=>j.Str("status")=="sent" || j.Str("status")=="cancelled").OrderByDescending(j=>j.Str("createdAt"),StringComparer.Ordinal).Take(50).ToList();
  // Only the latest 50 sent/cancelled tickets are listed; actionable ones all stay.
  return U.O(new object[]{"ok",true,"summary",PreparationSummary83(),"config",U.O(new object[]{"enabled",P["enabled"],"revision",P["revision"],"stations",P.ArrOrNew("stations"),"routes",P.ArrOrNew("routes"),"categoryRoutes",P.ArrOrNew("categoryRoutes")}),"jobs",new JArr(jobs.Concat(recent).Cast<object>())});
}
/// <summary>
/// Claims every path with the preparation prefix and returns false otherwise, so the caller keeps
/// routing. The GET routes answer directly; all other work needs POST, and each POST branch that
/// does not return early ends by sending the refreshed status.
/// </summary>
private bool HandlePreparationApi83(Ctx c,string path,string method) {
  // The prefix also covers preparationSummary, preparationSave and the other POST paths below.
  if(!path.StartsWith("/api/restaurant/preparation",StringComparison.Ordinal)) return false;
  // Initialization runs on every call, before any route reads Prep.
  AssertRestaurant(); InitializePreparation83();
  if(path=="/api/restaurant/preparationSummary"&&method=="GET"){ c.SendJson(U.O(new object[]{"ok",true,"summary",PreparationSummary83()}),200); return true; }
  if(path=="/api/restaurant/preparation"&&method=="GET"){ c.SendJson(PreparationStatus83(),200); return true; }
  if(method!="POST") throw new UserError("İşlem yöntemi geçersiz.");
  JObj d=c.Obj();
  // Only the Yönetici role may change stations and routes.
  if(path=="/api/restaurant/preparationSave"){ AssertRole(c,"Yönetici"); SavePreparationSettings83(d); Save(); }
  else if(path=="/api/restaurant/preparationRetry"){
    JObj job=Prep.ArrOrNew("jobs").FindByIdCi(d.Str("id"));
    // Optimistic check: the caller sends the attempts count it last saw, and the request is
    // refused if the job is gone, already sent, or has been attempted since.
    if(job==null || job.Str("status")=="sent" || U.I(job["attempts"])!=U.I(d["attempts"])) throw new UserError("Fiş durumu değişti. Listeyi yenileyin.");
    // Jobs left sending or uncertain may already have printed, so confirmUncertain must be the
    // boolean true; a string or a number is not accepted.
    if(U.In(job.Str("status"),"sending","uncertain") && !(d["confirmUncertain"] is bool && (bool)d["confirmUncertain"])) throw new UserError("Önce çıkan fişi kontrol edip tekrar göndermeyi onaylayın.");
    // The station is refreshed by id from the current settings so a retry uses an edited printer;
    // if the station was deleted, the job keeps its old copy.
    JObj station=Prep.ArrOrNew("stations").FindByIdCi(job.Obj("station")!=null?job.Obj("station").Str("id"):"");
    if(station!=null) job.Set("station",station.DeepCopy()); job.Set("status","pending").Set("error",""); Save();
    // Force makes the job print now even when preparation printing is switched off.
    InvokePreparationSafe83(true);
  } else if(path=="/api/restaurant/preparationClear"){ AssertRole(c,"Yönetici"); foreach(JObj j in Prep.ArrOrNew("jobs").Objs()) if(j.Str("status")!="sent" && j.Str("status")!="cancelled") j.Set("status","cancelled").Set("error","Kullanıcı temizledi; basılmadı."); Save(); }
  else if(path=="/api/restaurant/preparationPreview"){ JObj st=Prep.ArrOrNew("stations").FindByIdCi(d.Str("id"))??U.O(new object[]{"id","p","name",d.Str("name").Length>0?d.Str("name"):"Mutfak","paperWidth",80L,"fontSize",11.0,"copies",1L}); JObj actor=SessionUser(c); JObj preview=U.O(new object[]{"id","onizleme","station",st.DeepCopy(),"type",d.Str("type")=="delivery"?"delivery":"table","number",d.Str("type")=="test"?"TEST":"R000123","tableName","Masa 5","sectionName","Salon","customerName","Ayşe Yılmaz","oldLocation","","actor",actor!=null?actor.Str("displayName"):"Garson","note","","items",d.Str("type")=="cancel"?new JArr(new object[]{U.O(new object[]{"name","Adana Kebap","unit","Porsiyon","qty",1L,"kind","cancel","note",""}),U.O(new object[]{"name","Ayran","unit","Adet","qty",2L,"kind","cancel","note",""})}):d.Str("type")=="test"?new JArr(new object[]{U.O(new object[]{"name","Örnek ürün","unit","Adet","qty",1L,"kind","add","note","Türkçe: Çç Ğğ İı Öö Şş Üü"})}):new JArr(new object[]{U.O(new object[]{"name","Adana Kebap","unit","Porsiyon","qty",2L,"kind","add","note","Acılı, soğansız"}),U.O(new object[]{"name","Mercimek Çorbası","unit","Adet","qty",1L,"kind","add","note",""}),U.O(new object[]{"name","Kuzu Şiş","unit","Porsiyon","qty",1.5,"kind","add","note",""}),U.O(new object[]{"name","Ayran","unit","Adet","qty",1L,"kind","cancel","note",""})}),"createdAt",U.NowIso(),"attempts",0L});
    // The slip preview builds a fixed sample delivery order and renders it with the receipt
    // printer settings instead of a station's settings.
    if(d.Str("type")=="slip"){ JObj slip=U.O(new object[]{"id","onizleme","number","R000123","type","delivery","createdAt",U.NowIso(),"customerName","Ayşe Yılmaz","phone","0532 000 11 22","address","Bağdat Cad. No:10/4 Kadıköy","note","Zil bozuk, arayın","payPlan45","Nakit","courier89","Mehmet","items",new JArr(new object[]{U.O(new object[]{"name","Adana Kebap","unit","Porsiyon","qty",2L,"unitPrice",320.0,"listPrice",320.0,"total",640.0,"ikramQty",0L,"note","Acılı"}),U.O(new object[]{"name","Ayran","unit","Adet","qty",2L,"unitPrice",30.0,"listPrice",30.0,"total",60.0,"ikramQty",0L,"note",""})}),"total",700.0,"payments",new JArr()});
      // Paper width becomes 58 only when the setting is exactly 58 and 80 otherwise; the font is
      // one point larger than the receipt font, so 9 becomes 10.
      c.SendJson(U.O(new object[]{"ok",true,"paperWidth",U.I(SettingText("paperWidth","80"))==58?58:80,"fontSize",U.D(SettingText("receiptFontSize","9"))+1.0,"rows",new JArr(TextToRows61(DeliverySlip45(slip),ReceiptColumns()).Cast<object>())}),200); return true; }
    // Other types render the sample ticket for the chosen station, or for a default 80 mm station
    // named from the request (or Mutfak) when the id is unknown; cancel, test and ordinary types
    // get different sample items.
    c.SendJson(U.O(new object[]{"ok",true,"paperWidth",U.I(st["paperWidth"]),"fontSize",st.Num("fontSize"),"rows",new JArr(PreparationTicket54(preview).Cast<object>())}),200); return true;
  } else if(path=="/api/restaurant/preparationTest"){
    // Test tickets need a saved station and the Yönetici role.
    AssertRole(c,"Yönetici"); JObj station=Prep.ArrOrNew("stations").FindByIdCi(d.Str("id"));
    if(station==null) throw new UserError("Önce bölümü kaydedin."); JObj actor=SessionUser(c);
    // The test ticket is a real pending job, so it passes through the same queue and status
    // tracking as order tickets; the empty orderId and revision 0 tie it to no order.
    JObj job=U.O(new object[]{"id",U.NewId(),"key",U.NewId(),"orderId","","number","TEST","revision",0L,"station",station.DeepCopy(),"type","table","tableName","TEST MASASI","sectionName","TEST","oldLocation","","actor",actor!=null?actor.Str("displayName"):"","note","","items",new JArr(new object[]{U.O(new object[]{"name","Örnek ürün","unit","Adet","qty",1L,"kind","add","note","Türkçe: Çç Ğğ İı Öö Şş Üü"})}),"createdAt",U.NowIso(),"status","pending","attempts",0L,"error","","sentAt",""});
    Prep.ArrOrNew("jobs").Add(job); Save(); InvokePreparationSafe83(true);
  } else throw new UserError("Hazırlık yazıcı işlemi bulunamadı.");
  c.SendJson(PreparationStatus83(),200); return true;
}
/// <summary>
/// Routes the restaurant screens' requests. The business-sector route is checked first because it
/// lies outside the /api/restaurant/ prefix, and every other route must pass AssertRestaurant.
/// Read-only routes respond and return early; mutating routes fall through to one shared tail that
/// saves, runs the preparation queue and returns the whole restaurant state.
/// </summary>
private bool HandleRestaurantApi(Ctx c,string path,string method) {
  if(path=="/api/business/sector"&&method=="POST") {
    AssertRole(c,"Yönetici");
    JObj d=c.Obj();
    InitializeRestaurant();
    string sector=d.Str("sector");
    if(!IsKind22(sector)) throw new UserError("İş kolunu seçin.");
    if(!LicenseStatus().Bool("valid")) throw new UserError("İş kolu seçimi için aktif lisans gerekir.");
    // Switching away from restaurant is refused while any restaurant order is still open.
    if(ROrders.Objs().Any(o=>!o.Bool("closed")) && sector!="restaurant") throw new UserError("İş kolunu değiştirmeden önce açık restoran siparişlerini kapatın.");
    // SetLicenseSector always throws, so once the checks above pass, the request ends with the
    // message that the kind is assigned through the licence.
    SetLicenseSector(sector);
    c.SendJson(U.O(new object[]{"ok",true,"sector",sector}),200);
    return true;
  }
  if(!path.StartsWith("/api/restaurant/",StringComparison.Ordinal)) return false;
  AssertRestaurant();
  // Preparation routes are tried before the POST-only check because some of them are GET routes.
  if(HandlePreparationApi83(c,path,method)) return true;
  if(path=="/api/restaurant/state"&&method=="GET") { c.SendJson(U.O(new object[]{"ok",true,"restaurant",Restaurant,"preparation",PreparationSummary83()}),200); return true; }
  if(method!="POST") throw new UserError("İşlem yöntemi geçersiz.");
  JObj b=c.Obj();
  // Looks a payment up by the client's requestId so the screen can learn whether an earlier
  // payment went through; a miss still answers ok with found set to false.
  if(path=="/api/restaurant/paymentStatus") { JObj payment=FindRestaurantPaymentByRequest(b.Str("requestId")); c.SendJson(payment!=null?RestaurantPaymentResult(payment,true,"",""):U.O(new object[]{"ok",true,"found",false,"sale",null,"receipt",null}),200); return true; }
  if(path=="/api/restaurant/balance") { JObj o=GetRestaurantOrder(b.Str("id"),-1); c.SendJson(U.O(new object[]{"ok",true,"order",o,"balance",BalanceJson(RestaurantBalance(o))}),200); return true; }
  if(path=="/api/restaurant/payment") { c.SendJson(InvokeRestaurantPayment(b,SessionUser(c)),200); return true; }
  if(path=="/api/restaurant/adisyonPreview"||path=="/api/restaurant/adisyonPrint") {
    // Preview and print render the same lines, and the print path sends exactly what the response
    // returns.
    JObj o=GetRestaurantOrder(b.Str("id"),U.I(b["revision"])); string[] lines=AdisyonReceipt(o,b);
    if(path=="/api/restaurant/adisyonPrint") SendTextReceipt(lines,"Adisyon "+o.Str("number"),false);
    c.SendJson(U.O(new object[]{"ok",true,"lines",new JArr(lines.Cast<object>())}),200); return true;
  }
  if(path=="/api/restaurant/print") { JObj o=GetRestaurantOrder(b.Str("id"),-1); SendTextReceipt(RestaurantReceipt(o),"Sipariş "+o.Str("number"),false); c.SendJson(U.O(new object[]{"ok",true}),200); return true; }
  // Here a slip failure becomes an error for the request, whereas the status route only turns it
  // into a warning.
  if(path=="/api/restaurant/deliverySlip") { JObj d=GetRestaurantOrder(b.Str("id"),-1); string deliveryError=PrintDeliverySlipSafe45(d); if(deliveryError.Length>0) throw new UserError(deliveryError); c.SendJson(U.O(new object[]{"ok",true}),200); return true; }
  // Every route from here on mutates state; result is returned to the screen and deliverySlipError
  // gathers non-fatal notices.
  object result=null; JObj actor=SessionUser(c); string actorName=actor!=null?actor.Str("displayName"):""; string deliverySlipError="";
  if(path=="/api/restaurant/colors") { AssertRole(c,"Yönetici"); JObj colors=new JObj();
    // Each colour must be six hex digits after a hash, such as #1A2B3C, and is stored lower-cased
    // as #1a2b3c; one bad value rejects the request before tableColors is replaced.
    foreach(string key in new string[]{"free","occupied","ready"}) { if(!U.Match(b.Str(key),"^#[a-fA-F0-9]{6}$")) throw new UserError("Her masa durumu için geçerli bir renk seçin."); colors.Set(key,b.Str(key).ToLowerInvariant()); }
    Restaurant.Set("tableColors",colors);
  }
  else if(path=="/api/restaurant/move") result=MoveRestaurantTable(b);
  else if(path=="/api/restaurant/layout") { AssertRole(c,"Yönetici"); SaveRestaurantLayout(b); }
  else if(path=="/api/restaurant/order") result=SaveRestaurantOrder(b,actorName);
  else if(path=="/api/restaurant/status") {
    JObj o=GetRestaurantOrder(b.Str("id"),U.I(b["revision"]));
    // A copy of the order before the change is kept and passed with the changed order to
    // AddPreparationJobs83 when the order is cancelled.
    JObj before=o.DeepCopy();
    string status=b.Str("status");
    // Allowed moves are Yeni to Hazırlanıyor, Hazırlanıyor to Hazır, and Hazır to Serviste or
    // Yolda, with İptal possible from each of these; a status that is not a key, such as İptal
    // itself, allows no further change.
    Dictionary<string,string[]> transitions=new Dictionary<string,string[]>{{"Yeni",new[]{"Hazırlanıyor","İptal"}},{"Hazırlanıyor",new[]{"Hazır","İptal"}},{"Hazır",new[]{"Serviste","Yolda","İptal"}},{"Serviste",new[]{"İptal"}},{"Yolda",new[]{"İptal"}}};
    if(!transitions.TryGetValue(o.Str("status"),out string[] allowed) || !U.In(status,allowed)) throw new UserError("Sipariş durumu geçişi geçersiz.");
    if(status=="Yolda" && o.Str("type")!="delivery") throw new UserError("Yolda durumu yalnızca paket servis içindir.");
    if(status=="İptal") {
      // Cancelling is refused while any payment is recorded, so a cancelled order carries no
      // payments.
      if(RestaurantPayments(o).Count>0) throw new UserError("Ödeme alınmış adisyon iptal edilemez. Önce ödemeleri sonuncudan başlayarak iptal edin.");
      // The order is closed and the reason is added to its note; each item in a snapshot of the
      // list is then voided at its full quantity with the adisyon source.
      string reason=ReadRestaurantText(b["reason"],300,true); o.Set("closed",true).Set("closedAt",U.NowIso()).Set("note",o.Str("note")+" / İptal: "+reason);
      foreach(JObj foundItem in (o.Arr("items")??new JArr()).Objs().ToList()) AddRestaurantVoid89(o,foundItem,foundItem.Num("qty"),reason,actorName,"adisyon");
    }
    // On Hazır, the product id and quantity of every current item are recorded in readyItems89.
    if(status=="Hazır") { JArr ready=new JArr(); foreach(JObj foundItem in (o.Arr("items")??new JArr()).Objs()) ready.Add(U.O(new object[]{"productId",foundItem.Str("productId"),"qty",foundItem.Num("qty")})); o.Set("readyItems89",ready); }
    // The revision grows by one, for example from 4 to 5, so a client holding the old revision
    // fails its next check; cancel tickets are queued only after the new status is set.
    o.Set("status",status).Set("revision",(long)U.I(o["revision"])+1).Set("updatedAt",U.NowIso()); result=o; if(status=="İptal") AddPreparationJobs83(before,o,actorName,"cancel");
    // A delivery order reaching Hazır prints its slip automatically when the deliverySlip feature
    // is on; a failure becomes a warning and does not undo the status.
    if(status=="Hazır" && o.Str("type")=="delivery" && TestRestaurantFeature89("deliverySlip")) deliverySlipError=PrintDeliverySlipSafe45(o);
    { string note99=OnlineRestStatus99(o,status); if(note99.Length>0) deliverySlipError=(deliverySlipError.Length>0?deliverySlipError+" · ":"")+note99; }
  } else if(path=="/api/restaurant/features") { AssertRole(c,"Yönetici"); result=SaveRestaurantFeatures89(b); }
  else if(path=="/api/restaurant/merge") result=MergeRestaurantOrders89(b,actorName);
  else if(path=="/api/restaurant/transfer") result=MoveRestaurantItems89(b,actorName);
  else if(path=="/api/restaurant/complimentary") result=SetRestaurantComplimentary89(b,actorName);
  else if(path=="/api/restaurant/reservation") result=SaveRestaurantReservation89(b);
  else if(path=="/api/restaurant/courier") result=SetRestaurantCourier89(b);
  else if(path=="/api/restaurant/guests") result=SetRestaurantGuests89(b);
  else if(path=="/api/restaurant/address") result=SaveRestaurantAddress(b);
  else if(path=="/api/restaurant/addressDelete") { Restaurant.ArrOrNew("addresses").RemoveAll(o=>o is JObj && U.Eq(((JObj)o).Str("id"),b.Str("id"))); }
  else throw new UserError("Restoran işlemi bulunamadı.");
  // One save covers all mutating routes and comes before printing, so the change and any queued
  // jobs are stored even if printing fails.
  Save();
  // Without force, the queue runs only when preparation printing or the kitchen fallback calls for
  // it.
  List<string> warnings=InvokePreparationSafe83(false);
  // Messages containing bildirilemedi are passed as they are; all others get the Paket fişi
  // prefix.
  if(deliverySlipError.Length>0) warnings.Add(deliverySlipError.Contains("bildirilemedi")?deliverySlipError:"Paket fişi: "+deliverySlipError);
  c.SendJson(U.O(new object[]{"ok",true,"result",result,"restaurant",Restaurant,"preparation",PreparationSummary83(),"preparationWarnings",new JArr(warnings.ConvertAll(x=>(object)x))}),200); return true;
}
// Windows print helper used by the adisyon and order prints.
public void SendTextReceipt(string[] lines,string documentName,bool openDrawer) {
  var receipt=new BelrevexReceiptRows76(); foreach(string line in lines) receipt.Add(line);
  // In Windows mode the copy count is handed to PrintTextLines; in raw mode the loop below sends
  // the job once per copy.
  string printer=SelectedPrinter(); short copies=(short)U.I(SettingText("receiptCopies","1"));
  if(SettingText("receiptPrintMethod","windows")=="windows") {
    PrintTextLines(printer,lines,documentName,U.I(SettingText("paperWidth","80")),(float)U.D(SettingText("receiptFontSize","9")),(float)U.D(SettingText("receiptMargin","3")),(float)U.D(SettingText("receiptLineSpacing","1.2")),copies,ReceiptColumns(),SettingBool("receiptBold",true),ReceiptFont54(),SettingBool("receiptItalic",false),SettingBool("receiptUnderline",false));
    // The drawer command goes out as a separate raw job after the text job.
    if(openDrawer) RawSend(printer,new byte[]{27,112,0,25,250},"BelvaTor Çekmece");
  } else for(int i=0;i<copies;i++) RawSend(printer,ConvertReceiptBytes(lines,openDrawer && i==0),documentName);
}

// Business kind assigned by the licence; empty without a valid licence.
private string LicenseSector()
{
  JObj lic=LicenseStatus();
  // Returns the kind trimmed and lower-cased only when the licence is valid and IsKind22 accepts
  // the stored value; otherwise it returns an empty string.
  return(lic.Bool("valid") && IsKind22(lic.Str("sector")))?lic.Str("sector").Trim().ToLowerInvariant():"";
}
// Copies the licensed business kind into the settings.
public void SyncLicenseSector()
{
  string k=LicenseSector();
  // sectorLocked is true exactly when a licensed kind was found.
  Settings.Set("businessSector",SectorBase22(k)).Set("businessKind",k).Set("businessKindName",KindName22(k)).Set("sectorLocked",k.Length>0);
  // The licence's customer name becomes the business name.
  ApplyLicenseBusinessName();
}
// Follow the licence payload when the shop name was not explicitly changed by the operator.
public void ApplyLicenseBusinessName()
{
  // Any exception is swallowed, so licence problems never stop the caller.
  try{
    JObj lic=LicenseStatus();
    if(!lic.Bool("valid"))return;
    string customer=lic.Str("customer").Trim();
    // Customer names that are empty, longer than 120 characters or equal to the default name are
    // ignored.
    if(customer.Length==0 || customer.Length>120 || U.Eq(customer,"BELREVEX MARKET"))return;
    string current=Settings.Str("businessName").Trim();
    bool hasApplied=Settings.Has("licenseNameApplied"); // preserve an existing manual name.
    string previous=Settings.Str("licenseNameApplied");
    // The name is replaced when none is set, when it is still the default, or when it still equals
    // the last applied licence name and the licence name has changed; with A applied, A current
    // and B in the licence the result is B, but a manually typed C stays.
    if(current.Length==0 || U.Eq(current,"BELREVEX MARKET") || (hasApplied && !U.Eq(previous,customer) && U.Eq(current,previous))) Settings.Set("businessName",customer);
    // The last licence name seen is recorded even when the business name was kept, so later
    // comparisons use it.
    if(!hasApplied || !U.Eq(previous,customer))Settings.Set("licenseNameApplied",customer);
  }catch{}
}

// The business kind is assigned only through the licence.
private void SetLicenseSector(string sector)
{
  throw new UserError("İş kolu bu programdan değiştirilemez. Belrevex Bilişim lisans yönetim panelinden atanır.");
}

// Phone-keyed address book: the last 10 digits of the phone identify an entry. Only delivery orders feed it.
public static string PhoneKey90(string phone) {
  System.Text.StringBuilder b=new System.Text.StringBuilder();
  string src=phone ?? "";
  // Keeps only digits and then the last ten, so +90 532 000 11 22 and 0532 000 11 22 both become
  // 5320001122; null gives an empty key.
  for(int i=0;i<src.Length;i++) { char ch=src[i]; if(ch>='0' && ch<='9') b.Append(ch); }
  string digits=b.ToString();
  return digits.Length>10 ? digits.Substring(digits.Length-10) : digits;
}
/// <summary>
/// Inserts or updates an entry from a delivery order that has a phone. Keys shorter than seven
/// digits are skipped, and once the book holds 5000 entries new phones are not added, though
/// existing entries still update.
/// </summary>
private void UpdateAddressBook90(JObj o) {
  if(o.Str("type")!="delivery" || !U.B(o["phone"]) || State.Obj("restaurant")==null) return;
  string key=PhoneKey90(o.Str("phone")); if(key.Length<7) return;
  // Entries match by the recomputed key rather than the stored text, so differently formatted
  // numbers reach the same entry.
  JArr book=Restaurant.ArrOrNew("addresses"); JObj found=book.Objs().FirstOrDefault(x=>PhoneKey90(x.Str("phone"))==key);
  if(found==null) {
    if(book.Count>=5000) return;
    found=U.O(new object[]{"id",U.NewId(),"name","","phone","","address","","note",""}); book.Add(found);
  }
  // Name and address are overwritten only when the order has values for them, while the phone
  // always takes the order's latest form.
  if(U.B(o["customerName"])) found.Set("name",o.Str("customerName"));
  found.Set("phone",o.Str("phone"));
  if(U.B(o["address"])) found.Set("address",o.Str("address"));
}

// Rounds to two decimals, halves away from zero.
private static double R2s(double v){return Math.Round(v,2,MidpointRounding.AwayFromZero);}
}
}
