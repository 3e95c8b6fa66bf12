/*
 * Sends sales to a fiscal cash register in the background and writes the outcome back into each
 * sale's okc39 object. OkcStartForSale39 builds a request from the sale, runs the driver on a
 * task, records the job in _okcJobs39 and saves the sale as pending. OkcPump39 must then be called
 * repeatedly to collect finished or overdue jobs and pass them to OkcApply39. OkcApply39 stores
 * fiscal numbers and prints on approval, and voids the sale through OkcVoidSale39 on decline or
 * failure. Pending sales left by an earlier run become unknown in OkcRecover39, and
 * OkcAssertResolved39 refuses while any sale is pending or, unless the register is off, unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrevex.Core;

namespace Belrevex.Engine {
    public sealed partial class App {
        /// <summary>
        /// Returns the okc39 settings and creates them with provider "none" in State on first
        /// access, so callers can write into the result.
        /// </summary>
        private Belrevex.Core.JObj OkcState39 {
            get {
                Belrevex.Core.JObj okc = State.Obj("okc39");
                if (okc == null) { okc = U.O("provider", "none"); State.Set("okc39", okc); }
                return okc;
            }
        }

        private OkcConfig39 OkcConfig() {
            return OkcConfig((string)null);
        }

        /// <summary>
        /// Reads settings without creating them; a non-empty provider argument overrides the stored
        /// one, and with nothing stored the provider is "none".
        /// </summary>
        private OkcConfig39 OkcConfig(string provider) {
            Belrevex.Core.JObj okc = State.Obj("okc39") ?? new Belrevex.Core.JObj();
            Belrevex.Core.JObj hugin = okc.Obj("hugin") ?? new Belrevex.Core.JObj();
            string prov = !string.IsNullOrEmpty(provider) ? provider : okc.Str("provider").Length > 0 ? okc.Str("provider") : "none";
            bool isHugin = prov == "hugin";
            // For "hugin", host and port come from the hugin sub-object with 4443 as the default
            // port; other providers use the top-level host and port. A timeout under 10 seconds
            // becomes 120 and larger values are capped at 600, e.g. 5 → 120, 45 → 45, 900 → 600.
            return new OkcConfig39 {
                SoftwareId = hugin.Str("softwareId"),
                SerialNo = hugin.Str("serialNo"),
                HardwareId = okc.Str("hardwareId"),
                HuginMode = hugin.Str("mode") == "gateway" ? "gateway" : "local",
                GatewayUrl = hugin.Str("gatewayUrl"),
                TsmToken = hugin.Str("tsmToken"),
                Merchant = hugin.Str("merchantHeader"),
                Provider = prov,
                Connection = okc.Str("connection").Length > 0 ? okc.Str("connection") : "tcp",
                Host = isHugin ? hugin.Str("host") : okc.Str("host"),
                Port = isHugin ? (U.I(hugin["port"]) > 0 ? U.I(hugin["port"]) : HuginApi79.DefaultPort) : U.I(okc["port"]),
                ComPort = okc.Str("comPort"),
                Baud = U.I(okc["baud"]) > 0 ? U.I(okc["baud"]) : 9600,
                Endpoint = okc.Str("endpoint").Length > 0 ? okc.Str("endpoint") : "/api/sale",
                SimMode = okc.Str("simMode").Length > 0 ? okc.Str("simMode") : "approve",
                Scope = okc.Str("scope") == "card" ? "card" : "all",
                TimeoutSec = U.I(okc["timeoutSec"]) >= 10 ? Math.Min(600, U.I(okc["timeoutSec"])) : 120,
                PrintInfo = okc.Bool("printInfo")
            };
        }

        /// <summary>
        /// Copies the hugin settings for display without tsmToken, adding only a hasTsmToken flag;
        /// returns null when there are none.
        /// </summary>
        private Belrevex.Core.JObj HuginPublic79() {
            Belrevex.Core.JObj hugin = OkcState39.Obj("hugin");
            if (hugin == null) return null;
            Belrevex.Core.JObj pub = new Belrevex.Core.JObj();
            foreach (KeyValuePair<string, object> kv in hugin) {
                if (kv.Key != "tsmToken") pub.Set(kv.Key, kv.Value);
            }
            pub.Set("hasTsmToken", hugin.Str("tsmToken").Length > 0);
            return pub;
        }

        /// <summary>
        /// True when OkcUsable returns at least one entry.
        /// </summary>
        private bool OkcActive39() {
            return OkcUsable().Count > 0;
        }

        /// <summary>
        /// Maps a sale to a register request with one line per item. The whole total goes to one
        /// tender by payment type, except mixed payment, which uses the stored cash and card parts.
        /// </summary>
        private static OkcRequest39 OkcRequest(Belrevex.Core.JObj sale) {
            OkcRequest39 req = new OkcRequest39 { TxId = sale.Str("id"), ReceiptNo = sale.Str("receiptNo"), Payment = sale.Str("payment"), Cashier = sale.Str("cashierName"), Total = sale.Num("total") };
            foreach (Belrevex.Core.JObj item in (sale.Arr("items") ?? new Belrevex.Core.JArr()).Objs()) {
                req.Lines.Add(new OkcLine39 { Name = item.Str("name"), Barcode = item.Str("barcode"), Unit = item.Str("unit"), Qty = item.Num("qty"), UnitPrice = item.Num("unitPrice"), Total = item.Num("total"), Vat = item.Num("vat") });
            }
            double linesTotal = req.Lines.Sum((OkcLine39 l) => l.Total);
            // Discount is how far the lines exceed the sale total and is never negative, e.g.
            // lines of 110 against a total of 100 give 10; a total above the lines gives 0.
            req.Discount = Math.Round(Math.Max(0d, linesTotal - req.Total), 2);
            switch (req.Payment) {
            case "Nakit": req.Cash = req.Total; break;
            case "Kart": req.Card = req.Total; break;
            case "Karma": req.Cash = sale.Num("mixedCash"); req.Card = sale.Num("mixedCard"); break;
            case "Veresiye": req.Credit = req.Total; break;
            case "Yemek kartı": req.Meal = req.Total; req.MealBrand = sale.Str("mealBrand"); break;
            // Any payment type not listed goes to Other.
            default: req.Other = req.Total; break;
            }
            return req;
        }

        /// <summary>
        /// Reports only the stored userOff flag, unlike OkcUserOff39.
        /// </summary>
        public bool OkcOffFlag39() {
            Belrevex.Core.JObj okc = State.Obj("okc39");
            return okc != null && okc.Bool("userOff");
        }

        /// <summary>
        /// Paused always counts as off. Otherwise the register counts as off only when no provider
        /// is chosen and no devices are listed, and then only if userOff is set or a connection is
        /// stored; missing settings count as not off.
        /// </summary>
        public bool OkcUserOff39() {
            Belrevex.Core.JObj okc = State.Obj("okc39");
            if (okc != null && okc.Bool("paused")) return true;
            if (okc == null || okc.Str("provider") != "" && okc.Str("provider") != "none") return false;
            if (okc.Arr("devices") != null && okc.Arr("devices").Count > 0) return false;
            return okc.Bool("userOff") || okc.Str("connection").Length > 0;
        }

        /// <summary>
        /// Warns only when the register is not off, no provider is selected and a hugin serial
        /// number is stored; every other case returns an empty string.
        /// </summary>
        private string OkcSkipNote39() {
            Belrevex.Core.JObj okc = State.Obj("okc39");
            if (okc == null) return "";
            string provider = okc.Str("provider");
            if (OkcUserOff39()) return "";
            if ((provider == "" || provider == "none") && (okc.Obj("hugin") ?? new Belrevex.Core.JObj()).Str("serialNo").Length > 0)
                return "Satış kaydedildi ama yazarkasaya gönderilmedi: yazarkasa bağlantısı kapalı. Ayarlar › Yazarkasa POS ekranında cihazı Hugin seçip Eşleştir’e basın.";
            return "";
        }

        /// <summary>
        /// Returns null when no device config is picked, or when card scope excludes the payment
        /// type, so the sale is not sent at all.
        /// </summary>
        private Belrevex.Core.JObj OkcStartForSale39(Belrevex.Core.JObj sale, bool print, bool drawer, string device = null) {
            OkcConfig39 cfg = OkcPick(device);
            if (cfg == null) return null;
            if (cfg.Scope == "card" && !U.In(sale.Str("payment"), new[] { "Kart", "Karma", "Yemek kartı" })) return null;
            IOkcDriver39 drv = OkcDrivers39[cfg.Provider];
            OkcRequest39 req = OkcRequest(sale);
            CancellationTokenSource cts = new CancellationTokenSource();
            App.OkcJob39 job = new App.OkcJob39 { SaleId = sale.Str("id"), Cts = cts, Started = DateTime.UtcNow, TimeoutSec = cfg.TimeoutSec };
            // Driver exceptions become an "unknown" result, so the task always ends with a result
            // for OkcPump39.
            job.Task = Task.Run<OkcResult39>(() => {
                try { return drv.Sale(req, cfg, cts.Token); }
                catch (Exception e) { return OkcResult39.Of("unknown", e.Message); }
            });
            // Keyed by sale id, so a second start for the same sale replaces the first job in the
            // map.
            _okcJobs39[job.SaleId] = job;
            // print is kept only when the caller asked for it and the device has PrintInfo on.
            // Saving here makes the pending state survive a restart, which OkcRecover39 depends
            // on.
            sale.Set("okc39", U.O("status", "pending", "provider", cfg.Provider, "device", cfg.DeviceId, "deviceName", cfg.Name, "startedAt", U.NowIso(), "print", print && cfg.PrintInfo, "drawer", drawer));
            Save();
            return U.O("status", "pending", "saleId", job.SaleId, "provider", OkcNames39[cfg.Provider], "device", cfg.DeviceId, "deviceName", OkcDeviceName(cfg), "timeoutSec", (long)cfg.TimeoutSec);
        }

        /// <summary>
        /// Polls without blocking; results only reach sales while this keeps being called.
        /// </summary>
        private void OkcPump39() {
            if (!_okcRecovered39) OkcRecover39();
            if (_okcJobs39.Count == 0) return;
            // Iterates over a copy because finished jobs are removed from the dictionary inside
            // the loop.
            foreach (App.OkcJob39 job in _okcJobs39.Values.ToList()) {
                OkcResult39 res = null;
                if (job.Task.IsCompleted) res = job.Task.Result;
                else if ((DateTime.UtcNow - job.Started).TotalSeconds > job.TimeoutSec + 20) {
                    try { job.Cts.Cancel(); } catch { }
                    res = OkcResult39.Of("unknown", "Yazarkasadan " + job.TimeoutSec.ToString() + " saniye içinde yanıt alınamadı.");
                }
                if (res != null) {
                    _okcJobs39.Remove(job.SaleId);
                    // The job is removed first, and errors while applying are swallowed so that
                    // one sale does not stop the remaining jobs.
                    try { OkcApply39(job.SaleId, res); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs once per process and checks only the newest 2000 sales.
        /// </summary>
        private void OkcRecover39() {
            _okcRecovered39 = true;
            bool changed = false;
            Belrevex.Core.JArr sales = Arr("sales");
            for (int i = sales.Count - 1, n = 0; i >= 0 && n < 2000; i--, n++) {
                Belrevex.Core.JObj s = sales[i] as Belrevex.Core.JObj;
                Belrevex.Core.JObj okc = s != null ? s.Obj("okc39") : null;
                // A pending sale with no job in memory can no longer receive a result, so it is
                // marked unknown for the user to settle by hand.
                if (okc != null && okc.Str("status") == "pending" && !_okcJobs39.ContainsKey(s.Str("id"))) {
                    okc.Set("status", "unknown").Set("message", "Program yazarkasa yanıtını beklerken kapandı. Cihazdan fişin kesilip kesilmediğini kontrol edin.");
                    s.Touch();
                    changed = true;
                }
            }
            if (changed) Save();
        }

        private void OkcApply39(string saleId, OkcResult39 res) {
            // The sale is looked up by id without regard to case; a result for a sale that no
            // longer exists is dropped.
            Belrevex.Core.JObj sale = JArrExt.FindByIdCi(Arr("sales"), saleId);
            if (sale == null) return;
            Belrevex.Core.JObj okc = sale.Obj("okc39") ?? new Belrevex.Core.JObj();
            // "approved" is stored as "done"; every other status is stored as received.
            okc.Set("status", res.Status == "approved" ? "done" : res.Status).Set("message", res.Message).Set("finishedAt", U.NowIso());
            if (res.Status == "approved") {
                okc.Set("fiscalNo", res.FiscalNo).Set("zNo", res.ZNo).Set("ekuNo", res.EkuNo).Set("cardInfo", res.CardInfo).Set("authCode", res.AuthCode);
                sale.Set("okc39", okc);
                // The fiscal result is saved before printing so a print failure cannot lose it;
                // any print error is saved separately afterwards.
                Save();
                string printError = "";
                if (okc.Bool("print")) {
                    try { SendSaleReceipt34(sale, "BelvaTor Bilgi Fişi " + sale.Str("receiptNo"), okc.Bool("drawer")); }
                    catch (Exception e) { printError = e.Message; }
                }
                if (printError.Length > 0) { okc.Set("printError", printError); Save(); }
                return;
            }
            // A paper result keeps the document id, and OkcAssertResolved39 counts it as pending.
            if (res.Status == "paper") okc.Set("docId", res.DocId);
            sale.Set("okc39", okc);
            if (res.Status == "declined" || res.Status == "failed") {
                // Declined or failed sales are voided, and OkcVoidSale39 does the save.
                OkcVoidSale39(sale, "Yazarkasa: " + (res.Message.Length > 0 ? res.Message : "işlem tamamlanmadı"));
                return;
            }
            Save();
        }

        /// <summary>
        /// Does nothing for a sale that is already cancelled. reopenOrder is decided before
        /// cancelling and applies only to sales tied to a restaurant order without
        /// restaurantPayment.
        /// </summary>
        private void OkcVoidSale39(Belrevex.Core.JObj sale, string reason) {
            if (sale.Bool("cancelled")) return;
            bool reopenOrder = U.B(sale["restaurantOrderId"]) && !U.B(sale["restaurantPayment"]);
            // Cancels through CancelSale with an internal context for /api/sale/cancel, using the
            // register message as the reason.
            Ctx c = Ctx.Internal("POST", "/api/sale/cancel", U.O("id", sale.Str("id"), "reason", reason));
            CancelSale(c);
            sale.Set("okcVoided", true);
            if (reopenOrder) {
                Belrevex.Core.JObj order = ROrders.Objs().FirstOrDefault((Belrevex.Core.JObj x) => U.Eq(x.Str("id"), sale.Str("restaurantOrderId")));
                // The order reopens only if it is still closed and still points to this sale, and
                // its revision goes up by one.
                if (order != null && order.Bool("closed") && U.Eq(order.Str("saleId"), sale.Str("id")))
                    order.Set("closed", false).Set("closedAt", "").Set("status", "Serviste").Set("saleId", "").Set("revision", (long)(U.I(order["revision"]) + 1));
            }
            Save();
        }

        /// <summary>
        /// Pumps first so that jobs which just finished are counted, then checks the newest 5000
        /// non-cancelled sales that have register state.
        /// </summary>
        private void OkcAssertResolved39() {
            OkcPump39();
            int pending = 0, unknown = 0;
            Belrevex.Core.JArr sales = Arr("sales");
            for (int i = sales.Count - 1, n = 0; i >= 0 && n < 5000; i--, n++) {
                Belrevex.Core.JObj s = sales[i] as Belrevex.Core.JObj;
                Belrevex.Core.JObj okc = s != null ? s.Obj("okc39") : null;
                if (okc == null || s.Bool("cancelled")) continue;
                if (okc.Str("status") == "pending" || okc.Str("status") == "paper") pending++;
                else if (okc.Str("status") == "unknown") unknown++;
            }
            if (pending > 0) throw new UserError("Yazarkasada bekleyen " + pending.ToString() + " işlem var. İşlem bitince kasayı kapatın.");
            // Pending and paper always block; unknown results block only while the register is not
            // switched off.
            if (unknown > 0 && !OkcUserOff39()) throw new UserError("Yazarkasa sonucu belirsiz " + unknown.ToString() + " satış var. Ayarlar → Yazarkasa POS → İşlemler bölümünden fişin kesilip kesilmediğini işaretleyin, sonra kasayı kapatın.");
        }

        /// <summary>
        /// Flattens a sale and its register state into one row; a sale without okc39 gives empty
        /// strings for the register fields.
        /// </summary>
        private static Belrevex.Core.JObj OkcSaleView39(Belrevex.Core.JObj s) {
            Belrevex.Core.JObj okc = s.Obj("okc39") ?? new Belrevex.Core.JObj();
            return U.O("saleId", s["id"], "receiptNo", s["receiptNo"], "date", s["date"], "total", s["total"], "payment", s["payment"], "cancelled", s.Bool("cancelled"),
                "status", okc.Str("status"), "message", okc.Str("message"), "fiscalNo", okc.Str("fiscalNo"), "zNo", okc.Str("zNo"), "cardInfo", okc.Str("cardInfo"),
                "provider", okc.Str("provider"), "device", okc.Str("device"), "deviceName", okc.Str("deviceName"), "printError", okc.Str("printError"), "resolvedBy", okc.Str("resolvedBy"));
        }
    }
}
