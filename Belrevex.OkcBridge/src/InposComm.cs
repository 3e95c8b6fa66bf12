/*
 * Declares the call surface and marshalled data layouts for another fiscal register's API:
 * connection and session calls, each sale step with a timeout, section lookup, paper check and X/Z
 * reports. The structs carry one item, a receipt's numbers and the running totals, and
 * AddSaleItem, SaleState and ReceiptData pass them by ref.
 */
using System;
using System.Runtime.InteropServices;

namespace Belrevex.OkcBridge
{
    public interface IInposApi
    {
        string Version();
        int Initialize(uint appNo, string serial, string address, ushort port, uint timeout);
        int SetActive(string serial);
        void Close();
        int EcrSaleState(uint timeout, out int ecr, out int sale);
        int Login(uint timeout);
        int SetCashierName(uint timeout, string name);
        int StartSale(uint timeout);
        int AddSaleItem(uint timeout, ref InposItem item, ref InposTotals totals);
        int SaleState(uint timeout, out int sale, ref InposTotals totals, ref InposReceipt receipt);
        int AddPayment(int type, ulong amount);
        int EndSale(int type);
        int ReceiptData(uint timeout, ref InposReceipt receipt, ref InposTotals totals);
        int CancelSale(uint timeout);
        int SectionData(uint timeout, ref InposItem item);
        int CheckPrinterPaper(uint timeout);
        int XReport();
        int ZReport();
        int CurrentZ(uint timeout, out uint no);
        int CurrentSlipNo(uint timeout, out uint no);
        int ErrorDetail();
    }

    /// <summary>
    /// Sent with AddSaleItem and filled by SectionData.
    /// </summary>
    public struct InposItem
    {
        public ulong unitPrice;
        public uint multiplier;
        public int discountRate;
        public ulong discountAmount;
        /// <summary>
        /// Marshalled as an inline buffer of exactly 97 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
        public byte[] name;
        public byte section;
        public int unit;
    }

    public struct InposReceipt
    {
        public uint receiptNo;
        public uint zNo;
        public uint eruNo;
        public uint dateTime;
    }

    /// <summary>
    /// Totals in ulong, returned by ref from AddSaleItem, SaleState and ReceiptData.
    /// </summary>
    public struct InposTotals
    {
        public ulong totalAmount;
        public ulong totalVat;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
        public uint itemCount;
    }
}
