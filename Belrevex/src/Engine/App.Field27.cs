/*
 * Runs prepaid customer cards and imports customer, supplier and product lists from spreadsheets.
 * InitializeF27 sets up the f27 state. A card is found by its normalized number, checked against
 * its balance and daily limit, and charged by UseF27CardForSale; UndoF27CardSale refunds it and
 * logs the refund. The import reads a base64 .xlsx or .csv file into rows. A preview shows the
 * columns and sample values, and the mapped import either passes product rows to ImportProductRows
 * or upserts customers and suppliers one row at a time, collecting the errors of each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belrevex.Core;
namespace Belrevex.Engine{public sealed partial class App{
/// <summary>
/// Safe to call again: it only adds missing lists and defaults, and card payment starts disabled.
/// </summary>
public JObj InitializeF27(){
    InitializeOperationsState();
    JObj f=State.ObjOrNew("f27");
    foreach(string k in new[]{"cardTx","reports","labelQueue"})if(!(f[k] is JArr))f.Set(k,new JArr());
    if(!f.Has("card"))f.Set("card",U.O("enabled",false));
    if(!f.Has("labelSeq"))f.Set("labelSeq",(long)0);
    return f;
}
/// <summary>
/// Trims, uppercases and removes all whitespace, so " ab 12 " and "AB12" match.
/// </summary>
public static string F27CardKey(string no){return Regex.Replace((no??"").Trim().ToUpperInvariant(),@"\s","");}
/// <summary>
/// A blank number returns null, so customers with no card number are never matched.
/// </summary>
public JObj FindF27Card(string no){string k=F27CardKey(no);if(k.Length==0)return null;return Arr("customers").Objs().FirstOrDefault(c=>U.Eq(F27CardKey(c.Str("cardNo")),k));}
/// <summary>
/// Values shorter than 10 characters give "", which never equals today's date.
/// </summary>
static string F27DateKey(object v){string s=Json.ToStr(v);return s.Length<10?"":s.Substring(0,10);}
double F27TodaySpent(JObj customer){
    string today=DateTime.Now.ToString("yyyy-MM-dd",U.Inv);double total=0;
    // Counts only today's card sales that are not cancelled. The sale being checked is not
    // recorded yet, so the caller adds its total.
    foreach(JObj s in Arr("sales").Objs())if(U.Eq(s.Str("payment"),"Kartlı")&&U.Eq(s.Str("customerId"),customer.Str("id"))&&!s.Bool("cancelled")&&F27DateKey(s["date"])==today)total+=s.Num("total");
    return F26Money(total);
}
JObj AddF27CardTx(JObj customer,string type,double amount,string method,string reference,string userName,string note=""){
    JObj f=InitializeF27();
    JObj tx=U.O("id",U.NewId(),"date",U.NowIso(),"customerId",customer.Str("id"),"customerName",customer.Str("name"),"cardNo",customer.Str("cardNo"),
        "type",type,"amount",F26Money(amount),"balance",F26Money(customer.Num("cardBalance")),"method",method??"","ref",reference??"","userName",userName??"","note",note??"");
    JArr list=f.ArrOrNew("cardTx");list.Add(tx);KeepLast(list,20000);return tx;
}
public JObj UseF27CardForSale(JObj body,double total){
    if(!InitializeF27().Obj("card").Bool("enabled"))throw new UserError("Kartlı ödeme kapalı. Kartlı ödeme ekranından açın.");
    JObj c=null;
    // A card number takes priority over customerId. A customer found by id but with no card number
    // counts as not found.
    if(U.B(body["cardNo"]))c=FindF27Card(body.Str("cardNo"));
    else if(U.B(body["customerId"])){c=FindCustomer(body.Str("customerId"));if(c!=null&&!U.B(c["cardNo"]))c=null;}
    if(c==null)throw new UserError("Kart bulunamadı. Kartı okutun veya kart tanımlayın.");
    // A customer without a cardActive field counts as active.
    if(c.Has("cardActive")&&!c.Bool("cardActive"))throw new UserError("Bu kart kapatılmış: "+c.Str("name"));
    double bal=c.Num("cardBalance");if(bal<total)throw new UserError("Kart bakiyesi yetersiz. Bakiye: "+bal.ToString("N2",U.Tr)+" TL");
    double limit=c.Num("cardDailyLimit");
    // A limit of 0 or less means no daily limit. With limit 500, 420 spent and total 100, 520 is
    // over 500 and the sale is refused.
    if(limit>0){double spent=F27TodaySpent(c);if(spent+total>limit)throw new UserError("Günlük harcama limiti aşılıyor. Limit: "+limit.ToString("N2",U.Tr)+" TL, bugün harcanan: "+spent.ToString("N2",U.Tr)+" TL");}
    // Only the balance is deducted here; no card transaction is added.
    c.Set("cardBalance",F26Money(bal-total));
    return c;
}
/// <summary>
/// Only card-paid sales are refunded, and a missing customer is ignored. The refund is applied
/// before the log row so that the row records the new balance.
/// </summary>
public void UndoF27CardSale(JObj sale){if(sale.Str("payment")!="Kartlı")return;JObj c=FindCustomer(sale.Str("customerId"));if(c==null)return;c.Set("cardBalance",F26Money(c.Num("cardBalance")+sale.Num("total")));AddF27CardTx(c,"cancel",sale.Num("total"),"İptal",sale.Str("receiptNo"),"Kasa","Satış iptali, bakiye iade edildi");}
// Eski programların Excel dışa aktarımı
List<JObj> ImportF27Rows(JObj b){
    // The size check is on the encoded length, before decoding; 12,000,000 base64 characters
    // decode to at most 9,000,000 bytes.
    string data=b.Str("dataBase64");if(data.Length==0)throw new UserError("Dosya seçin.");if(data.Length>12000000)throw new UserError("Dosya en fazla yaklaşık 8 MB olabilir.");
    byte[] bytes;try{bytes=Convert.FromBase64String(data);}catch{throw new UserError("Dosya okunamadı.");}
    string ext=Path.GetExtension(b.Str("fileName")).ToLowerInvariant();
    if(ext==".xlsx")return ExcelIO.XlsxToRows(bytes);
    // .txt files are parsed as CSV.
    if(ext==".csv"||ext==".txt")return ExcelIO.CsvToRows(bytes);
    throw new UserError("Yalnız .xlsx veya .csv dosyası seçin. Eski programınızdan listeyi Excel olarak dışa aktarın.");
}
JObj F27ImportPreview(JObj b){
    List<JObj> rows=ImportF27Rows(b).Where(r=>r.Count>0).ToList();if(rows.Count==0)throw new UserError("Dosyada satır bulunamadı. İlk satırda sütun başlıkları olmalı.");
    // The column names come from the keys of the first row.
    List<string> cols=rows[0].Select(kv=>kv.Key).ToList();
    // Each column gets up to 4 sample values, taken from the first rows.
    JObj samples=new JObj();foreach(string c in cols)samples.Set(c,new JArr(rows.Take(4).Select(r=>(object)r.Str(c))));
    return U.O("count",(long)rows.Count,"columns",new JArr(cols.Cast<object>()),"samples",samples);
}
JObj InvokeF27Import(JObj b,string uname){
    string kind=b.Str("kind");if(!U.In(kind,"products","customers","suppliers"))throw new UserError("Aktarım türü seçin.");
    List<JObj> rows=ImportF27Rows(b);JObj map=b.Obj("mapping")??new JObj();
    // map: field -> source column. products.urunadi, customers.ad/telefon/bakiye/adres/vergi/limit, suppliers.ad/...
    Func<JObj,string,string> Val=(row,field)=>{string col=map.Str(field);if(col.Length==0||!row.Has(col))return"";return row.Str(col).Trim();};
    // Product rows keep only the mapped fields that have values, and rows with none are dropped.
    // Rows with no name get an empty name before ImportProductRows checks them.
    if(kind=="products"){
        if(map.Str("urunadi").Length==0)throw new UserError("Ürün adı sütununu seçin.");
        string[] pFields={"urunadi","barkod","kategori","birim","alisfiyati","fiyat1","fiyat2","fiyat3","kdv","stok","kritikstok"};
        List<JObj> mapped=new List<JObj>();
        foreach(JObj row in rows){JObj pr=new JObj();foreach(string fld in pFields){string v=Val(row,fld);if(v!="")pr.Set(fld,v);}if(pr.Count>0)mapped.Add(pr);}
        if(mapped.Count==0)throw new UserError("Aktarılacak satır yok.");
        foreach(JObj pr in mapped) if(!pr.Has("urunadi"))pr.Set("urunadi","");
        return ImportProductRows(mapped);
    }
    // cari: tek tek
    if(map.Str("ad").Length==0)throw new UserError("Ad / ünvan sütununu seçin.");
    // n starts at 1 and goes up before each row, so the first data row is reported as row 2, after
    // the header row.
    int added=0,updated=0,skipped=0;int n=1;List<object> errs=new List<object>();
    foreach(JObj row in rows){
        n++;if(row.Count==0)continue;
        try{
            // Each row runs in its own try block: a bad row is counted as skipped and the rest
            // continue. Only the first 20 error messages are kept.
            string ad=Val(row,"ad");if(ad.Length==0)throw new UserError("Ad boş.");if(ad.Length>120)ad=ad.Substring(0,120);
            string tel=Val(row,"telefon");if(tel.Length>40)tel=tel.Substring(0,40);
            string bak=Val(row,"bakiye");double bal=0;if(bak.Length>0)bal=ExcelIO.ImportNumber(bak,"Bakiye").GetValueOrDefault();
            // alacak sütunu varsa bakiyeden düş
            string al=Val(row,"alacak");if(al.Length>0)bal-=ExcelIO.ImportNumber(al,"Alacak").GetValueOrDefault();
            string adres=Val(row,"adres");string vergi=Val(row,"vergi");
            JArr list=kind=="customers"?Arr("customers"):Arr("suppliers");
            string pk=PhoneKey90(tel);
            // A record matches on a phone key of at least 7 characters, or on the same name
            // compared case-insensitively with Turkish rules.
            JObj key=list.Objs().FirstOrDefault(x=>(pk.Length>=7&&PhoneKey90(x.Str("phone"))==pk)||(x.Str("name").ToLower(U.Tr)==ad.ToLower(U.Tr)));
            bool isNew=key==null;
            if(kind=="customers"){
                if(key==null){key=U.O("id",U.NewId(),"name",ad,"phone",tel,"note","","balance",(double)0,"wholesale",false,"defaultPriceLevel",(long)1);list.Add(key);}
                key.Set("name",ad);if(tel.Length>0)key.Set("phone",tel);if(adres.Length>0){key.Set("address",adres);if(!U.B(key["note"]))key.Set("note",adres);}
                if(vergi.Length>0)key.Set("taxNumber",vergi);
                // Customer balances are set only when a bakiye or alacak column has a value, and
                // below zero they become 0: bakiye 100 and alacak 250 store 0.
                if((bak.Length>0)||(al.Length>0))key.Set("balance",F26Money(Math.Max(0,bal)));
                string lim=Val(row,"limit");if(lim.Length>0)key.Set("limit",ExcelIO.ImportNumber(lim,"Limit").GetValueOrDefault());
            }else{
                InitializeOperationsState();
                if(key==null){key=U.O("id",U.NewId(),"name",ad,"phone",tel,"note","");list.Add(key);}
                key.Set("name",ad);if(tel.Length>0)key.Set("phone",tel);if(adres.Length>0)key.Set("address",adres);if(vergi.Length>0)key.Set("taxNumber",vergi);
                if((bak.Length>0)||(al.Length>0)){
                    double diff=F26Money(bal-Arr("supplierLedger").Objs().Where(x=>U.Eq(x.Str("supplierId"),key.Str("id"))&&U.Eq(x.Str("type"),"Devir")).Sum(x=>x.Num("amount")));
                    // A supplier's carried balance goes into the ledger as a Devir row and not
                    // onto the supplier record. Only the difference from earlier Devir rows is
                    // added, and no difference adds no row.
                    if(diff!=0)Arr("supplierLedger").Add(U.O("id",U.NewId(),"date",U.NowIso(),"supplierId",key["id"],"supplierName",key["name"],"type","Devir","amount",F26Money(diff),"method","Devir","note","Başka programdan devir bakiyesi","userName",uname,"reference",""));
                }
            }
            if(isNew)added++;else updated++;
        }catch(Exception ex){skipped++;if(errs.Count<20)errs.Add("Satır "+n.ToString()+": "+ex.Message);}
    }
    // Nothing is saved when every row was skipped.
    if(added+updated>0)Save();
    return U.O("added",(long)added,"updated",(long)updated,"skipped",(long)skipped,"errors",new JArr(errs));
}
// Kurye paneli: giriş yapan mobil kullanıcının kurye kaydı
JObj F27CourierFor(JObj user){return InitializeF26().ArrOrNew("couriers").Objs().FirstOrDefault(c=>U.Eq(c.Str("mobileUserId"),user.Str("id"))&&(!(c["active"] is bool)||(bool)c["active"]));}
}}
