/*
 * STAND-IN (stubs/Paygo): the PCPOSOKC part of the PayGo register library, built into
 * native/paygo/PAYGO_OKC.dll. The maker's library is not available here; these are plain types with
 * only the members the register tool (PCPOSECR_TOOL) uses: message tags, link and event enums, the serial
 * device notifier, the batch row and the hex / error-text helpers.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PCPOSOKC
{
    /// <summary>
    /// Message tags of the register protocol: every request tag is even and its response tag
    /// the odd value after it. All tags lie below TranStatus.TRAN_END.
    /// </summary>
    public enum Tags
    {
        msgREQ_GMP3Echo, msgRSP_GMP3Echo, msgREQ_GMP3Pair, msgRSP_GMP3Pair,
        msgREQ_MultiCmd_Tran, msgRSP_MultiCmd_Tran, msgREQ_Ping, msgRSP_Ping,
        msgREQ_SetHeader, msgRSP_SetHeader, msgREQ_OpenDocument, msgRSP_OpenDocument,
        msgREQ_CloseDocument, msgRSP_CloseDocument, msgREQ_DoTran, msgRSP_DoTran,
        msgREQ_GetReceiptTot, msgRSP_GetReceiptTot, msgREQ_DoPayment, msgRSP_DoPayment,
        msgREQ_InfoInquiry, msgRSP_InfoInquiry, msgREQ_SavePayment, msgRSP_SavePayment,
        msgREQ_FreePrint, msgRSP_FreePrint, msgREQ_PrintReport, msgRSP_PrintReport,
        msgREQ_CashierLogin, msgRSP_CashierLogin, msgREQ_CashierLogout, msgRSP_CashierLogout,
        msgREQ_ChangeEcrMode, msgRSP_ChangeEcrMode, msgREQ_GetBankList, msgRSP_GetBankList,
        msgREQ_CarPark, msgRSP_CarPark, msgREQ_ReceiptInq, msgRSP_ReceiptInq,
        msgREQ_GetDailyTotals, msgRSP_GetDailyTotals, msgREQ_GetExchange, msgRSP_GetExchange,
        msgREQ_SetExchange, msgRSP_SetExchange, msgREQ_GetVatRates, msgRSP_GetVatRates,
        msgREQ_PowerOFF, msgRSP_PowerOFF, msgREQ_RestartApp, msgRSP_RestartApp,
        msgREQ_SetPLU, msgRSP_SetPLU, msgREQ_GetPLUList, msgRSP_GetPLUList,
        msgREQ_SetDepList, msgRSP_SetDepList, msgREQ_GetDepList, msgRSP_GetDepList,
        msgREQ_SetGroup, msgRSP_SetGroup, msgREQ_BatchTran, msgRSP_BatchTran,
        msgREQ_GetMealAppList, msgRSP_GetMealAppList, msgREQ_Drawer, msgRSP_Drawer,
        msgREQ_NonTaxItem, msgRSP_NonTaxItem, msgREQ_EcrConfig, msgRSP_EcrConfig,
        msgREQ_GetUniqueId, msgRSP_GetUniqueId, msgREQ_AccountEnd, msgRSP_AccountEnd,
        msgREQ_AccountInfo, msgRSP_AccountInfo, msgREQ_CardInfo, msgRSP_CardInfo,
        msgREQ_GetDrawerStat, msgRSP_GetDrawerStat, msgREQ_OpenDrawer, msgRSP_OpenDrawer,
        msgREQ_SetPaperStatus, msgRSP_SetPaperStatus
    }

    /// <summary>
    /// A ResponsedTag at or past TRAN_END means no reply came back for the last command.
    /// </summary>
    public enum TranStatus { TRAN_END = 0x100 }

    public enum COMMTYPE { RS232 = 1, TCPIP = 2 }

    public enum EventType { ADD, REMOVE }

    public class DeviceNotifyEvent : EventArgs
    {
        public EventType eventType;
    }

    public delegate void DeviceNotifyHandler(object sender, DeviceNotifyEvent e);

    /// <summary>
    /// Reports the serial port named in m_PortName appearing (ADD) or going (REMOVE). The form
    /// feeds it every window message; the first one starts a one-second poll of the port list
    /// on the UI thread, and a WM_DEVICECHANGE message checks at once.
    /// </summary>
    public class SerialNotify : IDisposable
    {
        public static string m_PortName;
        public event DeviceNotifyHandler OnNotify;

        private const int WM_DEVICECHANGE = 0x0219;
        private Timer poll;
        private bool present;

        public void DeviceChange(Control owner, Message m)
        {
            if (poll == null)
            {
                present = Present();
                poll = new Timer { Interval = 1000 };
                poll.Tick += (s, e) => Check(owner);
                poll.Start();
            }
            if (m.Msg == WM_DEVICECHANGE) Check(owner);
        }

        private static bool Present()
        {
            return !string.IsNullOrEmpty(m_PortName) && SerialPort.GetPortNames().Contains(m_PortName);
        }

        private void Check(Control owner)
        {
            bool now = Present();
            if (now == present) return;
            present = now;
            OnNotify?.Invoke(owner, new DeviceNotifyEvent { eventType = now ? EventType.ADD : EventType.REMOVE });
        }

        public void Dispose()
        {
            if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; }
        }
    }

    /// <summary>
    /// USB arrival notices are a Windows service; here SerialNotify polls instead, so there is
    /// nothing to register.
    /// </summary>
    public static class OnDeviceChange
    {
        public static void RegisterUsbDeviceNotification(IntPtr hwnd) { }
    }

    /// <summary>One row of a batch transaction, as the tool builds it before serialising.</summary>
    public class BatchTranItem
    {
        public string Quantity, UnitPrice, Barcode, Rate, ItemName, Amount, TranId, FreeText;
        public string ProcessType, DepartId, CollId, PLUId, NONTAXId;
    }

    /// <summary>Bound to the tool's members binding source; it carries no data.</summary>
    public class Members { }

    public static class Utils
    {
        /// <summary>The first len bytes as upper-case hex, two digits each.</summary>
        public static string ByteArrayToHexString(byte[] data, int len)
        {
            var sb = new StringBuilder(len * 2);
            for (int i = 0; i < len && i < data.Length; i++) sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>Text for a register result code (InternalErrNum / ErrRespCode).</summary>
        public static string GetErrExplain(int code)
        {
            switch (code)
            {
                case 0: return "Success";
                case 1: return "The operation could not be done on the device";
                case 2: return "No paper in the printer";
                case 3: return "Device is in sale mode; switch to admin mode";
                case 4: return "Device is not in sale mode; log in a cashier";
                case 5: return "No session with the device; pair first";
                case 6: return "Unpaid amount remains on the document";
                case 7: return "Item already voided";
                case 9: return "An open document exists on the device";
                case 11: return "Invalid payment type";
                case 12: return "Z report must be taken";
                case 203: return "Wrong cashier password";
                default: return "Device error code " + code;
            }
        }
    }
}
