/*
 * Simulates a fiscal register for testing without hardware, answering sales and resumes after a
 * fixed delay. SimMode picks the outcome, and a shared counter numbers the approved receipts. Both
 * entry points stop early when the token is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using Belrevex.Core;

namespace Belrevex.Engine
{
    public sealed class OkcSimDriver39 : IOkcDriver39, IOkcResumable39
    {
        public static int DelayMs = 1500;
        /// <summary>
        /// Sale and Resume share this counter and advance it with Interlocked, so concurrent
        /// approvals never get the same fiscal number.
        /// </summary>
        private static int _no;

        public OkcResult39 Resume(OkcRequest39 r, string docId, OkcConfig39 cfg, CancellationToken ct)
        {
            // WaitOne returns true only when cancellation is signalled before DelayMs passes. A
            // cancelled resume reports "paper", not "failed".
            if (ct.WaitHandle.WaitOne(DelayMs)) return OkcResult39.Of("paper", "İşlem kasiyer tarafından durduruldu.");
            int i = Interlocked.Increment(ref _no);
            return new OkcResult39 { Status = "approved", Message = "Mali fiş kesildi (deneme cihazı, Aktif Belge Devam).",
                FiscalNo = i.ToString("0000"), ZNo = "0001", EkuNo = "SIM", CardInfo = r.Card > 0 ? "**** 4242" : "" };
        }
        // Deneme cihazında kesilecek gerçek bir işlem olmadığından her zaman iptal edildi sayılır.
        public bool Abort(string txId, string docId, OkcConfig39 cfg, out string message) { message = ""; return true; }
        public string Id { get { return "simulator"; } }
        public bool Ready { get { return true; } }
        public OkcResult39 Sale(OkcRequest39 r, OkcConfig39 cfg, CancellationToken ct)
        {
            string behavior = cfg.SimMode;
            if (behavior == "random")
            {
                // Out of ten draws, 0 to 6 approve, 7 and 8 decline and 9 times out, which gives
                // about 70, 20 and 10 percent.
                int pick = new Random().Next(10);
                // Gerçekçi dağılım: çoğunluk onay, zaman zaman red ve zaman aşımı.
                behavior = pick < 7 ? "approve" : pick < 9 ? "decline" : "timeout";
            }
            // timeout: ÖKC cevap vermesin — cfg.TimeoutSec sonra dönüyor.
            int waitMs = behavior == "timeout" ? Math.Max(1, cfg.TimeoutSec) * 1000 : DelayMs;
            // In timeout mode a TimeoutSec of zero still waits one second. Cancelling during any
            // wait returns failed.
            if (ct.WaitHandle.WaitOne(waitMs)) return OkcResult39.Of("failed", "İşlem kasiyer tarafından iptal edildi.");
            switch (behavior)
            {
                case "decline":
                    return OkcResult39.Of("declined", r.Card > 0 ? "Kart reddedildi (deneme cihazı)." : "Cihaz işlemi reddetti (deneme cihazı).");
                // Only an explicit SimMode of "fail" reaches this case; the random mode never
                // picks it.
                case "fail":
                    return OkcResult39.Of("failed", "Yazarkasada kâğıt bitti (deneme cihazı).");
                case "paper":
                    // docId dönerse köprü Aktif Belge'yi korur, kasiyer sorunu giderip
                    // aynı fişi tekrar dener (IOkcResumable).
                    return new OkcResult39 { Status = "paper", Message = "Yazarkasada kâğıt bitti [ERR_NO_PAPER] (deneme cihazı).", DocId = "SIM-" + r.TxId };
                case "timeout":
                    return OkcResult39.Of("unknown", "Yazarkasadan yanıt alınamadı (deneme cihazı).");
                default:
                    // The default also covers "approve" and any unrecognised mode. With the
                    // counter at 7, a card sale gets FiscalNo "0007" and AuthCode "S00007".
                    int no = Interlocked.Increment(ref _no);
                    return new OkcResult39 { Status = "approved", Message = "Mali fiş kesildi (deneme cihazı).",
                        FiscalNo = no.ToString("0000"), ZNo = "0001", EkuNo = "SIM",
                        CardInfo = r.Card > 0 ? "**** 4242" : "", AuthCode = r.Card > 0 ? ("S" + no.ToString("00000")) : "" };
            }
        }
    }
}
