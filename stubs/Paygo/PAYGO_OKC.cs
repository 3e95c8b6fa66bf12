/*
 * STAND-IN (stubs/Paygo): the PayGo register library PAYGO_OKC.dll. The maker's library (a
 * 32-bit mixed-mode DLL talking GMP-3 to the register) can't be had or loaded here, so this is a
 * plain stand-in with only the members the register tool (PCPOSECR_TOOL) calls and those the bridge (Belrevex.OkcBridge)
 * reaches by reflection: public structs with public string fields, int return codes. There is no
 * device and no port traffic: "opening" a link only checks that a port or an address is given,
 * and every command is answered by the in-memory register in BusinessLogicLayer.EcrRegister,
 * which keeps the receipt, cashier and report state. CommConfig.ini, the pairing key file
 * GMP3PRMS.ECR and the Log*.txt files are kept in the working directory, like the maker's library.
 * Return codes: 0 done, -6 link not open, -8 no TCP address or port, 101 COM port not found,
 * 104 no COM port given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PAYGO_OKC.BusinessLogicLayer;
using PAYGO_OKC.DataLayer;
using PAYGO_OKC.PaygoIniHandling;
using PAYGO_OKC.PaygoLogHandling;
using PCPOSOKC;

namespace PAYGO_OKC.PaygoIniHandling
{
    /// <summary>CommConfig.ini: [COMMUNICATE] COMMTYPE, SERIALPORT, SERVERADDR, SERVERPORT.</summary>
    public static class CommConfigIni
    {
        /// <summary>
        /// Each public paygo_..._ToDevice command passes through Begin, then works on the in-memory
        /// EcrRegister, and finishes in End. End turns the register's result and its open document
        /// into InternalErrNum and TranStatus and always returns 0, so a refusal from the register
        /// shows only in the response fields. OpenLink checks just the COM port name, or the
        /// address and port, then marks the link open and takes the pairing back from GMP3PRMS.ECR.
        /// Pairing writes a new key to that file, and many read commands answer NotEcho until it
        /// exists. Batch rows are split on '\r' and their Key:value fields on '\n'.
        /// </summary>
        public const string File = "CommConfig.ini";

        public static Dictionary<string, string> Read()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!System.IO.File.Exists(File)) return d;
            foreach (string line in System.IO.File.ReadAllLines(File))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        public static void Write(int type, string port, string ip, int serverPort)
        {
            System.IO.File.WriteAllText(File, "[COMMUNICATE]\r\nCOMMTYPE=" + type + "\r\nSERIALPORT=" + port +
                "\r\nSERVERADDR=" + ip + "\r\nSERVERPORT=" + serverPort + "\r\n");
        }
    }
}

namespace PAYGO_OKC.PaygoLogHandling
{
    /// <summary>Appends one line per command to Log&lt;yyyyMMdd&gt;.txt while logging is on.</summary>
    public class PaygoLog
    {
        public bool On;
        public string Dir = "";

        public void Write(string line)
        {
            if (!On) return;
            try
            {
                File.AppendAllText(Path.Combine(Dir, "Log" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine);
            }
            catch (IOException) { }
        }
    }
}

namespace PAYGO_OKC
{
    public class PAYGO_OKC
    {
        public enum DocumentStatus { Triggered_Paying = 1, Opened_With_Item = 2 }

        public class ResponseMemory { public Tags ResponsedTag; }
        public class TranParams { public ResponseMemory rspMem = new ResponseMemory(); }

        public struct CommonRspParams { public string InternalErrNum, TranStatus; }
        public struct GroupDF6F { public string ErrRespCode, VersionInfo, ExtDevIndex, keyInvalidationCnt, status, CryptgrmA, CryptgrmB, DHGenerator, DHPrime, HMACVerifyVal, OkcCert, OkcSign, VendorPrivateField, Kcv; }
        public struct GroupDF02 { public string TermSerial, TraceNo, TranDate, TranTime; }
        public struct GroupDF41 { public string EcrModel, EcrRandomNumReq, EcrRandomNumRsp, EncryptedMsg, EncryptedUnique, EcrSerial, EcrVendorName, ExtDevModel, ExtDevSerial, ExtDevVendorName; }
        public struct EchoRspParams { public string InternalErrNum, TranStatus; public GroupDF6F groupDF6F; public GroupDF02 groupDF02; public GroupDF41 groupDF41; }
        public struct PingRspParams { public string InternalErrNum, TranStatus, AppVersion, TranDate, TranTime, ZNum, ReceiptNum, EJNum, Amount, FiscalId, CashierId, EcrMode, EcrLocation; }
        public struct CarParkRspParams { public string InternalErrNum, TranStatus, ZNum, ReceiptNum, Amount; }
        public struct DoTranRspParams { public string InternalErrNum, TranStatus, ZNum, ReceiptNum, SubTotalAmonut, SoldItems; }
        public struct DoPaymentRspParams { public string InternalErrNum, TranStatus, ZNum, ReceiptNum, Amount, AcquirerId, RemainAmount, PaymentType, PaymentName; }
        public struct ReceiptInqRspParams { public string InternalErrNum, TranStatus, ReportSoftCopy; }
        public struct PrintReportRspParams { public string InternalErrNum, TranStatus, ReportSoftCopy; }
        public struct GetDailyTotalsRspParams { public string InternalErrNum, TranStatus, DailyTotals; }
        public struct GetExchangeRspParams { public string InternalErrNum, TranStatus, CurrTable; }
        public struct GetVatRatesRspParams { public string InternalErrNum, TranStatus, VatRates; }
        public struct GetDepListRspParams { public string InternalErrNum, TranStatus, DepartmentInfo; }
        public struct GetBankListRspParams { public string InternalErrNum, TranStatus, SentBankData; }
        public struct OpenDocumentRspParams { public string InternalErrNum, TranStatus, TranDate, TranTime, ZNum, ReceiptNum, ReceiptUniqueNumber; }
        public struct GetReceiptTotalRspParams { public string InternalErrNum, TranStatus, ReceiptNum, Amount, RemainAmount, ReportSoftCopy; }
        public struct PrintReceiptRspParams { public string InternalErrNum, TranStatus, TranDate, TranTime, ZNum, ReceiptNum, ReceiptUniqueNumber, Amount, AcquirerId, RemainAmount, PaymentType, PaymentName, SoldItems; }
        public struct CloseDocumentRspParams { public string InternalErrNum, TranStatus, RemainAmount; }
        public struct BatchTranRspParams { public string InternalErrNum, TranStatus, ZNum, ReceiptNum, SoldItems; }
        public struct GetMealAppListRspParams { public string InternalErrNum, TranStatus, MealAppList; }
        public struct DrawerRspParams { public string InternalErrNum, TranStatus, DrawerTotalAmount; }

        public struct FreeTextReqParams { public string FreeText_Format, FreeText_Duzen, FreeText_Msg; }
        public struct DoTransReqParams { public string Amount, ProcessType, DepartmentId, PLUID, NonTaxId, Quantity, UnitPrice, Barcode, Rate, ItemName, TranId, CollectionId; public FreeTextReqParams freeTextReqPrms; }
        public struct DoPaymentReqParams { public string PaymentType, Amount, CurrencyIndex, ExcRate, CurrencyFlag_value; }
        public struct SetPLUReqParams { public string Amount, PLUNo, Barcode, ItemName, GroupNo, StockControl, StockPiece, PrintPLUSlip; }
        public struct SetDepartmentListReqParams { public string Amount, DepartmentId, VatGroup, ItemName, DepLimitAmount; }
        public struct SetGroupReqParams { public string GroupNo, DepartmentId, GroupName; }
        public struct PrintReportReqParams { public string AcquirerId, ZNum, ReceiptNum, ReportType, StartDate, EndDate, StartTime, EndTime, StartZNo, EndZNo, StartRNo, EndRNo, StartPLUNo, EndPLUNo; }
        public struct OpenDocumentReqParams { public string Amount, TranDate, TranTime, DocumentType, Vkn, BillSerialNo, DispatchNote_value, OrderNo, IsLaterOn_value, OwnerName, MerchantNo, IsTakeComm_value, Plate, Title, Commision; }
        public struct DoBatchTranReqParams { public int BatchItemCnt; public string strBatchTranItems; }
        public struct PrintReceiptReqParams { public OpenDocumentReqParams openDocumentReqPrms; public DoBatchTranReqParams doBatchTranReqPrms; public DoPaymentReqParams doPaymentReqPrms; public FreeTextReqParams freeTextReqPrms; }
        public struct DrawerReqParams { public string Amount, DrawerStatus; public FreeTextReqParams freeTextReqPrms; }
        public struct NonTaxItemReqParams { public string Amount, NonTaxId, ItemName, Tckn_value; }
        public struct SetExchangeReqParams { public string CurrencyName, ExcRate, CurrencyIndex; }

        public bool g_bAsync;
        public int g_nDocumentStatus;
        public string ReturnStatus = "";
        public RichTextBox rtbDisplay;
        public TranParams TranPrms = new TranParams();

        private readonly EcrRegister reg = new EcrRegister();
        private readonly PaygoLog log = new PaygoLog();
        private bool link;
        private string devVendor = "", devModel = "", devVersion = "";
        private const string KeyFile = "GMP3PRMS.ECR";

        public PAYGO_OKC(bool async)
        {
            g_bAsync = async;
        }

        // ------------------------------------------------------------ plumbing

        /// <summary>Starts a device command: -6 (and a timed-out tag) when no link is open.</summary>
        private int Begin(Tags rsp)
        {
            if (link) { TranPrms.rspMem.ResponsedTag = rsp; return 0; }
            TranPrms.rspMem.ResponsedTag = (Tags)(int)TranStatus.TRAN_END;
            ReturnStatus = "-6 - LINK NOT OPEN";
            log.Write(rsp + " rc=-6");
            return -6;
        }

        /// <summary>Ends a device command with the register's result code and document state.</summary>
        private int End(int err, out string errNum, out string status)
        {
            errNum = err.ToString(CultureInfo.InvariantCulture);
            status = reg.Doc == null ? "1" : reg.Doc.Paid >= reg.Doc.Total && reg.Doc.Payments.Count > 0 ? "4" : "3";
            ReturnStatus = err == 0 ? "0 - OK" : err + " - " + reg.Reason;
            g_nDocumentStatus = reg.Doc == null ? 0
                : reg.Doc.Payments.Count > 0 && reg.Doc.Paid < reg.Doc.Total ? (int)DocumentStatus.Triggered_Paying
                : reg.Doc.Type == "07" && reg.Doc.Lines.Count > 0 ? (int)DocumentStatus.Opened_With_Item : 0;
            log.Write(TranPrms.rspMem.ResponsedTag + " err=" + ReturnStatus);
            if (g_bAsync && rtbDisplay != null) rtbDisplay.AppendText(TranPrms.rspMem.ResponsedTag + ": " + ReturnStatus + "\n");
            return 0;
        }

        private static string D(long v, int n) { return v < 0 ? v.ToString() : v.ToString(new string('0', n)); }
        private string ZNo { get { return D(reg.Doc != null ? reg.Doc.Z : reg.Z, 4); } }
        private string RNo { get { return D(reg.Doc != null ? reg.Doc.No : reg.ReceiptNo, 4); } }

        private static Dictionary<string, string> Fields(string item)
        {
            var f = new Dictionary<string, string>();
            foreach (string line in item.Split('\n'))
            {
                int i = line.IndexOf(':');
                if (i > 0) f[line.Substring(0, i).Trim()] = line.Substring(i + 1);
            }
            return f;
        }

        private static string Unhex(string hex)
        {
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>Free text of a batch row: format(2) layout(2) length(2 hex) then UTF-8 hex.</summary>
        private static string FreeText(string ft)
        {
            return ft != null && ft.Length > 6 ? Unhex(ft.Substring(6)) : "";
        }

        /// <summary>Runs the '\r'-separated batch items; the count must match.</summary>
        private int Batch(DoBatchTranReqParams req, bool freePrint)
        {
            var items = (req.strBatchTranItems ?? "").Split('\r').Where(x => x.Contains("ProType:")).ToList();
            if (items.Count != req.BatchItemCnt || items.Count == 0) { reg.Reason = "ITEM COUNT MISMATCH"; return EcrRegister.Fail; }
            if (freePrint)
            {
                if (reg.Doc != null) { reg.Reason = "DOCUMENT OPEN"; return EcrRegister.NotCloseDoc; }
                var slip = new StringBuilder();
                foreach (string it in items) slip.Append(FreeText(Fields(it).ContainsKey("FreeText") ? Fields(it)["FreeText"] : "")).Append('\n');
                log.Write("FREE PRINT\n" + slip);
                reg.Reason = "";
                return EcrRegister.Ok;
            }
            foreach (string it in items)
            {
                var f = Fields(it);
                string name;
                if (f.TryGetValue("ItemName", out name) && name.Length > 0) f["ItemName"] = Unhex(name);
                if (f.ContainsKey("FreeText") && f["FreeText"].Length > 0) f["FreeText"] = FreeText(f["FreeText"]);
                int rc = reg.Tran(f);
                if (rc != EcrRegister.Ok) return rc;
            }
            return EcrRegister.Ok;
        }

        private int Open(OpenDocumentReqParams req, out string date, out string time, out string uniq)
        {
            int rc = reg.Open(req.DocumentType);
            date = time = uniq = null;
            if (rc != EcrRegister.Ok) return rc;
            date = reg.Doc.Time.ToString("yyMMdd");
            time = reg.Doc.Time.ToString("HHmmss");
            uniq = reg.Serial + reg.Doc.Z.ToString("0000") + reg.Doc.No.ToString("0000");
            if (!string.IsNullOrEmpty(req.Plate)) reg.Doc.Notes.Add("PLATE " + req.Plate);
            if (!string.IsNullOrEmpty(req.Vkn)) reg.Doc.Notes.Add("VKN/TCKN " + req.Vkn);
            return rc;
        }

        private void Echo(ref EchoRspParams rsp)
        {
            rsp.InternalErrNum = "0";
            rsp.TranStatus = reg.Doc == null ? "1" : "3";
            rsp.groupDF6F.ErrRespCode = "00";
            rsp.groupDF6F.VersionInfo = "0001";
            rsp.groupDF6F.ExtDevIndex = "01";
            rsp.groupDF6F.keyInvalidationCnt = "0";
            rsp.groupDF6F.status = reg.Paired ? "01" : "00";
            rsp.groupDF02.TermSerial = reg.Serial;
            rsp.groupDF02.TraceNo = (++reg.Trace).ToString("000000");
            rsp.groupDF02.TranDate = DateTime.Now.ToString("yyMMdd");
            rsp.groupDF02.TranTime = DateTime.Now.ToString("HHmmss");
            rsp.groupDF41.EcrModel = "STAND-IN ECR";
            rsp.groupDF41.EcrSerial = reg.Serial;
            rsp.groupDF41.EcrVendorName = "STAND-IN";
            rsp.groupDF41.ExtDevVendorName = devVendor;
            rsp.groupDF41.ExtDevModel = devModel;
            rsp.groupDF41.ExtDevSerial = devVersion;
            if (reg.Paired && File.Exists(KeyFile))
                rsp.groupDF6F.Kcv = Utils.ByteArrayToHexString(File.ReadAllBytes(KeyFile).Skip(8).ToArray(), 3);
            ReturnStatus = "0 - OK";
            log.Write("ECHO paired=" + reg.Paired);
        }

        private int OpenLink(int type, string com, string ip, string port)
        {
            link = false;
            if (type == 1)
            {
                if (string.IsNullOrEmpty(com)) { ReturnStatus = "104 - NO COM PORT"; return 104; }
                if (!SerialPort.GetPortNames().Contains(com)) { ReturnStatus = "101 - COM PORT NOT FOUND"; return 101; }
            }
            else
            {
                int p;
                if (string.IsNullOrEmpty(ip) || !int.TryParse(port, out p)) { ReturnStatus = "-8 - NO ADDRESS"; return -8; }
            }
            link = true;
            // A key file left by an earlier pairing keeps the session, as the maker's library does.
            reg.Paired = File.Exists(KeyFile) && new FileInfo(KeyFile).Length > 8;
            log.Write("OPEN " + (type == 1 ? com : ip + ":" + port));
            return 0;
        }

        private int OpenEcho(int type, string com, string ip, string port, ref EchoRspParams rsp)
        {
            int rc = OpenLink(type, com, ip, port);
            TranPrms.rspMem.ResponsedTag = rc == 0 ? Tags.msgRSP_GMP3Echo : (Tags)(int)TranStatus.TRAN_END;
            if (rc != 0) { rsp.InternalErrNum = rc.ToString(); return rc; }
            Echo(ref rsp);
            return 0;
        }

        // ------------------------------------------------------------ configuration and link

        public int paygo_SetDeviceInfo(string vendor, string model, string version)
        {
            devVendor = vendor; devModel = model; devVersion = version;
            return 0;
        }

        public int paygo_SetLogStatus(bool on, string dir)
        {
            log.On = on; log.Dir = dir ?? "";
            return 0;
        }

        public int paygo_GetCommunicateConfig(ref int type, IntPtr portBuf, IntPtr ipBuf, ref int serverPort)
        {
            var c = CommConfigIni.Read();
            string s;
            int n;
            if (c.TryGetValue("COMMTYPE", out s) && int.TryParse(s, out n)) type = n;
            if (c.TryGetValue("SERVERPORT", out s) && int.TryParse(s, out n)) serverPort = n;
            Ansi(portBuf, c.TryGetValue("SERIALPORT", out s) ? s : "");
            Ansi(ipBuf, c.TryGetValue("SERVERADDR", out s) ? s : "");
            return 0;
        }

        /// <summary>Writes text as a NUL-terminated ANSI string into a 100-byte buffer.</summary>
        private static void Ansi(IntPtr buf, string s)
        {
            byte[] b = Encoding.Default.GetBytes(s);
            int n = Math.Min(b.Length, 99);
            Marshal.Copy(b, 0, buf, n);
            Marshal.WriteByte(buf, n, 0);
        }

        public int paygo_SetCommunicateConfig(int type, string port, string ip, int serverPort)
        {
            CommConfigIni.Write(type, port, ip, serverPort);
            return 0;
        }

        public int paygo_CloseComm()
        {
            link = false;
            log.Write("CLOSE");
            return 0;
        }

        public int paygo_OpenSerialPortAndGMP3Echo_ToDevice(string com, string ip, string port, ref EchoRspParams rsp)
        {
            return OpenEcho(1, com, ip, port, ref rsp);
        }

        public int paygo_OpenTcpIpAndGMP3Echo_ToDevice(string com, string ip, string port, ref EchoRspParams rsp)
        {
            return OpenEcho(2, com, ip, port, ref rsp);
        }

        public int paygo_OpenCommEx_ToDevice(int type, string com, string ip, string port, int timeout)
        {
            return OpenLink(type, com, ip, port);
        }

        public int paygo_GMP3Echo_ToDevice(ref EchoRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GMP3Echo);
            if (rc != 0) { rsp.InternalErrNum = rc.ToString(); return rc; }
            Echo(ref rsp);
            return 0;
        }

        /// <summary>Pairs with the register: a fresh session key is kept in GMP3PRMS.ECR.</summary>
        public int paygo_GMP3Pair_ToDevice(ref EchoRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GMP3Pair);
            if (rc != 0) { rsp.InternalErrNum = rc.ToString(); return rc; }
            byte[] key = new byte[72];
            new Random().NextBytes(key);
            for (int i = 0; i < key.Length; i++) key[i] = i < 8 ? (byte)0 : (byte)(key[i] | 1);
            File.WriteAllBytes(KeyFile, key);
            reg.Paired = true;
            Echo(ref rsp);
            return 0;
        }

        public int paygo_Ping_ToDevice(ref PingRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_Ping);
            if (rc != 0) return rc;
            rsp.AppVersion = "1.0.0";
            rsp.TranDate = DateTime.Now.ToString("yyMMdd");
            rsp.TranTime = DateTime.Now.ToString("HHmmss");
            rsp.ZNum = ZNo;
            rsp.ReceiptNum = RNo;
            rsp.EJNum = D(reg.Journal.Count, 4);
            rsp.Amount = D(reg.Doc != null ? reg.Doc.Total : 0, 12);
            rsp.FiscalId = reg.Serial;
            rsp.CashierId = reg.Cashier;
            rsp.EcrMode = reg.Mode;
            rsp.EcrLocation = "01";
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        // ------------------------------------------------------------ cashier and mode

        public int paygo_CashierLogin_ToDevice(string idx, string pwd, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_CashierLogin);
            if (rc != 0) return rc;
            return End(reg.Login(idx, pwd), out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_CashierLogout_ToDevice(ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_CashierLogout);
            if (rc != 0) return rc;
            return End(reg.Logout(), out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_ChangeEcrMode_ToDevice(string mode, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_ChangeEcrMode);
            if (rc != 0) return rc;
            return End(reg.ChangeMode(mode), out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_PowerOFF_ToDevice(ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_PowerOFF);
            if (rc != 0) return rc;
            int err = reg.Doc != null ? EcrRegister.NotCloseDoc : 0;
            reg.Reason = "DOCUMENT OPEN";
            End(err, out rsp.InternalErrNum, out rsp.TranStatus);
            if (err == 0) { link = false; reg.Cashier = null; reg.Mode = "03"; }
            return 0;
        }

        /// <summary>Restarts the register application: the cashier is logged out.</summary>
        public int paygo_RestartApp_ToDevice(ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_RestartApp);
            if (rc != 0) return rc;
            int err = reg.Doc != null ? EcrRegister.NotCloseDoc : 0;
            reg.Reason = "DOCUMENT OPEN";
            if (err == 0) { reg.Cashier = null; reg.Mode = "03"; }
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        // ------------------------------------------------------------ programming

        public int paygo_SetHeader_ToDevice(string lines, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_SetHeader);
            if (rc != 0) return rc;
            int err = reg.AdminReady();
            if (err == 0)
                foreach (string l in (lines ?? "").Split('\n').Where(x => x.Length > 1 && char.IsDigit(x[0]) && x[0] < '8'))
                    reg.Header[l[0] - '0'] = l.Substring(1).Trim().Length == 0 ? null : l.Substring(1);
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_SetDepList_ToDevice(SetDepartmentListReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_SetDepList);
            if (rc != 0) return rc;
            int err = reg.AdminReady();
            long d = EcrRegister.Num(req.DepartmentId), v = EcrRegister.Num(req.VatGroup);
            if (err == 0 && (d < 1 || d > 8 || v < 1 || v > 8)) { err = EcrRegister.Fail; reg.Reason = "BAD DEPARTMENT OR VAT GROUP"; }
            if (err == 0)
                reg.Deps[d - 1] = new Department
                {
                    Name = string.IsNullOrEmpty(req.ItemName) ? reg.Deps[d - 1].Name : req.ItemName,
                    Vat = (int)v,
                    Price = Math.Max(0, EcrRegister.Num(req.Amount)),
                    Limit = Math.Max(0, EcrRegister.Num(req.DepLimitAmount))
                };
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetDepList_ToDevice(ref GetDepListRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetDepList);
            if (rc != 0) return rc;
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
                sb.Append(i + 1).Append(". ").Append(reg.Deps[i].Name).Append(' ').Append(EcrRegister.Money(reg.Deps[i].Price))
                  .Append(" %").Append(reg.Vat[reg.Deps[i].Vat - 1]).Append('\n');
            rsp.DepartmentInfo = sb.ToString();
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_SetGroup_ToDevice(SetGroupReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_SetGroup);
            if (rc != 0) return rc;
            int err = reg.AdminReady();
            if (err == 0 && EcrRegister.Num(req.GroupNo) < 0) { err = EcrRegister.Fail; reg.Reason = "BAD GROUP NO"; }
            if (err == 0) reg.Groups[EcrRegister.Num(req.GroupNo).ToString()] = req.DepartmentId + " " + req.GroupName;
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_SetPLU_ToDevice(SetPLUReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_SetPLU);
            if (rc != 0) return rc;
            int err = reg.AdminReady();
            long no = EcrRegister.Num(req.PLUNo), price = EcrRegister.Num(req.Amount);
            if (err == 0 && (no < 1 || price <= 0 || string.IsNullOrEmpty(req.ItemName))) { err = EcrRegister.Fail; reg.Reason = "PLU NO, PRICE AND NAME NEEDED"; }
            if (err == 0)
                reg.Plus[(int)no] = new Plu
                {
                    Barcode = req.Barcode ?? "", Name = req.ItemName, Group = req.GroupNo ?? "", Price = price,
                    StockControl = string.IsNullOrEmpty(req.StockControl) ? "0" : req.StockControl.Substring(0, 1),
                    Stock = Math.Max(0, EcrRegister.Num(req.StockPiece))
                };
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetPLUList_ToDevice(string first, string last, ref GetDepListRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetPLUList);
            if (rc != 0) return rc;
            rsp.DepartmentInfo = PluList(first, last, false);
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        private string PluList(string first, string last, bool sales)
        {
            long a = EcrRegister.Num(first), b = EcrRegister.Num(last);
            if (a < 0) a = 0;
            if (b < 0) b = int.MaxValue;
            var sb = new StringBuilder();
            foreach (var p in reg.Plus.Where(x => x.Key >= a && x.Key <= b && (!sales || x.Value.Sold > 0)))
                sb.Append(p.Key.ToString("0000")).Append(' ').Append(p.Value.Name).Append(' ')
                  .Append(sales ? (p.Value.Sold / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " X " : "")
                  .Append(EcrRegister.Money(p.Value.Price))
                  .Append(sales ? "" : " " + p.Value.Barcode + " G" + p.Value.Group + (p.Value.StockControl == "1" ? " STOCK " + p.Value.Stock : "")).Append('\n');
            return sb.Length > 0 ? sb.ToString() : "NO RECORD FOUND\n";
        }

        public int paygo_SetExchange_ToDevice(SetExchangeReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_SetExchange);
            if (rc != 0) return rc;
            int err = reg.AdminReady();
            long i = EcrRegister.Num(req.CurrencyIndex);
            if (err == 0 && (i < 1 || i > 8 || EcrRegister.Num(req.ExcRate) <= 0 || string.IsNullOrEmpty(req.CurrencyName))) { err = EcrRegister.Fail; reg.Reason = "INDEX, NAME AND RATE NEEDED"; }
            if (err == 0) { reg.Currencies[i - 1, 0] = req.CurrencyName; reg.Currencies[i - 1, 1] = req.ExcRate; }
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetExchange_ToDevice(ref GetExchangeRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetExchange);
            if (rc != 0) return rc;
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
                if (reg.Currencies[i, 0] != null) sb.Append((i + 1).ToString("00")).Append(' ').Append(reg.Currencies[i, 0]).Append(' ').Append(reg.Currencies[i, 1]).Append('\n');
            rsp.CurrTable = sb.ToString();
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetVatRates_ToDevice(ref GetVatRatesRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetVatRates);
            if (rc != 0) return rc;
            rsp.VatRates = string.Concat(reg.Vat.Select(v => v.ToString("0000")));
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetBankList_ToDevice(ref GetBankListRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetBankList);
            if (rc != 0) return rc;
            rsp.SentBankData = string.Join("\n", reg.Banks);
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetMealAppList_ToDevice(ref GetMealAppListRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetMealAppList);
            if (rc != 0) return rc;
            rsp.MealAppList = "MEAL APPS\n" + string.Join("\n", reg.MealApps);
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        // ------------------------------------------------------------ documents

        public int paygo_OpenDocument_ToDevice(OpenDocumentReqParams req, ref OpenDocumentRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_OpenDocument);
            if (rc != 0) return rc;
            int err = Open(req, out rsp.TranDate, out rsp.TranTime, out rsp.ReceiptUniqueNumber);
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_DoTran_ToDevice(DoTransReqParams req, ref DoTranRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_DoTran);
            if (rc != 0) return rc;
            var f = new Dictionary<string, string>
            {
                ["ProType"] = req.ProcessType, ["DepId"] = req.DepartmentId, ["PLUId"] = req.PLUID, ["NONTAXId"] = req.NonTaxId,
                ["Quantity"] = req.Quantity, ["UnitPrice"] = req.UnitPrice, ["Barcode"] = req.Barcode, ["Rate"] = req.Rate,
                ["ItemName"] = req.ItemName, ["Amount"] = req.Amount, ["FreeText"] = req.freeTextReqPrms.FreeText_Msg
            };
            Document doc = reg.Doc;
            int err = reg.Tran(f);
            if (err == 0 && reg.Doc != null && (req.ProcessType ?? "").StartsWith("A") && !(req.ProcessType ?? "").StartsWith("A1")
                && !string.IsNullOrEmpty(req.freeTextReqPrms.FreeText_Msg))
                reg.Doc.Notes.Add(req.freeTextReqPrms.FreeText_Msg);
            doc = reg.Doc ?? doc;
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            if (doc != null) { rsp.SubTotalAmonut = D(doc.Total, 12); rsp.SoldItems = doc.Sold.ToString(); }
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_DoBatchTran_ToDevice(DoBatchTranReqParams req, ref BatchTranRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_BatchTran);
            if (rc != 0) return rc;
            int err = Batch(req, false);
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            if (reg.Doc != null) rsp.SoldItems = reg.Doc.Sold.ToString();
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_FreePrintDoBatchTran_ToDevice(DoBatchTranReqParams req, ref BatchTranRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_BatchTran);
            if (rc != 0) return rc;
            int err = reg.Paired ? Batch(req, true) : EcrRegister.NotEcho;
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_NonTaxItem_ToDevice(NonTaxItemReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_NonTaxItem);
            if (rc != 0) return rc;
            int err = reg.Tran(new Dictionary<string, string> { ["ProType"] = "AB", ["Amount"] = req.Amount, ["NONTAXId"] = req.NonTaxId, ["ItemName"] = req.ItemName });
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_GetReceiptTotal_ToDevice(ref GetReceiptTotalRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetReceiptTot);
            if (rc != 0) return rc;
            int err = reg.SaleReady();
            if (err == 0 && reg.Doc == null) { err = EcrRegister.Fail; reg.Reason = "NO OPEN DOCUMENT"; }
            if (err == 0)
            {
                rsp.ReceiptNum = RNo;
                rsp.Amount = D(reg.Doc.Total, 12);
                rsp.RemainAmount = (reg.Doc.Total - reg.Doc.Paid).ToString();
                rsp.ReportSoftCopy = reg.Text(reg.Doc);
            }
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_DoPayment_ToDevice(DoPaymentReqParams req, ref DoPaymentRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_DoPayment);
            if (rc != 0) return rc;
            int err = reg.Pay(req.PaymentType, req.Amount);
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            if (err == 0) Paid(reg.Doc, out rsp.Amount, out rsp.AcquirerId, out rsp.RemainAmount, out rsp.PaymentType, out rsp.PaymentName);
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        private static void Paid(Document d, out string amount, out string acq, out string remain, out string type, out string name)
        {
            Payment p = d.Payments.Last();
            amount = D(p.Amount, 12); acq = p.Acquirer; remain = (d.Total - d.Paid).ToString();
            type = p.Type; name = p.Name;
        }

        public int paygo_CloseDocument_ToDevice(FreeTextReqParams req, ref CloseDocumentRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_CloseDocument);
            if (rc != 0) return rc;
            Document d = reg.Doc;
            int err = reg.Close(req.FreeText_Msg);
            if (d != null) rsp.RemainAmount = Math.Max(0, d.Total - d.Paid).ToString();
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        /// <summary>Opening, batch, one payment and closing in one command; stops at the first refusal.</summary>
        public int paygo_PrintReceipt_ToDevice(PrintReceiptReqParams req, ref PrintReceiptRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_MultiCmd_Tran);
            if (rc != 0) return rc;
            int err = Open(req.openDocumentReqPrms, out rsp.TranDate, out rsp.TranTime, out rsp.ReceiptUniqueNumber);
            Document d = reg.Doc;
            rsp.ZNum = ZNo; rsp.ReceiptNum = RNo;
            if (err == 0) err = Batch(req.doBatchTranReqPrms, false);
            if (err == 0) err = reg.Pay(req.doPaymentReqPrms.PaymentType, req.doPaymentReqPrms.Amount);
            if (err == 0) Paid(d, out rsp.Amount, out rsp.AcquirerId, out rsp.RemainAmount, out rsp.PaymentType, out rsp.PaymentName);
            if (err == 0) err = reg.Close(req.freeTextReqPrms.FreeText_Msg);
            if (d != null) rsp.SoldItems = d.Sold.ToString();
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        /// <summary>A car park receipt in one command: opened, one item, paid and closed.</summary>
        public int paygo_CarPark_ToDevice(string amount, string payType, string plate, ref CarParkRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_CarPark);
            if (rc != 0) return rc;
            int err = EcrRegister.Num(amount) > 0 ? reg.Open("07") : EcrRegister.Fail;
            if (EcrRegister.Num(amount) <= 0) reg.Reason = "NO AMOUNT";
            Document d = reg.Doc;
            if (err == 0)
            {
                d.Notes.Add("PLATE " + plate);
                d.Lines.Add(new SaleLine { Type = "A2", Name = "CAR PARK", Dep = "01", Qty = 1000, Amount = EcrRegister.Num(amount) });
                err = reg.Pay(payType, amount);
                if (err == 0) err = reg.Close("");
                else { d.Voided = true; reg.Journal.Add(d); reg.Doc = null; }
                rsp.ZNum = D(d.Z, 4); rsp.ReceiptNum = D(d.No, 4); rsp.Amount = D(d.Total, 12);
            }
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_FreePrint_ToDevice(FreeTextReqParams req, ref CommonRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_FreePrint);
            if (rc != 0) return rc;
            int err = !reg.Paired ? EcrRegister.NotEcho : reg.Doc != null ? EcrRegister.NotCloseDoc : 0;
            reg.Reason = reg.Paired ? "DOCUMENT OPEN" : "NOT PAIRED";
            if (err == 0) log.Write("FREE PRINT " + req.FreeText_Msg);
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_Drawer_ToDevice(DrawerReqParams req, ref DrawerRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_Drawer);
            if (rc != 0) return rc;
            int err = reg.SaleReady();
            long a = EcrRegister.Num(req.Amount);
            if (err == 0 && reg.Doc != null) { err = EcrRegister.NotCloseDoc; reg.Reason = "DOCUMENT OPEN"; }
            if (err == 0 && (a <= 0 || (req.DrawerStatus != "01" && req.DrawerStatus != "02"))) { err = EcrRegister.Fail; reg.Reason = "NO AMOUNT"; }
            if (err == 0 && req.DrawerStatus == "02" && a > reg.Drawer) { err = EcrRegister.Fail; reg.Reason = "NOT ENOUGH CASH IN DRAWER"; }
            if (err == 0) reg.Drawer += req.DrawerStatus == "01" ? a : -a;
            rsp.DrawerTotalAmount = D(reg.Drawer, 12);
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        // ------------------------------------------------------------ information and reports

        public int paygo_GetDailyTotals_ToDevice(ref GetDailyTotalsRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_GetDailyTotals);
            if (rc != 0) return rc;
            rsp.DailyTotals = reg.Totals("DAILY TOTALS");
            return End(reg.Paired ? 0 : EcrRegister.NotEcho, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        public int paygo_ReceiptInq_ToDevice(string z, string r, ref ReceiptInqRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_ReceiptInq);
            if (rc != 0) return rc;
            Document d = reg.Journal.FirstOrDefault(x => x.Z == EcrRegister.Num(z) && x.No == EcrRegister.Num(r));
            int err = !reg.Paired ? EcrRegister.NotEcho : d == null ? EcrRegister.Fail : 0;
            reg.Reason = reg.Paired ? "RECEIPT NOT FOUND" : "NOT PAIRED";
            if (d != null) rsp.ReportSoftCopy = reg.Text(d);
            return End(err, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        private static DateTime When(string date, string time)
        {
            DateTime t;
            if (string.IsNullOrEmpty(date)) date = "000101";
            if (string.IsNullOrEmpty(time)) time = "000000";
            return DateTime.TryParseExact(date + time, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }

        private string Copies(IEnumerable<Document> docs, bool full)
        {
            var sb = new StringBuilder();
            foreach (Document d in docs)
                sb.Append(full ? reg.Text(d) : d.Time.ToString("dd.MM.yyyy HH:mm:ss") + " Z" + d.Z.ToString("0000") + " R" + d.No.ToString("0000") + " " + EcrRegister.Money(d.Total) + (d.Voided ? " VOID" : "") + "\n").Append(full ? "\n" : "");
            return sb.Length > 0 ? sb.ToString() : "NO RECORD FOUND\n";
        }

        private string ZList(IEnumerable<ZRecord> zs, bool summary)
        {
            var list = zs.ToList();
            if (list.Count == 0) return "NO RECORD FOUND\n";
            if (!summary) return string.Join("\n", list.Select(z => z.Text));
            return "FM Z SUMMARY\nZ " + list.First().Z.ToString("0000") + " - " + list.Last().Z.ToString("0000") + "\nRECEIPTS " +
                list.Sum(z => z.Receipts) + "\nTOTAL  " + EcrRegister.Money(list.Sum(z => z.Total)) + "\n";
        }

        /// <summary>
        /// ReportType is the report code in hex. X and EJ reports run in either mode; Z and fiscal
        /// memory reports need admin mode. No report runs while a document is open.
        /// </summary>
        public int paygo_PrintReport_ToDevice(PrintReportReqParams req, ref PrintReportRspParams rsp)
        {
            int rc = Begin(Tags.msgRSP_PrintReport);
            if (rc != 0) return rc;
            string t = (req.ReportType ?? "").ToLowerInvariant();
            int err = !reg.Paired ? EcrRegister.NotEcho : reg.Doc != null ? EcrRegister.NotCloseDoc : 0;
            reg.Reason = reg.Paired ? "DOCUMENT OPEN" : "NOT PAIRED";
            if (err == 0 && (t.StartsWith("2") || t.StartsWith("4")) && reg.Mode != "03") { err = EcrRegister.InSaleMode; reg.Reason = "NOT IN ADMIN MODE"; }
            if (err != 0) return End(err, out rsp.InternalErrNum, out rsp.TranStatus);

            long sz = EcrRegister.Num(req.StartZNo), ez = EcrRegister.Num(req.EndZNo), sr = EcrRegister.Num(req.StartRNo), er = EcrRegister.Num(req.EndRNo);
            DateTime from = When(req.StartDate, req.StartTime), to = When(req.EndDate, string.IsNullOrEmpty(req.EndTime) ? "235959" : req.EndTime);
            string text = null;
            switch (t)
            {
                case "100000": text = reg.Totals("X REPORT"); break;
                case "200000": reg.ZReport(out text); break;
                case "100010": text = "X PLU SALES\n" + PluList(req.StartPLUNo, req.EndPLUNo, true); break;
                case "100020": text = "X PLU PROGRAM\n" + PluList(req.StartPLUNo, req.EndPLUNo, false); break;
                case "200010":
                    text = "Z PLU SALES\n" + PluList(req.StartPLUNo, req.EndPLUNo, true);
                    foreach (var p in reg.Plus.Where(x => x.Key >= Math.Max(0, EcrRegister.Num(req.StartPLUNo)) && x.Key <= EcrRegister.Num(req.EndPLUNo))) p.Value.Sold = 0;
                    break;
                case "310000": text = "EJ DETAIL\n" + Copies(reg.Today, true); break;
                case "320000": text = "EJ Z DETAIL\n" + ZList(reg.ZRecords, false); break;
                case "330001": text = Copies(reg.Journal.Where(d => d.Time >= from && d.Time <= to), false); break;
                case "330002": text = Copies(reg.Journal.Where(d => InZr(d, sz, sr, ez, er)), false); break;
                case "341001": text = Copies(reg.Journal.Where(d => d.Time >= from).Take(1), true); break;
                case "341002": text = Copies(reg.Journal.Where(d => d.Z == sz && d.No == sr), true); break;
                case "341003": text = Copies(reg.Journal.Where(d => d.Time.Date == from.Date && d.Time >= from && d.No == sr).Take(1), true); break;
                case "342001": text = Copies(reg.Journal.Where(d => d.Time >= from && d.Time <= to), true); break;
                case "342002": text = Copies(reg.Journal.Where(d => InZr(d, sz, sr, ez, er)), true); break;
                case "342004": text = Copies(reg.Journal.Where(d => d.Z >= sz && d.Z <= ez && d.Time.TimeOfDay >= from.TimeOfDay && d.Time.TimeOfDay <= to.TimeOfDay), true); break;
                case "350000": text = ZList(reg.ZRecords.Where(z => z.Z == EcrRegister.Num(req.ZNum)), false); break;
                case "360000":
                    text = Copies(reg.Journal.Where(d => d.Z == EcrRegister.Num(req.ZNum) && d.No == EcrRegister.Num(req.ReceiptNum)
                        && d.Payments.Any(p => p.Acquirer.Length > 0 && (string.IsNullOrEmpty(req.AcquirerId) || p.Acquirer == req.AcquirerId))), true);
                    break;
                case "400101": text = ZList(reg.ZRecords.Where(z => z.Time.Date >= from.Date && z.Time.Date <= to.Date), false); break;
                case "400102": text = ZList(reg.ZRecords.Where(z => z.Z >= sz && z.Z <= ez), false); break;
                case "400201": text = ZList(reg.ZRecords.Where(z => z.Time.Date >= from.Date && z.Time.Date <= to.Date), true); break;
                case "400202": text = ZList(reg.ZRecords.Where(z => z.Z >= sz && z.Z <= ez), true); break;
                case "400301": text = ZList(reg.ZRecords.Where(z => z.Z == sz), true); break;
                case "500000": text = "AUDIT\nZ RECORDS " + reg.ZRecords.Count + "\nDOCUMENTS " + reg.Journal.Count + "\n" + ZList(reg.ZRecords, true); break;
            }
            if (text == null) { reg.Reason = "UNKNOWN REPORT TYPE"; return End(EcrRegister.Fail, out rsp.InternalErrNum, out rsp.TranStatus); }
            rsp.ReportSoftCopy = text;
            reg.Reason = "";
            return End(0, out rsp.InternalErrNum, out rsp.TranStatus);
        }

        private static bool InZr(Document d, long sz, long sr, long ez, long er)
        {
            long k = d.Z * 100000L + d.No;
            return k >= sz * 100000L + sr && k <= ez * 100000L + er;
        }
    }
}
