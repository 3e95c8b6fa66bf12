/*
 * Binds the exports of inposext.dll with cdecl P/Invoke declarations and exposes each one through
 * an IInposApi method of the same shape. Every wrapper passes its arguments on unchanged and
 * returns the library's int result. There are two exceptions: Version turns a returned string
 * pointer into a .NET string, and SetCashierName packs the name into a fixed UTF-8 buffer first.
 * The class holds no fields, so whatever Initialize, SetActive and Close set up is kept by the
 * native library, not here.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Belrevex.OkcBridge {
    /// <summary>inposext.dll üzerindeki İnpos wrapper'ı.</summary>
    public sealed class InposNative : IInposApi {
        /// <summary>
        /// All imports name the DLL through this constant. The DLL is loaded when an import is
        /// first called, so a missing DLL surfaces as DllNotFoundException at that call and not
        /// when the object is constructed.
        /// </summary>
        const string D = "inposext.dll";
        [DllImport(D, EntryPoint = "inposext_version", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr inposext_version();
        /// <summary>
        /// CharSet.Ansi sends the serial number and address as zero-terminated strings in the
        /// system ANSI code page, unlike the cashier name, which goes out as UTF-8 bytes.
        /// </summary>
        [DllImport(D, EntryPoint = "inposext_initialize", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_initialize(uint applicationNo, string ecrSerialNo, string address, ushort port, uint timeout);
        [DllImport(D, EntryPoint = "inposext_close", CallingConvention = CallingConvention.Cdecl)]
        static extern void inposext_close();
        [DllImport(D, EntryPoint = "inposext_set_active_device", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_set_active_device(string ecrSerialNo);
        /// <summary>
        /// Both states come back through out parameters in one call, and the int result is a call
        /// status separate from them.
        /// </summary>
        [DllImport(D, EntryPoint = "inposext_ecr_sale_state", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_ecr_sale_state(uint timeout, out int ecrState, out int saleState);
        [DllImport(D, EntryPoint = "inposext_login", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_login(uint timeout);
        [DllImport(D, EntryPoint = "inposext_set_cashier_name", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_set_cashier_name(uint timeout, byte[] name);
        [DllImport(D, EntryPoint = "inposext_start_sale", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_start_sale(uint timeout);
        /// <summary>
        /// The item and totals structs are passed by reference, so the caller's values are sent to
        /// the library and can be updated by it in place.
        /// </summary>
        [DllImport(D, EntryPoint = "inposext_add_sale_item", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_add_sale_item(uint timeout, ref InposItem item, ref InposTotals totals);
        [DllImport(D, EntryPoint = "inposext_sale_state", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_sale_state(uint timeout, out int saleState, ref InposTotals totals, ref InposReceipt receipt);
        /// <summary>
        /// The payment, end-of-sale and report imports take no timeout argument, unlike most of the
        /// other imports.
        /// </summary>
        [DllImport(D, EntryPoint = "inposext_add_payment", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_add_payment(int paymentType, ulong amount);
        [DllImport(D, EntryPoint = "inposext_end_sale", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_end_sale(int paymentType);
        [DllImport(D, EntryPoint = "inposext_receipt_data", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_receipt_data(uint timeout, ref InposReceipt receipt, ref InposTotals totals);
        [DllImport(D, EntryPoint = "inposext_cancel_sale", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_cancel_sale(uint timeout);
        [DllImport(D, EntryPoint = "inposext_section_data", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_section_data(uint timeout, ref InposItem item);
        [DllImport(D, EntryPoint = "inposext_check_printer_paper", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_check_printer_paper(uint timeout);
        [DllImport(D, EntryPoint = "inposext_x_report", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_x_report();
        [DllImport(D, EntryPoint = "inposext_z_report", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_z_report();
        [DllImport(D, EntryPoint = "inposext_current_z", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_current_z(uint timeout, out uint no);
        [DllImport(D, EntryPoint = "inposext_current_slip_no", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_current_slip_no(uint timeout, out uint no);
        [DllImport(D, EntryPoint = "inposext_error_detail", CallingConvention = CallingConvention.Cdecl)]
        static extern int inposext_error_detail();

        /// <summary>
        /// A null pointer gives an empty string; otherwise the text is copied as ANSI up to its
        /// zero terminator, and the native memory is not freed here.
        /// </summary>
        public string Version() { IntPtr p = inposext_version(); return p == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(p); }
        public int Initialize(uint a, string s, string ad, ushort p, uint t) { return inposext_initialize(a, s, ad, p, t); }
        public void Close() { inposext_close(); }
        public int SetActive(string s) { return inposext_set_active_device(s); }
        /// <summary>
        /// e receives the device screen state and s the sale state.
        /// </summary>
        public int EcrSaleState(uint t, out int e, out int s) { return inposext_ecr_sale_state(t, out e, out s); }
        public int Login(uint t) { return inposext_login(t); }
        /// <summary>
        /// Inpos.Z turns the name into a 65-byte UTF-8 buffer: at most 64 bytes of text, cut on a
        /// character boundary, followed by at least one zero byte.
        /// </summary>
        public int SetCashierName(uint t, string n) { return inposext_set_cashier_name(t, Inpos.Z(n, 64)); }
        public int StartSale(uint t) { return inposext_start_sale(t); }
        public int AddSaleItem(uint t, ref InposItem i, ref InposTotals tt) { return inposext_add_sale_item(t, ref i, ref tt); }
        /// <summary>
        /// Sale state, totals and receipt are filled by one call; because totals and receipt are
        /// ref, not out, the caller must pass assigned structs.
        /// </summary>
        public int SaleState(uint t, out int s, ref InposTotals tt, ref InposReceipt r) { return inposext_sale_state(t, out s, ref tt, ref r); }
        public int AddPayment(int type, ulong amount) { return inposext_add_payment(type, amount); }
        public int EndSale(int type) { return inposext_end_sale(type); }
        public int ReceiptData(uint t, ref InposReceipt r, ref InposTotals tt) { return inposext_receipt_data(t, ref r, ref tt); }
        public int CancelSale(uint t) { return inposext_cancel_sale(t); }
        public int SectionData(uint t, ref InposItem i) { return inposext_section_data(t, ref i); }
        public int CheckPrinterPaper(uint t) { return inposext_check_printer_paper(t); }
        public int XReport() { return inposext_x_report(); }
        public int ZReport() { return inposext_z_report(); }
        public int CurrentZ(uint t, out uint n) { return inposext_current_z(t, out n); }
        public int CurrentSlipNo(uint t, out uint n) { return inposext_current_slip_no(t, out n); }
        public int ErrorDetail() { return inposext_error_detail(); }
    }
}
