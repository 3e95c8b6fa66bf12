/*
 * Imitates a cash register without connecting to anything. Pairing marks the given config as
 * paired, and Check and Report always approve. A sale waits about 1.2 seconds, or less if
 * cancelled, and then returns an approved result with a fake receipt number from a process-wide
 * counter.
 */
using System;

namespace Belrevex.OkcBridge
{
    // Hiçbir yere bağlanmadan OKC davranışını taklit eden adaptör.
    public sealed class SimAdapter : IOkcAdapter
    {
        /// <summary>
        /// One counter for the whole process, shared by every instance and by VendorAdapter in test
        /// mode. It starts at 0, so the first sale gets 1, and it is not persisted.
        /// </summary>
        private static int _no;

        public string Id { get { return "simulator"; } }
        public string Name { get { return "Deneme cihazı"; } }
        public bool Implemented { get { return true; } }

        public string Detail(BridgeConfig c) { return "Deneme cihazı gerçek bir yazarkasaya bağlanmaz. Sadece bağlantıyı denemek içindir; gerçek satışta kullanmayın."; }

        public SaleResult Pair(BridgeConfig c)
        {
            c.Paired = true; c.PairedAt = DateTime.Now.ToString("o");
            return SaleResult.Of("approved", "Deneme cihazı eşleşti.");
        }

        public SaleResult Sale(SaleRequest r, BridgeConfig c, System.Threading.CancellationToken ct)
        {
            return Simulate(r, ct);
        }

        public SaleResult Check(BridgeConfig c)
        {
            return SaleResult.Of("approved", "Deneme cihazı hazır (gerçek fiş kesilmez).");
        }

        public SaleResult Report(string type, BridgeConfig c)
        {
            return SaleResult.Of("approved", type + " raporu (deneme) — gerçek rapor yazdırılmaz.");
        }

        /// <summary>
        /// Static, so that other adapters can reuse it without an instance. Cancellation during the
        /// wait returns "failed" and does not use up a number.
        /// </summary>
        public static SaleResult Simulate(SaleRequest r, System.Threading.CancellationToken ct)
        {
            // Gerçek bir cihaz gibi kısa bir gecikme; iptale duyarlı.
            if (ct.WaitHandle.WaitOne(1200)) return SaleResult.Of("failed", "İşlem iptal edildi.");
            // Interlocked keeps concurrent sales from getting the same number. Example: the third
            // sale yields "0003", while 12345 prints as "12345" because the format only pads and
            // never truncates.
            int no = System.Threading.Interlocked.Increment(ref _no);
            // ZNo and EkuNo are fixed values, and CardInfo is filled only when the request has a
            // card amount above zero.
            return new SaleResult
            {
                Status = "approved",
                Message = "Mali fiş kesildi (deneme).",
                FiscalNo = no.ToString("0000"),
                ZNo = "0001",
                EkuNo = "SIM",
                CardInfo = r.Card > 0 ? "**** 4242" : ""
            };
        }
    }
}
