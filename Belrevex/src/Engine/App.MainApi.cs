/*
 * Routes the engine's main HTTP API. HandleMainApi matches the request path and first checks the
 * HTTP method. It then either handles the request inline or passes it to a helper on the same
 * partial class. Handlers read the JSON body through Ctx and change the shared State arrays
 * (users, suppliers, products, customers, cashShifts, heldSales, sales) through Arr. They persist
 * with Save and answer with SendJson. Bad input ends in a UserError thrown to the caller. Several
 * handlers call InitializeOperationsState before writing an audit entry, and most of those audit
 * blocks swallow their own failures so the main action still answers. ResetStock holds the stock
 * reset maintenance action.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Management;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed partial class App : IDisposable
    {
        /// <summary>
        /// Returns true once a response has been sent. Returns false for an unknown path, or for a
        /// known path called with the wrong method, so the caller can try other handlers. Most
        /// cases check the method before reading the body; the held-sale case checks the sector
        /// first.
        /// </summary>
        private bool HandleMainApi(Ctx c, string path, string method)
        {
            switch (path)
            {
                case "/api/state":
                {
                    if (method != "GET") return false;
                    // lite=1 asks for a reduced state, which is narrowed further to a delta when a
                    // valid since and boot pair comes with it.
                    bool lite = c.Q("lite") == "1";
                    // Both flags start false and stay false if either check below throws, because
                    // the catch is empty.
                    var sec = U.O("approveDefault", false, "adminDefault", false);

                    try
                    {
                        // True when F29Hash equals HashText of a fixed literal.
                        sec.Set("approveDefault", F29Hash() == HashText("1453"));
                        // True when any active user with role Yönetici has a stored hash that
                        // IsPassword36 accepts for the text "1".
                        sec.Set("adminDefault", Arr("users").Objs().Any(u => u.Bool("active") && u.Str("role") == "Yönetici" && IsPassword36("1", u.Str("passwordHash"))));
                    }
                    catch { }

                    var st0 = PublicState(lite);
                    long since;
                    // A delta is sent only when since is positive, not older than Store.LoadClock,
                    // not ahead of the current JNode.Clock, and the client's boot value equals
                    // Store.LoadId; otherwise the full state goes out. Example: after a reload
                    // LoadId changes, so a client that still sends the old boot value gets full
                    // state even if its since is in range.
                    if (lite && long.TryParse(c.Q("since"), out since) && since > 0 &&
                        since >= Store.LoadClock && since <= Belrevex.Core.JNode.Clock &&
                        c.Q("boot") == Store.LoadId)
                        st0 = DeltaState35(st0, since);

                    // stamp and boot are returned so the client can send them back as since and
                    // boot on its next lite request.
                    c.SendJson(U.O("ok", true, "state", st0, "license", LicenseStatus(), "machineCode", MachineCode(), "appBuild", AppBuild, "security", sec, "stamp", Belrevex.Core.JNode.Clock, "boot", Store.LoadId), 200);
                    return true;
                }

                case "/api/printers":
                {
                    if (method != "GET") return false;
                    c.SendJson(U.O("ok", true, "data", GetPrinters()), 200);
                    return true;
                }

                case "/api/supplier/save":
                {
                    if (method != "POST") return false;
                    var body = c.Obj();

                    // The name is required; a blank or whitespace-only name is refused before any
                    // lookup.
                    if (string.IsNullOrWhiteSpace(body.Str("name")))
                        throw new UserError("Tedarikçi adı zorunludur.");

                    // Looks the supplier up by id with U.Eq. An empty or unknown id finds nothing,
                    // so a new supplier with a fresh id is appended instead.
                    var s = Arr("suppliers").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), body.Str("id")));

                    if (s == null)
                    {
                        s = U.O("id", U.NewId(), "name", "", "phone", "", "note", "");
                        Arr("suppliers").Add(s);
                    }

                    // Name, phone and note are overwritten on every save, for new and existing
                    // suppliers alike.
                    s.Set("name", body.Str("name")).Set("phone", body.Str("phone")).Set("note", body.Str("note"));

                    Save();

                    c.SendJson(U.O("ok", true, "supplier", s), 200);
                    return true;
                }

                case "/api/purchase/receive":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();

                    // All checks and stock changes for the receipt happen inside ReceiveStock;
                    // quantity and price are converted with U.D first.
                    c.SendJson(U.O("ok", true, "receipt", ReceiveStock(j.Str("productId"), U.D(j["quantity"]), U.D(j["purchasePrice"]), j.Str("supplierId"), j.Str("note"), j.Str("settlement"))), 200);

                    return true;
                }

                case "/api/auth/bootstrap":
                {
                    if (method != "GET") return false;
                    // hasUsers counts every user, inactive ones included. The list holds only
                    // active users and exposes only username and displayName.
                    c.SendJson(U.O("ok", true, "hasUsers", Arr("users").Count > 0, "users", new Belrevex.Core.JArr(Arr("users").Objs().Where(u => u.Bool("active")).Select(u => U.O("username", u["username"], "displayName", u["displayName"])))), 200);
                    return true;
                }

                case "/api/auth/login":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    // The throttle check runs before the user lookup, so a blocked username is
                    // refused without any password check.
                    AssertLoginAllowed36(j.Str("username"));
                    var u = UserByUsername(j.Str("username"));

                    // An unknown user and a wrong password take the same branch and get the same
                    // message. The failure is counted and a security audit entry is written before
                    // the UserError is thrown.
                    if (u == null || !VerifyPassword36(j.Str("password"), u.Str("passwordHash")))
                    { LoginFailed36(j.Str("username")); InitializeOperationsState(); AddSecurityAudit36(c, "Hatalı giriş denemesi", j.Str("username")); throw new UserError("Kullanıcı adı veya parola hatalı."); }
                    LoginOk36(j.Str("username"));
                    K17LogAuth("Giriş", u, j.Str("username"));
                    // After a successful check, a hash without the p2$ prefix is replaced by
                    // PasswordHash36 of the password just verified, and saved. Hashes that already
                    // have the prefix are left alone.
                    if (!u.Str("passwordHash").StartsWith("p2$", StringComparison.Ordinal)) { u.Set("passwordHash", PasswordHash36(j.Str("password"))); Save(); }
                    // The session token is issued only after verification and any hash upgrade,
                    // and it is bound to the user id.
                    string token = NewSession(u.Str("id"));

                    c.SendJson(U.O("ok", true, "token", token, "user", U.O("id", u["id"], "username", u["username"], "displayName", u["displayName"], "role", u["role"], "perms", K15PublicPerms(u))), 200);

                    return true;
                }

                case "/api/user/list":
                {
                    if (method != "GET") return false;
                    // Only role Yönetici may list users; each entry leaves out the password hash.
                    AssertRole(c, "Yönetici");
                    c.SendJson(U.O("ok", true, "users", new Belrevex.Core.JArr(Arr("users").Objs().Select(u => U.O("id", u["id"], "username", u["username"], "displayName", u["displayName"], "role", u["role"], "active", u["active"], "perms", K15PublicPerms(u))))), 200);
                    return true;
                }

                case "/api/user/save":
                {
                    if (method != "POST") return false;
                    AssertRole(c, "Yönetici");
                    var j = c.Obj();
                    // An empty id means a new user. The flag only chooses the audit wording;
                    // SaveUserRecord does the actual insert or update.
                    bool created = j.Str("id").Length == 0;
                    var saved = SaveUserRecord(j, SessionUser(c).Str("id"));

                    // The audit and its save are best effort: an exception here is swallowed after
                    // SaveUserRecord has already run, and the client still gets ok.
                    try
                    {
                        InitializeOperationsState();
                        AddOperationAudit(created ? "Kullanıcı eklendi" : "Kullanıcı değiştirildi", SessionUser(c).Str("displayName"), U.O("kullanici", j.Str("username"), "rol", j.Str("role"), "aktif", j.Bool("active"), "parola", j.Str("password").Length > 0 ? "değiştirildi" : "aynı"));
                        Save();
                    }
                    catch
                    {
                    }

                    c.SendJson(U.O("ok", true, "user", saved), 200);

                    return true;
                }

                case "/api/user/password":
                {
                    if (method != "POST") return false;
                    AssertRole(c, "Yönetici");
                    var j = c.Obj();

                    var u = Arr("users").Objs().FirstOrDefault(x => U.Eq(x.Str("id"), j.Str("id")));

                    if (u == null)
                        throw new UserError("Kullanıcı bulunamadı.");

                    // Builds the record from PublicUser of the existing user, adds the new
                    // password, and reuses SaveUserRecord, so a password reset goes through the
                    // same path as a full user edit.
                    var rec = PublicUser(u);
                    rec.Set("password", j.Str("password"));

                    SaveUserRecord(rec, SessionUser(c).Str("id"));

                    c.SendJson(U.O("ok", true), 200);

                    return true;
                }

                case "/api/auth/password":
                {
                    if (method != "POST") return false;
                    // Works on the caller's own session user, with no Yönetici check here.
                    SetOwnPassword(SessionUser(c), c.Obj());

                    c.SendJson(U.O("ok", true), 200);

                    return true;
                }

                case "/api/auth/logout":
                {
                    if (method != "POST") return false;
                    // Logged before the session is removed, because SessionUser resolves the user
                    // from the session header that is dropped next.
                    K17LogAuth("Çıkış", SessionUser(c), "");
                    // Sessions are keyed by the raw X-Belrevex-Session header value; an unknown
                    // value removes nothing.
                    Sessions.Remove(c.Header("X-Belrevex-Session"));

                    c.SendJson(U.O("ok", true), 200);

                    return true;
                }

                case "/api/cash/active":
                {
                    if (method != "GET") return false;

                    // recent holds up to ten shifts with the greatest openedAt, compared as
                    // ordinal strings.
                    c.SendJson(U.O("ok", true, "active", ActiveShift(), "recent", ArrOf(Arr("cashShifts").Objs().OrderByDescending(s => s.Str("openedAt"), StringComparer.Ordinal).Take(10))), 200);

                    return true;
                }

                case "/api/cash/open":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    var openUser = SessionUser(c);
                    // Without a session user, the name sent in the body is used for both the shift
                    // and the audit entry.
                    string openName = openUser != null ? openUser.Str("displayName") : j.Str("userName");

                    var sOpen = OpenCashShift(U.D(j["openingCash"]), j.Str("note"), openName, U.D(j["carryCash"]));
                    try { InitializeOperationsState(); AddOperationAudit("Kasa açıldı", openName, U.O("acilis", U.D(j["openingCash"]))); Save(); }
                    catch { }
                    c.SendJson(U.O("ok", true, "shift", sOpen), 200);

                    return true;
                }

                case "/api/cash/close":
                {
                    if (method != "POST") return false;
                    // Closing is refused until OkcAssertResolved39 passes; this check runs before
                    // the body is read.
                    OkcAssertResolved39();
                    var j = c.Obj();
                    var closeUser = SessionUser(c);
                    var sClose = CloseCashShift(U.D(j["closingCash"]), j.Str("note"));
                    // The audit stores the counted cash next to the expectedCash and difference
                    // that CloseCashShift calculated.
                    try { InitializeOperationsState(); AddOperationAudit("Kasa kapatıldı", closeUser != null ? closeUser.Str("displayName") : "", U.O("sayilan", U.D(j["closingCash"]), "beklenen", sClose.Num("expectedCash"), "fark", sClose.Num("difference"))); Save(); }
                    catch { }
                    c.SendJson(U.O("ok", true, "shift", sClose), 200);
                    return true;
                }

                case "/api/hardware/status":
                {
                    if (method != "GET") return false;

                    c.SendJson(U.O("ok", true, "data", HardwareStatus()), 200);

                    return true;
                }

                case "/api/hardware/save":
                {
                    if (method != "POST") return false;
                    // Saves hardware settings only; the general settings argument is null here.
                    c.SendJson(SaveConfiguration(null, c.Obj()), 200); return true;
                }

                case "/api/scale/read":
                {
                    if (method != "POST") return false;

                    c.SendJson(U.O("ok", true, "data", ReadScale()), 200);

                    return true;
                }

                case "/api/drawer/open":
                {
                    if (method != "POST") return false;
                    var dwUser = SessionUser(c);
                    // The audit is written before the drawer command, so the entry exists even if
                    // OpenCashDrawer fails.
                    try { InitializeOperationsState(); AddOperationAudit("Çekmece açıldı", dwUser != null ? dwUser.Str("displayName") : "", U.O("kaynak", "Kasa ekranı")); Save(); }
                    catch { }

                    c.SendJson(OpenCashDrawer(), 200);

                    return true;
                }

                case "/api/fiscal/test":
                {
                    if (method != "POST") return false;

                    c.SendJson(TestFiscalConnection(), 200);

                    return true;
                }

                case "/api/maintenance/resetStock":
                {
                    if (method != "POST") return false;
                    // ResetStock checks the role and sends its own response.
                    ResetStock(c);
                    return true;
                }

                case "/api/settings/save":
                {
                    if (method != "POST") return false;
                    var body = c.Obj();
                    // Passes the whole body as settings and its hardware object separately to the
                    // same SaveConfiguration used by hardware/save.
                    c.SendJson(SaveConfiguration(body, body.Obj("hardware")), 200);

                    return true;
                }

                case "/api/products/import":
                {
                    if (method != "POST") return false;
                    var body = c.Obj();
                    string fileName = body.Str("fileName");
                    string b64 = body.Str("dataBase64");
                    if (string.IsNullOrWhiteSpace(b64)) throw new UserError("Excel dosyası boş veya okunamadı.");
                    // Base64 over 12,000,000 characters is refused before decoding. Since 4
                    // characters decode to 3 bytes, that caps the file at about 9,000,000 bytes.
                    if (b64.Length > 12000000) throw new UserError("Excel dosyası çok büyük. En fazla yaklaşık 8 MB dosya aktarın.");
                    byte[] bytes;
                    // Invalid base64 is turned into a UserError, so the parsers never see
                    // undecoded input.
                    try { bytes = Convert.FromBase64String(b64); }
                    catch { throw new UserError("Excel dosyası çözülemedi."); }
                    // The format is chosen by extension alone, case-insensitively; any extension
                    // other than .xlsx or .csv is refused.
                    string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
                    System.Collections.Generic.List<Belrevex.Core.JObj> rows;
                    if (ext == ".xlsx") rows = ExcelIO.XlsxToRows(bytes);
                    else if (ext == ".csv") rows = ExcelIO.CsvToRows(bytes);
                    else throw new UserError("Yalnızca .xlsx veya .csv dosyası aktarabilirsiniz.");

                    // Parsed rows go to ImportProductRows, whose result is returned unchanged.
                    c.SendJson(U.O("ok", true, "result", ImportProductRows(rows)), 200);

                    return true;
                }

                case "/api/product/barcode":
                {
                    if (method != "POST") return false;

                    c.SendJson(NewProductBarcode45(c.Obj()), 200);

                    return true;
                }

                case "/api/product/variants":
                {
                    if (method != "POST") return false;
                    c.SendJson(NewProductVariants95(c.Obj()), 200);
                    return true;
                }

                case "/api/product/save":
                { if (method != "POST") return false; SaveProduct(c); return true; }

                case "/api/product/delete":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    // The product is read before removal so its remaining stock can be booked out.
                    // Example: a stock of 7 writes a Silme movement of -7. An unknown id removes
                    // nothing and still answers ok.
                    var pd = FindProduct(j.Str("id"));
                    Arr("products").RemoveAll(x => x is Belrevex.Core.JObj && Belrevex.Core.Json.ToStr(((Belrevex.Core.JObj)x)["id"]) == j.Str("id"));
                    if (pd != null && pd.Num("stock") != 0) AddStockMovement(pd.Str("id"), -1 * pd.Num("stock"), "Silme", "Ürün silindi", "");
                    Save();
                    c.SendJson(U.O("ok", true), 200);
                    return true;
                }

                case "/api/products/deleteMany":
                {
                    if (method != "POST") return false;
                    var idsArr = c.Obj().Arr("ids");
                    // Between 1 and 100,000 ids are accepted.
                    if (idsArr == null || idsArr.Count == 0) throw new UserError("Silinecek ürün seçilmedi.");
                    if (idsArr.Count > 100000) throw new UserError("Bir seferde en fazla 100.000 ürün silinir.");
                    // Ids are turned into strings, empty ones are dropped, and duplicates collapse
                    // in the set.
                    var want = new HashSet<string>(idsArr.Select(x => Belrevex.Core.Json.ToStr(x)).Where(x => x.Length > 0), StringComparer.Ordinal);
                    // Matching products are captured before RemoveAll so their stock can still be
                    // booked out afterwards.
                    var removed = Arr("products").Objs().Where(p => want.Contains(p.Str("id"))).ToList();
                    Arr("products").RemoveAll(x => x is Belrevex.Core.JObj && want.Contains(Belrevex.Core.Json.ToStr(((Belrevex.Core.JObj)x)["id"])));
                    foreach (var pd in removed)
                        if (pd.Num("stock") != 0) AddStockMovement(pd.Str("id"), -1 * pd.Num("stock"), "Silme", "Ürün silindi (toplu)", "");
                    Save();
                    // deleted counts the products actually removed, not the ids sent.
                    c.SendJson(U.O("ok", true, "deleted", (long)removed.Count), 200);
                    return true;
                }

                // === Kategori yönetimi ===
                case "/api/category/save":
                case "/api/category/clear":
                case "/api/category/delete":
                case "/api/category/rename":
                {
                    if (method != "POST") return false;
                    // All four category paths share CategoryOp, which uses the path to pick the
                    // action.
                    CategoryOp(c, path);
                    return true;
                }

                case "/api/customer/save":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    if (string.IsNullOrWhiteSpace(j.Str("name"))) throw new UserError("Müşteri adı zorunludur.");
                    // An existing customer is used only when the id passes U.B and is found.
                    // Otherwise a new one with zero balance, wholesale false and price level 1 is
                    // appended.
                    var c0 = U.B(j["id"]) ? FindCustomer(j.Str("id")) : null;
                    if (c0 == null)
                    {
                        c0 = U.O("id", U.NewId(), "name", "", "phone", "", "note", "", "balance", 0d, "wholesale", false, "defaultPriceLevel", 1L);
                        Arr("customers").Add(c0);
                    }
                    // Only keys present in the body are copied, so a partial body leaves the other
                    // fields untouched.
                    foreach (var k in new[] { "name", "phone", "note", "wholesale", "defaultPriceLevel" })
                        if (j[k] != null) c0.Set(k, j[k]);
                    // Contact and tax fields are trimmed and cut to 200 characters.
                    foreach (var k in new[] { "address", "email", "taxOffice", "taxNumber" })
                        if (j[k] != null) { string vk = j.Str(k).Trim(); if (vk.Length > 200) vk = vk.Substring(0, 200); c0.Set(k, vk); }
                    // The limit must be a valid number of zero or more, and it is stored rounded
                    // to 2 decimals.
                    if (j["limit"] != null) { double lim = U.D(j["limit"]); if (U.Bad(lim) || lim < 0) throw new UserError("Veresiye limiti sıfır veya pozitif olmalıdır."); c0.Set("limit", Math.Round(lim, 2)); }
                    K15CustomerFields(j, c0);
                    Save();
                    c.SendJson(U.O("ok", true, "customer", c0), 200);
                    return true;
                }

                case "/api/customer/payment":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    var pc = FindCustomer(j.Str("id"));
                    if (pc == null) throw new UserError("Müşteri bulunamadı.");
                    // The amount is rounded to cents first and must then be above 0 and at most
                    // 100,000,000; the !(amt > 0) form also rejects NaN.
                    double amt = Math.Round(U.D(j["amount"]), 2);
                    if (!(amt > 0) || amt > 100000000) throw new UserError("Tahsilat tutarı geçersiz.");
                    // Any method other than Kart or Havale is booked as Nakit.
                    string meth = U.In(j.Str("method"), "Kart", "Havale") ? j.Str("method") : "Nakit";
                    double before = pc.Num("balance");
                    // A payment lowers the balance. Example: a balance of 250.00 and a payment of
                    // 100.00 leave 150.00.
                    pc.Set("balance", Math.Round(before - amt, 2));
                    var pcUser = SessionUser(c);
                    string pcName = pcUser != null ? pcUser.Str("displayName") : "";
                    var mv = U.O("id", U.NewId(), "date", U.NowIso(), "customerId", pc.Str("id"), "customerName", pc.Str("name"), "amount", amt, "method", meth, "balanceBefore", before, "balanceAfter", pc.Num("balance"), "user", pcName);
                    // With an open shift the payment is tied to it. Havale changes only
                    // collectionTotal, while Nakit also raises expectedCash and Kart also raises
                    // cardTotal.
                    var dShift = ActiveShift();
                    if (dShift != null)
                    {
                        mv.Set("shiftId", dShift.Str("id"));
                        // Nakit tahsilat kasaya gerçekten girer (beklenen kasa artar);
                        // kartla tahsilat kasadaki nakdi değiştirmez.
                        if (meth == "Nakit") dShift.Set("expectedCash", Math.Round(dShift.Num("expectedCash") + amt, 2));
                        else if (meth == "Kart") dShift.Set("cardTotal", Math.Round(dShift.Num("cardTotal") + amt, 2));
                        // Tahsilatın kendi ödeme dağılımına ayrı bir kaynak ayırıyoruz
                        // (V-252) - satış ödemelerinden değil, asıl kaynağından. Eski vardiyalar
                        // bunu üretmez; toplam tanım olarak 0 kalır.
                        dShift.Set("collectionTotal", Math.Round(dShift.Num("collectionTotal") + amt, 2));
                    }
                    Arr("customerPayments").Add(mv);
                    // This audit block does not save on its own; the Save below persists the
                    // payment and the audit together.
                    try { InitializeOperationsState(); AddOperationAudit("Veresiye tahsilatı", pcName, U.O("musteri", pc.Str("name"), "tutar", amt, "odeme", meth)); }
                    catch { }
                    Save();
                    c.SendJson(U.O("ok", true, "balance", pc["balance"], "payment", mv), 200);
                    return true;
                }

                case "/api/sale/held/delete":
                case "/api/sale/hold":
                {
                    // The sector check runs before the method check, so in restaurant mode even a
                    // wrong method gets a UserError instead of false.
                    if (U.Eq(Settings.Str("businessSector"), "restaurant"))
                        throw new UserError("Market bekleyen satış işlemleri restoran lisansında kapalıdır.");
                    if (method != "POST") return false;
                    if (path == "/api/sale/hold")
                    {
                        var body = c.Obj();
                        // The held sale is named after the current local time and keeps the items,
                        // or an empty array if none are sent, plus the three discount fields.
                        var hr = U.O("id", U.NewId(), "name", "Bekleyen " + DateTime.Now.ToString("HH:mm", U.Inv), "date", U.NowIso(), "items", body.Arr("items") ?? new Belrevex.Core.JArr(), "discountPercent", U.D(body["discountPercent"]), "discountMode", body.Str("discountMode"), "discountValue", U.D(body["discountValue"]));
                        Arr("heldSales").Add(hr);
                        Save();
                        c.SendJson(U.O("ok", true, "held", hr), 200);
                    }
                    else
                    {
                        var j = c.Obj();
                        // Removes by id; an unknown id removes nothing and the request still
                        // answers ok.
                        Arr("heldSales").RemoveAll(x => x is Belrevex.Core.JObj && ((Belrevex.Core.JObj)x).Str("id") == j.Str("id"));
                    }

                    // The hold branch has already saved and replied, so these two steps apply only
                    // to deletion.
                    if (path != "/api/sale/hold")
                        Save();

                    if (path != "/api/sale/hold")
                        c.SendJson(U.O("ok", true), 200);

                    return true;
                }

                case "/api/sale":
                {
                    if (method != "POST") return false;
                    // AlcoholGate37 may answer the request itself. The finally block clears
                    // _alcoholOk37 even when ProcessSale throws, so an approval is not left set
                    // for a later sale.
                    if (AlcoholGate37(c)) return true;
                    try { ProcessSale(c); } finally { _alcoholOk37 = false; }
                    return true;
                }

                case "/api/sale/cancel":
                {
                    if (method != "POST") return false;
                    CancelSale(c);
                    return true;
                }

                case "/api/sale/return":
                {
                    if (method != "POST") return false;
                    ReturnSale99(c);
                    return true;
                }

                case "/api/print/return":
                {
                    if (method != "POST") return false;
                    var body = c.Obj();
                    var ret = Arr("saleReturns").Objs().FirstOrDefault(x => x.Str("id") == body.Str("id"));
                    if (ret == null) throw new UserError("İade kaydı bulunamadı.");
                    // If the sale is no longer in sales, a minimal object holding only saleDate
                    // from the return record is used for the receipt.
                    var sale = Arr("sales").Objs().FirstOrDefault(x => x.Str("id") == ret.Str("saleId")) ?? U.O("date", ret.Str("saleDate"));
                    SendReceipt(ReturnReceipt99(ret, sale), "BelvaTor İade " + ret.Str("returnNo"), false);
                    c.SendJson(U.O("ok", true), 200);
                    return true;
                }

                case "/api/print/preview":
                {
                    if (method != "POST") return false;
                    PrintPreview(c);
                    return true;
                }

                case "/api/print/test":
                {
                    if (method != "POST") return false;
                    SendReceipt(TestReceipt(), "BelvaTor V9 Test Fişi", false);
                    c.SendJson(U.O("ok", true, "printer", SelectedPrinter()), 200);
                    return true;
                }

                case "/api/print/sale":
                {
                    if (method != "POST") return false;
                    var body = c.Obj();
                    var s = Arr("sales").Objs().FirstOrDefault(x => x.Str("id") == body.Str("id"));
                    if (s == null)
                        throw new UserError("Satış bulunamadı ya da arşivde. Arşivdeki eski satışlar raporlarda görünür ama iptal edilemez veya yeniden yazdırılamaz.");
                    bool restSale = U.Eq(Settings.Str("businessSector"), "restaurant");
                    // A reprint is refused when the sale's restaurant marker disagrees with the
                    // current sector, unless the sale carries an s22Ref object.
                    if (restSale != U.B(s["restaurantOrderId"]) && s.Obj("s22Ref") == null) throw new UserError("Bu satış farklı bir iş koluna aittir.");
                    if (s.Bool("cancelled")) throw new UserError("İptal edilmiş satış fişi yeniden yazdırılamaz.");
                    SendSaleReceipt34(s, "BelvaTor Fiş " + s.Str("receiptNo"), false);
                    c.SendJson(U.O("ok", true), 200);
                    return true;
                }

                case "/api/open-link":
                {
                    if (method != "POST") return false;
                    string u = c.Obj().Str("url");
                    // Only three link shapes are opened: a wa.me link with digits and
                    // percent-encoded text, a mailto link with percent-encoded subject and body,
                    // or one exact fixed URL. Anything over 4000 characters is refused first.
                    if (u.Length > 4000 || (!System.Text.RegularExpressions.Regex.IsMatch(u, @"^https://wa\.me/[0-9]*\?text=[A-Za-z0-9%._~\-]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        && !System.Text.RegularExpressions.Regex.IsMatch(u, @"^mailto:[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\?subject=[A-Za-z0-9%._~\-]*&body=[A-Za-z0-9%._~\-]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        && u != "https://anydesk.com/tr/downloads/windows"))
                        throw new UserError("Bu bağlantı açılamaz.");
                    OpenUrl(u);
                    c.SendJson(U.O("ok", true), 200);
                    return true;
                }

                case "/api/license/apply":
                {
                    if (method != "POST") return false;
                    LicenseApply(c);
                    return true;
                }

                case "/api/license/activate":
                {
                    if (method != "POST") return false;
                    var j = c.Obj();
                    // The code is normalized first, so an empty result is refused before any
                    // online check.
                    j.Set("code", NormLicenseCode85(j.Str("code")));

                    if (j.Str("code").Length == 0) throw new UserError("Lisans kodunu yazın.");
                    // Only an online result marked valid is applied; otherwise its message becomes
                    // the error.
                    var onlineStatus = OnlineLicenseStatus(j.Str("code"));

                    if (!onlineStatus.Bool("valid"))
                        throw new UserError(onlineStatus.Str("message"));

                    RequestLicenseStatus = onlineStatus;
                    // The code is stored trimmed and upper-cased together with the customer name
                    // from the online check.
                    State.ObjOrNew("license").Set("code", j.Str("code").Trim().ToUpperInvariant()).Set("customer", onlineStatus.Str("customer"));
                    string cust = onlineStatus.Str("customer").Trim();
                    // The customer name replaces businessName only when it is 1 to 120 characters
                    // long after trimming.
                    if (cust.Length > 0 && cust.Length <= 120) Settings.Set("businessName", cust).Set("licenseNameApplied", cust);
                    Save();

                    c.SendJson(U.O("ok", true, "license", LicenseForUi98(LicenseStatus())), 200);

                    return true;
                }

                case "/api/backup/location":
                {
                    if (method != "GET") return false;
                    // Finds the newest .json file anywhere under BackupDir by last write time;
                    // lastBackup is null when there is none.
                    var last = new DirectoryInfo(BackupDir).GetFiles("*.json", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    c.SendJson(U.O("ok", true, "dataDirectory", DataDir, "dataFile", DbFile, "backupDirectory", BackupDir, "lastBackup", last != null ? U.O("name", last.Name, "date", last.LastWriteTime.ToString("o", U.Inv)) : null), 200);
                    return true;
                }

                case "/api/backup/create":
                {
                    if (method != "POST") return false;
                    string p = NewLocalBackup();
                    c.SendJson(U.O("ok", true, "fileName", Path.GetFileName(p), "filePath", p, "backupDirectory", BackupDir), 200);
                    return true;
                }

                case "/api/backup":
                {
                    if (method != "GET") return false;
                    // Each GET writes a fresh backup before streaming it back as an attachment.
                    string p = NewLocalBackup();
                    c.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(p) + "\"");
                    c.SendBytes(File.ReadAllBytes(p), "application/json; charset=utf-8", 200);
                    return true;
                }

                case "/api/restore":
                {
                    if (method != "POST") return false;
                    Restore(c);
                    return true;
                }

                case "/api/shutdown":
                {
                    if (method != "POST") return false;
                    // State is saved and the reply sent before Running is cleared.
                    Save();
                    CloseBrowserOnExit = true;
                    c.SendJson(U.O("ok", true), 200);
                    Running = false;
                    return true;
                }
            }
            return false;
        }

        private void ResetStock(Ctx c)
        {
            // Requires role Yönetici, a known mode and an exact confirmation phrase for that mode,
            // all before any change.
            AssertRole(c, "Yönetici");
            var body = c.Obj();
            string mode = body.Str("mode");
            if (!U.In(mode, "all", "negative")) throw new UserError("Sıfırlama türü geçersiz.");
            string expected = mode == "all" ? "TUM STOKLARI SIFIRLA" : "EKSI STOKLARI SIFIRLA";
            if (body.Str("confirm") != expected) throw new UserError("Onay metni hatalı.");
            InitializeOperationsState();
            int count = 0;
            // The backup is taken before the loop, so stock values from before the reset are kept.
            BackupBeforeOperation("before_stock_reset");
            foreach (var p in Arr("products").Objs())
            {
                double stock = p.Num("stock");
                // all affects every nonzero stock; negative affects only stocks below zero.
                // Example: in negative mode with stocks 5, -3 and 0, only the -3 item is reset, a
                // +3 movement is written, and count ends at 1.
                bool affected = mode == "all" ? stock != 0 : mode == "negative" && stock < 0;
                if (!affected) continue;
                p.Set("stock", 0d);
                AddStockMovement(p.Str("id"), -stock, "Sıfırlama", mode == "all" ? "Ayarlar: tüm stoklar sıfırlandı" : "Ayarlar: eksi stoklar sıfırlandı", "");
                count++;
            }
            var user = SessionUser(c);
            // Unlike the handlers above, this audit is not wrapped, so a failure here aborts
            // before Save and the reply.
            AddOperationAudit(mode == "all" ? "Tüm stoklar sıfırlandı" : "Eksi stoklar sıfırlandı", user != null ? user.Str("displayName") : "", U.O("count", (long)count));
            Save();
            c.SendJson(U.O("ok", true, "count", (long)count), 200);
        }
    }
}
