/*
 * Records restaurant bill payments against open orders and works out each order's remaining
 * balance from the payment sales already stored. InvokeRestaurantPayment first looks for an
 * earlier sale with the client's request id and returns it when the request fingerprint matches.
 * Otherwise it loads the order at the expected revision, gets its balance from RestaurantBalance,
 * and turns the chosen mode into item lines and an amount to charge. It then updates stock,
 * customer balance and shift totals, adds the sale, bumps the order revision and saves. Fiscal and
 * receipt output run only after the save, so their failures come back as error strings and do not
 * undo the payment. AssertRestaurantPaidEdit uses the same balance to block order edits that would
 * go below payments already taken.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Belrevex.Core;

namespace Belrevex.Engine {
  public sealed partial class App : IDisposable {
    public void InitializeRestaurant() {
      // The restaurant structure is created only when it is missing, so repeated calls keep
      // existing sections, tables and orders.
      if(State["restaurant"] == null) State.Set("restaurant", U.O("sections", new JArr(), "tables", new JArr(), "orders", new JArr(), "addresses", new JArr(), "sequence", 1L));
      // An empty sector defaults to "market". AssertRestaurant later requires "restaurant", so
      // this default alone never passes that check.
      if (!U.B(Settings["businessSector"])) Settings.Set("businessSector", "market");
      InitializeRestaurantFeatures89();
    }
    /// <summary>
    /// A sale counts as a payment of this order only when it links to the order id, carries a
    /// restaurantPayment block and is not cancelled. Cancelling a payment sale therefore puts its
    /// share back into the balance.
    /// </summary>
    public List<JObj> RestaurantPayments(JObj order) {
      var res=new List<JObj>(); var id=order.Str("id");
      foreach(var sale in Arr("sales").Objs()) if(U.Eq(sale.Str("restaurantOrderId"),id) && U.B(sale["restaurantPayment"]) && !sale.Bool("cancelled")) res.Add(sale);
      return res;
    }
    /// <summary>
    /// The balance is rebuilt from the stored payment sales on every call, not read from the
    /// paidTotal or remainingTotal fields kept on the order.
    /// </summary>
    public RBalance RestaurantBalance(JObj order) {
      var payments=RestaurantPayments(order);
      decimal paid=0,disc=0,advance=0;
      foreach(var p in payments) {
        paid+=Dec(p["total"]); disc+=Dec(p["discountAmount"]);
        var meta=p.Obj("restaurantPayment");
        // Advance is money taken by amount payments that item payments have not used up yet.
        // Example: on a 50 bill, a 30 amount payment adds 30. A later "all" payment with lines
        // worth 50 charges only the remaining 20 and records advanceApplied 30, which brings the
        // advance back to 0.
        if(U.Eq(meta.Str("mode"),"amount")) advance+=Dec(p["total"]);
        advance-=Dec(meta["advanceApplied"]);
      }
      // Total and Remaining use the discounted order total from SaleDiscount, not the raw sum of
      // the item lines.
      var d=SaleDiscount(order.Num("total"),order);
      var bal=new RBalance();
      decimal gross=0;
      foreach(var line in (order.Arr("items")??new JArr()).Objs()) {
        decimal qty=0,grossPaid=0;
        // Payment lines are matched to order lines by productId alone. Amount-mode payments carry
        // no items, so they lower Remaining but never the unpaid quantities.
        foreach(var p in payments) foreach(var pl in (p.Arr("items")??new JArr()).Objs())
          if(U.Eq(pl.Str("productId"),line.Str("productId"))) {qty+=Dec(pl["qty"]);grossPaid+=Dec(pl["total"]);}
        decimal remQty=RD(Dec(line["qty"])-qty,3), remGross=RD(Dec(line["total"])-grossPaid,2);
        gross+=remGross;
        bal.Lines.Add(new RBalanceLine{ProductId=line.Str("productId"),Name=line.Str("name"),Unit=line.Str("unit"),UnitPrice=line["unitPrice"],Vat=line["vat"],Qty=line["qty"],PaidQty=qty,RemainingQty=remQty,PaidGross=grossPaid,RemainingGross=remGross});
      }
      // Remaining is the discounted total minus the money paid. GrossRemaining is the undiscounted
      // value of unpaid quantities, so the two differ by the discount not yet allocated and by any
      // advance.
      bal.Total=(decimal)d.Total; bal.Paid=paid; bal.Remaining=RD((decimal)d.Total-paid,2); bal.Advance=advance;
      bal.DiscountRemaining=RD((decimal)d.Amount-disc,2); bal.GrossRemaining=gross; bal.Payments=payments;
      return bal;
    }
    static JObj BalanceJson(RBalance b) {
      var lines=new JArr();
      // Stored line fields such as unitPrice, vat and qty are passed through as they are; only the
      // derived decimal figures go through Dbl.
      foreach(var l in b.Lines) lines.Add(U.O("productId",l.ProductId,"name",l.Name,"unit",l.Unit,"unitPrice",l.UnitPrice,"vat",l.Vat,"qty",l.Qty,"paidQty",Dbl(l.PaidQty),"remainingQty",Dbl(l.RemainingQty),"paidGross",Dbl(l.PaidGross),"remainingGross",Dbl(l.RemainingGross)));
      return U.O("total",Dbl(b.Total),"paid",Dbl(b.Paid),"remaining",Dbl(b.Remaining),"advance",Dbl(b.Advance),"discountRemaining",Dbl(b.DiscountRemaining),"grossRemaining",Dbl(b.GrossRemaining),"lines",lines,"payments",new JArr(b.Payments.ConvertAll(x=>x)));
    }
    /// <summary>
    /// Returns at once for new orders or orders with no live payments. Otherwise the discount mode
    /// and value must not change, no product may drop below its paid quantity, and the new total
    /// must stay strictly above the amount paid. An equal total is rejected so the bill is closed
    /// through the payment screen rather than left open at zero.
    /// </summary>
    void AssertRestaurantPaidEdit(JObj old,JArr items,JObj body,double total) {
      if(old==null || RestaurantPayments(old).Count==0) return;
      Discount oldD=SaleDiscount(old.Num("total"),old), newD=SaleDiscount(total,body);
      if(oldD.Mode!=newD.Mode || oldD.Value!=newD.Value) throw new UserError("Ödeme alınmış adisyonun iskonto oranı/tutarı değiştirilemez.");
      var bal=RestaurantBalance(old);
      foreach(var l in bal.Lines){
        // The first new item row with the same productId is checked. A product removed from the
        // edit has no row and is checked with null.
        JObj row=null; foreach(var r in items.Objs()) if(U.Eq(r.Str("productId"),l.ProductId)) {row=r;break;}
        if(Dec(row!=null?row["qty"]:null)<l.PaidQty) throw new UserError("Ödemesi alınmış ürün miktarı azaltılamaz. Önce ilgili ödemeyi iptal edin.");
      }
      if((decimal)newD.Total<bal.Paid) throw new UserError("Adisyon toplamı alınan ödemelerin altına düşürülemez.");
      if((decimal)newD.Total==bal.Paid) throw new UserError("Kalan hesabı ödeme ekranından kapatın; adisyonu sıfır bakiyeyle açık bırakamazsınız.");
    }
    JObj FindRestaurantPaymentByRequest(string requestId) {
      // Ids must be 16 to 80 letters, digits or hyphens. The scan includes cancelled sales, so a
      // cancelled payment still holds its id and a retry returns the cancelled record.
      if(!U.Match(requestId,"^[a-zA-Z0-9-]{16,80}$")) throw new UserError("Ödeme işlem kimliği geçersiz. Önceki ödeme kaydını kontrol edin.");
      foreach(var sale in Arr("sales").Objs()) { var m=sale.Obj("restaurantPayment"); if(m!=null && U.CEq(m.Str("requestId"),requestId)) return sale; }
      return null;
    }
    JObj RestaurantPaymentResult(JObj sale,bool duplicate=false,string printError="",string fiscalError="") {
      var meta=sale.Obj("restaurantPayment");
      // A stored sale without an id, order link, payment block or request id is refused rather
      // than returned as a partial result.
      if(sale.Str("id").Length==0 || sale.Str("restaurantOrderId").Length==0 || meta==null || meta.Str("requestId").Length==0) throw new UserError("Ödeme kaydının işlem bilgileri doğrulanamadı.");
      var receipt=U.O("id",sale.Str("id"),"orderId",sale.Str("restaurantOrderId"),"requestId",meta.Str("requestId"),"amount",Dbl(Dec(sale["total"])),"payer",meta.Str("payer"),"remaining",Dbl(Dec(meta["remaining"])),"equalPeopleAfter",(long)U.I(meta["equalPeopleAfter"]),"cancelled",sale.Bool("cancelled"));
      // "closed" comes from the remaining amount saved with this payment, not from the current
      // state of the order.
      return U.O("ok",true,"found",true,"duplicate",duplicate,"sale",sale,"receipt",receipt,"cancelled",sale.Bool("cancelled"),"closed",Dec(meta["remaining"])==0 && !sale.Bool("cancelled"),"printError",printError??"","fiscalError",fiscalError??"");
    }
    public JObj InvokeRestaurantPayment(JObj body,JObj user) {
      AssertRestaurant();
      // Ödeme anahtarı istemcide üretilen işlem kimliğidir; kayıp yanıt, ağ kopması veya
      // kullanıcı tekrar denemesi mevcut kaydı döndürür, aynı adisyona ikinci satış oluşturmaz.
      var reqId=body.Str("requestId");
      if(!U.Match(reqId,"^[a-zA-Z0-9-]{16,80}$")) throw new UserError("Ödeme işlem kimliği geçersiz. Ödeme ekranını yeniden açın.");
      var fingerprintItems=new JArr();
      var rawItems=body.Arr("items");
      // The fingerprint uses the fields exactly as the client sent them, before validation. A
      // retry must resend the same body to be matched, and a different body under the same id is
      // rejected.
      if(rawItems!=null) foreach(var x in rawItems.Objs()) fingerprintItems.Add(U.O("productId",x.Str("productId"),"qty",x.Str("qty")));
      var fingerprintBody=U.O("id",body.Str("id"),"revision",(long)U.I(body["revision"]),"mode",body.Str("mode"),"amount",body.Str("amount"),"payer",body.Str("payer"),"payment",body.Str("payment"),"received",body.Str("received"),"mixedCash",body.Str("mixedCash"),"mixedCard",body.Str("mixedCard"),"customerId",body.Str("customerId"),"print",body.Bool("print"),"items",fingerprintItems);
      // equalPeople enters the hash only in equal mode, so any value sent with other modes has no
      // effect.
      if(body.Str("mode")=="equal") fingerprintBody.Set("equalPeople",body.Str("equalPeople"));
      string requestHash=HashText(Belrevex.Core.Json.Write(fingerprintBody));
      // Hatayla cevap kaybolmuş aynı istekte ağır doğrulamadan önce dön.
      var previous=FindRestaurantPaymentByRequest(reqId);
      // A duplicate returns before the order lookup, revision check and balance check. A retry
      // therefore still succeeds after the first call closed the order or bumped its revision, and
      // printing and fiscal output are not repeated.
      if(previous!=null) {
        if(previous.Obj("restaurantPayment").Str("requestHash")!=requestHash) throw new UserError("Aynı işlem kimliği farklı bir ödeme için kullanılamaz.");
        return RestaurantPaymentResult(previous,true);
      }
      // A stale client revision or a closed order is rejected here.
      var ord=GetRestaurantOrder(body.Str("id"),U.I(body["revision"]));
      var bal=RestaurantBalance(ord);
      if(bal.Remaining<=0) throw new UserError("Bu adisyonda ödenecek bakiye kalmadı.");
      string mode=body.Str("mode");
      if(!U.In(mode,"all","items","amount","equal")) throw new UserError("Ödeme seçeneği geçersiz.");
      decimal customAmount=0; int peopleCount=0;
      if(mode=="equal"){
        double people=body.Num("equalPeople");
        // The people count must be a whole number from 1 to 10000, and at most Remaining times
        // 100, so each share is at least one kuruş. Example: a remaining of 0.05 allows at most 5
        // people.
        if(U.Bad(people)||people!=Math.Floor(people)||people<1||people>10000||(decimal)people>bal.Remaining*100) throw new UserError("Geçerli kişi sayısı girin; kişi başına en az 1 kuruş düşmelidir.");
        peopleCount=(int)people;
        var share=RDA(bal.Remaining/(decimal)peopleCount,2);
        // The client must send exactly the share computed from the current remaining. A balance
        // changed by another payment rejects the request, and equal mode then continues as an
        // amount payment.
        if(Dec(body["amount"])!=share) throw new UserError("Kişi başına tutar değişti. Güncel hesabı kontrol edin.");
        mode="amount";
      }
      if(mode=="amount"){
        double amt=body.Num("amount");
        if(U.Bad(amt)||amt<=0) throw new UserError("Geçerli bir ödeme tutarı girin.");
        customAmount=RDA((decimal)amt,2);
        if(customAmount<=0||customAmount>bal.Remaining) throw new UserError("Ödeme tutarı kalan hesaptan fazla veya sıfır olamaz.");
        // An amount equal to the whole remaining becomes "all", so the final payment also settles
        // the items and their stock.
        if(customAmount==bal.Remaining) mode="all";
      }
      var lines=new List<JObj>(); decimal gross=0,discPaid=0,advanceApplied=0;
      if(mode!="amount"){
        var rows=new List<JObj>();
        // "all" pays the remaining quantity of every line, while "items" takes the client rows as
        // sent.
        if(mode=="all") { foreach(var l in bal.Lines) if(l.RemainingQty>0) rows.Add(U.O("productId",l.ProductId,"qty",Dbl(l.RemainingQty))); }
        else if(rawItems!=null) foreach(var r in rawItems.Objs()) rows.Add(r);
        if(rows.Count==0) throw new UserError("Ödenecek ürünleri ve miktarlarını seçin.");
        var seenLine=new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        foreach(var row in rows){
          var line=bal.Lines.FirstOrDefault(l=>U.Eq(l.ProductId,row.Str("productId")));
          double qty=row.Num("qty");
          // Each row must name an order product once (case-insensitive) and give a positive
          // quantity with at most three decimals that does not exceed the unpaid quantity.
          if(line==null || seenLine.Contains(row.Str("productId")) || U.Bad(qty) || qty<=0 || (decimal)qty!=RD((decimal)qty,3) || (decimal)qty>line.RemainingQty) throw new UserError("Ürün miktarı ödenmemiş miktarı geçemez; en fazla üç ondalık kullanın.");
          seenLine.Add(row.Str("productId"));
          // The line price is worked out cumulatively: the value of the paid plus new quantity
          // minus the amount already paid. Example: at unit price 10 with 1 paid for 10, paying 2
          // more gives 3*10-10=20. Paying the full remainder uses RemainingGross exactly, so the
          // line adds up to its stored total.
          decimal total=RDA((line.PaidQty+(decimal)qty)*Dec(line.UnitPrice),2)-line.PaidGross;
          if((decimal)qty==line.RemainingQty)total=line.RemainingGross;
          var product=FindProduct(line.ProductId); if(product==null) throw new UserError("Adisyondaki ürün bulunamadı.");
          lines.Add(U.O("productId",line.ProductId,"name",line.Name,"unit",line.Unit,"barcode",product.Str("barcode"),"qty",qty,"unitPrice",line.UnitPrice,"priceLevel",1L,"priceLabel","Adisyon","vat",line.Vat,"total",Dbl(total)));
          gross+=total;
        }
        // The whole remaining discount applies when the selection covers all remaining gross;
        // otherwise it is shared out proportionally. Example: remaining gross 200 with 20 discount
        // left, and a selection of 50, gives discPaid 5.
        if(gross==bal.GrossRemaining) discPaid=bal.DiscountRemaining;
        else if(bal.GrossRemaining>0) discPaid=RDA(bal.DiscountRemaining*gross/bal.GrossRemaining,2);
        decimal saleForLines=gross-discPaid;
        // The charge is capped at Remaining. The part of the selected lines above it is covered by
        // earlier amount payments as advanceApplied, which cannot exceed the advance available.
        customAmount=Math.Min(saleForLines,bal.Remaining);
        advanceApplied=saleForLines-customAmount;
        if(customAmount<=0) throw new UserError("Seçilen ürünlerin ödenecek tutarı sıfır. Diğer ürünlerle birlikte seçin.");
        if(advanceApplied>bal.Advance) throw new UserError("Önceki tahsilat bakiyesi doğrulanamadı.");
        // When an items selection settles the whole balance, it is replaced by every unpaid line
        // with the full discount and advance, and becomes "all", so no quantity stays unpaid on a
        // closed order.
        if(customAmount==bal.Remaining && mode=="items"){
          lines.Clear();
          foreach(var l in bal.Lines) if(l.RemainingQty>0){var product=FindProduct(l.ProductId);if(product==null)throw new UserError("Adisyondaki ürün bulunamadı.");lines.Add(U.O("productId",l.ProductId,"name",l.Name,"unit",l.Unit,"barcode",product.Str("barcode"),"qty",Dbl(l.RemainingQty),"unitPrice",l.UnitPrice,"priceLevel",1L,"priceLabel","Adisyon","vat",l.Vat,"total",Dbl(l.RemainingGross)));}
          gross=bal.GrossRemaining; discPaid=bal.DiscountRemaining; advanceApplied=bal.Advance; mode="all";
        }
      }
      string payer=ReadRestaurantText(body["payer"],80);
      string payment=body.Str("payment"); if(!U.In(payment,"Nakit","Kart","Karma","Veresiye","Yemek kartı")) throw new UserError("Geçersiz ödeme türü.");
      string mealBrand=payment=="Yemek kartı"?MealBrand106(body.Str("mealBrand")):"";
      // received, mixedCash and mixedCard must be non-negative numbers for every payment type,
      // including types that do not use them.
      foreach(var key in new[]{"received","mixedCash","mixedCard"}){ double v=body.Num(key); if(U.Bad(v)||v<0) throw new UserError("Ödeme tutarlarını kontrol edin.");}
      decimal received=RD(Dec(body["received"]),2),mixedCash=RD(Dec(body["mixedCash"]),2),mixedCard=RD(Dec(body["mixedCard"]),2);
      // Cash must cover the charge, and the change is later worked out from received. A mixed
      // payment must match the charge exactly.
      if(payment=="Nakit" && received<customAmount) throw new UserError("Alınan para ödenecek tutardan az olamaz.");
      if(payment=="Karma" && mixedCash+mixedCard!=customAmount) throw new UserError("Nakit ve kart toplamı ödenecek tutara eşit olmalıdır.");
      JObj customer=null; if(payment=="Veresiye"){ customer=FindCustomer(body.Str("customerId")); if(customer==null) throw new UserError("Veresiye için müşteri seçin."); }
      // The receipt number is the state counter padded to six digits. The counter is increased
      // only after every check has passed.
      var receiptNo=U.L(this.State["sequence"]).ToString("000000",U.Inv); var date=U.NowIso();
      decimal remaining=bal.Remaining-customAmount;
      var paymentMeta=U.O("requestId",reqId,"requestHash",requestHash,"mode",mode,"payer",payer,"advanceApplied",Dbl(advanceApplied),"orderTotal",Dbl(bal.Total),"paidTotal",Dbl(bal.Paid+customAmount),"remaining",Dbl(remaining));
      if(peopleCount>0){ paymentMeta.Set("equalPeopleBefore",(long)peopleCount); paymentMeta.Set("equalPeopleAfter",(long)(peopleCount-1)); }
      // The discount is stored as an amount, and discountPercent is derived from it. Example: 5
      // off a gross of 50 gives 10.
      var sale=U.O("id",U.NewId(),"receiptNo",receiptNo,"date",date,"payment",payment,"customerId",body.Str("customerId"),"customerName",customer!=null?customer["name"]:"","items",new JArr(lines.ConvertAll(x=>x)),"subtotal",Dbl(gross),"discountAmount",Dbl(discPaid),"discountPercent",gross>0?Dbl(100*discPaid/gross):0,"discountMode","amount","discountValue",Dbl(discPaid),"total",Dbl(customAmount),"received",Dbl(received),"change",payment=="Nakit"?Dbl(received-customAmount):0,"mixedCash",payment=="Karma"?Dbl(mixedCash):0,"mixedCard",payment=="Karma"?Dbl(mixedCard):0,"note","Adisyon "+ord.Str("number")+" / "+payer,"cancelled",false,"cancelledAt","","cashierId",user!=null?user.Str("id"):"","cashierName",user!=null?user.Str("displayName"):"","restaurantOrderId",ord["id"],"restaurantPayment",paymentMeta);
      sale.Set("restaurantLocation",SaleRestaurantLocation(sale));
      // For meal cards, received is overwritten with the charged amount.
      if(mealBrand.Length>0) sale.Set("mealBrand",mealBrand).Set("received",(object)Dbl(customAmount));
      foreach(var line in lines){
        var product=FindProduct(line.Str("productId"));
        var lineData=bal.Lines.FirstOrDefault(l=>U.Eq(l.ProductId,line.Str("productId")));
        var diaryLine=(ord.Arr("items")??new JArr()).Objs().FirstOrDefault(x=>U.Eq(x.Str("productId"),line.Str("productId")));
        // K19PayStock is given the quantity already paid and the new quantity for the line. Each
        // pair it returns is a product and a quantity: stock goes down by that quantity and a
        // negative movement is logged under the receipt number.
        foreach(var piece in K19PayStock(product,diaryLine,lineData!=null?(double)lineData.PaidQty:0,line.Num("qty"),line)){
          piece.Key.Set("stock",Dbl(RD(Dec(piece.Key["stock"])-(decimal)piece.Value,3)));
          AddStockMovement(piece.Key.Str("id"),-1*piece.Value,"Satış","Adisyon ürün ödemesi",receiptNo);
        }
      }
      // For credit sales (Veresiye), the charged amount is added to the customer's balance.
      if(customer!=null) customer.Set("balance",Dbl(RD(Dec(customer["balance"])+customAmount,2)));
      // Shift totals are updated by payment type, and a mixed payment is split between cash and
      // card. Without an active shift, the sale gets no shiftId and no totals change.
      var shift=ActiveShift(); if(shift!=null){sale.Set("shiftId",shift["id"]);shift.Set("salesCount",(long)(U.I(shift["salesCount"])+1));if(payment=="Nakit")shift.Set("expectedCash",Dbl(RD(Dec(shift["expectedCash"])+customAmount,2)));if(payment=="Kart")shift.Set("cardTotal",Dbl(RD(Dec(shift["cardTotal"])+customAmount,2)));if(payment=="Karma"){shift.Set("expectedCash",Dbl(RD(Dec(shift["expectedCash"])+mixedCash,2)));shift.Set("cardTotal",Dbl(RD(Dec(shift["cardTotal"])+mixedCard,2)));}if(payment=="Veresiye")shift.Set("creditTotal",Dbl(RD(Dec(shift["creditTotal"])+customAmount,2)));if(payment=="Yemek kartı")MealShift106(shift,mealBrand,Dbl(customAmount));}
      State.Set("sequence",U.L(State["sequence"])+1); Arr("sales").Add(sale);
      // Bumping the revision makes any other screen that holds the old revision fail its next
      // payment or edit.
      ord.Set("revision",(long)(U.I(ord["revision"])+1)).Set("updatedAt",date).Set("paidTotal",Dbl(bal.Paid+customAmount)).Set("remainingTotal",Dbl(remaining));
      if(remaining==0) ord.Set("closed",true).Set("closedAt",date).Set("status","Tamamlandı").Set("saleId",sale["id"]);
      if(remaining==0 && ord.Obj("online99")!=null)
      try{OnlineRestStatus99(ord,"Teslim");}catch{}
      // State is saved before any hardware output, so fiscal or print failures are reported in the
      // result instead of losing the payment.
      Save();
      string fiscalError="";
      bool useDrawer=Hardware.Bool("drawerEnabled")&&(payment=="Nakit"||(payment=="Karma"&&mixedCash>0));
      JObj okcStart=null;
      // Partial payments, and any payment that uses advance, get no fiscal record here. A notice
      // is returned instead when fiscal output is active.
      if(mode=="amount" || advanceApplied>0){
        // Kısmi tahsilatta mali kayıt vergi payına göre bölünemez; yarım satış yazarkasaya gitmez.
        if((Hardware.Bool("fiscalEnabled")&&!OkcOffFlag39())||OkcActive39()) fiscalError="Ara tahsilat kaydedildi. Avans içeren adisyonun mali belgesini yazarkasa POS cihazından düzenleyin.";
      } else {
        okcStart=OkcStartForSale39(sale,body.Bool("print"),useDrawer,Belrevex.Core.Json.ToStr(body["okcDevice"]));
        // When OkcStartForSale39 returns null, the fiscal record goes through SendFiscalSale.
        // Otherwise its start object is returned under "okc", and receipt printing below is
        // skipped.
        if(okcStart==null) fiscalError=SendFiscalSale(sale);
      }
      string printError="";
      // Print errors are returned as text; the payment is already saved.
      if(okcStart==null&&body.Bool("print")) try{SendSaleReceipt34(sale,"Adisyon ödeme "+receiptNo,useDrawer);}catch(Exception ex){printError=ex.Message;}
      var result=RestaurantPaymentResult(sale,false,printError,fiscalError); if(okcStart!=null) result.Set("okc",okcStart); return result;
    }
    public JObj RestaurantTableColors() {
      var d=U.O("free","#27856f","occupied","#cc8838","ready","#407cac"); var custom=Restaurant.Obj("tableColors");
      // Each colour can be overridden with a #RRGGBB value. Missing or malformed custom values
      // keep the default.
      foreach(var k in new[]{"free","occupied","ready"}) if(custom!=null && U.Match(custom.Str(k),"^#[a-fA-F0-9]{6}$")) d.Set(k,custom.Str(k));
      return d;
    }
    public JObj SaleRestaurantLocation(JObj sale) {
      if(sale.Str("restaurantOrderId").Length==0) return null;
      // A saved location takes priority. Payment calls this before the sale is stored, which fixes
      // the table details as they were at that time.
      var saved=sale.Obj("restaurantLocation"); if(saved!=null) return saved;
      var order=ROrders.FindByIdCi(sale.Str("restaurantOrderId")); if(order==null) return null;
      return U.O("type",order.Str("type"),"orderNumber",order.Str("number"),"tableId",order.Str("tableId"),"tableName",order.Str("tableName"),"sectionName",order.Str("sectionName"));
    }
    public void AssertRestaurant() {
      // The licence is checked before initialising and syncing the sector, and the sector must
      // then be "restaurant".
      if(!LicenseStatus().Bool("valid")) throw new UserError("Aktif lisans gereklidir.");
      InitializeRestaurant();SyncLicenseSector();
      if(!U.Eq(Settings.Str("businessSector"),"restaurant")) throw new UserError("Bu lisans Restoran iş koluna ait değil.");
    }
    public JObj GetRestaurantOrder(string id,int revision=-1) {
      var order=ROrders.FindByIdCi(id); if(order==null) throw new UserError("Sipariş bulunamadı.");
      if(order.Bool("closed")) throw new UserError("Sipariş kapatılmış; yeniden işlem yapılamaz.");
      // The default revision of -1 skips the revision check.
      if(revision>=0 && U.I(order["revision"])!=revision) throw new UserError("Sipariş başka bir işlemde değişti. Ekranı yenileyip tekrar deneyin.");
      return order;
    }
    public static string ReadRestaurantText(object value,int max,bool required=false) {
      var text=Belrevex.Core.Json.ToStr(value).Trim();
      // The text is trimmed first, so only surrounding spaces are dropped before the length check.
      // An empty value fails only when required is true.
      if((required && text.Length==0)||text.Length>max) throw new UserError("Gerekli alanı doldurun; en fazla "+max+" karakter kullanın.");
      return text;
    }
  }
}
