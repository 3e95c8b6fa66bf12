/*
 * Stands in for a cash register maker that has no driver yet. The BELREVEX_OKC_SIM environment
 * variable decides the behaviour on every call. When it is "1", pairing, checking and sales go
 * through the simulator path and are approved. Otherwise every action returns "failed" with
 * guidance text, and Detail lists the library files already placed in the maker's folder. Report
 * always fails, whatever the mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Belrevex.OkcBridge
{
    // Gerçek sürücüsü henüz eklenmemiş bir OKC'nin ortak görünüm katmanı.
    //  - Geliştirmeyi denemek için: BELREVEX_OKC_SIM=1 → bu marka için test modunda çalışır.
    //  - Normalde: üreticinin kütüphanesi uretici\<marka>\ klasörüne konur.
    public sealed class VendorAdapter : IOkcAdapter
    {
        private readonly string id, name, source;
        public VendorAdapter(string id, string name, string source) { this.id = id; this.name = name; this.source = source; }

        public string Id { get { return id; } }
        public string Name { get { return name; } }

        /// <summary>
        /// Read again on every access rather than cached, and only the exact value "1" turns it on.
        /// </summary>
        private static bool SimMode
        {
            get { return System.Environment.GetEnvironmentVariable("BELREVEX_OKC_SIM") == "1"; }
        }

        /// <summary>
        /// Mirrors SimMode, so outside test mode the adapter reports itself as not implemented.
        /// </summary>
        public bool Implemented { get { return SimMode; } }

        public string Detail(BridgeConfig c)
        {
            var dir = Adapters.VendorDir(id);
            string[] dlls = new string[0];
            // Errors while reading the folder are swallowed so that Detail still returns text;
            // only file names are kept, and at most four are shown.
            try { if (Directory.Exists(dir)) dlls = Directory.GetFiles(dir, "*.dll").Select(Path.GetFileName).ToArray(); } catch { }
            if (SimMode) return name + " (test modu: deneme cihazı gibi davranıyor).";
            if (dlls.Length > 0) return name + " kütüphanesi bulundu (" + string.Join(", ", dlls.Take(4)) + "). Sürücü, üretici belgelerine göre BelvaTor tarafından etkinleştirilecek.";
            return name + " sürücüsü üretici belgeleri bekleniyor. Kütüphane " + source + " alınıp şu klasöre konacak: " + dir;
        }

        public SaleResult Pair(BridgeConfig c)
        {
            // Pairing writes into the caller's config object; the "o" format stores PairedAt as a
            // round-trip ISO 8601 timestamp.
            if (SimMode) { c.Paired = true; c.PairedAt = DateTime.Now.ToString("o"); return SaleResult.Of("approved", "Eşleştirme tamam (test modu)."); }
            return SaleResult.Of("failed", "Eşleştirme bilgileri kaydedildi. " + name + " kütüphanesi eklenince eşleştirme bu ekrandan yapılacak.");
        }
        public SaleResult Check(BridgeConfig c)
        {
            // Because Implemented equals SimMode, this condition is always true outside test mode,
            // so Check then returns Detail as a failure.
            if (!SimMode && (!Implemented || !c.Paired)) return SaleResult.Of("failed", Detail(c));
            return SaleResult.Of("approved", name + " hazır.");
        }
        public SaleResult Report(string type, BridgeConfig c)
        {
            return SaleResult.Of("failed", name + " için rapor bu programdan alınamıyor; raporu cihazdan alın.");
        }
        public SaleResult Sale(SaleRequest r, BridgeConfig c, CancellationToken ct)
        {
            // Goes through SimAdapter.Simulate, so test-mode receipt numbers share the simulator's
            // counter.
            if (SimMode) return SimAdapter.Simulate(r, ct);
            return SaleResult.Of("failed", name + " sürücüsü henüz etkin değil.");
        }
    }
}
