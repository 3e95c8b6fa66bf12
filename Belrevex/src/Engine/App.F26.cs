/*
 * Dispatches the back-office operations (campaigns, loyalty, couriers, deliveries, bank accounts
 * and movements, invoice payments, cheques and notes, messaging and kiosk settings) on one shared
 * state object returned by InitializeF26. Each case validates the request body, then changes that
 * object in place, mostly through Upsert and RemoveById keyed by id. Some cases also touch shared
 * records outside it: customers, suppliers, the supplier ledger, the cash register and restaurant
 * orders. After any case other than "state" and "campaign/preview", the operation is audited and
 * Save is called. Every call returns ok, the case's result and a fresh F26Public snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App
    {
        /// <summary>
        /// Single entry point for all F26 operations: op selects a case, b is the request body and
        /// user is the caller, which may be null. Any UserError thrown inside a case ends the call
        /// before the audit and Save at the end. Changes already made to objects in memory by that
        /// point are not rolled back here.
        /// </summary>
        private JObj InvokeF26(string op, JObj b, JObj user)
        {
            // d is the live state object; every case below edits it directly, and it is persisted
            // only by the Save call at the end.
            JObj d = InitializeF26();
            // With no user, audit and movement entries are attributed to the fallback name, but
            // admin stays false. Admin-only operations therefore always fail without a user.
            string userName = user != null ? user.Str("displayName") : "Yönetici";
            bool admin = user != null && user.Str("role") == "Yönetici";
            // Operations listed in F26AdminOps are refused before any state is read or changed.
            // Operations not in that list run for any role.
            if (U.In(op, F26AdminOps) && !admin)
            {
                throw new UserError("Bu işlem için yönetici yetkisi gereklidir.");
            }
            object result = null;
            switch (op)
            {
            // Validation and storage of campaigns happen in SaveF26Campaign; its return value
            // becomes the response result.
            case "campaign/save":
                result = SaveF26Campaign(b);
                break;
            case "campaign/delete":
                // Deleting an id that is not present still reaches the audit and Save below.
                RemoveById(d.ArrOrNew("campaigns"), b.Str("id"));
                break;
            case "campaign/preview":
                {
                    // Preview builds priced rows without saving anything. Rows whose product is
                    // not found are skipped silently instead of raising an error. Only the base
                    // salePrice is used here, never the level 2 or 3 prices.
                    var items = new List<JObj>();
                    foreach (JObj row in (b.Arr("items") ?? new JArr()).Objs())
                    {
                        JObj product = FindProduct(row.Str("productId"));
                        if (product != null)
                        {
                            double quantity = row.Num("qty");
                            double price = product.Num("salePrice");
                            // The row total is price × quantity passed through F26Money. For
                            // example, 3 × 12.5 gives 37.5 before rounding.
                            items.Add(U.O("productId", product["id"], "qty", quantity, "unitPrice", price,
                                "total", F26Money(price * quantity), "category", product.Str("category")));
                        }
                    }
                    // The priced rows are handed to F26CampaignResult with a null second argument.
                    // Its return value is the preview answer.
                    result = F26CampaignResult(items, null);
                    break;
                }
            case "loyalty/save":
                // Loyalty settings are replaced as a whole object, so a field missing from b does
                // not keep its old value. Each number goes through F26Number with the shown bounds
                // and label.
                d.Set("loyalty", U.O("enabled", b.Bool("enabled"),
                    "perLira", F26Number(b["perLira"], 0, 100, "Puan oranı", 0.1),
                    "pointValue", F26Number(b["pointValue"], 0, 1000, "Puan değeri", 0.05),
                    "minRedeem", (long)(int)F26Number(b["minRedeem"], 0, 1000000, "En az puan", 100)));
                break;
            case "courier/save":
                {
                    // An existing courier is looked up case-insensitively so that its id can be
                    // reused. An unknown id or an absent id produces a new courier with a fresh
                    // id.
                    JObj existing = U.B(b["id"]) ? JArrExt.FindByIdCi(d.ArrOrNew("couriers"), b.Str("id")) : null;
                    // active defaults to true when the body omits it. Only an explicit false value
                    // switches the courier off.
                    JObj courier = U.O("id", existing != null ? existing["id"] : U.NewId(),
                        "name", ReadRestaurantText(b["name"], 60, true),
                        "phone", ReadRestaurantText(b["phone"], 30, false),
                        "plate", ReadRestaurantText(b["plate"], 20, false),
                        "mobileUserId", ReadRestaurantText(b["mobileUserId"], 40, false),
                        "active", b["active"] == null || b.Bool("active"));
                    // Upsert replaces or adds the entry by id, so re-saving an existing courier
                    // does not duplicate it.
                    Upsert(d.ArrOrNew("couriers"), courier);
                    result = courier;
                    break;
                }
            case "courier/delete":
                RemoveById(d.ArrOrNew("couriers"), b.Str("id"));
                break;
            case "delivery/save":
                {
                    // For the restaurant sector, package orders live in restaurant orders and are
                    // handled through "delivery/status" with orderId. Creating deliveries here is
                    // refused.
                    if (U.Eq(Settings.Str("businessSector"), "restaurant"))
                    {
                        throw new UserError("Restoranda paket siparişini Masalar → Paket ekranından açın; buradan kurye ve durumunu yönetin.");
                    }
                    JObj existing = null;
                    if (U.B(b["id"]))
                    {
                        existing = JArrExt.FindByIdCi(d.ArrOrNew("deliveries"), b.Str("id"));
                        // Delivered or cancelled deliveries are frozen; only deliveries still
                        // being prepared or on the way can be edited.
                        if (existing != null && U.In(existing.Str("status"), new string[] { "Teslim edildi", "İptal" }))
                        {
                            throw new UserError("Tamamlanan sipariş değiştirilemez.");
                        }
                    }
                    var items = new JArr();
                    // Every row must resolve to a product, unlike preview, where unknown products
                    // are skipped. A quantity outside 0.001–100000 is rejected by OperationNumber.
                    foreach (JObj row in (b.Arr("items") ?? new JArr()).Objs())
                    {
                        JObj product = FindProduct(row.Str("productId"));
                        if (product == null)
                        {
                            throw new UserError("Ürün bulunamadı.");
                        }
                        double quantity = OperationNumber(row["qty"], 0.001, 100000, "Miktar");
                        // The price level comes from the order body, not from the row, so all rows
                        // share it.
                        int priceLevel = U.I(b["priceLevel"]);
                        double price = product.Num("salePrice");
                        // Level 2 or 3 uses the alternative price only when that price is
                        // positive; otherwise the base salePrice stays. For example, with level 3
                        // and salePrice3 = 0, the row is priced at salePrice but still records
                        // level 3.
                        if (priceLevel == 2 && product.Num("salePrice2") > 0)
                        {
                            price = product.Num("salePrice2");
                        }
                        if (priceLevel == 3 && product.Num("salePrice3") > 0)
                        {
                            price = product.Num("salePrice3");
                        }
                        // The stored priceLevel is at least 1, so an absent or zero level (U.I
                        // gives 0) is recorded as 1.
                        items.Add(U.O("productId", product.Str("id"), "name", product.Str("name"), "unit", product.Str("unit"),
                            "qty", quantity, "unitPrice", price, "priceLevel", (long)Math.Max(1, priceLevel),
                            "total", F26Money(price * quantity)));
                    }
                    // An empty or missing items array is refused, so a delivery always has at
                    // least one line.
                    if (items.Count == 0)
                    {
                        throw new UserError("Siparişe ürün ekleyin.");
                    }
                    // The order total sums the already rounded row totals and is rounded again
                    // when stored.
                    double total = 0;
                    foreach (JObj item in items.Objs())
                    {
                        total += item.Num("total");
                    }
                    // The sequence is advanced only for new deliveries, and before the number is
                    // formatted. With deliverySeq 41, the new order gets 42 and the number
                    // "P0042". The 0000 format pads to four digits but does not cut larger values:
                    // 12345 gives "P12345".
                    if (existing == null)
                    {
                        d.Set("deliverySeq", (long)(U.I(d["deliverySeq"]) + 1));
                    }
                    // Identity fields (id, no, createdAt) and status are kept from the existing
                    // record. Everything else, including items and totals, is rebuilt from the
                    // body, and saleId is written empty on every save.
                    JObj delivery = U.O("id", existing != null ? existing["id"] : U.NewId(),
                        "no", existing != null ? existing["no"] : Tf("P{0:0000}", new object[] { U.I(d["deliverySeq"]) }),
                        "createdAt", existing != null ? existing["createdAt"] : U.NowIso(),
                        "customerId", b.Str("customerId"),
                        "customerName", ReadRestaurantText(b["customerName"], 80, true),
                        "phone", ReadRestaurantText(b["phone"], 30, true),
                        "address", ReadRestaurantText(b["address"], 300, true),
                        "note", ReadRestaurantText(b["note"], 200, false),
                        "items", items,
                        "total", F26Money(total),
                        "payment", U.In(b.Str("payment"), new string[] { "Nakit", "Kart", "Ödendi" }) ? b.Str("payment") : "Nakit",
                        "courierId", b.Str("courierId"),
                        "status", existing != null ? existing["status"] : "Hazırlanıyor",
                        "saleId", "",
                        "updatedAt", U.NowIso());
                    Upsert(d.ArrOrNew("deliveries"), delivery);
                    result = delivery;
                    break;
                }
            case "delivery/status":
                {
                    string status = b.Str("status");
                    // The new status must be one of the four known delivery states; any other
                    // value is refused before a record is looked up.
                    if (!U.In(status, new string[] { "Hazırlanıyor", "Yolda", "Teslim edildi", "İptal" }))
                    {
                        throw new UserError("Durum geçersiz.");
                    }
                    // When orderId is given, the status applies to a restaurant order. It is
                    // stored in deliveryMeta, keyed by that order id, and the order record itself
                    // is not changed.
                    if (U.B(b["orderId"]))
                    {
                        // The previous meta entry, if any, supplies the courier and payment values
                        // whenever the body leaves them out.
                        JObj meta = d.ObjOrNew("deliveryMeta");
                        JObj previous = meta.Obj(b.Str("orderId"));
                        JObj order = JArrExt.FindByIdCi(ROrders, b.Str("orderId"));
                        if (order == null)
                        {
                            throw new UserError("Sipariş bulunamadı.");
                        }
                        if (order.Bool("closed"))
                        {
                            throw new UserError("Sipariş kapanmış.");
                        }
                        // Cancelling is refused on this path, so meta entries only ever hold the
                        // other three states.
                        if (status == "İptal")
                        {
                            throw new UserError("Paket siparişi iptali adisyondan yapılır (iptal nedeni sorulur).");
                        }
                        // courierId and payment use the body value when present, otherwise the
                        // previous meta value, otherwise an empty string. The whole entry is then
                        // replaced.
                        JObj entry = U.O("courierId", b["courierId"] != null ? b.Str("courierId") : previous != null ? previous.Str("courierId") : "",
                            "status", status, "updatedAt", U.NowIso(),
                            "payment", b["payment"] != null ? b.Str("payment") : previous != null ? previous.Str("payment") : "");
                        meta.Set(b.Str("orderId"), entry);
                        result = entry;
                        break;
                    }
                    // Without orderId, the body id refers to a delivery in this module's own list.
                    JObj delivery = JArrExt.FindByIdCi(d.ArrOrNew("deliveries"), b.Str("id"));
                    if (delivery == null)
                    {
                        throw new UserError("Sipariş bulunamadı.");
                    }
                    if (U.In(delivery.Str("status"), new string[] { "Teslim edildi", "İptal" }))
                    {
                        throw new UserError("Sipariş tamamlanmış.");
                    }
                    // A courier change is written to the delivery before the status checks below.
                    if (b["courierId"] != null)
                    {
                        delivery.Set("courierId", b.Str("courierId"));
                    }
                    // Marking a delivery as delivered is not allowed through this call.
                    if (status == "Teslim edildi")
                    {
                        throw new UserError("Teslim için \"Teslim et ve tahsil et\" düğmesini kullanın.");
                    }
                    // Only preparing, on the way or cancelled can be set here, and updatedAt is
                    // refreshed with the status.
                    delivery.Set("status", status).Set("updatedAt", U.NowIso());
                    result = delivery;
                    break;
                }
            case "bank/save":
                {
                    // The existing account is used for its id and is also passed to K16BankPos
                    // below.
                    JObj existing = U.B(b["id"]) ? JArrExt.FindByIdCi(d.ArrOrNew("banks"), b.Str("id")) : null;
                    // Whitespace is removed and letters are uppercased before the check. An empty
                    // IBAN is allowed; a non-empty one must be "TR" followed by exactly 24 digits,
                    // 26 characters in all.
                    string iban = Regex.Replace(b.Str("iban"), "\\s", "").ToUpperInvariant();
                    if (iban.Length > 0 && !U.Match(iban, "^TR\\d{24}$"))
                    {
                        throw new UserError("IBAN TR ile başlayan 26 karakter olmalı.");
                    }
                    // Saving always marks the account active and reads a signed opening balance
                    // within ±100,000,000.
                    JObj bank = U.O("id", existing != null ? existing["id"] : U.NewId(),
                        "name", ReadRestaurantText(b["name"], 60, true),
                        "bank", ReadRestaurantText(b["bank"], 60, false),
                        "iban", iban,
                        "opening", F26Money(F26Number(b["opening"], -100000000, 100000000, "Açılış bakiyesi", 0)),
                        "active", true);
                    // K16BankPos gets the body, the new record and the old one before the upsert,
                    // so anything it sets on bank is stored with it.
                    K16BankPos(b, bank, existing);
                    Upsert(d.ArrOrNew("banks"), bank);
                    result = bank;
                    break;
                }
            case "bank/delete":
                // An account with any movement, matched case-insensitively on accountId, cannot be
                // deleted; only accounts without movements can be removed.
                if (d.ArrOrNew("bankTx").Objs().Any(tx => U.Eq(tx.Str("accountId"), b.Str("id"))))
                {
                    throw new UserError("Hareketi olan hesap silinemez.");
                }
                RemoveById(d.ArrOrNew("banks"), b.Str("id"));
                break;
            case "banktx/save":
                {
                    JObj account = JArrExt.FindByIdCi(d.ArrOrNew("banks"), b.Str("accountId"));
                    if (account == null)
                    {
                        throw new UserError("Banka hesabını seçin.");
                    }
                    string type = b.Str("type");
                    if (!U.In(type, new string[] { "in", "out", "transfer" }))
                    {
                        throw new UserError("Hareket türü geçersiz.");
                    }
                    // The amount must be between 0.01 and 100,000,000 and is rounded with
                    // F26Money.
                    double amount = F26Money(OperationNumber(b["amount"], 0.01, 100000000, "Tutar"));
                    string date = F26Date(b["date"], "Tarih", false);
                    // An empty date falls back to the local current day in yyyy-MM-dd form, using
                    // the invariant culture.
                    if (date.Length == 0)
                    {
                        date = DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
                    }
                    string description = ReadRestaurantText(b["desc"], 160, true);
                    // The first entry is built with the requested type. For a transfer it is
                    // turned into the outgoing leg below.
                    JObj tx = BankTx(account.Str("id"), type, amount, description, "", userName, date);
                    var entries = new List<JObj> { tx };
                    // A transfer is stored as two movements of the same amount and date: "out" on
                    // the source and "in" on the target. Both carry the ref "virman".
                    if (type == "transfer")
                    {
                        JObj target = JArrExt.FindByIdCi(d.ArrOrNew("banks"), b.Str("toAccountId"));
                        // A missing target, or a target equal to the source, is refused before
                        // either leg is stored, so no half transfer is written.
                        if (target == null || U.Eq(target.Str("id"), account.Str("id")))
                        {
                            throw new UserError("Virman için farklı bir hedef hesap seçin.");
                        }
                        tx.Set("type", "out").Set("desc", "Virman → " + target.Str("name") + " · " + description).Set("ref", "virman");
                        entries.Add(BankTx(target.Str("id"), "in", amount, "Virman ← " + account.Str("name") + " · " + description, "virman", userName, date));
                    }
                    // Movements are appended only after every check has passed. The returned
                    // result is the source leg.
                    foreach (JObj entry in entries)
                    {
                        d.ArrOrNew("bankTx").Add(entry);
                    }
                    result = tx;
                    break;
                }
            case "banktx/delete":
                {
                    JObj tx = JArrExt.FindByIdCi(d.ArrOrNew("bankTx"), b.Str("id"));
                    if (tx == null)
                    {
                        throw new UserError("Hareket bulunamadı.");
                    }
                    // Movements with a non-empty ref other than "virman" belong to invoices or
                    // cheques and are protected here. Manual movements and transfer legs can be
                    // deleted.
                    if (U.B(tx["ref"]) && tx.Str("ref") != "virman")
                    {
                        throw new UserError("Fatura veya çek hareketi buradan silinemez.");
                    }
                    // Only the single matched movement is removed; the other leg of a transfer is
                    // not looked up here.
                    RemoveById(d.ArrOrNew("bankTx"), tx.Str("id"));
                    break;
                }
            case "invoice/save":
                // SaveF26Invoice receives the state, body and user name and returns the stored
                // invoice.
                result = SaveF26Invoice(d, b, userName);
                break;
            case "invoice/pay":
                {
                    JObj invoice = JArrExt.FindByIdCi(d.ArrOrNew("invoices"), b.Str("id"));
                    if (invoice == null)
                    {
                        throw new UserError("Fatura bulunamadı.");
                    }
                    double amount = F26Money(OperationNumber(b["amount"], 0.01, 100000000, "Tutar"));
                    // remaining is the payable amount from K16Payable minus what has been paid so
                    // far. For example, with payable 1000 and paid 600, remaining is 400, so a
                    // payment of 450 is refused with the remaining amount in the message.
                    double remaining = F26Money(K16Payable(invoice) - invoice.Num("paid"));
                    if (amount > remaining)
                    {
                        throw new UserError("Kalan tutar " + Json.ToStr(remaining) + " TL.");
                    }
                    string method = b.Str("method");
                    // Only cash or bank is accepted. This check comes after the amount check, so
                    // an over-limit amount is reported first.
                    if (!U.In(method, new string[] { "Nakit", "Banka" }))
                    {
                        throw new UserError("Ödeme yöntemini seçin.");
                    }
                    // Sales invoices bring money in; any other type is treated as an outgoing
                    // payment.
                    bool sales = invoice.Str("type") == "sales";
                    if (method == "Banka")
                    {
                        JObj account = JArrExt.FindByIdCi(d.ArrOrNew("banks"), b.Str("accountId"));
                        if (account == null)
                        {
                            throw new UserError("Banka hesabını seçin.");
                        }
                        // A bank payment adds a movement whose ref is the invoice id.
                        // "banktx/delete" will then refuse to delete that movement.
                        d.ArrOrNew("bankTx").Add(BankTx(account.Str("id"), sales ? "in" : "out", amount,
                            "Fatura " + invoice.Str("no") + " · " + invoice.Str("partyName"), invoice.Str("id"), userName, null));
                    }
                    // The party's account is changed only for invoices already posted and linked
                    // to a party.
                    if (invoice.Bool("posted") && U.B(invoice["partyId"]))
                    {
                        if (invoice.Str("partyType") == "customer")
                        {
                            JObj customer = FindCustomer(invoice.Str("partyId"));
                            if (customer != null)
                            {
                                // The customer balance drops by the payment but never goes below
                                // zero. With balance 100 and payment 150, it becomes 0.
                                customer.Set("balance", F26Money(Math.Max(0, customer.Num("balance") - amount)));
                            }
                        }
                        else if (invoice.Str("partyType") == "supplier")
                        {
                            // InitializeOperationsState runs before the suppliers and
                            // supplierLedger arrays are read through Arr.
                            InitializeOperationsState();
                            JObj supplier = JArrExt.FindByIdCi(Arr("suppliers"), invoice.Str("partyId"));
                            if (supplier != null)
                            {
                                // The supplier ledger records the payment as a negative amount,
                                // with the invoice id as its reference.
                                Arr("supplierLedger").Add(U.O("id", U.NewId(), "date", U.NowIso(), "supplierId", supplier["id"],
                                    "supplierName", supplier["name"], "type", "Ödeme", "amount", -amount, "method", method,
                                    "note", "Fatura " + invoice.Str("no"), "userName", userName, "reference", invoice["id"]));
                            }
                        }
                    }
                    if (method == "Nakit")
                    {
                        // Any exception from the cash-register entry is caught and dropped, so the
                        // invoice's paid total and payment history below are still updated.
                        try
                        {
                            AddCashOperation(sales ? "Gelir" : "Gider", amount, sales ? "Fatura tahsilatı" : "Fatura ödemesi",
                                invoice.Str("no") + " · " + invoice.Str("partyName"), userName, invoice.Str("id"));
                        }
                        catch
                        {
                        }
                    }
                    // paid is increased only after all checks have passed, so a refused payment
                    // leaves the invoice unchanged.
                    invoice.Set("paid", F26Money(invoice.Num("paid") + amount));
                    invoice.ArrOrNew("payments").Add(U.O("date", U.NowIso(), "amount", amount, "method", method));
                    result = invoice;
                    break;
                }
            case "invoice/delete":
                {
                    JObj invoice = JArrExt.FindByIdCi(d.ArrOrNew("invoices"), b.Str("id"));
                    if (invoice == null)
                    {
                        throw new UserError("Fatura bulunamadı.");
                    }
                    // Deletion is allowed only for invoices with no payments, not posted to a
                    // party account and not applied to stock.
                    if (invoice.Num("paid") > 0 || invoice.Bool("posted") || invoice.Bool("stockApplied"))
                    {
                        throw new UserError("Cariye / stoğa işlenmiş veya ödemesi olan fatura silinemez.");
                    }
                    RemoveById(d.ArrOrNew("invoices"), invoice.Str("id"));
                    break;
                }
            case "cheque/save":
                {
                    JObj existing = U.B(b["id"]) ? JArrExt.FindByIdCi(d.ArrOrNew("cheques"), b.Str("id")) : null;
                    // K16ChequePrefill runs on the body before kind and direction are validated,
                    // so those checks see the body as it is after the prefill.
                    K16ChequePrefill(b);
                    string kind = b.Str("kind");
                    if (!U.In(kind, new string[] { "cek", "senet" }))
                    {
                        throw new UserError("Çek veya senet seçin.");
                    }
                    string direction = b.Str("direction");
                    if (!U.In(direction, new string[] { "alinan", "verilen" }))
                    {
                        throw new UserError("Alınan veya verilen seçin.");
                    }
                    // Status and history are carried over from the existing document. History is
                    // deep-copied so that the new object does not share an array with the old one.
                    // A new document starts in the portfolio status with empty history.
                    JObj cheque = U.O("id", existing != null ? existing["id"] : U.NewId(),
                        "kind", kind,
                        "direction", direction,
                        "no", ReadRestaurantText(b["no"], 40, false),
                        "bank", ReadRestaurantText(b["bank"], 60, false),
                        "party", ReadRestaurantText(b["party"], 120, true),
                        "amount", F26Money(OperationNumber(b["amount"], 0.01, 100000000, "Tutar")),
                        "issueDate", F26Date(b["issueDate"], "Düzenleme tarihi", false),
                        "dueDate", F26Date(b["dueDate"], "Vade tarihi", true),
                        "status", existing != null ? existing["status"] : "Portföyde",
                        "note", ReadRestaurantText(b["note"], 200, false),
                        "history", existing != null && existing.Arr("history") != null ? existing.Arr("history").DeepCopy() : new JArr());
                    // The snapshot is deep-copied before K16ChequeFields runs, so
                    // K16ChequeAfterSave can compare the old state with the new record.
                    JObj before = existing != null ? existing.DeepCopy() : null;
                    K16ChequeFields(b, cheque, existing);
                    K16ChequeAfterSave(cheque, before, userName);
                    // Upsert happens last, after the K16 hooks, so whatever they change on cheque
                    // is stored.
                    Upsert(d.ArrOrNew("cheques"), cheque);
                    result = cheque;
                    break;
                }
            case "cheque/status":
                {
                    JObj cheque = JArrExt.FindByIdCi(d.ArrOrNew("cheques"), b.Str("id"));
                    if (cheque == null)
                    {
                        throw new UserError("Çek / senet bulunamadı.");
                    }
                    string status = b.Str("status");
                    bool received = cheque.Str("direction") == "alinan";
                    // The allowed statuses depend on direction: received documents can be
                    // collected, deposited or endorsed; issued ones can only be paid. Either kind
                    // can return to the portfolio or be marked unpaid.
                    string[] allowed = received
                        ? new string[] { "Portföyde", "Tahsil edildi", "Bankaya verildi", "Ciro edildi", "Karşılıksız" }
                        : new string[] { "Portföyde", "Ödendi", "Karşılıksız" };
                    if (!U.In(status, allowed))
                    {
                        throw new UserError("Bu durum seçilemez.");
                    }
                    // K16ChequeStatus runs before the new status is set, so it still sees the old
                    // status on cheque.
                    K16ChequeStatus(d, cheque, b, status, userName);
                    // A bank movement is added only for collected or paid, when the method is not
                    // "kasa" and an accountId is given. An account that cannot be found is skipped
                    // without an error.
                    if (U.In(status, new string[] { "Tahsil edildi", "Ödendi" }) && b.Str("method") != "kasa" && U.B(b["accountId"]))
                    {
                        JObj account = JArrExt.FindByIdCi(d.ArrOrNew("banks"), b.Str("accountId"));
                        if (account != null)
                        {
                            // The movement uses the full cheque amount and the cheque id as ref,
                            // so it cannot be deleted through "banktx/delete".
                            d.ArrOrNew("bankTx").Add(BankTx(account.Str("id"), received ? "in" : "out", cheque.Num("amount"),
                                (cheque.Str("kind") == "cek" ? "Çek " : "Senet ") + cheque.Str("no") + " · " + cheque.Str("party"),
                                cheque.Str("id"), userName, null));
                        }
                    }
                    cheque.Set("status", status);
                    // Every status change appends a history entry, even when the status does not
                    // change.
                    cheque.ArrOrNew("history").Add(U.O("date", U.NowIso(), "status", status,
                        "note", ReadRestaurantText(b["note"], 160, false), "userName", userName));
                    result = cheque;
                    break;
                }
            case "cheque/partial":
                {
                    JObj cheque = JArrExt.FindByIdCi(d.ArrOrNew("cheques"), b.Str("id"));
                    if (cheque == null)
                    {
                        throw new UserError("Çek / senet bulunamadı.");
                    }
                    // Validation and every effect of a partial payment happen in K16ChequePartial;
                    // the updated cheque is returned.
                    K16ChequePartial(d, cheque, b, userName);
                    result = cheque;
                    break;
                }
            case "cheque/delete":
                {
                    JObj cheque = JArrExt.FindByIdCi(d.ArrOrNew("cheques"), b.Str("id"));
                    if (cheque != null)
                    {
                        // Documents posted to a party account, partly paid or endorsed cannot be
                        // removed. An id that matches nothing falls through to RemoveById, which
                        // removes nothing.
                        if (cheque.Bool("cariApplied") || cheque.Num("paid") > 0 || cheque.Str("endorsedTo").Length > 0)
                        {
                            throw new UserError("Cariye işlenmiş, kısmen ödenmiş veya ciro edilmiş evrak silinemez. Hatalıysa durumunu \"Karşılıksız\" yapın veya tutarı düzeltin.");
                        }
                    }
                    RemoveById(d.ArrOrNew("cheques"), b.Str("id"));
                    break;
                }
            case "sms/save":
                {
                    // The password is kept outside this object through SaveF26SmsSecret. Only the
                    // hasPassword flag is stored here, and an empty password in the body leaves
                    // the existing flag as it is.
                    JObj current = d.Obj("sms");
                    bool hasPassword = current.Bool("hasPassword");
                    if (U.B(b["password"]) && b.Str("password").Length > 0)
                    {
                        SaveF26SmsSecret(b.Str("password"));
                        hasPassword = true;
                    }
                    // An empty template keeps the previously saved debt template instead of
                    // clearing it.
                    string debtTemplate = ReadRestaurantText(b["debtTemplate"], 400, false);
                    if (debtTemplate.Length == 0)
                    {
                        debtTemplate = current.Str("debtTemplate");
                    }
                    // The sms object is rebuilt from the body, so user and header are overwritten
                    // even when empty.
                    JObj sms = U.O("enabled", b.Bool("enabled"),
                        "user", ReadRestaurantText(b["user"], 40, false),
                        "header", ReadRestaurantText(b["header"], 11, false),
                        "hasPassword", hasPassword,
                        "debtTemplate", debtTemplate);
                    string brandCode = ReadRestaurantText(b["iysBrandCode"], 20, false);
                    // A non-empty brand code must be 3 to 20 digits. An unknown source falls back
                    // to the default in-person source instead of raising an error.
                    if (brandCode.Length > 0 && !U.Match(brandCode, "^\\d{3,20}$"))
                    {
                        throw new UserError("İYS marka kodu yalnız rakamlardan oluşur.");
                    }
                    string source = b.Str("iysSource");
                    if (!U.In(source, IysSources99))
                    {
                        source = "HS_FIZIKSEL_ORTAM";
                    }
                    sms.Set("iysEnabled", b.Bool("iysEnabled")).Set("iysBrandCode", brandCode).Set("iysSource", source);
                    // Turning on the registry service without a brand code is refused before the
                    // new settings are placed into d.
                    if (b.Bool("iysEnabled") && brandCode.Length == 0)
                    {
                        throw new UserError("İYS’ye göndermek için İYS marka kodunu girin.");
                    }
                    d.Set("sms", sms);
                    // The credential check runs after d.Set, so the new settings are already in
                    // memory when it fails. Save is not reached, because the UserError ends the
                    // call first.
                    if (b.Bool("enabled") && (sms.Str("user").Length == 0 || !hasPassword || sms.Str("header").Length == 0))
                    {
                        throw new UserError("SMS için Netgsm kullanıcı adı, şifre ve başlık gerekli.");
                    }
                    break;
                }
            case "msg/send":
            case "iys/sync":
            case "wa/save":
            case "wa/test":
                // These messaging operations share InvokeMsg99, which receives the op name, the
                // body and the state.
                result = InvokeMsg99(op, b, d);
                break;
            case "sms/test":
                // The test message goes to one number and appends the business name from Settings.
                result = SendF26Sms(new string[] { b.Str("phone") }, "BelvaTor test mesajı · " + Settings.Str("businessName"), false);
                break;
            case "sms/debt":
                {
                    // Selected ids are compared case-insensitively, matching how records are found
                    // by id elsewhere.
                    var ids = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    JArr selectedIds = b.Arr("customerIds");
                    if (selectedIds != null)
                    {
                        foreach (object raw in selectedIds)
                        {
                            ids.Add(Json.ToStr(raw));
                        }
                    }
                    // Only selected customers with a positive balance and a phone that F26Phone
                    // accepts (non-empty result) are kept.
                    List<JObj> customers = Arr("customers").Objs()
                        .Where(c => ids.Contains(c.Str("id")) && c.Num("balance") > 0 && F26Phone(c.Str("phone")).Length > 0)
                        .ToList();
                    if (customers.Count == 0)
                    {
                        throw new UserError("Seçilenler arasında borcu ve geçerli cep telefonu olan müşteri yok.");
                    }
                    string template = d.Obj("sms").Str("debtTemplate");
                    // Recipients are deduplicated by normalized phone. When two customers share a
                    // phone, only the first in list order receives a message.
                    var byPhone = new Dictionary<string, JObj>();
                    var recipients = new List<KeyValuePair<string, string>>();
                    foreach (JObj customer in customers)
                    {
                        string phone = F26Phone(customer.Str("phone"));
                        if (!byPhone.ContainsKey(phone))
                        {
                            byPhone[phone] = customer;
                            recipients.Add(new KeyValuePair<string, string>(customer.Str("phone"), customer.Str("name")));
                        }
                    }
                    result = SendF26Channel(b.Str("channel"), recipients, recipient =>
                    {
                        // The recipient key holds the raw phone, so it is normalized again to find
                        // the customer that byPhone stored for it.
                        JObj customer = byPhone[F26Phone(recipient.Key)];
                        // {ad} becomes the customer's name and {borc} the balance with two
                        // decimals in invariant format; a balance of 1250.5 becomes "1250.50".
                        return template.Replace("{ad}", customer.Str("name"))
                            .Replace("{borc}", F26Money(customer.Num("balance")).ToString("0.00", U.Inv));
                    }, false);
                    break;
                }
            case "sms/campaign":
                {
                    string message = ReadRestaurantText(b["message"], 900, true);
                    // Campaign messages go only to customers with smsConsent set and a phone that
                    // F26Phone accepts.
                    List<JObj> customers = Arr("customers").Objs()
                        .Where(c => c.Bool("smsConsent") && F26Phone(c.Str("phone")).Length > 0)
                        .ToList();
                    if (customers.Count == 0)
                    {
                        throw new UserError("Ticari ileti onayı verilmiş ve cep telefonu kayıtlı müşteri yok.");
                    }
                    // The "wa" and "both" channels go through SendF26Channel with the same text
                    // for everyone. Any other channel value sends SMS only, with raw phone
                    // numbers.
                    if (U.In(b.Str("channel"), new string[] { "wa", "both" }))
                    {
                        result = SendF26Channel(b.Str("channel"),
                            customers.Select(c => new KeyValuePair<string, string>(c.Str("phone"), c.Str("name"))).ToList(),
                            recipient => message, true);
                        break;
                    }
                    result = SendF26Sms(customers.Select(c => c.Str("phone")), message, true);
                    break;
                }
            case "customer/consent":
                {
                    JObj customer = FindCustomer(b.Str("id"));
                    if (customer == null)
                    {
                        throw new UserError("Müşteri bulunamadı.");
                    }
                    // The consent timestamp is refreshed on every call, even when the consent
                    // value stays the same.
                    customer.Set("smsConsent", b.Bool("consent")).Set("smsConsentAt", U.NowIso());
                    // When the registry service is on and the phone is usable, the change is sent
                    // right away.
                    if (d.Obj("sms").Bool("iysEnabled") && F26Phone(customer.Str("phone")).Length > 0)
                    {
                        try
                        {
                            IysSend99(d, new List<JObj> { customer });
                        }
                        catch (UserError error)
                        {
                            // Only UserError failures are recorded on the customer; the consent
                            // change itself still stands, and other exceptions propagate.
                            customer.Set("iys", U.O("ok", false, "at", U.NowIso(), "error", error.Message));
                        }
                    }
                    result = customer;
                    break;
                }
            case "kiosk/save":
                {
                    // In the restaurant sector, only enabling the kiosk is refused; saving it as
                    // disabled is allowed.
                    if (U.Eq(Settings.Str("businessSector"), "restaurant") && b.Bool("enabled"))
                    {
                        throw new UserError("Self servis şimdilik Market ve Mağaza iş kolunda çalışır.");
                    }
                    JObj kiosk = d.Obj("kiosk");
                    string token = kiosk.Str("token");
                    // A token is generated when none exists or when a new one is requested;
                    // otherwise the current token is kept.
                    if (token.Length == 0 || b.Bool("newToken"))
                    {
                        byte[] bytes = new byte[18];
                        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                        {
                            random.GetBytes(bytes);
                        }
                        // The 18 random bytes become 36 lowercase hex characters once the dashes
                        // from BitConverter are removed.
                        token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    }
                    // The kiosk object is rebuilt from the body, but seq is carried over from the
                    // previous object (0 when it has none).
                    d.Set("kiosk", U.O("enabled", b.Bool("enabled"), "token", token, "seq", (long)U.I(kiosk["seq"])));
                    break;
                }
            // "state" changes nothing and only falls through to the response with the current
            // snapshot.
            case "state":
                break;
            default:
                throw new UserError("İşlem bulunamadı.");
            }
            // Read-only operations skip the audit and Save. Every other case reaching this point
            // writes both, including deletes whose id matched nothing.
            if (op != "state" && op != "campaign/preview")
            {
                AddOperationAudit("F26 " + op, userName, U.O("id", b.Str("id")));
                Save();
            }
            // F26Public is computed after the change, so the caller receives the updated state
            // with every response.
            return U.O("ok", true, "result", result, "f26", F26Public());
        }
    }
}
