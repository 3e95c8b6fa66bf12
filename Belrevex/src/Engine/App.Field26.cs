/*
 * Builds, posts and lists the back-office records kept in the f26 state: it saves sales and
 * purchase invoices, builds the summary the screen shows, completes home deliveries as sales, and
 * routes /api/f26/ requests. An invoice is checked line by line and totalled. It can then be
 * posted to a customer balance or the supplier ledger, and it can move product stock. F26Public
 * reads the stored invoices, bank accounts and transactions, and live restaurant delivery orders,
 * and returns capped, sorted lists. CompleteF26Delivery sends a built sale through the normal
 * /api/sale handler, and only after that does it mark the delivery as delivered.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Belrevex.Core;
namespace Belrevex.Engine{ public sealed partial class App{
JObj SaveF26Invoice(JObj f, JObj b, string uname){
string type=b.Str("type"); if(!U.In(type,"sales","purchase")) throw new UserError("Fatura türünü seçin.");
JArr lines=new JArr(); foreach(JObj l in (b.Arr("lines")??new JArr()).Objs()){
// Lines with an empty description are skipped silently, so a form's blank rows do not cause an
// error.
string desc=ReadRestaurantText(l["desc"],120,false); if(desc.Length==0) continue;
double qty=OperationNumber(l["qty"],.001,10000000,"Miktar"), price=OperationNumber(l["price"],0,100000000,"Birim fiyat"), rate=OperationNumber(l["vat"],0,100,"KDV");
double lineNet=F26Money(qty*price); lines.Add(U.O("desc",desc,"qty",qty,"unit",ReadRestaurantText(l["unit"],20,false),"price",price,"vat",rate,"net",lineNet,"vatAmount",F26Money(lineNet*rate/100),"productId",l.Str("productId")));
}
if(lines.Count==0) throw new UserError("Faturaya en az bir satır ekleyin.");
double net=0, vat=0; foreach(JObj l in lines.Objs()){net+=l.Num("net");vat+=l.Num("vatAmount");}
// party stays null when partyType is neither customer nor supplier, or when the id is not found.
// The invoice then keeps the typed name and is stored with partyType "other".
JObj party=null; string partyType=b.Str("partyType"); if(partyType=="customer") party=FindCustomer(b.Str("partyId")); else if(partyType=="supplier") party=Arr("suppliers").FindByIdCi(b.Str("partyId"));
string name=party!=null?party.Str("name"):ReadRestaurantText(b["partyName"],120,true);
// The sequence goes up for every saved invoice, even when the caller supplies its own number.
f.Set("invoiceSeq",U.I(f["invoiceSeq"])+1);
// The automatic number is a prefix, the current four-digit year and the sequence padded to five
// digits, so sequence 42 ends in 00042.
string no=ReadRestaurantText(b["no"],30,false); if(no.Length==0) no=(type=="sales"?"SF":"AF")+DateTime.Now.ToString("yyyy",U.Inv)+Tf("{0:00000}",U.I(f["invoiceSeq"]));
string date=F26Date(b["date"],"Fatura tarihi",false); if(date.Length==0)date=DateTime.Now.ToString("yyyy-MM-dd",U.Inv);
JObj inv=U.O("id",U.NewId(),"type",type,"no",no,"date",date,"dueDate",F26Date(b["dueDate"],"Vade tarihi",false),
"partyType",party!=null?partyType:"other","partyId",party!=null?party.Str("id"):"","partyName",name,"partyTax",ReadRestaurantText(b["partyTax"],60,false),"partyAddress",ReadRestaurantText(b["partyAddress"],200,false),
"lines",lines,"net",F26Money(net),"vat",F26Money(vat),"total",F26Money(net+vat),"paid",0d,"payments",new JArr(),"note",ReadRestaurantText(b["note"],300,false),
"posted",false,"stockApplied",false,"createdAt",U.NowIso(),"userName",uname);
K16InvoiceTax(b,inv);
// Posting needs a matched party. A customer's balance goes up by K16Payable(inv), while a supplier
// gets a new ledger row whose reference is the invoice id.
if(b.Bool("post")&&party!=null){ if(partyType=="customer") party.Set("balance",F26Money(party.Num("balance")+K16Payable(inv))); else {InitializeOperationsState(); Arr("supplierLedger").Add(U.O("id",U.NewId(),"date",U.NowIso(),"supplierId",party["id"],"supplierName",party["name"],"type","Fatura","amount",K16Payable(inv),"method","Devir","note","Alış faturası "+no,"userName",uname,"reference",inv["id"]));} inv.Set("posted",true);}
// A purchase adds each line's quantity to stock and a sale subtracts it, rounded to 3 decimals;
// stock 10 minus a sold qty of 2.5 gives 7.5. Lines with no product, or with a product that is not
// found, are skipped.
if(b.Bool("stock"))foreach(JObj line in lines.Objs()){ if(!U.B(line["productId"]))continue; JObj pr=FindProduct(line.Str("productId")); if(pr==null)continue; double d=type=="purchase"?line.Num("qty"):-line.Num("qty"); pr.Set("stock",Math.Round(pr.Num("stock")+d,3)); AddStockMovement(pr.Str("id"),d,type=="purchase"?"Alış faturası":"Satış faturası","Fatura "+no,State["sequence"]);}
if(b.Bool("stock")) inv.Set("stockApplied",true);
f.ArrOrNew("invoices").Add(inv); return inv;}
public JObj F26Public(){
// A bank balance is the opening amount, plus every transaction of type "in", minus every other
// transaction for that account.
JObj f=InitializeF26(); JArr banks=new JArr(); foreach(JObj a in f.ArrOrNew("banks").Objs()){double bal=a.Num("opening")
;foreach(JObj t in f.ArrOrNew("bankTx").Objs()) if(U.Eq(t.Str("accountId"),a.Str("id"))){if(t.Str("type")=="in")bal+=t.Num("amount");else bal-=t.Num("amount");} banks.Add(U.O("id",a["id"],"name",a["name"],"bank",a["bank"],"iban",a["iban"],"opening",a["opening"],"balance",F26Money(bal),"isPos",a.Bool("isPos"),"posCommission",a.Num("posCommission"),"posValorDays",a["posValorDays"],"posDevice",a.Str("posDevice"),"posDefault",a.Bool("posDefault")));}
// Delivery orders are read only when the sector is restaurant and restaurant state exists. A
// closed order drops off the list 12 hours after closedAt, so one closed 13 hours ago is left out.
JArr deliveries=new JArr(); if(U.Eq(Settings.Str("businessSector"),"restaurant")&&State.Obj("restaurant")!=null)foreach(JObj o in ROrders.Objs()){ if(o.Str("type")!="delivery")continue; if(o.Bool("closed")&&(DateTime.Now-U.ParseDate(o["closedAt"],DateTime.MinValue)).TotalHours>=12)continue;
// remaining is 0 for a closed order. An open order shows the remaining balance once it has
// payments, and its full total when it has none.
JObj m=f.ObjOrNew("deliveryMeta").Obj(o.Str("id")); JArr its=new JArr(); foreach(JObj i in (o.Arr("items")??new JArr()).Objs())its.Add(U.O("name",i["name"],"qty",i["qty"])); deliveries.Add(U.O("orderId",o["id"],"no",o["number"],"createdAt",o["createdAt"],"customerName",o["customerName"],"phone",o["phone"],"address",o["address"],"note",o["note"],"total",o.Num("total"),"closed",o.Bool("closed"),"status",RestDeliveryStatus45(o,m),"orderStatus",o.Str("status"),"payPlan",o.Str("payPlan45").Length>0?o.Str("payPlan45"):"Nakit","revision",o["revision"],"remaining",o.Bool("closed")?0:RestaurantPayments(o).Count>0?(double)RestaurantBalance(o).Remaining:o.Num("total"),"courierId",m!=null?m["courierId"]:"","courierPayment",m!=null?m.Str("payment"):"","items",its));}
// Lists are sorted with ordinal comparison on ISO date strings. Deliveries are cut to the newest
// 300, bank transactions and invoices to 1000, and the SMS log to its last 100 entries. Cheques
// are sorted by due date, earliest first, and are not cut.
return U.O("campaigns",f.ArrOrNew("campaigns"),"loyalty",f["loyalty"],"couriers",f.ArrOrNew("couriers"),"deliveries",ArrOf(f.ArrOrNew("deliveries").Objs().OrderByDescending(x=>x.Str("createdAt"),StringComparer.Ordinal).Take(300).ToList()),
"restaurantDeliveries",deliveries,"banks",banks,
"bankTx",ArrOf(f.ArrOrNew("bankTx").Objs().OrderByDescending(x=>x.Str("date"),StringComparer.Ordinal).ThenByDescending(x=>x.Str("createdAt"),StringComparer.Ordinal).Take(1000).ToList()),
"invoices",ArrOf(f.ArrOrNew("invoices").Objs().OrderByDescending(x=>x.Str("date"),StringComparer.Ordinal).ThenByDescending(x=>x.Str("createdAt"),StringComparer.Ordinal).Take(1000).ToList()),
"cheques",ArrOf(f.ArrOrNew("cheques").Objs().OrderBy(x=>x.Str("dueDate"),StringComparer.Ordinal).ToList()),"sms",f["sms"],"smsLog",new JArr(f.ArrOrNew("smsLog").ToList().Count>100?f.ArrOrNew("smsLog").ToList().GetRange(f.ArrOrNew("smsLog").ToList().Count-100,100):f.ArrOrNew("smsLog").ToList()),
"wa",F26WaPublic99(f),"kiosk",f["kiosk"],"sector",Settings.Str("businessSector"));}
/// <summary>
/// Delivered and cancelled records are rejected. An unknown payment becomes Kart if the record was
/// Kart, and Nakit otherwise. The sale runs as the session user, and the record is marked delivered
/// only after the sale succeeds, so a failed sale leaves the delivery open.
/// </summary>
JObj CompleteF26Delivery(Ctx context,JObj b){JObj m=InitializeF26().ArrOrNew("deliveries").FindByIdCi(b.Str("id"));if(m==null)throw new UserError("Sipariş bulunamadı.");if(U.In(m.Str("status"),"Teslim edildi","İptal"))throw new UserError("Sipariş tamamlanmış.");string pay=b.Str("payment");if(!U.In(pay,"Nakit","Kart","Veresiye"))pay=m.Str("payment")=="Kart"?"Kart":"Nakit";JObj oldUser=SessionUser(context);JArr items=new JArr();foreach(JObj i in (m.Arr("items")??new JArr()).Objs())items.Add(U.O("productId",i["productId"],"qty",i["qty"],"priceLevel",U.B(i["priceLevel"])?U.I(i["priceLevel"]):1L));JObj req=U.O("payment",pay,"customerId",m.Str("customerId"),"received",0L,"payExact",true,"mixedCash",0L,"mixedCard",0L,"discountPercent",0L,"discountMode","percent","discountValue",0L,"note","Paket servis "+m.Str("no")+" · "+m.Str("customerName"),"print",b.Bool("print"),"items",items);Ctx c=Ctx.Internal("POST","/api/sale",req);c.TerminalUser=oldUser;HandleApi(c,"/api/sale");JObj r=c.JsonValue as JObj;if(r==null||!r.Bool("ok"))throw new UserError("Satış kaydedilemedi.");JObj sale=r.Obj("sale");m.Set("status","Teslim edildi").Set("saleId",sale.Str("id")).Set("updatedAt",U.NowIso()).Set("payment",pay);Save();return U.O("ok",true,"sale",sale,"printError",r["printError"],"f26",F26Public());}
/// <summary>
/// Returns false for other paths so the caller can try other handlers. Captured terminal requests
/// are refused unless they are flagged F26Internal, and a body is read only for POST.
/// </summary>
bool HandleF26Api(Ctx c,string path,string method){ if(!path.StartsWith("/api/f26/",StringComparison.Ordinal))return false; if(c.TerminalCapture&&!c.F26Internal)throw new UserError("Bu işlem yalnız ana kasadan yapılır."); JObj user=SessionUser(c); string sub=path.Substring("/api/f26/".Length); JObj b=method=="POST"?c.Obj():new JObj();
if(sub=="delivery/complete"){c.SendJson(CompleteF26Delivery(c,b),200);return true;}
// The kiosk page is opened on the local port with the kiosk token as its k parameter, and only
// when the kiosk is enabled.
if(sub=="kiosk/open"){JObj f=InitializeF26();if(!f.Obj("kiosk").Bool("enabled"))throw new UserError("Önce self servisi açın.");string url="http://127.0.0.1:"+Port.ToString()+"/kiosk.html?k="+f.Obj("kiosk").Str("token");OpenUrl(url);c.SendJson(U.O("ok",true,"url",url),200);return true;}
c.SendJson(InvokeF26(sub,b,user),200);return true;}
/// <summary>
/// When OpenUrlHook is set it handles the URL instead of the shell launch.
/// </summary>
public void OpenUrl(string url){ if(OpenUrlHook!=null){OpenUrlHook(url);return;} try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch{} }
string RestDeliveryStatus45(JObj o,JObj meta){ if(o.Bool("closed"))return o.Str("status")=="İptal"?"İptal":"Teslim edildi";
// An open order whose delivery meta says delivered is shown as awaiting payment, because the order
// itself is not yet closed.
string s=meta!=null?meta.Str("status"):""; if(s=="Teslim edildi")return "Ödeme bekliyor"; if(s=="Yolda")return "Yolda"; if(s=="İptal")return "İptal";
return o.Str("status")=="Hazır"?"Hazır":"Hazırlanıyor";}
}}
