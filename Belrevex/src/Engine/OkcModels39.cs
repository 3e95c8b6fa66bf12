/*
 * Plain data carriers passed between the sale flow and the fiscal drivers: a request describing
 * one sale, the result a driver reports back, and the device settings every driver reads. Nothing
 * here has behaviour beyond default values and one factory.
 */
using System.Collections.Generic;

namespace Belrevex.Engine
{
    public sealed class OkcRequest39
    {
        public double Total;
        public double Cash;
        public double Card;
        public double Credit;
        public double Other;
        public double Discount;
        public double Meal;
        public string TxId = "";
        public string ReceiptNo = "";
        public string Payment = "";
        public string Cashier = "";
        public string MealBrand = "";
        public List<OkcLine39> Lines = new List<OkcLine39>();
    }

    public sealed class OkcResult39
    {
        /// <summary>
        /// A null message becomes empty, so callers can read Message without a null check.
        /// </summary>
        public static OkcResult39 Of(string status, string msg)
        {
            return new OkcResult39 { Status = status, Message = msg ?? "" };
        }
        /// <summary>
        /// Drivers here report "approved", "declined", "failed", "unknown" or "paper". The default,
        /// "unknown", is the state used when the outcome could not be confirmed.
        /// </summary>
        public string Status = "unknown";
        public string Message = "";
        public string FiscalNo = "";
        public string ZNo = "";
        public string EkuNo = "";
        public string CardInfo = "";
        public string AuthCode = "";
        public string DocId = "";
    }

    public sealed class OkcConfig39
    {
        public int Port;
        public bool PrintInfo;
        public string Provider = "none";
        /// <summary>
        /// Only "serial" and "bluetooth" select a COM port in the transport. Any other value,
        /// including this default, goes over TCP.
        /// </summary>
        public string Connection = "tcp";
        public string Host = "";
        public string ComPort = "";
        public string Endpoint = "/api/sale";
        public string SimMode = "approve";
        public string Scope = "all";
        public string SoftwareId = "";
        public string HardwareId = "";
        public string SerialNo = "";
        public string HuginMode = "local";
        public string GatewayUrl = "";
        public string TsmToken = "";
        public string Merchant = "";
        public int Baud = 9600;
        public int TimeoutSec = 120;
        public string DeviceId = "1";
        public string Name = "";
    }
}
