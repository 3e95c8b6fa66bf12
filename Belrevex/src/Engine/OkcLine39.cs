/*
 * One sale line handed to the fiscal drivers inside OkcRequest39, as the sale flow fills it
 * (App.FiscalQueue.cs) and the drivers send it on (OkcBridgeDriver39, OkcHttpDriver39).
 */
namespace Belrevex.Engine
{
    public sealed class OkcLine39
    {
        public string Name = "";
        public string Barcode = "";
        public string Unit = "";
        public double Qty;
        public double UnitPrice;
        public double Total;
        public double Vat;
    }
}
