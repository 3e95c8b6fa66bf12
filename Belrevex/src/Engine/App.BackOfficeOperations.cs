/*
 * Partial App methods that check back-office requests and then change the shared stores reached
 * through State, Arr, FindProduct and Hardware. Each method checks its input first, using
 * OperationNumber with a minimum, a maximum and a label for numbers, and throws UserError on the
 * first bad value. Writes begin only after every check has passed, so a rejected request leaves
 * products, stock, cash and ledgers unchanged. Bulk price, stock count and production changes
 * first call BackupBeforeOperation and afterwards AddOperationAudit, and stock changes are logged
 * through AddStockMovement under one shared reference id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Management;
using System.Net.Mail;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Belrevex.Core;
namespace Belrevex.Engine {
 public sealed partial class App : IDisposable {
  /// <summary>
  /// Builds a new config from the body and never copies it whole. Margin and gap keep the default
  /// range 0–20, width and height take 20–200, fontSize 7–20 and priceSize 10–48. For A4 the label
  /// plus both margins must fit 210×297. For example, width 200 with margin 6 gives 212 and is
  /// rejected. priceLevel must be 1–3 and is stored as a long.
  /// </summary>
  public JObj SaveLabelConfiguration(JObj body){JObj config=new JObj();foreach(string key in new[]{"width","height","margin","gap","fontSize","priceSize"}){double m=0,x=20;if(key=="width"||key=="height"){m=20;x=200;}if(key=="fontSize"){m=7;x=20;}if(key=="priceSize"){m=10;x=48;}config.Set(key,OperationNumber(body[key],m,x,key));}if(!U.In(body.Str("paper"),"A4","Roll"))throw new UserError("Etiket kâğıdı geçersiz.");if(!U.In(body.Str("format"),"AUTO","CODE128","EAN13","EAN8"))throw new UserError("Barkod biçimi geçersiz.");if(U.Eq(body.Str("paper"),"A4")&&(config.Num("width")+2*config.Num("margin")>210||config.Num("height")+2*config.Num("margin")>297))throw new UserError("Etiket ve kenar boşluğu A4 kâğıdına sığmıyor.");config.Set("paper",body.Str("paper")).Set("format",body.Str("format")).Set("priceLevel",(long)U.I(OperationNumber(body["priceLevel"],1,3,"Satış fiyatı")));
   // The design stays "standard" unless U.B accepts the body value, and then it must be one of the
   // three listed designs.
   config.Set("design","standard");if(U.B(body["design"])){if(!U.In(body.Str("design"),"standard","electronicShelf","referenceShelf78"))throw new UserError("Etiket tasarımı geçersiz.");config.Set("design",body.Str("design"));}
   foreach(string key in new[]{"showName","showPrice","showBarcode","showBusiness","showUnit","showDate"})config.Set(key,body.Bool(key));
   // A missing barcodeHeight defaults to 10. A value that is present must lie between 6 and 30.
   config.Set("barcodeHeight",10.0);if(body["barcodeHeight"]!=null)config.Set("barcodeHeight",OperationNumber(body["barcodeHeight"],6,30,"Barkod yüksekliği"));
   config.Set("labelAlign","left");if(U.B(body["labelAlign"])){if(!U.In(body.Str("labelAlign"),"left","center"))throw new UserError("Etiket hizalaması geçersiz.");config.Set("labelAlign",body.Str("labelAlign"));}
   config.Set("showCategory",body.Bool("showCategory")).Set("showBorder",body.Bool("showBorder"));
   // Unlike the other show flags, a missing showBarcodeNumber counts as true.
   config.Set("showBarcodeNumber",body["showBarcodeNumber"]==null||body.Bool("showBarcodeNumber"));
   string footer=body.Str("footerText").Trim();if(footer.Length>100)throw new UserError("Etiket açıklaması en fazla 100 karakter olabilir.");config.Set("footerText",footer);
   // area decides which slot of labelSettings77 this config replaces. templateChoice79 is true
   // only for a real boolean true, so a string "true" gives false.
   string area=U.B(body["area77"])?body.Str("area77"):"shelf";if(!U.In(area,"shelf","barcode","poster"))throw new UserError("Etiket bölümü geçersiz.");config.Set("area77",area);config.Set("templateChoice79",body["templateChoice79"] is bool && (bool)body["templateChoice79"]);
   // A present mixedBarcode81 must be a boolean. When it is missing, the line below stores true.
   if(body["mixedBarcode81"] != null && !(body["mixedBarcode81"] is bool)) throw new UserError("Toplu barkod seçimi doğru/yanlış olmalıdır.");
   config.Set("mixedBarcode81",body["mixedBarcode81"]==null||body.Bool("mixedBarcode81"));
   // When showTax77 is missing it copies showDate. This depends on showDate already being set in
   // the loop above.
   config.Set("showTax77",body["showTax77"]==null?config.Bool("showDate"):body.Bool("showTax77"));foreach(string key in new[]{"showDomestic78","showOrigin78","showUnitPrice78"})config.Set(key,body.Bool(key));
   // Control characters are rejected as well as text over 60 characters, though both give the same
   // message.
   string origin=body.Str("originText78").Trim();if(origin.Length>60||Regex.IsMatch(origin,"[\\x00-\\x1F]"))throw new UserError("Üretim yeri en fazla 60 karakter olabilir.");config.Set("originText78",origin);
   // The date is stored before it is checked. A bad date still throws before State is written, and
   // an empty date is allowed.
   string priceDate=body.Str("priceDate78").Trim();config.Set("priceDate78",priceDate);DateTime ignored;if(priceDate.Length>0&&!DateTime.TryParseExact(priceDate,"yyyy-MM-dd",U.Inv,DateTimeStyles.None,out ignored))throw new UserError("Fiyat tarihi geçersiz.");
   config.Set("domesticSize78",18.0);if(body["domesticSize78"]!=null)config.Set("domesticSize78",OperationNumber(body["domesticSize78"],8,30,"Yerli Üretim logo boyutu"));
   // Field and style keys are whitelisted, and each style is rebuilt into a new object holding
   // only checked values. fontSize takes 7–72, and bold, italic and underline must be real
   // booleans. A missing fieldStyles77 stores an empty object.
   JObj boundaries=new JObj();config.Set("fieldStyles77",boundaries);if(body["fieldStyles77"]!=null){JObj styles=body["fieldStyles77"] as JObj;if(styles==null)throw new UserError("Etiket alan biçimleri geçersiz.");foreach(var item in styles){if(!U.In(item.Key,"business","name","price","unit","barcodeNumber","category","footer","date","tax","origin","unitPrice"))throw new UserError("Etiket alanı geçersiz.");JObj st=item.Value as JObj;if(st==null)throw new UserError("Etiket alan biçimi geçersiz.");JObj n=new JObj();foreach(var style in st){if(!U.In(style.Key,"fontFamily","fontSize","bold","italic","underline","align"))throw new UserError("Etiket biçim ayarı geçersiz.");if(style.Key=="fontFamily"){if(!U.In(Json.ToStr(style.Value),"Arial","Consolas","Courier New","Segoe UI","Tahoma","Calibri","Verdana","Times New Roman"))throw new UserError("Etiket yazı tipi geçersiz.");n.Set(style.Key,Json.ToStr(style.Value));}if(style.Key=="fontSize")n.Set(style.Key,OperationNumber(style.Value,7,72,"Alan yazı boyutu"));if(U.In(style.Key,"bold","italic","underline")){if(!(style.Value is bool))throw new UserError("Etiket yazı biçimi doğru/yanlış olmalıdır.");n.Set(style.Key,(bool)style.Value);}if(style.Key=="align"){if(!U.In(Json.ToStr(style.Value),"left","center","right"))throw new UserError("Etiket alan hizalaması geçersiz.");n.Set(style.Key,Json.ToStr(style.Value));}}boundaries.Set(item.Key,n);}}
   // Copies the per-area map so only this area's entry changes. When there is no shelf entry yet,
   // the legacy labelSettings moves into the shelf slot if it has no area77 or its area77 is
   // shelf.
   JObj areas=(State.Obj("labelSettings77")??new JObj()).ShallowCopy();JObj legacyArea=State.Obj("labelSettings");if(!areas.Has("shelf")&&legacyArea!=null){if(!U.B(legacyArea["area77"])||U.Eq(legacyArea.Str("area77"),"shelf"))areas.Set("shelf",legacyArea);}areas.Set(area,config);
   // A named save replaces any profile with the same name, compared after lowering with U.Tr. The
   // cap of 20 is checked after that removal, so with 20 profiles, resaving an existing name drops
   // to 19 and adds back to 20.
   List<object> profiles=new List<object>();JArr oldProfiles=State.Arr("labelProfiles65");if(oldProfiles!=null)foreach(object p in oldProfiles)if(p!=null)profiles.Add(p);string name=body.Str("profileName").Trim();if(name.Length>0){if(name.Length>60||Regex.IsMatch(name,"[\\x00-\\x1F]"))throw new UserError("Tasarım adı 1–60 karakter olmalıdır.");string key=name.ToLower(U.Tr);profiles.RemoveAll(o=>{JObj x=o as JObj;return x!=null&&x.Str("name").ToLower(U.Tr)==key;});if(profiles.Count>=20)throw new UserError("En fazla 20 tasarım kaydedilebilir. Var olan bir tasarımın adını kullanarak güncelleyebilirsiniz.");profiles.Add(U.O("name",name,"settings",config.DeepCopy(),"updatedAt",U.NowIso()));}
   // All three keys are written only here, after every check. labelSettings gets a deep copy,
   // while the areas map keeps the same config instance that is returned.
   State.Set("labelProfiles65",new JArr(profiles));State.Set("labelSettings",config.DeepCopy());State.Set("labelSettings77",areas);return U.O("ok",true,"settings",config,"profiles",new JArr(profiles),"areas",areas); }
  /// <summary>
  /// Only whitelisted top-level keys are accepted, and the listed sections must be objects if
  /// present. The payload is serialized, limited to 1,500,000 characters and parsed back into a new
  /// object, so the stored copy is separate from bodyObj. savedAt is always overwritten.
  /// </summary>
  public JObj SavePrintCenter85(object bodyObj){JObj source=bodyObj as JObj;if(source==null)throw new UserError("Yazdırma merkezi ayarları geçersiz.");foreach(var item in source)if(!U.In(item.Key,"version","savedAt","receipt","shelf","barcode","poster","defaults","products","printed","calibration","esl68"))throw new UserError("Yazdırma merkezi alanı geçersiz: "+item.Key);foreach(string key in new[]{"shelf","barcode","poster","defaults","products","printed","calibration","receipt"})if(source[key]!=null&&!(source[key] is JObj))throw new UserError("Yazdırma merkezi bölümü geçersiz: "+key);string raw=Json.Write(source);if(raw.Length>1500000)throw new UserError("Yazdırma merkezi ayarları çok büyük. Kullanılmayan ürün etiket bilgilerini temizleyin.");JObj clean=Json.ParseObj(raw);clean.Set("savedAt",U.NowIso());State.Set("printCenter85",clean);return U.O("ok",true,"printCenter85",clean);}
  public JObj SaveProductBatch(JObj body,string userName){
   // Removes repeated ids with U.Eq and keeps the first-seen order.
   List<string> ids=new List<string>();JArr arr=body.Arr("ids");if(arr!=null)foreach(object x in arr){string id=Json.ToStr(x);bool dup=false;foreach(string y in ids)if(U.Eq(y,id))dup=true;if(!dup)ids.Add(id);}
   if(ids.Count==0||ids.Count>10000)throw new UserError("1–10000 ürün seçin.");
   string mode=body.Str("mode");if(!U.In(mode,"price","category"))throw new UserError("Toplu işlem türü geçersiz.");
   string field=body.Str("field");double val=0;
   // What value means depends on the operation: a new price for set, a percentage for percent, or
   // an amount to add for add.
   if(U.Eq(mode,"price")){if(!U.In(field,"salePrice","salePrice2","salePrice3"))throw new UserError("Satış fiyatı alanı geçersiz.");if(!U.In(body.Str("operation"),"set","percent","add"))throw new UserError("Fiyat işlemi geçersiz.");val=OperationNumber(body["value"],-1000000,1000000,"Fiyat değişimi");}
   else if(string.IsNullOrWhiteSpace(body.Str("category")))throw new UserError("Kategori girin.");
   List<JObj> changes=new List<JObj>();
   // Every new value is worked out before anything is written, so one missing product or bad price
   // aborts the whole batch. For example, 12.50 with percent 10 gives 13.75, while 12.50 with add
   // -20 gives -7.5 and is rejected.
   foreach(string id in ids){JObj p=FindProduct(id);if(p==null)throw new UserError("Seçilen ürün artık bulunamıyor. Listeyi yenileyin.");if(U.Eq(mode,"price")){double before=p.Num(field),after=val;if(U.Eq(body.Str("operation"),"percent"))after=before*(1+val/100);if(U.Eq(body.Str("operation"),"add"))after=before+val;after=U.RoundA(after,2);if(after<0||after>10000000)throw new UserError("Geçersiz yeni fiyat: "+p.Str("name"));changes.Add(U.O("id",p["id"],"name",p["name"],"field",field,"before",before,"after",after));}else changes.Add(U.O("id",p["id"],"name",p["name"],"field","category","before",p["category"],"after",body.Str("category").Trim()));}
   // Products are looked up again by id at write time, and the new value goes into the field
   // recorded in each change.
   BackupBeforeOperation("before_bulk");foreach(JObj ch in changes){JObj p=FindProduct(ch.Str("id"));p.Set(ch.Str("field"),ch["after"]);}
   // The check above guarantees at least one change, so changes[0] exists. The new category is
   // added to categories only if no exact, case-sensitive match is already there.
   if(U.Eq(mode,"category")){string nc=changes[0].Str("after");JArr cats=Arr("categories");bool present=false;foreach(object c in cats)if(Json.ToStr(c)==nc)present=true;if(!present)cats.Add(nc);}
   AddOperationAudit("Toplu ürün değişikliği",userName,new JArr(changes.ConvertAll<object>(x=>x as object)));return U.O("ok",true,"count",(long)changes.Count);}
  public JObj SaveInventoryCount(JObj body,string userName){
   // Product ids are compared case-insensitively, so the same product cannot be counted twice.
   JArr items=body.Arr("items");if(items==null||items.Count==0)throw new UserError("Sayılacak ürün ekleyin.");HashSet<string> ids=new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);List<JObj> changes=new List<JObj>();
   // expectedStock must equal the current stock to 3 decimals, so a count made against stale stock
   // is rejected. "Adet" products must be counted in whole numbers.
   foreach(JObj it in items.Objs()){JObj p=FindProduct(it.Str("productId"));if(p==null)throw new UserError("Sayım ürünü bulunamadı.");if(!ids.Add(p.Str("id")))throw new UserError("Aynı ürün sayımda iki kez bulunuyor.");double q=OperationNumber(it["quantity"],0,100000000,"Sayım miktarı");if(U.Eq(p.Str("unit"),"Adet")&&q!=Math.Floor(q))throw new UserError("Adet ürününü tam sayı olarak sayın.");if(it["expectedStock"]==null||U.Round(it.Num("expectedStock"),3)!=U.Round(p.Num("stock"),3))throw new UserError("Stok değişti: "+p.Str("name")+". Sayımı yenileyip tekrar kontrol edin.");changes.Add(U.O("productId",p["id"],"name",p["name"],"before",p.Num("stock"),"after",U.Round(q,3)));}
   // Each stock movement records after minus before, and all of them share the count id for the
   // record added below.
   BackupBeforeOperation("before_count");string id=U.NewId();foreach(JObj ch in changes){JObj p=FindProduct(ch.Str("productId"));p.Set("stock",ch.Num("after"));AddStockMovement(p.Str("id"),ch.Num("after")-ch.Num("before"),"Sayım",body.Str("note"),id);}
   JObj rec=U.O("id",id,"date",U.NowIso(),"userName",userName,"note",body.Str("note"),"items",new JArr(changes.ConvertAll<object>(x=>x as object)));Arr("inventoryCounts").Add(rec);AddOperationAudit("Stok sayımı",userName,rec.DeepCopy());return U.O("ok",true,"count",(long)changes.Count);}
  public JObj AddCashOperation(string type,double amount,string category,string note,string userName,string reference=""){
   // A cash movement needs an open shift. amount is limited to 0.01–100,000,000.
   JObj shift=ActiveShift();if(shift==null)throw new UserError("Nakit hareketi için önce kasa vardiyasını açın.");if(!U.In(type,"Gelir","Gider"))throw new UserError("Kasa hareketi geçersiz.");amount=OperationNumber(amount,0.01,100000000,"Tutar");if(string.IsNullOrWhiteSpace(category))throw new UserError("Hareket açıklaması/kategorisi girin.");
   // "Gider" subtracts from the shift's expectedCash and "Gelir" adds to it. For example, 500
   // minus a Gider of 120.5 gives 379.5, rounded to 2 decimals.
   double signed=U.Eq(type,"Gider")?-amount:amount;JObj entry=U.O("id",U.NewId(),"date",U.NowIso(),"type",type,"amount",amount,"category",category,"note",note??"","userName",userName??"","shiftId",shift["id"],"reference",reference??"");Arr("cashEntries").Add(entry);shift.Set("expectedCash",U.Round(shift.Num("expectedCash")+signed,2));return entry;}
  public JObj SaveSupplierEntry(JObj body,string userName){
   // Only "Ödeme" entries may leave the note empty, and amount is rounded to 2 decimals.
   JObj supplier=JArrExt.FindByIdCi(Arr("suppliers"),body.Str("supplierId"));if(supplier==null)throw new UserError("Tedarikçi seçin.");double amount=U.Round(OperationNumber(body["amount"],0.01,100000000,"Tutar"),2);string type=body.Str("type"),method=body.Str("method");if(!U.In(type,"Devir borcu","Ödeme","Borç düzeltme"))throw new UserError("Tedarikçi işlemi geçersiz.");if(!U.In(method,"Nakit","Banka","Devir"))throw new UserError("Ödeme yöntemi geçersiz.");if(!U.Eq(type,"Ödeme")&&string.IsNullOrWhiteSpace(body.Str("note")))throw new UserError("Borç kaydı için açıklama girin.");
   JObj e=U.O("id",U.NewId(),"date",U.NowIso(),"supplierId",supplier["id"],"supplierName",supplier["name"],"type",type,"amount",amount,"method",method,"note",body.Str("note"),"userName",userName??"","reference","");
   // The outstanding debt is the sum of this supplier's ledger amounts, with payments stored as
   // negative. For example, a Devir borcu of 1000 and a payment of 400 leave 600, so a payment of
   // 700 is rejected. A cash payment also books a shift expense referencing this entry, and that
   // throws before the ledger write if no shift is open.
   if(U.Eq(type,"Ödeme")){double outstanding=0;foreach(JObj en in Arr("supplierLedger").Objs())if(U.Eq(en.Str("supplierId"),supplier.Str("id")))outstanding+=en.Num("amount");if(amount>U.Round(outstanding,2))throw new UserError("Ödeme kayıtlı tedarikçi borcunu aşamaz. Önce devir borcunu kontrol edin.");if(U.Eq(method,"Devir"))throw new UserError("Ödeme için Nakit veya Banka seçin.");if(U.Eq(method,"Nakit"))AddCashOperation("Gider",amount,"Tedarikçi ödemesi",supplier.Str("name"),userName,e.Str("id"));e.Set("amount",-amount);}Arr("supplierLedger").Add(e);return U.O("ok",true,"entry",e);
  }
  public JObj SavePurchaseOrder(JObj body,string userName){
   // A status action changes only the status, and any of the four statuses can be set from any
   // current one.
   if(U.Eq(body.Str("action"),"status")){JObj o=JArrExt.FindByIdCi(Arr("orders"),body.Str("id"));if(o==null||!U.In(body.Str("status"),"Taslak","Gönderildi","Tamamlandı","İptal"))throw new UserError("Sipariş veya durum geçersiz.");o.Set("status",body.Str("status"));return U.O("ok",true,"order",o);}
   JObj supplier=JArrExt.FindByIdCi(Arr("suppliers"),body.Str("supplierId"));if(supplier==null)throw new UserError("Sipariş için tedarikçi seçin.");JArr src=body.Arr("items");if(src==null||src.Count==0)throw new UserError("Sipariş ürünü ekleyin.");JArr items=new JArr();double total=0;
   // Each line total is rounded to 2 decimals before being added, and the sum itself is not
   // rounded again.
   foreach(JObj it in src.Objs()){JObj p=FindProduct(it.Str("productId"));if(p==null)throw new UserError("Sipariş ürünü bulunamadı.");double q=OperationNumber(it["quantity"],0.001,1000000,"Sipariş miktarı"),price=OperationNumber(it["price"],0,10000000,"Sipariş fiyatı"),t=U.Round(q*price,2);total+=t;items.Add(U.O("productId",p["id"],"name",p["name"],"barcode",p["barcode"],"unit",p["unit"],"quantity",q,"price",price,"total",t));}
   // New orders always start as "Taslak".
   JObj o2=U.O("id",U.NewId(),"date",U.NowIso(),"supplierId",supplier["id"],"supplierName",supplier["name"],"userName",userName??"","note",body.Str("note"),"status","Taslak","items",items,"total",total);Arr("orders").Add(o2);return U.O("ok",true,"order",o2);
  }
  /// <summary>
  /// Without a configured pattern, the first signed decimal with a comma or dot is taken. A named
  /// "value" group wins over the whole match. For example, "+0001,250kg" gives "+0001,250", which
  /// becomes 1.25. Matching is limited to 100 ms, and NaN or other values rejected by U.Bad are
  /// refused.
  /// </summary>
  public JObj ConvertScaleResponse(string raw,string source){JObj h=Hardware;string pattern=h.Str("scalePattern");if(pattern.Length==0)pattern=@"[-+]?\d+(?:[,.]\d+)?";Match m=Regex.Match(raw??"",pattern,RegexOptions.None,TimeSpan.FromMilliseconds(100));if(!m.Success)throw new UserError("Ağırlık alanı bulunamadı. Ham yanıt: "+(raw??"").Trim());string v=m.Value;if(m.Groups["value"].Success)v=m.Groups["value"].Value;double n;if(!double.TryParse(v.Replace(',','.'),NumberStyles.Float,U.Inv,out n)||U.Bad(n))throw new UserError("Ağırlık sayıya çevrilemedi. Yanıt desenini kontrol edin.");return U.O("ok",true,"value",n,"unit",h.Str("scaleUnit"),"raw",(raw??"").Trim(),"source",source);}
  /// <summary>
  /// Turns the literal escape pairs \r and \n in the stored command into real carriage-return and
  /// newline characters. def is used only when the key is missing.
  /// </summary>
  public string GetScaleCommand(string def){JObj h=Hardware;if(!h.Has("scaleCommand"))return def;return h.Str("scaleCommand").Replace("\\r","\r").Replace("\\n","\n");}
  public JObj SaveRecipeOperation(JObj body,string userName){JObj p=FindProduct(body.Str("productId"));if(p==null)throw new UserError("Üretilecek ürün seçin.");
   // Production uses the first recipe found for this product. "Adet" products must be produced in
   // whole numbers.
   if(U.Eq(body.Str("action"),"produce")){JObj found=null;foreach(JObj r in Arr("recipes").Objs())if(U.Eq(r.Str("productId"),p.Str("id"))){found=r;break;}if(found==null)throw new UserError("Ürün reçetesi bulunamadı.");double q=OperationNumber(body["quantity"],0.001,1000000,"Üretim miktarı");if(U.Eq(p.Str("unit"),"Adet")&&q!=Math.Floor(q))throw new UserError("Adet ürününü tam miktarda üretin.");
    // All materials are checked before any stock changes. The rounded need must be above zero, so
    // 0.0004 per unit times 1 rounds to 0 and is rejected.
    foreach(JObj it in found.Arr("items").Objs()){JObj m=FindProduct(it.Str("productId"));if(m==null)throw new UserError("Reçete malzemesi silinmiş. Reçeteyi düzenleyin.");double need=U.Round(it.Num("quantity")*q,3);if(need<=0)throw new UserError("Malzeme miktarı 0,001 stok birimi hassasiyetinin altında. Üretim miktarını kontrol edin.");if(m.Num("stock")<need)throw new UserError("Malzeme stoğu yetersiz: "+m.Str("name"));}
    // Deducts each material and then adds the produced quantity, and all movements share one
    // reference id.
    BackupBeforeOperation("before_production");string id=U.NewId();foreach(JObj it in found.Arr("items").Objs()){JObj m=FindProduct(it.Str("productId"));double need=U.Round(it.Num("quantity")*q,3);m.Set("stock",U.Round(m.Num("stock")-need,3));AddStockMovement(m.Str("id"),-need,"Üretim tüketimi",p.Str("name"),id);}p.Set("stock",U.Round(p.Num("stock")+q,3));AddStockMovement(p.Str("id"),q,"Üretim girişi","Reçeteden üretim",id);AddOperationAudit("Üretim",userName,U.O("productId",p["id"],"quantity",q,"reference",id));return U.O("ok",true);}
   JArr src=body.Arr("items");if(src==null||src.Count==0)throw new UserError("Reçeteye malzeme ekleyin.");HashSet<string> seen=new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);JArr items=new JArr();
   // A material must exist, must not repeat (case-insensitive) and must not be the product itself.
   foreach(JObj it in src.Objs()){JObj m=FindProduct(it.Str("productId"));if(m==null||U.Eq(m.Str("id"),p.Str("id"))||seen.Contains(m.Str("id")))throw new UserError("Malzeme bulunamadı, tekrar ediyor veya üretilen ürünle aynı.");seen.Add(m.Str("id"));items.Add(U.O("productId",m["id"],"name",m["name"],"unit",m["unit"],"quantity",OperationNumber(it["quantity"],0.001,1000000,"Malzeme miktarı")));}
   // Any earlier recipe for this product is removed, so each product keeps only one recipe.
   JObj recipe=U.O("id",U.NewId(),"productId",p["id"],"name",p["name"],"items",items,"updatedAt",U.NowIso(),"userName",userName??"");JArr all=Arr("recipes");all.RemoveAll(o=>o is JObj && U.Eq(((JObj)o).Str("productId"),p.Str("id")));all.Add(recipe);return U.O("ok",true,"recipe",recipe);}
 } }
