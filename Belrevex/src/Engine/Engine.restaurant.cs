/*
 * Saves restaurant orders, the address book and the table layout, and builds the text receipts and
 * feature settings that go with them. SaveRestaurantOrder checks the order type, table, customer
 * fields and item lines. It keeps the price level, unit price and complimentary quantity of lines
 * that already existed, and records a void for every reduced quantity. It then passes a copy of
 * the order from before the change, together with the saved order, to AddPreparationJobs83.
 * MoveRestaurantTable follows the same pattern. The three receipt builders return plain text rows
 * sized by ReceiptColumns, and the feature helpers fill in any missing switches from
 * RestaurantFeatureDefaults89 before they read one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrevex.Core;
namespace Belrevex.Engine
{
public sealed partial class App
{
    /// <summary>
    /// Creates an order when the body has no id, or rewrites the order that GetRestaurantOrder
    /// returns for the id and revision. The result is the stored order object, already changed in
    /// place.
    /// </summary>
    public JObj SaveRestaurantOrder(JObj b, string userName)
    {
        AssertRestaurant();var r=Restaurant;JObj old=null;
        if(U.B(b["id"]))old=GetRestaurantOrder(b.Str("id"),U.I(b["revision"]));
        // Copy taken before any field changes, so AddPreparationJobs83 can compare the old
        // contents with the new ones at the end.
        var prep89=old!=null?old.DeepCopy():null;
        var type=b.Str("type");if(!U.In(type,"table","delivery","takeaway")) throw new UserError("Sipariş türü geçersiz.");
        var tableId=b.Str("tableId");var tableName="";var sectionName="";
        if(type=="table")
        {
            // A table order needs an active table, and no other open order may sit on it. The
            // check leaves out this order's own id, so an existing order can be re-saved on its
            // own table.
            JObj table=null;foreach(var t in r.ArrOrNew("tables").Objs())if(U.Eq(t.Str("id"),tableId)&&t.Bool("active")){table=t;break;}
            if(table==null)throw new UserError("Aktif masa seçin.");
            foreach(var o in ROrders.Objs())if(!o.Bool("closed")&&U.Eq(o.Str("tableId"),tableId)&&!U.Eq(o.Str("id"),b.Str("id")))throw new UserError("Bu masada açık sipariş var. Mevcut adisyonu açın.");
            tableName=table.Str("name");var section=r.ArrOrNew("sections").FindByIdCi(table.Str("sectionId"));sectionName=section!=null?section.Str("name"):"";
        }
        else tableId="";
        // The third argument to ReadRestaurantText is true only for delivery orders, for the name,
        // phone and address. The note always passes false.
        bool delivery=type=="delivery";string customer=ReadRestaurantText(b["customerName"],120,delivery),phone=ReadRestaurantText(b["phone"],40,delivery),address=ReadRestaurantText(b["address"],1000,delivery),note=ReadRestaurantText(b["note"],1000,false);
        var items=b.Arr("items")??new JArr();if(items.Count<1||items.Count>500)throw new UserError("Siparişe ürün ekleyin (en fazla 500 satır).");
        var lines=new JArr();var seenProducts=new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);double total=0;
        // Each product may appear on only one line; a second line for the same id (compared
        // case-insensitively) is rejected. Any price level other than 2 or 3 becomes 1. An older
        // line that has complimentary quantity keeps its old level. A line whose level did not
        // change keeps its stored unitPrice, so later product price edits do not reprice it. A
        // level 2 or 3 price that is zero or missing falls back to salePrice. Complimentary
        // quantity carries over only when the level did not change, and it is capped at the new
        // quantity.
        foreach(var l in items.Objs()){var p=FindProduct(l.Str("productId"));if(p==null)throw new UserError("Ürün bulunamadı.");if(!seenProducts.Add(p.Str("id")))throw new UserError("Aynı ürünü ayrı satırlarda eklemek yerine miktarını artırın.");double qty=l.Num("qty");if(U.Bad(qty)||qty<=0||qty>100000)throw new UserError("Ürün miktarı geçersiz.");JObj old2=null;if(old!=null)foreach(var o2 in (old.Arr("items")??new JArr()).Objs())if(U.Eq(o2.Str("productId"),p.Str("id"))){old2=o2;break;}long lvl=(long)l.Num("priceLevel");if(lvl!=2&&lvl!=3)lvl=1;long oldLvl=old2!=null?(long)old2.Num("priceLevel"):0;if(old2!=null&&oldLvl!=2&&oldLvl!=3)oldLvl=1;if(old2!=null&&old2.Num("ikramQty")>0)lvl=oldLvl;double levelPrice=lvl==2&&p.Num("salePrice2")>0?p.Num("salePrice2"):lvl==3&&p.Num("salePrice3")>0?p.Num("salePrice3"):p.Num("salePrice");double unit=old2!=null&&oldLvl==lvl?old2.Num("unitPrice"):levelPrice;qty=U.Round(qty,3);double ikramQty=0,ikramList=unit;if(old2!=null&&oldLvl==lvl&&old2.Num("ikramQty")>0){ikramList=old2.Num("listPrice");ikramQty=Math.Min(old2.Num("ikramQty"),qty);}
// Only the paid quantity is charged at the list price, and unitPrice becomes the real average.
// Example: qty 3, ikramQty 1, listPrice 50 gives a total of 100 and a unitPrice of 33.333… Without
// a complimentary part: qty 2 at 12.5 gives 25.
double lineTotal=U.RoundA((qty-ikramQty)*ikramList,2);if(ikramQty>0)unit=lineTotal/qty;total+=lineTotal;var line=U.O("productId",p["id"],"name",p["name"],"unit",p["unit"],"qty",qty,"unitPrice",unit,"priceLevel",lvl,"vat",p["vat"],"total",lineTotal,"note",ReadRestaurantText(l["note"],250,false));
            // Menu choices come from the request. When the request has none, the previous line's
            // choices are reused.
            if(p.Obj("menu")!=null){var ch=K19Choices(p,l.Arr("choices")??(old2==null?null:old2.Arr("choices")),qty);if(ch.Count>0)line.Set("choices",ch).Set("choicesText",K19ChoicesText(ch));}
            if(ikramQty>0)line.Set("listPrice",ikramList).Set("ikramQty",ikramQty).Set("ikramReason",old2.Str("ikramReason")).Set("ikramBy",old2.Str("ikramBy"));
            lines.Add(line);}
        // Finds the quantity removed from each old line: the old qty minus the new qty, with a
        // line that is gone counting as 0. Example: old 5 and new 3 records 2 as voided. Increases
        // and new lines record nothing.
        var removedLines=new List<object[]>();if(old!=null)foreach(var o in (old.Arr("items")??new JArr()).Objs()){JObj cur=null;foreach(var x in lines.Objs())if(U.Eq(x.Str("productId"),o.Str("productId"))){cur=x;break;}double v=U.Round(o.Num("qty")-(cur!=null?cur.Num("qty"):0),3);if(v>0)removedLines.Add(new object[]{o,v});}
        // A void reason is required only when something was reduced and the voidReason feature is
        // on.
        string reason=ReadRestaurantText(b["voidReason"],200,false);if(removedLines.Count>0&&reason.Length==0&&TestRestaurantFeature89("voidReason"))throw new UserError("Azaltılan veya silinen ürünler için iptal nedeni seçin.");
        // AssertRestaurantPaidEdit runs before a new order is created or any field is written, so
        // a rejection leaves the stored data untouched.
        AssertRestaurantPaidEdit(old,lines,b,total);var now=U.NowIso();
        // The order number comes from the restaurant sequence, padded to six digits: a sequence of
        // 42 gives R000042. The sequence then increases by one.
        if(old==null){old=U.O("id",U.NewId(),"number","R"+U.L(r["sequence"]).ToString("000000",U.Inv),"revision",0L,"createdAt",now,"updatedAt",now,"type",type,"tableId","","tableName","","sectionName","","customerName","","phone","","address","","note","","items",new JArr(),"total",0L,"status","Yeni","closed",false,"closedAt","","saleId","","cashierName",userName??"");r.Set("sequence",U.L(r["sequence"])+1);ROrders.Add(old);}
        var dsc=SaleDiscount(total,b);old.Set("discountMode",dsc.Mode).Set("discountValue",dsc.Value).Set("discountPercent",dsc.Percent);
        // Every save raises the revision by one and resets the status to Yeni.
        old.Set("type",type).Set("tableId",tableId).Set("tableName",tableName).Set("sectionName",sectionName).Set("customerName",customer).Set("phone",phone).Set("address",address).Set("note",note).Set("items",lines).Set("total",U.Round(total,2)).Set("updatedAt",now).Set("revision",(long)(U.I(old["revision"])+1)).Set("status","Yeni");
        // payPlan45 changes only when the body sends it. Any value other than the three known ones
        // is stored as Nakit.
        if(b["payPlan45"]!=null)old.Set("payPlan45",U.In(b.Str("payPlan45"),"Nakit","Kart","Ödendi")?b.Str("payPlan45"):"Nakit");
        // The guest count is optional. It must be a whole number from 0 to 1000 and is stored as a
        // long.
        if(b["guests"]!=null){double g=b.Num("guests");if(U.Bad(g)||g!=Math.Floor(g)||g<0||g>1000)throw new UserError("Kişi sayısı 0–1000 arasında olmalıdır.");old.Set("guests",(long)g);}
        // Voids are recorded against the saved order, using the old line and the quantity computed
        // above.
        foreach(var d in removedLines)AddRestaurantVoid89(old,(JObj)d[0],(double)d[1],reason,userName,"ürün");
        // remainingTotal is refreshed only when the order already has payments.
        if (RestaurantPayments(old).Count>0) old.Set("remainingTotal",Dbl(RestaurantBalance(old).Remaining));
        UpdateAddressBook90(old);
        AddPreparationJobs83(prep89,old,userName,"change");return old;
    }
    private JObj SaveRestaurantAddress(JObj b)
    {
        // An empty id creates a new entry. A non-empty id must match an existing address, or the
        // call fails.
        var r=Restaurant;var id=b.Str("id");var existing=r.ArrOrNew("addresses").FindByIdCi(id);
        if(id.Length>0&&existing==null)throw new UserError("Adres kaydı bulunamadı.");
        // Name, phone and address are read with the third flag set to true; the note is not.
        var name=ReadRestaurantText(b["name"],120,true);var phone=ReadRestaurantText(b["phone"],40,true);var address=ReadRestaurantText(b["address"],1000,true);var note=ReadRestaurantText(b["note"],300,false);
        if(existing==null){existing=U.O("id",U.NewId(),"name","","phone","","address","","note","");r.ArrOrNew("addresses").Add(existing);}
        existing.Set("name",name).Set("phone",phone).Set("address",address).Set("note",note);return existing;
    }
    private void SaveRestaurantLayout(JObj b)
    {
        var r=Restaurant;var action=b.Str("action");var sections=r.ArrOrNew("sections");var tables=r.ArrOrNew("tables");
        if(action=="section")
        {
            // Section names must be unique among sections other than the one being edited.
            var name=ReadRestaurantText(b["name"],60,true);var id=b.Str("id");foreach(var x in sections.Objs())if(U.Eq(x.Str("name"),name)&&!U.Eq(x.Str("id"),id))throw new UserError("Bu bölüm adı kullanılıyor.");
            var s=sections.FindByIdCi(id);if(id.Length>0&&s==null)throw new UserError("Bölüm bulunamadı.");
            // Each colour must be empty or in #RRGGBB form. A colour field changes only when its
            // key is in the body, and an empty value is stored as given.
            var color=b.Str("color");if (color.Length>0&&!U.Match(color,"^#[0-9a-fA-F]{6}$")) throw new UserError("Bölüm rengi geçersiz.");if(s==null){s=U.O("id",U.NewId(),"name",name);sections.Add(s);}else s.Set("name",name);if(b["color"]!=null)s.Set("color",color);foreach(var f in new[]{"freeColor","busyColor","reservedColor","c1","c2","c3"}){if(b[f]!=null){var c=b.Str(f);if(c.Length>0&&!U.Match(c,"^#[0-9a-fA-F]{6}$"))throw new UserError("Bölüm rengi geçersiz.");s.Set(f,c);}}
            // The t1–t3 values are minutes from 0 to 1440. Like the colours, each is stored only
            // when sent.
            foreach(var f in new[]{"t1","t2","t3"}){if(b[f]!=null){int v=U.I(b[f]);if(v<0||v>1440)throw new UserError("Süre 0–1440 dakika olmalıdır.");s.Set(f,(long)v);}}
            if(b["description"]!=null)s.Set("description",ReadRestaurantText(b["description"],80,false));if(b["passive"]!=null)s.Set("passive",b.Bool("passive"));return;
        }
        if(action=="options")
        {int columns=U.I(b["columns"]);if(columns<0||columns>12)throw new UserError("Masa sütun sayısı 0–12 olmalıdır.");r.Set("columns",(long)columns);return;}
        // A section cannot be deleted while any table, active or not, still points to it.
        if(action=="sectionDelete")
        {foreach(var t in tables.Objs())if(U.Eq(t.Str("sectionId"),b.Str("id")))throw new UserError("Önce bölümün masalarını kaldırın veya başka bölüme taşıyın.");sections.RemoveAll(x=>x is JObj&&U.Eq(((JObj)x).Str("id"),b.Str("id")));return;}
        if(action=="tables")
        {
            var section=sections.FindByIdCi(b.Str("sectionId"));if(section==null)throw new UserError("Bölüm seçin.");int count=U.I(b["count"]),start=U.I(b["start"]),seats=U.I(b["seats"]);string prefix=ReadRestaurantText(b["prefix"],40,true);if(count<1||count>100||start<1||seats<1||seats>100)throw new UserError("Tek işlemde 1–100 masa, pozitif başlangıç ve 1–100 kişilik kapasite girin.");
            // Builds all the names first and adds them only after every name has passed the check.
            // For example, prefix "Bahçe", start 5 and count 3 give Bahçe 5 to Bahçe 7, and a
            // clash on any one of them adds none. Names are only checked against tables already in
            // that section.
            var names=new List<object>();for(int i=0;i<count;i++){string n=prefix+" "+(start+i);foreach(var t in tables.Objs())if(U.Eq(t.Str("sectionId"),section.Str("id"))&&U.Eq(t.Str("name"),n))throw new UserError("Bu bölümde "+n+" zaten var.");names.Add(U.O("id",U.NewId(),"name",n,"sectionId",section["id"],"seats",(long)seats,"active",true));}
            foreach(var x in names)tables.Add(x);return;
        }
        var table=tables.FindByIdCi(b.Str("id"));if(table==null)throw new UserError("Masa bulunamadı.");
        // Deleting or editing a table is blocked while an open order is on it.
        foreach(var o in ROrders.Objs())if(!o.Bool("closed")&&U.Eq(o.Str("tableId"),table.Str("id")))throw new UserError("Açık adisyonu bulunan masa değiştirilemez.");
        // The action is checked only after the table lookup, so an unknown action with a bad id
        // reports that the table was not found.
        if(action=="tableDelete"){tables.Remove(table);return;}if(action!="table")throw new UserError("Düzenleme işlemi geçersiz.");
        string nm=ReadRestaurantText(b["name"],60,true);var sec=sections.FindByIdCi(b.Str("sectionId"));if(sec==null||U.I(b["seats"])<1||U.I(b["seats"])>100)throw new UserError("Bölüm veya kapasite geçersiz.");
        // Table names must be unique within the target section, not counting the table itself.
        foreach(var t in tables.Objs())if(U.Eq(t.Str("sectionId"),sec.Str("id"))&&U.Eq(t.Str("name"),nm)&&!U.Eq(t.Str("id"),table.Str("id")))throw new UserError("Bu bölümde masa adı kullanılıyor.");
        // The table number is optional and must be from 0 to 9999.
        table.Set("name",nm).Set("sectionId",sec["id"]).Set("seats",(long)U.I(b["seats"])).Set("active",b.Bool("active"));if(b["no"]!=null){int no=U.I(b["no"]);if(no<0||no>9999)throw new UserError("Masa no 0–9999 olmalıdır.");table.Set("no",(long)no);}
    }
    /// <summary>
    /// Builds the preparation slip. It lists quantities, units, names and notes without prices, and
    /// ends with the payment state.
    /// </summary>
    private string[] RestaurantReceipt(JObj order)
    {
        var width=ReceiptColumns();var rows=new List<string>();
        foreach(var s in WrapReceiptText("SİPARİŞ / HAZIRLIK FİŞİ",width))rows.Add(CenterLine(s,width));
        foreach(var s in WrapReceiptText("SİPARİŞ: "+order.Str("number"),width))rows.Add(CenterLine(s,width));
        // Lines that are empty after trimming spaces and slashes are skipped. This drops the " / "
        // section and table line on takeaway and delivery orders. The date comes from createdAt,
        // or from the current time as a fallback.
        foreach(var l in new[]{U.ParseDate(order["createdAt"],DateTime.Now).ToString("dd.MM.yyyy HH:mm",U.Inv),order.Str("sectionName")+" / "+order.Str("tableName"),"Durum: "+order.Str("status"),order.Str("customerName"),order.Str("phone"),order.Str("address"),order.Str("note")})
            if(l.Trim(' ','/').Length>0)foreach(var x in WrapReceiptText(l,width))rows.Add(x);
        rows.Add(new string('-',width));
        foreach(var it in (order.Arr("items")??new JArr()).Objs())
        {
            foreach(var x in WrapReceiptText(Json.ToStr(it["qty"])+" "+it.Str("unit")+" — "+it.Str("name"),width))rows.Add(x);
            if(K19Note(it).Length>0)foreach(var x in WrapReceiptText("Not: "+K19Note(it),width))rows.Add(x);
        }
        rows.Add(new string('-',width));
        if(RestaurantPayments(order).Count>0){var b=RestaurantBalance(order);rows.Add(PairLine("ÖDENEN",Tf("{0:0.00} TL",b.Paid),width));rows.Add(PairLine("KALAN HESAP",Tf("{0:0.00} TL",b.Remaining),width));}else rows.Add("ÖDEME ALINMAMIŞTIR");return rows.ToArray();
    }
    /// <summary>
    /// Returns an empty string when printing succeeds and stamps slipPrintedAt45. When printing
    /// fails it returns the exception message instead of throwing, so the caller can carry on.
    /// </summary>
    private string PrintDeliverySlipSafe45(JObj o)
    { try{SendTextReceipt(DeliverySlip45(o),"Paket fişi "+o.Str("number"),false);o.Set("slipPrintedAt45",U.NowIso());return "";}catch(Exception ex){return ex.Message;} }
    private string[] DeliverySlip45(JObj o)
    {
        int width=ReceiptColumns();var rows=new List<string>();
        // c wraps and centres text. l wraps text on the left and skips blank text entirely.
        Action<string> c=t=>{foreach(var x in WrapReceiptText(t,width))rows.Add(CenterLine(x,width));};
        Action<string> l=t=>{if(t.Trim().Length>0)foreach(var x in WrapReceiptText(t,width))rows.Add(x);};
        c(Settings.Str("businessName"));
        if(Settings.Str("phone").Length>0)c("Tel: "+Settings.Str("phone"));
        c("*** PAKET SERVİS FİŞİ ***");rows.Add(PairLine("SİPARİŞ",o.Str("number"),width));
        rows.Add(PairLine("TARİH",U.ParseDate(o["createdAt"],DateTime.Now).ToString("dd.MM.yyyy HH:mm",U.Inv),width));
        rows.Add(new string('=',width));
        l("MÜŞTERİ: "+o.Str("customerName"));l("TELEFON: "+o.Str("phone"));l("ADRES: "+o.Str("address"));
        if(o.Str("note").Length>0)l("NOT: "+o.Str("note"));rows.Add(new string('=',width));
        foreach(var it in (o.Arr("items")??new JArr()).Objs()){
            foreach(var x in WrapReceiptText(it.Str("name"),width))rows.Add(x);
            // Complimentary lines show the list price, because their unitPrice has been lowered to
            // the average. The line total is still the charged amount.
            rows.Add(PairLine(Tf("  {0:0.###} {1} x {2:0.00}",it.Num("qty"),it.Str("unit"),it.Num("ikramQty")>0?it.Num("listPrice"):it.Num("unitPrice")),Tf("{0:0.00} TL",it.Num("total")),width));
            if(it.Num("ikramQty")>0)rows.Add(PairLine(Tf("  İKRAM {0:0.###} {1}",it.Num("ikramQty"),it.Str("unit")),"",width));
            if(K19Note(it).Length>0)l("  Not: "+K19Note(it));
        }
        // The discount is worked out from the fields stored on the order. The subtotal and
        // discount rows appear only when the discount amount is positive.
        rows.Add(new string('-',width));var d=SaleDiscount(o.Num("total"),o);if(d.Amount>0){rows.Add(PairLine("ARA TOPLAM",Tf("{0:0.00} TL",o.Num("total")),width));rows.Add(PairLine("İSKONTO",Tf("-{0:0.00} TL",d.Amount),width));}rows.Add(PairLine("TOPLAM",Tf("{0:0.00} TL",o.Num("total")-d.Amount),width));
        if(RestaurantPayments(o).Count>0){var b=RestaurantBalance(o);rows.Add(PairLine("ÖDENEN",Tf("{0:0.00} TL",b.Paid),width));rows.Add(PairLine("TAHSİL EDİLECEK",Tf("{0:0.00} TL",b.Remaining),width));}
        var plan=o.Str("payPlan45");rows.Add(new string('-',width));
        // A missing or unknown plan prints as cash on delivery.
        c(plan=="Kart"?"ÖDEME: KAPIDA KREDİ KARTI":plan=="Ödendi"?"ÖDEME: ÖNCEDEN ÖDENDİ":"ÖDEME: KAPIDA NAKİT");
        // courier89 on the order comes first. Otherwise the courier name is looked up through the
        // delivery metadata under f26, by courier id. Any exception there is swallowed so the slip
        // still prints, with or without a courier.
        string courierName=o.Str("courier89");try{var d26=State.Obj("f26");var m26=d26!=null&&d26.Obj("deliveryMeta")!=null?d26.Obj("deliveryMeta").Obj(o.Str("id")):null;if(courierName.Length==0&&m26!=null&&m26.Str("courierId").Length>0){var cr=d26.ArrOrNew("couriers").FindByIdCi(m26.Str("courierId"));if(cr!=null)courierName=cr.Str("name");}}catch{}
        if(courierName.Length>0)l("Kurye: "+courierName);
        c(LegalReceiptText);return rows.ToArray();
    }
    private string[] AdisyonReceipt(JObj order,JObj body)
    {
        int width=ReceiptColumns();var rows=new List<string>();
        foreach(var s in WrapReceiptText(Settings.Str("businessName"),width))rows.Add(CenterLine(s,width));
        foreach(var s in WrapReceiptText("ADİSYON / HESAP BİLGİSİ",width))rows.Add(CenterLine(s,width));
        rows.Add(PairLine("ADİSYON",order.Str("number"),width));
        // Prints the current time, not the order's createdAt.
        foreach(var l in new[]{order.Str("sectionName")+" / "+order.Str("tableName"),DateTime.Now.ToString("dd.MM.yyyy HH:mm",U.Inv),order.Str("customerName"),order.Str("note")})
            if(l.Length>0)foreach(var x in WrapReceiptText(l,width))rows.Add(x);
        rows.Add(new string('-',width));
        foreach(var it in (order.Arr("items")??new JArr()).Objs()){
            foreach(var x in WrapReceiptText(it.Str("name"),width))rows.Add(x);
            // Complimentary lines show the full quantity at list price, then a negative row for
            // the free part. Example: qty 3 at 50 prints 150.00, then -50.00 when the stored total
            // is 100.
            if(it.Num("ikramQty")>0){double lt=U.RoundA(it.Num("qty")*it.Num("listPrice"),2);rows.Add(PairLine(Tf("{0:0.###} {1} x {2:0.00}",it.Num("qty"),it.Str("unit"),it.Num("listPrice")),Tf("{0:0.00} TL",lt),width));
            rows.Add(PairLine(Tf("  İKRAM {0:0.###} {1}",it.Num("ikramQty"),it.Str("unit")),Tf("-{0:0.00} TL",lt-it.Num("total")),width));
            }else rows.Add(PairLine(Tf("{0:0.###} {1} x {2:0.00}",it.Num("qty"),it.Str("unit"),it.Num("unitPrice")),Tf("{0:0.00} TL",it.Num("total")),width));
        }
        // Once payments exist, the discount stored on the order is used. Before that, the request
        // body's discount is shown, so an unsaved discount can be previewed.
        bool paid=RestaurantPayments(order).Count>0;var d89=SaleDiscount(order.Num("total"),paid?order:body);
        rows.Add(new string('-',width));rows.Add(PairLine("ARA TOPLAM",Tf("{0:0.00} TL",order.Num("total")),width));
        // The discount row always prints, even when it is zero.
        rows.Add(PairLine("İSKONTO",Tf("{0:0.00} TL",d89.Amount),width));rows.Add(PairLine("TOPLAM",Tf("{0:0.00} TL",order.Num("total")-d89.Amount),width));rows.Add(new string('-',width));
        if(paid){var b=RestaurantBalance(order);rows.Add(PairLine("ÖDENEN",Tf("{0:0.00} TL",b.Paid),width));rows.Add(PairLine("KALAN HESAP",Tf("{0:0.00} TL",b.Remaining),width));}
        else foreach(var x in WrapReceiptText("ÖDEME ALINMAMIŞTIR",width))rows.Add(CenterLine(x,width));
        foreach(var x in WrapReceiptText(LegalReceiptText,width))rows.Add(CenterLine(x,width));return rows.ToArray();
    }
    /// <summary>
    /// Only table orders can move. The target must be active, must differ from the current table,
    /// and must have no open order. The revision is raised, the move is recorded as a "from / to"
    /// history entry, and preparation jobs are queued with the copy taken before the move.
    /// </summary>
    private JObj MoveRestaurantTable(JObj body)
    {
        var src=GetRestaurantOrder(body.Str("id"),U.I(body["revision"]));if(src.Str("type")!="table")throw new UserError("Yalnızca masa adisyonları taşınabilir.");
        JObj target=null;foreach(var t in Restaurant.ArrOrNew("tables").Objs())if(U.Eq(t.Str("id"),body.Str("tableId"))&&t.Bool("active")){target=t;break;}
        if(target==null)throw new UserError("Aktif hedef masa seçin.");if(U.Eq(target.Str("id"),src.Str("tableId")))throw new UserError("Farklı bir masa seçin.");
        foreach(var o in ROrders.Objs())if(!o.Bool("closed")&&U.Eq(o.Str("tableId"),target.Str("id")))throw new UserError("Hedef masa dolu. Boş bir masa seçin.");
        var prep=src.DeepCopy();var oldName=src.Str("sectionName")+" / "+src.Str("tableName");var section=Restaurant.ArrOrNew("sections").FindByIdCi(target.Str("sectionId"));
        // The section name becomes null when the target's section no longer exists.
        src.Set("tableId",target["id"]).Set("tableName",target["name"]).Set("sectionName",section!=null?section["name"]:null);
        src.Set("revision",(long)(U.I(src["revision"])+1)).Set("updatedAt",U.NowIso());
        src.ArrOrNew("moves").Add(U.O("from",oldName,"to",src.Str("sectionName")+" / "+src.Str("tableName"),"at",src["updatedAt"]));
        AddPreparationJobs83(prep,src,"Masa taşıma","move");return src;
    }

    /// <summary>
    /// Builds a fresh default feature object on each call. warnMinutes and lateMinutes are longs,
    /// notes is the quick-note list, and couriers starts empty.
    /// </summary>
    private static JObj RestaurantFeatureDefaults89()
    {
        return U.O("merge",true,"transfer",true,"guests",true,"complimentary",true,
            "voidReason",false,"timer",true,"quickNotes",true,"reservations",false,
            "kds",false,"courier",false,"reports",true,"kitchenTicket",true,
            "kitchenTables",false,"deliverySlip",true,"warnMinutes",45L,"lateMinutes",90L,
            "notes",new JArr(new object[]{"Soğansız","Acılı","Az pişmiş","İyi pişmiş","Buzsuz","Ayrı tabak"}),
            "couriers",new JArr());
    }
    private void InitializeRestaurantFeatures89()
    {
        // Does nothing when there is no restaurant object. A features value that is not an object
        // is replaced with a full copy of the defaults.
        var r=State.Obj("restaurant");if(r==null)return;var def=RestaurantFeatureDefaults89();
        if(!(r["features"] is JObj))r.Set("features",def.DeepCopy());
        var features=r.Obj("features");
        // Adds only the keys that are missing, so values already set are never overwritten. Array
        // and object defaults are copied through a JSON write and parse, so they are not shared
        // with the default object.
        foreach(var kv in def)if(!features.Has(kv.Key))features.Set(kv.Key,kv.Value is JNode?Json.Parse(Json.Write(kv.Value)):kv.Value);
        // Creates the void and reservation lists the first time they are needed.
        if(r["voids89"]==null)r.Set("voids89",new JArr());
        if(r["reservations89"]==null)r.Set("reservations89",new JArr());
    }
    /// <summary>
    /// Runs the initialization first, so the features object always exists before a key is read.
    /// </summary>
    private bool TestRestaurantFeature89(string key){InitializeRestaurantFeatures89();return Restaurant.Obj("features").Bool(key);}
    /// <summary>
    /// Throws a UserError that names the feature label when the switch is off.
    /// </summary>
    private void AssertRestaurantFeature89(string key,string label){if(!TestRestaurantFeature89(key))throw new UserError(label+" özelliği kapalı. Restoran özellikleri ekranından açabilirsiniz.");}
}
}
