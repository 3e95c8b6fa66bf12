/*
 * Carries sale requests from the point-of-sale side to the adapters and carries their results
 * back. SaleRequest.From turns a parsed JSON dictionary into a request and turns each entry of its
 * "items" list into a SaleLine. Adapters build a SaleResult, usually through Of, and ToJson and
 * From move it across with matching keys.
 */
using System.Collections.Generic;

namespace Belrevex.OkcBridge
{
    public sealed class SaleLine
    {
        public string Name = "";
        public string Barcode = "";
        public string Unit = "";
        public double Qty;
        public double UnitPrice;
        public double Total;
        public double Vat;
    }

    public sealed class SaleRequest
    {
        public string TxId = "";
        public string ReceiptNo = "";
        public string Payment = ""; // nakit | kart | veresiye | karma
        /// <summary>
        /// Money amounts are doubles, and the parts of a mixed payment are kept in separate fields
        /// next to the total.
        /// </summary>
        public double Total, Cash, Card, Credit, Other, Discount;
        /// <summary>
        /// Cast from a double in From, so the fraction is dropped; for example, 12.9 becomes 12.
        /// </summary>
        public int TimeoutSec;
        public string Cashier = "";
        public string Vendor = "";
        public string Device = "";  // seçili cihazın kimliği
        // Yemek kartı ödemesi: tutar ve kart markası.
        public double Meal;
        public string MealBrand = "";
        public List<SaleLine> Lines = new List<SaleLine>();

        /// <summary>
        /// d must not be null, because TryGetValue is called on it directly.
        /// </summary>
        public static SaleRequest From(Dictionary<string, object> d)
        {
            var r = new SaleRequest
            {
                TxId = MiniJson.S(d, "txId"),
                ReceiptNo = MiniJson.S(d, "receiptNo"),
                Payment = MiniJson.S(d, "payment"),
                Cashier = MiniJson.S(d, "cashier"),
                Total = MiniJson.N(d, "total"),
                Cash = MiniJson.N(d, "cash"),
                Card = MiniJson.N(d, "card"),
                Credit = MiniJson.N(d, "credit"),
                Other = MiniJson.N(d, "other"),
                Meal = MiniJson.N(d, "meal"),
                MealBrand = MiniJson.S(d, "mealBrand"),
                Discount = MiniJson.N(d, "discount"),
                TimeoutSec = (int)MiniJson.N(d, "timeoutSec"),
                Vendor = MiniJson.S(d, "vendor"),
                Device = MiniJson.S(d, "device")
            };
            object li;
            // Only a List<object> value is read. Entries that are not dictionaries are skipped, so
            // a list with one string and two objects gives two lines.
            if (d.TryGetValue("items", out li) && li is List<object>)
            {
                foreach (var it in (List<object>)li)
                {
                    var x = it as Dictionary<string, object>;
                    if (x == null) continue;
                    r.Lines.Add(new SaleLine
                    {
                        Name = MiniJson.S(x, "name"),
                        Barcode = MiniJson.S(x, "barcode"),
                        Unit = MiniJson.S(x, "unit"),
                        Qty = MiniJson.N(x, "qty"),
                        UnitPrice = MiniJson.N(x, "unitPrice"),
                        Total = MiniJson.N(x, "total"),
                        Vat = MiniJson.N(x, "vat")
                    });
                }
            }
            return r;
        }
    }

    public sealed class SaleResult
    {
        /// <summary>
        /// Stays "unknown" unless it is set; Of and From overwrite it.
        /// </summary>
        public string Status = "unknown"; // approved | declined | failed | unknown
        public string Message = "";
        public string FiscalNo = "";
        public string ZNo = "";
        public string EkuNo = "";
        public string CardInfo = "";
        public string AuthCode = "";
        public string DocId = "";

        /// <summary>
        /// A null message is stored as an empty string.
        /// </summary>
        public static SaleResult Of(string st, string msg)
        {
            return new SaleResult { Status = st, Message = msg ?? "" };
        }

        /// <summary>
        /// Uses the same keys that From reads, so a result keeps its fields through a round trip.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return MiniJson.O(
                "status", Status, "message", Message, "fiscalNo", FiscalNo,
                "zNo", ZNo, "ekuNo", EkuNo, "cardInfo", CardInfo, "authCode", AuthCode,
                "docId", DocId);
        }

        public static SaleResult From(Dictionary<string, object> d)
        {
            return new SaleResult
            {
                Status = MiniJson.S(d, "status"), Message = MiniJson.S(d, "message"),
                FiscalNo = MiniJson.S(d, "fiscalNo"), ZNo = MiniJson.S(d, "zNo"),
                EkuNo = MiniJson.S(d, "ekuNo"), CardInfo = MiniJson.S(d, "cardInfo"),
                AuthCode = MiniJson.S(d, "authCode"), DocId = MiniJson.S(d, "docId")
            };
        }
    }
}
