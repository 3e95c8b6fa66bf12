/*
 * Keeps the accounting ledger in one state section that Acc69 creates and repairs on every call,
 * then records money movements against cash boxes, bank accounts, customers, suppliers and staff.
 * AccSaveMove checks a movement fully before writing it. It then posts its side effects to
 * customer balances, the customer payment list, the supplier ledger and bank transactions, each
 * tagged with the move id. AccDeleteMove uses those tags to find and reverse the side effects.
 * Cash, bank, supplier and staff balances are never stored; they are summed again from openings
 * and movements on every call. AccRunRecurring and AccAccrue generate monthly expense moves and
 * salary accruals, and AccBuildDoc builds quote, order and delivery-note documents with their line
 * and total amounts.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using Belrevex.Core;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Belrevex.Engine {
public sealed partial class App : IDisposable
{
  /// <summary>
  /// Copied into the "cats" list only when that list is missing; after that the stored list is what
  /// users see.
  /// </summary>
  static readonly string[] Acc69DefaultCats = new string[] { "Kira", "Fatura", "Vergi / SGK", "Banka masrafı", "Diğer" };
  /// <summary>
  /// Move types listed here add to the move's own account in AccCashBalance and produce an "in"
  /// bank transaction in AccSaveMove; every other type counts as outgoing.
  /// </summary>
  static readonly string[] Acc69In = new string[] { "tahsilat", "gelir" };
  static readonly string[] Acc69Out = new string[] { "odeme", "masraf", "virman", "maas", "avans" };
  static readonly string[] Acc69AdminOps = new string[] { "cashbox/save", "cashbox/delete", "move/delete",
    "employee/save", "employee/delete", "accrual/delete", "recurring/save", "recurring/delete", "cats/save",
    "rates/save", "doc/delete", "integrations/save" };
  /// <summary>
  /// Its keys are the only document kinds AccBuildDoc accepts, and the first status in each array
  /// is the one a new document starts with.
  /// </summary>
  static readonly Dictionary<string, string[]> AccDocStatus = new Dictionary<string, string[]> {
    { "quote", new string[] { "Taslak", "Gönderildi", "Onaylandı", "Reddedildi", "Siparişe dönüştü", "Faturalandı", "İptal" } },
    { "order", new string[] { "Taslak", "Onaylandı", "Teslim edildi", "Faturalandı", "İptal" } },
    { "waybill", new string[] { "Taslak", "Gönderildi", "Teslim edildi", "Faturalandı", "İptal" } } };
  JObj _state;
  public Store Store;
  public string AppDir, WebDir, RootDir, DataDir, DataFile, DbFile, BackupDir;
  public int Port;
  public JObj RequestLicenseStatus;
  public string Recovery;
  public bool CloseBrowserOnExit;
  JObj _pendingArchive;
  public bool DeferSave;
  volatile bool _backupBusy;
  volatile string _mirrorResult, _mirrorError;
  JObj _settingsOverride;
  static readonly string[] OpenPaths = new string[] { "/api/auth/bootstrap", "/api/auth/login", "/api/license/activate",
    "/api/license/apply", "/api/open-link" };
  static readonly ConcurrentDictionary<string, Task<BarcodeHit42>> _bcJobs42 = new ConcurrentDictionary<string, Task<BarcodeHit42>>(StringComparer.Ordinal);
  public static Func<string, string, string> TestHttpGet42;
  static readonly string[][] BarcodeSources42 = new string[][] {
    new string[] { "https://world.openfoodfacts.org/api/v0/product/{0}.json", "Open Food Facts" },
    new string[] { "https://world.openbeautyfacts.org/api/v0/product/{0}.json", "Open Beauty Facts" },
    new string[] { "https://world.openpetfoodfacts.org/api/v0/product/{0}.json", "Open Pet Food Facts" },
    new string[] { "https://world.openproductsfacts.org/api/v0/product/{0}.json", "Open Products Facts" } };
  const string AdminDefaultHash = "6b86b273ff34fce19d6b804eff5a3f5747ada4eaa22f1d49c01e52ddb7875b4b";
  Dictionary<string, double> _f31Prices;
  long _f31Clock;
  static readonly string[] RepairKeys = new string[] { "name", "displayName", "category", "unit", "note", "reason",
    "description", "title", "address", "businessName", "branchName", "ownerName", "receiptFooter", "receiptTopText",
    "productName", "customerName", "supplierName", "cashierName", "userName", "screenGroup", "type", "payment",
    "method", "status" };
  static readonly int[][] RepairPairs = new int[][] {
    new int[] { 0xC3, 0xA7, 0xE7 }, new int[] { 0xC3, 0x2021, 0xC7 }, new int[] { 0xC3, 0x87, 0xC7 },
    new int[] { 0xC4, 0x178, 0x11F }, new int[] { 0xC4, 0x9F, 0x11F }, new int[] { 0xC4, 0x17E, 0x11E }, new int[] { 0xC4, 0x9E, 0x11E },
    new int[] { 0xC4, 0xB1, 0x131 }, new int[] { 0xC4, 0xB0, 0x130 },
    new int[] { 0xC3, 0xB6, 0xF6 }, new int[] { 0xC3, 0x2013, 0xD6 }, new int[] { 0xC3, 0x96, 0xD6 },
    new int[] { 0xC5, 0x178, 0x15F }, new int[] { 0xC5, 0x9F, 0x15F }, new int[] { 0xC5, 0x17E, 0x15E }, new int[] { 0xC5, 0x9E, 0x15E },
    new int[] { 0xC3, 0xBC, 0xFC }, new int[] { 0xC3, 0x153, 0xDC }, new int[] { 0xC3, 0x9C, 0xDC } };
  object _licClient;
  string _licCode;
  public static readonly string[] SysFiles = new string[] { "wa-token.bin", "sms-password.bin", "patron.json",
    "kasa_cevrimdisi_onbellek.json", "kasa_cevrimdisi_satislar.json", "barkod_havuzu.tsv.gz", "kurulum_klasoru_acik.txt" };
  static readonly string[] VisibleNames = new string[] { "belvator.db", "belvator_v9_data.json", "BURADAKI_DOSYALAR.txt", "VERI_KLASORU_NOTU.txt" };
  string _sysDir;
  public const int KeepDaily = 30;
  static readonly string[] Old2615Subs = new string[] { "Gunluk", "Elle", "Islem_Oncesi" };
  bool _appDirDone;
  const string AnonTaxNo99 = "11111111111";
  static readonly string[] NvStatusTr = new string[] { "waiting", "İşleniyor", "succeed", "Başarılı", "error", "Hatalı",
    "unknown", "Durumu bilinmiyor", "sending", "Gönderiliyor", "cancelled", "İptal edildi" };
  static readonly string[] ExtraRoots62 = new string[] { "Ürün Resimleri" };
  static readonly Dictionary<string, string> ExtraMime62 = new Dictionary<string, string> { { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
    { ".png", "image/png" }, { ".webp", "image/webp" } };
  public static Func<string, string> TestSmsHttp;
  static readonly string[] F26AdminOps = new string[] { "campaign/save", "campaign/delete", "loyalty/save", "courier/save",
    "courier/delete", "bank/save", "bank/delete", "banktx/delete", "invoice/delete", "cheque/delete", "sms/save",
    "wa/save", "sms/campaign", "iys/sync", "kiosk/save" };
  public static Action<string> OpenUrlHook;
  public static Action<string, BelrevexDBand34[], string> TestDesignSink;
  static readonly KeyValuePair<string, string>[] F29Protected = new KeyValuePair<string, string>[] {
    new KeyValuePair<string, string>("/api/sale/cancel", "Satış iptali"),
    new KeyValuePair<string, string>("/api/sale/return", "İade"),
    new KeyValuePair<string, string>("/api/product/delete", "Ürün silme"),
    new KeyValuePair<string, string>("/api/products/deleteMany", "Toplu ürün silme"),
    new KeyValuePair<string, string>("/api/maintenance/resetStock", "Stok sıfırlama"),
    new KeyValuePair<string, string>("/api/restore", "Yedekten geri yükleme") };
  static readonly string[] F91AdminOps = new string[] { "coupon/save", "coupon/delete", "gift/void", "inst/delete", "time/edit",
    "time/delete", "prim/save", "wh/save", "wh/delete" };
  public static readonly string[] Int106Keys = new string[] { "ciceksepeti", "pazarama", "pttavm", "amazon", "woocommerce",
    "shopify", "ideasoft", "ticimax", "cargo", "yurtici", "aras", "mng", "surat", "iyzico", "paytr", "paylink",
    "accexport", "parasut", "bank", "eadisyon", "google", "meal" };
  public static readonly string[] MealBrands106 = new string[] { "Multinet", "Pluxee", "Edenred", "Setcard", "Metropol", "Tokenflex" };
  static readonly string[] Cargo106 = new string[] { "yurtici", "aras", "mng", "surat" };
  static readonly string[] Int106Markets = new string[] { "ciceksepeti", "pazarama", "pttavm", "amazon", "woocommerce", "shopify",
    "ideasoft", "ticimax" };
  static readonly Dictionary<string, KeyValuePair<string, DateTime>> _tok106 = new Dictionary<string, KeyValuePair<string, DateTime>>();
  static readonly Dictionary<string, string> _soapNs106 = new Dictionary<string, string>();
  const string Ptt106Url = "https://ws.pttavm.com:93/service.svc";
  const string AmzMarket = "A33AVAJ2PDY3EV";
  const string Shop106Ver = "2025-07";
  const string PayImg106 = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR4nGOQtb+IFTEMLQkAOntLQdptMLYAAAAASUVORK5CYII=";
  [ThreadStatic] static bool _alcoholOk37;
  static readonly string[] K15PermKeys = new string[] { "saleCancel", "saleReturn", "drawerOpen", "customerPayment",
    "customerEdit", "cashClose", "stockSlip", "purchase", "credit", "lineEdit", "productEdit" };
  static readonly Dictionary<string, string[]> K15EndpointPerms = new Dictionary<string, string[]> {
    { "/api/sale/cancel", new string[] { "saleCancel", "Satış iptali" } },
    { "/api/sale/return", new string[] { "saleReturn", "İade" } },
    { "/api/drawer/open", new string[] { "drawerOpen", "Çekmece açma" } },
    { "/api/customer/payment", new string[] { "customerPayment", "Tahsilat" } },
    { "/api/customer/save", new string[] { "customerEdit", "Müşteri kaydı" } },
    { "/api/cash/close", new string[] { "cashClose", "Kasa kapatma" } },
    { "/api/k15/stock", new string[] { "stockSlip", "Stok fişi" } },
    { "/api/purchase/receive", new string[] { "purchase", "Mal kabul" } } };
  static readonly string[] K15OutReasons = new string[] { "Fire", "Bozulma / son kullanma", "Kayıp / çalıntı", "İç kullanım",
    "Numune / hediye", "Sayım eksiği", "Tedarikçiye iade", "Diğer" };
  static readonly string[] K15InReasons = new string[] { "Açılış stoğu", "Sayım fazlası", "Müşteri iadesi", "Üretim",
    "Numune / hediye", "Diğer" };
  static readonly Dictionary<string, string> K16ExemptCodes = new Dictionary<string, string> {
    { "301", "Mal ihracatı" }, { "302", "Hizmet ihracatı" }, { "303", "Roaming hizmetleri" },
    { "304", "Deniz, hava ve demiryolu taşıma araçlarının teslimi" },
    { "308", "Teşvikli yatırım mallarının teslimi" }, { "311", "Uluslararası taşımacılık" },
    { "312", "Diplomatik organ ve misyonlara yapılan teslim ve hizmetler" },
    { "313", "Uluslararası kuruluşlara yapılan teslim ve hizmetler" },
    { "322", "Türkiye'de ikamet etmeyenlere özel fatura ile yapılan teslimler (bavul ticareti)" },
    { "325", "Yem teslimleri" }, { "326", "Gübre teslimleri" }, { "328", "Konut veya işyeri teslimleri" },
    { "350", "Diğerleri" }, { "351", "İstisna olmayan diğer" } };
  JObj _k16OffCache;
  bool _k16OffBusy;
  JObj _k16OffUsers;
  static readonly string[] K17TextFields = new string[] { "brand", "stockCode", "oemCode", "subGroup", "gtip", "origin" };
  List<JObj> _printCapture37;
  int _kasaBadCodes37;
  static readonly HashSet<string> KasaLocal37 = new HashSet<string>(StringComparer.Ordinal) { "/api/kasa37/client", "/api/kasa37/printers",
    "/api/kasa37/local", "/api/kasa37/testprint", "/api/kasa37/unpair", "/api/kasa37/pair", "/api/qr-menu/host",
    "/api/waiter/host", "/api/patron/host", "/api/okc39/host", "/api/patron/execute", "/api/waiter/bridge",
    "/api/shutdown" };
  JObj _pc85;
  DateTime _pc85At;
  static readonly string[] PreviewKeys = new string[] { "businessName", "branchName", "address", "phone", "taxOffice", "taxNumber",
    "receiptTopText", "receiptFooter", "paperWidth", "receiptLineStyle", "receiptShowBranch", "receiptShowAddress",
    "receiptShowPhone", "receiptShowTax", "receiptShowCashDetail", "receiptShowFooter", "receiptPrintMethod",
    "receiptPrintableMm", "receiptFontFamily", "receiptFontSize", "receiptBold", "receiptItalic", "receiptUnderline",
    "receiptLineSpacing", "receiptMargin", "receiptCodePage", "receiptEncoding", "receiptQr", "receiptQrText",
    "receiptQrCaption", "receiptQrSize" };
  public static Func<string, string, string, string, string> TestMarketTransport;
  static readonly string[] Secret99Keys = new string[] { "apiKey", "apiSecret", "password", "trackPassword", "secretKey",
    "clientSecret", "refreshToken", "accessToken", "consumerSecret", "appSecret", "restaurantSecret" };
  static readonly string[] MobileApps90 = new string[] { "garson", "patron", "callerid", "fiyatgor", "kurye", "saha" };
  static readonly string[] MobilePermKeys90 = new string[] { "submit", "move", "print", "stock", "stockIn", "stockOut", "stockCount",
    "purchasePrice", "productAdd", "priceEdit" };
  int _mobilePinFails90;
  const string MobileAppKeyXml = "<RSAKeyValue><Modulus>tz268cHLluvKTY9N/qqwIiUuO/d9drmuxoNDbzNQmho+iYsBzBEx8Asm3EiN2a1Aij+vn4Wnfu9+pxStZI7bR/qFNE79gb0xUioilJQM1TaFoxyXIwVafIr780dgzL1qzCj9oopcR4GBAJ9WQ21kxgAtQ9r1obsTEVqx41z7pROAJRL1kGxFE2lEolRm775xAYnAY2Q0msYjzq4hVNS4Rnbhicnsy4MC16IuHPSmy3EqfD3KBVhI440sWzdrDpMGhqSR/0oAfn9nMyEGhLLeR621nql57JwJmlw65+aJh7TsJ33IubRUPrpu9V482CRSw/YU6+j7R1eLdiMH6vEaZw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  static readonly string[] LandKinds46 = new string[] { "cidshow" };
  object _qrHostInfo;
  static readonly string[] IysSources99 = new string[] { "HS_FIZIKSEL_ORTAM", "HS_ISLAK_IMZA", "HS_WEB", "HS_CAGRI_MERKEZI",
    "HS_SOSYAL_MEDYA", "HS_EPOSTA", "HS_MESAJ", "HS_MOBIL", "HS_EORTAM", "HS_ETKINLIK", "HS_2015", "HS_ATM", "HS_KARAR" };
  const string N11Base = "https://api.n11.com";
  static readonly Dictionary<string, IOkcDriver39> OkcDrivers39 = new Dictionary<string, IOkcDriver39> {
    { "simulator", new OkcSimDriver39() }, { "http", new OkcHttpDriver39() },
    { "hugin", new OkcBridgeDriver39("hugin") }, { "inpos", new OkcBridgeDriver39("inpos") },
    { "paygo", new OkcBridgeDriver39("paygo") }, { "token", new OkcBridgeDriver39("token") } };
  static readonly Dictionary<string, string> OkcNames39 = new Dictionary<string, string> { { "none", "Kapalı" }, { "simulator", "Deneme cihazı" },
    { "http", "HTTP köprüsü" }, { "hugin", "Hugin" }, { "inpos", "İnpos M530" }, { "paygo", "PayGo" },
    { "token", "Beko / Token" } };
  bool _okcRecovered39;
  JObj _okcPrevHugin79;
  const int OkcMaxDevices = 31;
  static readonly string[] OkcBridgeVendors = new string[] { "hugin", "inpos", "paygo", "token" };
  static readonly HashSet<string> OnlinePlatforms99 = new HashSet<string> { "tgo", "getir", "yemeksepeti" };
  static readonly Dictionary<string, string> OnlineLabels99 = new Dictionary<string, string> { { "tgo", "Trendyol Go" }, { "getir", "Getir Yemek" },
    { "yemeksepeti", "Yemeksepeti" } };
  const string GetirBase = "https://food-external-api-gateway.getirapi.com";
  public static bool TestOnlineAsync99;
  static readonly string[] SettingKeys = new string[] { "businessName", "branchName", "ownerName", "address", "phone",
    "taxOffice", "taxNumber", "mersisNo", "tradeRegistryNo", "chamberNo", "companyEmail", "companyWebsite",
    "companyCity", "companyDistrict", "companyType", "receiptFooter", "receiptTopText", "paperWidth", "printerName",
    "labelPrinterName", "receiptMode", "receiptLineStyle", "receiptShowBranch", "receiptShowAddress",
    "receiptShowPhone", "receiptShowTax", "receiptShowCashDetail", "receiptShowFooter", "receiptPrintMethod",
    "receiptPrintableMm", "receiptCopies", "receiptCut", "receiptFeedLines", "receiptCodePage", "receiptEncoding",
    "receiptFontFamily", "receiptFontSize", "receiptBold", "receiptItalic", "receiptUnderline", "receiptLineSpacing",
    "receiptMargin", "receiptQr", "receiptQrText", "receiptQrCaption", "receiptQrSize", "shortcutColumns",
    "screenGroups", "categoryColors", "customReports", "voiceCommands", "storeSizeSets", "storeColors",
    "lowStockWarning", "networkEnabled", "productDefaultVat", "productAutoBarcode", "productCostMethod",
    "productDefaultCategory", "productDefaultUnit", "productMargin", "alcoholLock", "alcoholFrom", "alcoholTo",
    "bagProductId", "unknownBarcodeMode", "negativeStockMode", "creditLimitMode", "scanSound", "cashierMaxDiscount",
    "cashierProductEdit", "lineEditMode", "voidApproval", "lockMinutes", "sessionIdleHours", "businessDayEndHour",
    "barcodeLookup" };
  static readonly string[] HardwareKeys = new string[] { "scaleEnabled", "scaleConnection", "scaleHost", "scalePort",
    "scaleTcpPort", "scaleBaud", "scaleUnit", "scaleStableMs", "scaleTimeoutMs", "scalePattern", "scaleCommand",
    "scaleBrand", "scaleCatalogId", "scaleTransport", "scaleProfile", "scaleParity", "scaleDataBits", "scaleStopBits",
    "weightedBarcodeEnabled", "weightedBarcodePrefix", "weightedBarcodePluLength", "weightedBarcodeDivisor",
    "fiscalEnabled", "fiscalConnection", "fiscalHost", "fiscalPort", "fiscalEndpoint", "drawerEnabled", "drawerPulse",
    "poleEnabled", "poleProtocol", "polePort", "poleBaud" };
  static readonly string[] OrnekKeys = new string[] { "products", "categories", "customers", "suppliers", "sales", "heldSales",
    "stockMovements", "customerPayments", "supplierLedger", "purchaseReceipts", "restaurant" };
  static readonly string[] OrnekKorunan = new string[] { "users", "license", "hardware", "okc39", "f29", "securityLog36", "kasa37",
    "kasaClient37", "waiter", "mobile90", "labelSettings", "labelSettings77", "labelProfiles65" };
  public static string PatronServiceUrl = "https://lisans.pos-vendor.example";
  public static string HostSecret;
  object _patronStatus;
  public static Func<string, JObj, string, JObj> TestPatronService;
  static readonly object _pole86 = new object();
  const string PoolManifestUrl43 = "https://updates.example/havuz/havuz.json";
  const string PoolAllowedPrefix43 = "https://updates.example/havuz/";
  const string PoolPublicKey43 = "oViCBYEMk8cpApmqq9MXQRzBKPbJpWYKxJkHYD52CAM=";
  volatile BarcodePool43 _pool43;
  bool _poolLoading43;
  public static Action<string, string, int, string> TestImageSink;
  public static string[] TestPrinters;
  public static Action<string, byte[], string> TestRawSink;
  static readonly string[] ReceiptFields = new string[] { "businessName", "branch", "address", "phone", "tax", "topText", "title",
    "receiptNo", "date", "cashier", "customer", "itemName", "itemDetail", "subtotal", "discount", "vat", "total",
    "payment", "cashDetail", "note", "footer", "qr", "qrCaption", "legal", "divider" };
  static readonly string[] ReceiptFonts = new string[] { "Arial", "Consolas", "Courier New", "Segoe UI", "Tahoma", "Calibri", "Verdana",
    "Times New Roman" };
  public static Action<string, BelrevexReceiptRow76[], string> TestReceiptSink;
  public const string LegalReceiptText = "MALİ DEĞERİ YOKTUR";
  public static Func<string, string, string, string> TestQrWebTransport;
  static readonly Regex QrImgRe = new Regex(@"^data:(image/(?:png|jpeg|jpg|webp|gif));base64,([A-Za-z0-9+/=]+)$", RegexOptions.Compiled);
  volatile QrJob _qrwJob;
  JObj _qrwLastResult;
  static readonly string[] ResimUzanti86 = new string[] { ".jpg", ".jpeg", ".png", ".webp" };
  const string KitchenStation45 = "_kasa45";
  static readonly Regex Pair61 = new Regex(@"^(\s*\S.*?)\s{2,}(\S.*)$", RegexOptions.Compiled);
  public static Action<string, string[], string> TestTextPrintSink;
  static readonly HashSet<string> AdminOnly36 = new HashSet<string>(StringComparer.Ordinal) { "/api/settings/save", "/api/hardware/save",
    "/api/fiscal/test", "/api/restore", "/api/maintenance/resetStock", "/api/user/list", "/api/user/save",
    "/api/user/password", "/api/f29/password" };
  static readonly HashSet<string> ProductEdit36 = new HashSet<string>(StringComparer.Ordinal) { "/api/product/save", "/api/product/delete",
    "/api/products/deleteMany", "/api/products/import", "/api/product/barcode", "/api/product/variants",
    "/api/k17/products/bulk", "/api/operations/products/batch" };
  const int PwIter36 = 60000;
  static readonly Dictionary<string, bool> _pwCache36 = new Dictionary<string, bool>(StringComparer.Ordinal);
  public static readonly string[][] Kinds22 = new string[][] {
    new string[] { "market", "market", "Market" }, new string[] { "retail", "market", "Mağaza" },
    new string[] { "restaurant", "restaurant", "Restoran / kafe" }, new string[] { "pharmacy", "market", "Eczane" },
    new string[] { "vet", "market", "Veteriner / pet shop" }, new string[] { "salon", "market", "Kuaför / güzellik salonu" },
    new string[] { "service", "market", "Teknik servis" }, new string[] { "gym", "market", "Spor salonu" },
    new string[] { "hotel", "market", "Otel / pansiyon" }, new string[] { "parking", "market", "Otopark" } };
  static readonly string[] S22Cols = new string[] { "appointments", "workorders", "members", "pets", "rooms", "stays", "parking",
    "deposits", "lots", "prescriptions" };
  static readonly Dictionary<string, string> S22Prefix = new Dictionary<string, string> { { "appointments", "RND" }, { "workorders", "IS" },
    { "members", "UYE" }, { "stays", "KNK" }, { "parking", "OTP" }, { "deposits", "EMN" } };
  public static Func<string, string, string, string> TestTrendyolTransport;
  object _waiterHostInfo;
  static readonly string[] TerminalPermissionKeys = new string[] { "submit", "move", "print" };
  static readonly KeyValuePair<Regex, string>[] TerminalApiRules = new KeyValuePair<Regex, string>[] {
    new KeyValuePair<Regex, string>(new Regex("^/api/restaurant/(state|balance|adisyonPreview|preparationSummary)$"), ""),
    new KeyValuePair<Regex, string>(new Regex("^/api/restaurant/(order|guests)$"), "submit"),
    new KeyValuePair<Regex, string>(new Regex("^/api/restaurant/(move|merge|transfer)$"), "move"),
    new KeyValuePair<Regex, string>(new Regex("^/api/restaurant/(adisyonPrint|print)$"), "print") };
  public static readonly Dictionary<string, string[]> WebResources = new Dictionary<string, string[]> {
    { "text/html; charset=utf-8", new string[] { ".html", ".htm" } },
    { "application/javascript; charset=utf-8", new string[] { ".js" } },
    { "text/css; charset=utf-8", new string[] { ".css" } },
    { "application/json; charset=utf-8", new string[] { ".json" } },
    { "text/plain; charset=utf-8", new string[] { ".txt" } },
    { "image/png", new string[] { ".png" } }, { "image/jpeg", new string[] { ".jpg", ".jpeg" } },
    { "image/webp", new string[] { ".webp" } }, { "image/svg+xml", new string[] { ".svg" } },
    { "image/x-icon", new string[] { ".ico" } }, { "font/woff2", new string[] { ".woff2" } },
    { "font/woff", new string[] { ".woff" } }, { "audio/wav", new string[] { ".wav" } },
    { "audio/mpeg", new string[] { ".mp3" } } };

  [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
  static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

  [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", CharSet = CharSet.Auto, SetLastError = true)]
  static extern bool GlobalMemoryStatusEx([In, Out] MemStatus85 m);

  [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
  static extern int GetSystemMetrics(int i);

  /// <summary>
  /// Returns the accounting section and repairs it in place, so callers can use Arr without null
  /// checks. Because it writes defaults into state, even a read-only caller may change state. Every
  /// Acc method calls it first.
  /// </summary>
  JObj Acc69()
  {
    JObj acc = State.ObjOrNew("acc69");
    foreach (string key in new string[] { "cashboxes", "moves", "recurring", "employees", "accruals", "docs" })
      if (!(acc[key] is JArr)) acc.Set(key, new JArr());
    // Seeds categories only when the list is absent or is not an array; an existing empty list
    // stays empty.
    if (!(acc["cats"] is JArr))
      acc.Set("cats", new JArr(((IEnumerable)Acc69DefaultCats).Cast<object>()));
    // Ensures there is always at least one cash account to choose. If the user removes every box,
    // a "main" box with zero opening comes back on the next call.
    if (acc.Arr("cashboxes").Count == 0)
      acc.Arr("cashboxes").Add(U.O(new object[] { "id", "main", "name", "Merkez kasa", "opening", 0d, "active", true }));
    // "seq" holds the per-kind counters that AccNo increments.
    acc.ObjOrNew("seq");
    acc.ObjOrNew("rates");
    acc.ObjOrNew("integrations");
    return acc;
  }

  /// <summary>
  /// Uses the local clock; AccSaveMove and AccBuildDoc fall back to it when the input has no date.
  /// </summary>
  static string AccToday()
  {
    return DateTime.Now.ToString("yyyy-MM-dd", U.Inv);
  }

  /// <summary>
  /// Keeps the first ten characters, so a "yyyy-MM-ddTHH:mm:ss" timestamp yields its "yyyy-MM-dd"
  /// part; shorter strings are returned unchanged.
  /// </summary>
  static string AccDay(object v)
  {
    string s = Json.ToStr(v);
    return s.Length < 10 ? s : s.Substring(0, 10);
  }

  /// <summary>
  /// Every amount the accounting methods store or return passes through here, so all of them share
  /// F26Money's treatment of the value.
  /// </summary>
  static double AccR(double v)
  {
    return F26Money(v);
  }

  /// <summary>
  /// The counter is raised and saved before the number is built, and it is never reset when the
  /// year changes. Example: a quote counter at 41 with prefix "TKL" becomes 42 and gives "TKL",
  /// then the current year, then "00042". Past 99999 the padding simply widens.
  /// </summary>
  string AccNo(JObj acc, string kind, string prefix)
  {
    JObj seq = acc.ObjOrNew("seq");
    long next = U.L(seq[kind]) + 1L;
    seq.Set(kind, next);
    return prefix + DateTime.Now.ToString("yyyy", U.Inv) + next.ToString("00000", U.Inv);
  }

  /// <summary>
  /// Starts from the box's opening amount, or 0 if no box matches, and walks every move. Moves on
  /// this account add when their type is in Acc69In and subtract otherwise, and a virman whose
  /// destination is this box adds. Example: opening 100, a 30 move of an Acc69In type, a 45 move of
  /// another type and a 10 transfer in give 95. Dekont moves carry no account and never count.
  /// </summary>
  double AccCashBalance(JObj acc, string id)
  {
    JObj box = JArrExt.FindByIdCi(acc.Arr("cashboxes"), id);
    double total = box != null ? box.Num("opening") : 0d;
    foreach (JObj mv in acc.Arr("moves").Objs()) {
      if (mv.Str("accountType") == "cash" && U.Eq(mv.Str("accountId"), id)) {
        if (U.In(mv.Str("type"), Acc69In)) total += mv.Num("amount");
        else total -= mv.Num("amount");
      }
      if (mv.Str("type") == "virman" && mv.Str("toType") == "cash" && U.Eq(mv.Str("toId"), id))
        total += mv.Num("amount");
    }
    return AccR(total);
  }

  /// <summary>
  /// Same approach over bankTx: opening plus "in" rows minus all other rows for this account. It
  /// includes bank rows written outside this ledger as well as those tagged "acc69:".
  /// </summary>
  double AccBankBalance(JObj f26, string id)
  {
    JObj bank = JArrExt.FindByIdCi(f26.ArrOrNew("banks"), id);
    double total = bank != null ? bank.Num("opening") : 0d;
    foreach (JObj tx in f26.ArrOrNew("bankTx").Objs()) {
      if (!U.Eq(tx.Str("accountId"), id)) continue;
      if (tx.Str("type") == "in") total += tx.Num("amount");
      else total -= tx.Num("amount");
    }
    return AccR(total);
  }

  /// <summary>
  /// The name is looked up now and stored on the move, so a later rename does not change names
  /// already saved.
  /// </summary>
  string AccAccountName(JObj acc, JObj f26, string type, string id)
  {
    if (type == "cash") {
      JObj box = JArrExt.FindByIdCi(acc.Arr("cashboxes"), id);
      return box == null ? "" : box.Str("name");
    }
    if (type == "bank") {
      JObj bank = JArrExt.FindByIdCi(f26.ArrOrNew("banks"), id);
      return bank == null ? "" : bank.Str("name");
    }
    return "";
  }

  /// <summary>
  /// Any type other than "cash" or "bank", including an empty one, is rejected. The label becomes
  /// the start of the error message.
  /// </summary>
  void AccCheckAccount(JObj acc, JObj f26, string type, string id, string label)
  {
    if (type == "cash") {
      if (JArrExt.FindByIdCi(acc.Arr("cashboxes"), id) == null)
        throw new UserError(label + ": kasa seçin.");
      return;
    }
    if (type == "bank") {
      if (JArrExt.FindByIdCi(f26.ArrOrNew("banks"), id) == null)
        throw new UserError(label + ": banka hesabı seçin.");
      return;
    }
    throw new UserError(label + ": kasa veya banka seçin.");
  }

  /// <summary>
  /// There is no opening amount; the balance is only the sum of signed ledger rows. AccSaveMove
  /// writes payments as negative rows and refunds and credit notes as positive rows.
  /// </summary>
  double AccSupplierBalance(string id)
  {
    double total = 0d;
    foreach (JObj row in Arr("supplierLedger").Objs())
      if (U.Eq(row.Str("supplierId"), id)) total += row.Num("amount");
    return AccR(total);
  }

  /// <summary>
  /// Accruals add to what is owed to the employee; salary and advance payments subtract; a dekont
  /// adds when "alacak" and subtracts otherwise. Example: a 20000 accrual, a 5000 advance and a
  /// 15000 salary payment give 0. A positive result means the employee is still owed money.
  /// </summary>
  double AccEmployeeBalance(JObj acc, string id)
  {
    double total = 0d;
    foreach (JObj ac in acc.Arr("accruals").Objs())
      if (U.Eq(ac.Str("employeeId"), id)) total += ac.Num("amount");
    foreach (JObj mv in acc.Arr("moves").Objs()) {
      if (mv.Str("partyType") != "employee" || !U.Eq(mv.Str("partyId"), id)) continue;
      if (U.In(mv.Str("type"), new string[] { "maas", "avans" }))
        total -= mv.Num("amount");
      else if (mv.Str("type") == "dekont")
        total += mv.Str("direction") == "alacak" ? mv.Num("amount") : -mv.Num("amount");
    }
    return AccR(total);
  }

  /// <summary>
  /// Runs every check first: type, amount, accounts, party and dekont rules. Only then does it
  /// change balances, ledgers and bank rows, so rejected input throws before any of these are
  /// written. Returns the stored move.
  /// </summary>
  JObj AccSaveMove(JObj input, string uname)
  {
    InitializeOperationsState();
    JObj acc = Acc69();
    JObj f26 = InitializeF26();
    string type = input.Str("type");
    if (!U.In(type, new string[] { "tahsilat", "odeme", "masraf", "gelir", "virman", "maas", "avans", "dekont" }))
      throw new UserError("İşlem türü geçersiz.");
    // Amounts must lie between 0.01 and 1e9, so zero and negative amounts are rejected.
    double amount = AccR(OperationNumber(input["amount"], 0.01, 1e9, "Tutar"));
    string date = F26Date(input["date"], "Tarih", false);
    if (date.Length == 0) date = AccToday();
    // The id is made up front because it links every side entry. It becomes "ref" on customer
    // payments, "reference" on supplier ledger rows and "acc69:"+id on bank rows, and
    // AccDeleteMove searches for exactly these values.
    string id = U.NewId();
    JObj move = U.O(new object[] { "id", id, "type", type, "date", date, "amount", amount,
      "note", ReadRestaurantText(input["note"], 200, false),
      "docNo", ReadRestaurantText(input["docNo"], 40, false),
      "userName", uname, "createdAt", U.NowIso() });
    string accType = input.Str("accountType");
    string accId = input.Str("accountId");
    // A dekont is tied to no cash or bank account; it only changes a party balance, so it never
    // affects cash or bank totals.
    if (type != "dekont") {
      AccCheckAccount(acc, f26, accType, accId, type == "virman" ? "Çıkış hesabı" : "Hesap");
      move.Set("accountType", accType).Set("accountId", accId).Set("accountName", AccAccountName(acc, f26, accType, accId));
    }
    if (type == "virman") {
      string toType = input.Str("toType");
      string toId = input.Str("toId");
      AccCheckAccount(acc, f26, toType, toId, "Giriş hesabı");
      // Only the same type with the same id is rejected; a cash box and a bank account that happen
      // to share an id still count as different accounts.
      if (toType == accType && U.Eq(toId, accId))
        throw new UserError("Virman için farklı bir hesap seçin.");
      move.Set("toType", toType).Set("toId", toId).Set("toName", AccAccountName(acc, f26, toType, toId));
    }
    if (type == "masraf") move.Set("category", ReadRestaurantText(input["category"], 60, true));
    if (type == "gelir") move.Set("category", ReadRestaurantText(input["category"], 60, false));

    string partyType = input.Str("partyType");
    string partyId = input.Str("partyId");
    JObj party = null;
    // These types need a party. Maas and avans always use an employee, whatever partyType the
    // input sends.
    if (U.In(type, new string[] { "tahsilat", "odeme", "dekont", "maas", "avans" })) {
      if (U.In(type, new string[] { "maas", "avans" })) partyType = "employee";
      if (partyType == "customer") party = FindCustomer(partyId);
      else if (partyType == "supplier") party = JArrExt.FindByIdCi(Arr("suppliers"), partyId);
      else if (partyType == "employee") party = JArrExt.FindByIdCi(acc.Arr("employees"), partyId);
      // An unknown or empty partyType leaves party null and ends up here.
      if (party == null)
        throw new UserError(type == "maas" || type == "avans" ? "Personel seçin." : "Cari hesap seçin.");
      // An employee can only be paid through maas or avans, or adjusted with a dekont.
      if (partyType == "employee" && U.In(type, new string[] { "tahsilat", "odeme" }))
        throw new UserError("Personel ödemesi için Maaş veya Avans seçin.");
      // Stores the found party's own id and its current name, not the raw input id.
      move.Set("partyType", partyType).Set("partyId", party.Str("id")).Set("partyName", party.Str("name"));
    }
    if (type == "dekont") {
      string direction = input.Str("direction");
      if (!U.In(direction, new string[] { "borc", "alacak" }))
        throw new UserError("Dekont için borç veya alacak seçin.");
      // Checks the note after it has been read through ReadRestaurantText, so a note that reads as
      // empty is rejected.
      if (move.Str("note").Length == 0)
        throw new UserError("Dekont için açıklama girin.");
      move.Set("direction", direction);
    }
    // Becomes the description of the bank rows below, for example "Masraf (category) · party ·
    // note".
    string title = AccMoveTitle(move)
      + (move.Str("partyName").Length > 0 ? " · " + move.Str("partyName") : "")
      + (move.Str("note").Length > 0 ? " · " + move.Str("note") : "");

    // Signs on the customer balance: tahsilat lowers it, odeme raises it, a "borc" dekont raises
    // it and an "alacak" dekont lowers it. Example: balance 500 and a 200 tahsilat leave 300. A
    // payment row is written with before 500 and after 300.
    if (partyType == "customer" && party != null) {
      if (type == "tahsilat") {
        double before = party.Num("balance");
        party.Set("balance", AccR(before - amount));
        // The time part comes from the current clock even when the move is dated on another day.
        Arr("customerPayments").Add(U.O(new object[] { "id", U.NewId(),
          "date", date + "T" + DateTime.Now.ToString("HH:mm:ss", U.Inv),
          "customerId", party.Str("id"), "customerName", party.Str("name"), "amount", amount,
          "method", accType == "bank" ? "Havale" : "Nakit",
          "balanceBefore", before, "balanceAfter", party.Num("balance"),
          "user", uname, "source", "acc69", "ref", id }));
      } else if (type == "odeme") {
        party.Set("balance", AccR(party.Num("balance") + amount));
      } else if (type == "dekont") {
        party.Set("balance", AccR(party.Num("balance") + (move.Str("direction") == "borc" ? amount : -amount)));
      }
    } else if (partyType == "supplier" && party != null) {
      // Signed row for the supplier ledger: odeme gives -amount, tahsilat gives +amount, and a
      // dekont gives +amount for "alacak" and -amount otherwise. AccSupplierBalance sums these
      // rows.
      double ledgerAmount = 0d;
      string ledgerType = "";
      if (type == "odeme") {
        ledgerAmount = -amount;
        ledgerType = "Ödeme";
      } else if (type == "tahsilat") {
        ledgerAmount = amount;
        ledgerType = "İade tahsilatı";
      } else if (type == "dekont") {
        bool credit = move.Str("direction") == "alacak";
        ledgerAmount = credit ? amount : -amount;
        ledgerType = credit ? "Alacak dekontu" : "Borç dekontu";
      }
      Arr("supplierLedger").Add(U.O(new object[] { "id", U.NewId(),
        "date", date + "T" + DateTime.Now.ToString("HH:mm:ss", U.Inv),
        "supplierId", party.Str("id"), "supplierName", party.Str("name"),
        "type", ledgerType, "amount", ledgerAmount,
        "method", type == "dekont" ? "Devir" : accType == "bank" ? "Banka" : "Nakit",
        "note", move.Str("note"), "userName", uname, "reference", id, "source", "acc69" }));
    }
    // Only the move's own bank account gets a row here, in or out according to Acc69In. A virman
    // into a cash box needs no extra row because AccCashBalance reads toType and toId from the
    // move itself.
    if (accType == "bank" && type != "dekont")
      f26.ArrOrNew("bankTx").Add(BankTx(accId, U.In(type, Acc69In) ? "in" : "out", amount, title, "acc69:" + id, uname, date));
    if (type == "virman" && move.Str("toType") == "bank")
      f26.ArrOrNew("bankTx").Add(BankTx(move.Str("toId"), "in", amount, title, "acc69:" + id, uname, date));
    // The move is appended last, after all of its side entries.
    acc.Arr("moves").Add(move);
    return move;
  }

  /// <summary>
  /// The category suffix appears only for masraf and gelir; an unknown type returns its raw type
  /// string.
  /// </summary>
  static string AccMoveTitle(JObj m)
  {
    string category = m.Str("category").Length > 0 ? " (" + m.Str("category") + ")" : "";
    switch (m.Str("type")) {
      case "tahsilat": return "Tahsilat";
      case "odeme": return "Ödeme";
      case "masraf": return "Masraf" + category;
      case "gelir": return "Gelir" + category;
      case "virman": return "Virman → " + m.Str("toName");
      case "maas": return "Maaş ödemesi";
      case "avans": return "Avans";
      case "dekont": return m.Str("direction") == "borc" ? "Borç dekontu" : "Alacak dekontu";
      default: return m.Str("type");
    }
  }

  /// <summary>
  /// Undoes what AccSaveMove wrote: it applies the opposite sign to the customer balance, then
  /// removes the linked payment, supplier-ledger and bank rows, then the move. Employee and cash
  /// balances need no step because they are summed again from the remaining moves.
  /// </summary>
  void AccDeleteMove(string id)
  {
    InitializeOperationsState();
    JObj acc = Acc69();
    JObj f26 = InitializeF26();
    JObj move = JArrExt.FindByIdCi(acc.Arr("moves"), id);
    if (move == null) throw new UserError("Hareket bulunamadı.");
    double amount = move.Num("amount");
    if (move.Str("partyType") == "customer") {
      JObj cust = FindCustomer(move.Str("partyId"));
      // If the customer no longer exists, the balance step is skipped but the linked payment rows
      // are still removed.
      if (cust != null) {
        string type = move.Str("type");
        if (type == "tahsilat")
          cust.Set("balance", AccR(cust.Num("balance") + amount));
        else if (type == "odeme")
          cust.Set("balance", AccR(cust.Num("balance") - amount));
        else if (type == "dekont")
          cust.Set("balance", AccR(cust.Num("balance") - (move.Str("direction") == "borc" ? amount : -amount)));
      }
      Arr("customerPayments").RemoveAll(x => {
        JObj o = x as JObj;
        return o != null && o.Str("ref") == id;
      });
    }
    // Matches on source as well as reference, so ledger rows written elsewhere with the same
    // reference stay in place.
    Arr("supplierLedger").RemoveAll(x => {
      JObj o = x as JObj;
      return o != null && o.Str("reference") == id && o.Str("source") == "acc69";
    });
    f26.ArrOrNew("bankTx").RemoveAll(x => {
      JObj o = x as JObj;
      return o != null && o.Str("ref") == "acc69:" + id;
    });
    RemoveById(acc.Arr("moves"), id);
  }

  /// <summary>
  /// Books each active recurring entry at most once per calendar month as a masraf move saved by
  /// user "Otomatik". Only the current month is booked, so a month in which this never runs gets no
  /// entry. Returns how many entries were booked.
  /// </summary>
  int AccRunRecurring(string uname)
  {
    JObj acc = Acc69();
    DateTime now = DateTime.Now;
    string month = now.ToString("yyyy-MM", U.Inv);
    int today = now.Day;
    int lastDay = DateTime.DaysInMonth(now.Year, now.Month);
    int count = 0;
    // Loops over a copy of the recurring list.
    foreach (JObj rec in acc.Arr("recurring").Objs().ToList()) {
      // A day below 1 is treated as 1.
      int day = Math.Max(1, (int)rec.Int("day"));
      // An entry is due once today reaches its day, capped at the month's last day. A day of 31 is
      // therefore due on the 30th of a 30-day month.
      if (!rec.Bool("active") || rec.Str("lastMonth") == month || today < Math.Min(day, lastDay)) continue;
      try {
        // The booked date caps the day at 28, so in that 30-day month a day-31 entry is due on the
        // 30th but dated the 28th.
        AccSaveMove(U.O(new object[] { "type", "masraf", "amount", rec.Num("amount"),
          "category", rec.Str("category"), "note", rec.Str("name") + " (otomatik)",
          "accountType", rec.Str("accountType"), "accountId", rec.Str("accountId"),
          "date", month + "-" + Math.Min(28, day).ToString("00", U.Inv) }), "Otomatik");
        rec.Set("lastMonth", month).Set("lastError", "");
        count++;
      } catch (UserError ex) {
        rec.Set("lastError", ex.Message);
      }
    }
    return count;
  }

  /// <summary>
  /// Adds at most one accrual per active, salaried employee per month, so repeated calls add
  /// nothing new. Each accrual uses the salary at the time of the call. Returns how many accruals
  /// were added.
  /// </summary>
  int AccAccrue(string month)
  {
    JObj acc = Acc69();
    if (!U.Match(month, "^\\d{4}-\\d{2}$")) throw new UserError("Ay seçin.");
    int count = 0;
    foreach (JObj emp in acc.Arr("employees").Objs()) {
      if (!emp.Bool("active") || emp.Num("salary") <= 0d) continue;
      string empId = emp.Str("id");
      if (acc.Arr("accruals").Objs().Any(x => U.Eq(x.Str("employeeId"), empId) && x.Str("month") == month)) continue;
      // First day of the month, plus one month, minus one day gives the month's last day, for
      // example the 30th of a 30-day month. Dates after today are pulled back to today, so
      // accruals for the current month carry today's date.
      DateTime date = DateTime.ParseExact(month + "-01", "yyyy-MM-dd", U.Inv).AddMonths(1).AddDays(-1d);
      if (date > DateTime.Now.Date) date = DateTime.Now.Date;
      acc.Arr("accruals").Add(U.O(new object[] { "id", U.NewId(), "employeeId", empId,
        "employeeName", emp.Str("name"), "month", month,
        "date", date.ToString("yyyy-MM-dd", U.Inv), "amount", AccR(emp.Num("salary")),
        "createdAt", U.NowIso() }));
      count++;
    }
    return count;
  }

  /// <summary>
  /// Builds a new document object and does not change old; callers must store the result. With old
  /// present, the kind comes from old so an edit cannot change it, and invoiced or stock-applied
  /// documents are refused.
  /// </summary>
  JObj AccBuildDoc(JObj acc, JObj input, JObj old, string uname)
  {
    string kind = old != null ? old.Str("kind") : input.Str("kind");
    if (!AccDocStatus.ContainsKey(kind)) throw new UserError("Belge türü geçersiz.");
    if (old != null && U.In(old.Str("status"), new string[] { "Faturalandı" }))
      throw new UserError("Faturalanmış belge değiştirilemez.");
    if (old != null && old.Bool("stockApplied"))
      throw new UserError("Stoğa işlenmiş irsaliye değiştirilemez.");
    // Any currency other than USD or EUR becomes TRY with a rate of 1.
    string currency = U.In(input.Str("currency"), new string[] { "USD", "EUR" }) ? input.Str("currency") : "TRY";
    double rate = currency == "TRY" ? 1d : OperationNumber(input["rate"], 0.0001, 100000d, "Döviz kuru");

    JArr lines = new JArr();
    double grossSum = 0d, discountSum = 0d, netSum = 0d, vatSum = 0d;
    // Lines without a description are skipped without an error; every other line is checked, with
    // quantity at least 0.001.
    foreach (JObj line in (input.Arr("lines") ?? new JArr()).Objs()) {
      string desc = ReadRestaurantText(line["desc"], 160, false);
      if (desc.Length == 0) continue;
      double qty = OperationNumber(line["qty"], 0.001, 1e7, "Miktar");
      double price = OperationNumber(line["price"], 0d, 1e9, "Birim fiyat");
      double vatRate = OperationNumber(line["vat"], 0d, 100d, "KDV");
      // A missing discount counts as 0.
      double discRate = OperationNumber(line["disc"] ?? (object)0d, 0d, 100d, "İskonto");
      // Example: qty 3, price 10, discount 10 and VAT 20 give gross 30, discount 3, net 27, VAT
      // 5.4 and total 32.4. Document totals add up these line values and pass the sums through
      // AccR again.
      double gross = AccR(qty * price);
      double discount = AccR(gross * discRate / 100d);
      double net = AccR(gross - discount);
      double vat = AccR(net * vatRate / 100d);
      grossSum += gross;
      discountSum += discount;
      netSum += net;
      vatSum += vat;
      lines.Add(U.O(new object[] { "productId", line.Str("productId"), "desc", desc, "qty", qty,
        "unit", ReadRestaurantText(line["unit"], 20, false), "price", price, "vat", vatRate, "disc", discRate,
        "gross", gross, "discount", discount, "net", net, "vatAmount", vat, "total", AccR(net + vat) }));
    }
    // A document whose lines all lacked a description counts as empty and is rejected.
    if (lines.Count == 0) throw new UserError("Belgeye en az bir satır ekleyin.");

    string partyType = input.Str("partyType");
    string partyId = input.Str("partyId");
    JObj party = null;
    if (partyType == "customer") party = FindCustomer(partyId);
    else if (partyType == "supplier") party = JArrExt.FindByIdCi(Arr("suppliers"), partyId);
    // If no party matches, including an unknown customer id, the free-text name is used and
    // partyType becomes "other".
    string partyName = party != null ? party.Str("name") : ReadRestaurantText(input["partyName"], 120, true);
    string date = F26Date(input["date"], "Tarih", false);
    if (date.Length == 0) date = AccToday();
    string[] statuses = AccDocStatus[kind];
    // Any valid kind other than quote or order gets the "IRS" prefix.
    string prefix = kind == "quote" ? "TKL" : kind == "order" ? "SPR" : "IRS";
    string phone = ReadRestaurantText(input["partyPhone"], 30, false);
    string address = ReadRestaurantText(input["partyAddress"], 300, false);

    // On edit, id, number, status, sourceId, invoiceId and createdAt are kept from old, so no new
    // number is used. A new document starts with the first status, an empty invoiceId and
    // stockApplied false. Phone and address given in the input take priority over the party's
    // stored values, and totalTry is total times rate.
    return U.O(new object[] {
      "id", old != null ? old["id"] : U.NewId(),
      "kind", kind,
      "no", old != null ? old["no"] : AccNo(acc, kind, prefix),
      "date", date,
      "validUntil", F26Date(input["validUntil"], "Geçerlilik tarihi", false),
      "deliveryDate", F26Date(input["deliveryDate"], "Teslim tarihi", false),
      "partyType", party != null ? partyType : "other",
      "partyId", party != null ? party.Str("id") : "",
      "partyName", partyName,
      "partyPhone", phone.Length > 0 ? phone : party != null ? party.Str("phone") : "",
      "partyTax", ReadRestaurantText(input["partyTax"], 80, false),
      "partyAddress", address.Length > 0 ? address : party != null ? party.Str("address") : "",
      "currency", currency,
      "rate", rate,
      "lines", lines,
      "gross", AccR(grossSum),
      "discount", AccR(discountSum),
      "net", AccR(netSum),
      "vat", AccR(vatSum),
      "total", AccR(netSum + vatSum),
      "totalTry", AccR((netSum + vatSum) * rate),
      "status", old != null ? old["status"] : statuses[0],
      "note", ReadRestaurantText(input["note"], 600, false),
      "terms", ReadRestaurantText(input["terms"], 600, false),
      "sourceId", old != null ? old["sourceId"] : input.Str("sourceId"),
      "invoiceId", old != null ? old["invoiceId"] : "",
      "stockApplied", old != null && old.Bool("stockApplied"),
      "createdAt", old != null ? old["createdAt"] : U.NowIso(),
      "updatedAt", U.NowIso(),
      "userName", uname });
  }
}
}
