/*
 * First part of the designer code: creates every control and component of the form, suspends
 * layout, lays out the display box, the main tab control and the pages the later parts do not
 * lay out (communication, echo, pairing, ping, cashier login and logout, and the rest of the
 * document-opening page), then runs the later parts in order: Part2 (Form1.DocumentLayout.cs), Part3
 * (Form1.ReportLayout.cs), Part4 (Form1.Designer.cs) and Part5 (Form1.ControlSetup.cs), which ends the layout.
 */
namespace PCPOSECR_TOOL
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Creates every control before any layout, so each later Part call can lay out controls
        /// created here, and holds layout on the pages, group boxes and the form while positions
        /// are set. Buttons here hook click handlers for serial port refresh, opening and closing,
        /// TCP connect and disconnect, echo, pairing, ping, and cashier login and logout.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.rtbDisplay = new System.Windows.Forms.RichTextBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.CommunicationtabPage1 = new System.Windows.Forms.TabPage();
            this.GMP3EchotabPage2 = new System.Windows.Forms.TabPage();
            this.PingtabPage3 = new System.Windows.Forms.TabPage();
            this.CashierLogintabPage4 = new System.Windows.Forms.TabPage();
            this.PrintReporttabPage5 = new System.Windows.Forms.TabPage();
            this.SetHeadertabPage6 = new System.Windows.Forms.TabPage();
            this.OpenDocumenttabPage7 = new System.Windows.Forms.TabPage();
            this.CarParktabPage8 = new System.Windows.Forms.TabPage();
            this.DoTransactiontabPage9 = new System.Windows.Forms.TabPage();
            this.DoPaymenttabPage10 = new System.Windows.Forms.TabPage();
            this.DailyTotalstabPage11 = new System.Windows.Forms.TabPage();
            this.FreePrinttabPage12 = new System.Windows.Forms.TabPage();
            this.GetExchangetabPage13 = new System.Windows.Forms.TabPage();
            this.GetVATRatestabPage14 = new System.Windows.Forms.TabPage();
            this.ReceiptInquirytabPage15 = new System.Windows.Forms.TabPage();
            this.PowerOffRestarttabPage16 = new System.Windows.Forms.TabPage();
            this.SetPlutabPage17 = new System.Windows.Forms.TabPage();
            this.GetPlutabPage18 = new System.Windows.Forms.TabPage();
            this.SetDepartmenttabPage19 = new System.Windows.Forms.TabPage();
            this.GetDepartmenttabPage20 = new System.Windows.Forms.TabPage();
            this.SetGrouptabPage21 = new System.Windows.Forms.TabPage();
            this.Clear_Button = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.btnConnect = new System.Windows.Forms.Button();
            this.label118 = new System.Windows.Forms.Label();
            this.rdoSerialPort = new System.Windows.Forms.RadioButton();
            this.cmbRefreshPorts = new System.Windows.Forms.Button();
            this.label117 = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnOpen = new System.Windows.Forms.Button();
            this.Label1 = new System.Windows.Forms.Label();
            this.cboPort = new System.Windows.Forms.ComboBox();
            this.txtServerPort = new System.Windows.Forms.TextBox();
            this.rdoIp = new System.Windows.Forms.RadioButton();
            this.btnEcho = new System.Windows.Forms.Button();
            this.GMP3PairingtabPage1 = new System.Windows.Forms.TabPage();
            this.btnPair = new System.Windows.Forms.Button();
            this.buttonPing = new System.Windows.Forms.Button();
            this.cmbCashierLogin_CashierIdx = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonCashierLogin = new System.Windows.Forms.Button();
            this.txtCashierPwd = new System.Windows.Forms.TextBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.tsX = new System.Windows.Forms.ToolStripMenuItem();
            this.tsXDaily = new System.Windows.Forms.ToolStripMenuItem();
            this.tsXPLUSale = new System.Windows.Forms.ToolStripMenuItem();
            this.tsZ = new System.Windows.Forms.ToolStripMenuItem();
            this.tsZDaily = new System.Windows.Forms.ToolStripMenuItem();
            this.tsZPLU = new System.Windows.Forms.ToolStripMenuItem();
            this.tsZReportCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJReport = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJDetail = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJZDetail = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRDetail = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJDetail_DT = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJDetail_ZR = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Single = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Single_DT = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Single_DTR = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Single_ZR = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Periodic = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Periodic_DT = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Periodic_ZR = new System.Windows.Forms.ToolStripMenuItem();
            this.tsEJRCopy_Periodic_ZT = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZDetail = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZDetail_DD = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZDetail_ZZ = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZSummary = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZSummary_DD = new System.Windows.Forms.ToolStripMenuItem();
            this.tsFMReport_ZSummary_ZZ = new System.Windows.Forms.ToolStripMenuItem();
            this.grbReceiptSearch = new System.Windows.Forms.GroupBox();
            this.TabReports = new System.Windows.Forms.TabControl();
            this.tpPeriodicDT = new System.Windows.Forms.TabPage();
            this.label152 = new System.Windows.Forms.Label();
            this.cmbPeriodicDT_ReceiptType = new System.Windows.Forms.ComboBox();
            this.label32 = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.dtpPeriodicDT_RCpyFinishT = new System.Windows.Forms.DateTimePicker();
            this.dtpPeriodicDT_RCpyStartT = new System.Windows.Forms.DateTimePicker();
            this.label22 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.btnPeriodicDT = new System.Windows.Forms.Button();
            this.dtpPeriodicDT_RCpyFinishD = new System.Windows.Forms.DateTimePicker();
            this.label6 = new System.Windows.Forms.Label();
            this.dtpPeriodicDT_RCpyStartD = new System.Windows.Forms.DateTimePicker();
            this.label5 = new System.Windows.Forms.Label();
            this.tpPeriodicZR = new System.Windows.Forms.TabPage();
            this.label153 = new System.Windows.Forms.Label();
            this.cmbPeriodicZR_ReceiptType = new System.Windows.Forms.ComboBox();
            this.label34 = new System.Windows.Forms.Label();
            this.label33 = new System.Windows.Forms.Label();
            this.btnPeriodicZR = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.txtPeriodicZR_RCpyStartZ = new System.Windows.Forms.TextBox();
            this.txtPeriodicZR_RCpyFinishR = new System.Windows.Forms.TextBox();
            this.txtPeriodicZR_RCpyStartR = new System.Windows.Forms.TextBox();
            this.txtPeriodicZR_RCpyFinishZ = new System.Windows.Forms.TextBox();
            this.tpSingleDTR = new System.Windows.Forms.TabPage();
            this.dtpSingleDTR_RCpyStartT = new System.Windows.Forms.DateTimePicker();
            this.label23 = new System.Windows.Forms.Label();
            this.btnSingleDTR = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.dtpSingleDTR_RCpyStartD = new System.Windows.Forms.DateTimePicker();
            this.txtSingleDTR_RCpyStartR = new System.Windows.Forms.TextBox();
            this.tpSingleZR = new System.Windows.Forms.TabPage();
            this.btnSingleZR = new System.Windows.Forms.Button();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.txtSingleZR_RCpyStartR = new System.Windows.Forms.TextBox();
            this.txtSingleZR_RCpyStartZ = new System.Windows.Forms.TextBox();
            this.tpSingleDT = new System.Windows.Forms.TabPage();
            this.dtpSingleDT_RCpyStartT = new System.Windows.Forms.DateTimePicker();
            this.label24 = new System.Windows.Forms.Label();
            this.btnSingleDT = new System.Windows.Forms.Button();
            this.label15 = new System.Windows.Forms.Label();
            this.dtpSingleDT_RCpyStartD = new System.Windows.Forms.DateTimePicker();
            this.tpPeriodicZT = new System.Windows.Forms.TabPage();
            this.label155 = new System.Windows.Forms.Label();
            this.cmbPeriodicZT_ReceiptType = new System.Windows.Forms.ComboBox();
            this.label36 = new System.Windows.Forms.Label();
            this.label35 = new System.Windows.Forms.Label();
            this.dtpPeriodicZT_RCpyFinishT = new System.Windows.Forms.DateTimePicker();
            this.txtPeriodicZT_RCpyFinishZ = new System.Windows.Forms.TextBox();
            this.txtPeriodicZT_RCpyStartZ = new System.Windows.Forms.TextBox();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.btnPeriodicZT = new System.Windows.Forms.Button();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.dtpPeriodicZT_RCpyStartT = new System.Windows.Forms.DateTimePicker();
            this.tpRDetailDT = new System.Windows.Forms.TabPage();
            this.label38 = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.dtpReceiptDetailDT_FinishT = new System.Windows.Forms.DateTimePicker();
            this.dtpReceiptDetailDT_StartT = new System.Windows.Forms.DateTimePicker();
            this.label28 = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.btnRDetailDT = new System.Windows.Forms.Button();
            this.dtpReceiptDetailDT_FinishD = new System.Windows.Forms.DateTimePicker();
            this.dtpReceiptDetailDT_StartD = new System.Windows.Forms.DateTimePicker();
            this.tpRDetailZR = new System.Windows.Forms.TabPage();
            this.label30 = new System.Windows.Forms.Label();
            this.label29 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label39 = new System.Windows.Forms.Label();
            this.txtReceiptDetailZR_FinishR = new System.Windows.Forms.TextBox();
            this.txtReceiptDetailZR_FinishZ = new System.Windows.Forms.TextBox();
            this.txtReceiptDetailZR_StartR = new System.Windows.Forms.TextBox();
            this.txtReceiptDetailZR_StartZ = new System.Windows.Forms.TextBox();
            this.label40 = new System.Windows.Forms.Label();
            this.label41 = new System.Windows.Forms.Label();
            this.btnRDetailZR = new System.Windows.Forms.Button();
            this.tpXPLUSale = new System.Windows.Forms.TabPage();
            this.btnXPLUSale = new System.Windows.Forms.Button();
            this.label42 = new System.Windows.Forms.Label();
            this.label43 = new System.Windows.Forms.Label();
            this.txtXPLUSaleP2 = new System.Windows.Forms.TextBox();
            this.txtXPLUSaleP1 = new System.Windows.Forms.TextBox();
            this.tpXPLUPgm = new System.Windows.Forms.TabPage();
            this.btnXPLUPgm = new System.Windows.Forms.Button();
            this.label44 = new System.Windows.Forms.Label();
            this.label45 = new System.Windows.Forms.Label();
            this.txtXPLUPgmP2 = new System.Windows.Forms.TextBox();
            this.txtXPLUPgmP1 = new System.Windows.Forms.TextBox();
            this.tpZPLUSale = new System.Windows.Forms.TabPage();
            this.btnZPLUSale = new System.Windows.Forms.Button();
            this.label46 = new System.Windows.Forms.Label();
            this.label47 = new System.Windows.Forms.Label();
            this.txtZPLUSaleP2 = new System.Windows.Forms.TextBox();
            this.txtZPLUSaleP1 = new System.Windows.Forms.TextBox();
            this.tpFMReport_ZDetail_DD = new System.Windows.Forms.TabPage();
            this.label49 = new System.Windows.Forms.Label();
            this.label51 = new System.Windows.Forms.Label();
            this.btnFMReport_ZDetail_DD = new System.Windows.Forms.Button();
            this.dtpFMReport_ZDetail_D2 = new System.Windows.Forms.DateTimePicker();
            this.label52 = new System.Windows.Forms.Label();
            this.dtpFMReport_ZDetail_D1 = new System.Windows.Forms.DateTimePicker();
            this.label53 = new System.Windows.Forms.Label();
            this.tpFMReport_ZDetail_ZZ = new System.Windows.Forms.TabPage();
            this.txtFMReport_ZDetail_Z2 = new System.Windows.Forms.TextBox();
            this.btnFMReport_ZDetail_ZZ = new System.Windows.Forms.Button();
            this.label48 = new System.Windows.Forms.Label();
            this.label50 = new System.Windows.Forms.Label();
            this.txtFMReport_ZDetail_Z1 = new System.Windows.Forms.TextBox();
            this.tpFMReport_ZSummry_DD = new System.Windows.Forms.TabPage();
            this.label54 = new System.Windows.Forms.Label();
            this.label55 = new System.Windows.Forms.Label();
            this.btnFMReport_ZSummry_DD = new System.Windows.Forms.Button();
            this.dtpFMReport_ZSummry_D2 = new System.Windows.Forms.DateTimePicker();
            this.label56 = new System.Windows.Forms.Label();
            this.dtpFMReport_ZSummry_D1 = new System.Windows.Forms.DateTimePicker();
            this.label57 = new System.Windows.Forms.Label();
            this.tpFMReport_ZSummry_ZZ = new System.Windows.Forms.TabPage();
            this.txtFMReport_ZSummry_Z2 = new System.Windows.Forms.TextBox();
            this.btnFMReport_ZSummry_ZZ = new System.Windows.Forms.Button();
            this.label58 = new System.Windows.Forms.Label();
            this.label59 = new System.Windows.Forms.Label();
            this.txtFMReport_ZSummry_Z1 = new System.Windows.Forms.TextBox();
            this.tpFMReport_Sale = new System.Windows.Forms.TabPage();
            this.btnFMReport_Sale = new System.Windows.Forms.Button();
            this.label61 = new System.Windows.Forms.Label();
            this.txtFMReport_Sale = new System.Windows.Forms.TextBox();
            this.tpBankSlipCopy = new System.Windows.Forms.TabPage();
            this.txtSlipCopy_AcquirerID = new System.Windows.Forms.TextBox();
            this.label174 = new System.Windows.Forms.Label();
            this.cmbPrintReportSlipType = new System.Windows.Forms.ComboBox();
            this.label171 = new System.Windows.Forms.Label();
            this.txtSlipCopy_EkuNo = new System.Windows.Forms.TextBox();
            this.lblSlipCopyEkuNo = new System.Windows.Forms.Label();
            this.txtSlipCopy_FisNo = new System.Windows.Forms.TextBox();
            this.lblSlipCopyRNo = new System.Windows.Forms.Label();
            this.txtSlipCopy_ZNo = new System.Windows.Forms.TextBox();
            this.lblSlipCopyZNo = new System.Windows.Forms.Label();
            this.btnBankSlipCopy = new System.Windows.Forms.Button();
            this.tpReportCopy = new System.Windows.Forms.TabPage();
            this.lblZReportCopyZNo = new System.Windows.Forms.Label();
            this.txtZReportCopy_ZNo = new System.Windows.Forms.TextBox();
            this.btnZReport_Copy = new System.Windows.Forms.Button();
            this.cbLine7 = new System.Windows.Forms.CheckBox();
            this.cbLine6 = new System.Windows.Forms.CheckBox();
            this.cbLine5 = new System.Windows.Forms.CheckBox();
            this.cbLine4 = new System.Windows.Forms.CheckBox();
            this.cbLine3 = new System.Windows.Forms.CheckBox();
            this.cbLine2 = new System.Windows.Forms.CheckBox();
            this.cbLine1 = new System.Windows.Forms.CheckBox();
            this.cbLine0 = new System.Windows.Forms.CheckBox();
            this.label68 = new System.Windows.Forms.Label();
            this.txtHeaderLine7 = new System.Windows.Forms.TextBox();
            this.label67 = new System.Windows.Forms.Label();
            this.txtHeaderLine6 = new System.Windows.Forms.TextBox();
            this.label66 = new System.Windows.Forms.Label();
            this.txtHeaderLine5 = new System.Windows.Forms.TextBox();
            this.label65 = new System.Windows.Forms.Label();
            this.txtHeaderLine4 = new System.Windows.Forms.TextBox();
            this.label64 = new System.Windows.Forms.Label();
            this.txtHeaderLine3 = new System.Windows.Forms.TextBox();
            this.label63 = new System.Windows.Forms.Label();
            this.txtHeaderLine2 = new System.Windows.Forms.TextBox();
            this.label62 = new System.Windows.Forms.Label();
            this.txtHeaderLine1 = new System.Windows.Forms.TextBox();
            this.label60 = new System.Windows.Forms.Label();
            this.txtHeaderLine0 = new System.Windows.Forms.TextBox();
            this.btnSetHeader = new System.Windows.Forms.Button();
            this.label115 = new System.Windows.Forms.Label();
            this.txtRcptBeginCommision = new System.Windows.Forms.TextBox();
            this.label77 = new System.Windows.Forms.Label();
            this.dtpReceiptBeginTime = new System.Windows.Forms.DateTimePicker();
            this.label76 = new System.Windows.Forms.Label();
            this.dtpReceiptBeginDate = new System.Windows.Forms.DateTimePicker();
            this.label112 = new System.Windows.Forms.Label();
            this.txtRcptBegin_Amount = new System.Windows.Forms.TextBox();
            this.txtRcptBegin_Title = new System.Windows.Forms.TextBox();
            this.label111 = new System.Windows.Forms.Label();
            this.txtRcptBegin_Plate = new System.Windows.Forms.TextBox();
            this.label110 = new System.Windows.Forms.Label();
            this.cmbRcptBegin_DocType = new System.Windows.Forms.ComboBox();
            this.label72 = new System.Windows.Forms.Label();
            this.txtBillSerialNo = new System.Windows.Forms.TextBox();
            this.label71 = new System.Windows.Forms.Label();
            this.txtVkn = new System.Windows.Forms.TextBox();
            this.label69 = new System.Windows.Forms.Label();
            this.btnOpenDocument = new System.Windows.Forms.Button();
            this.cmbCarPark_PaymentType = new System.Windows.Forms.ComboBox();
            this.txtCarPark_Amount = new System.Windows.Forms.TextBox();
            this.label105 = new System.Windows.Forms.Label();
            this.label106 = new System.Windows.Forms.Label();
            this.label75 = new System.Windows.Forms.Label();
            this.txtCarPark_PlateNO = new System.Windows.Forms.TextBox();
            this.btnCarPark = new System.Windows.Forms.Button();
            this.grpDoTrnFreeText = new System.Windows.Forms.GroupBox();
            this.txtDoTrnRcptEndMsg = new System.Windows.Forms.TextBox();
            this.label145 = new System.Windows.Forms.Label();
            this.label133 = new System.Windows.Forms.Label();
            this.cmbCollection = new System.Windows.Forms.ComboBox();
            this.cmbDoTranDepId = new System.Windows.Forms.ComboBox();
            this.cmbDoTranTranType = new System.Windows.Forms.ComboBox();
            this.label86 = new System.Windows.Forms.Label();
            this.txtDoTranBarcode = new System.Windows.Forms.TextBox();
            this.label85 = new System.Windows.Forms.Label();
            this.txtDoTranQuantity = new System.Windows.Forms.TextBox();
            this.label83 = new System.Windows.Forms.Label();
            this.label84 = new System.Windows.Forms.Label();
            this.btnDoTransaction = new System.Windows.Forms.Button();
            this.label90 = new System.Windows.Forms.Label();
            this.txtDoTranAmount = new System.Windows.Forms.TextBox();
            this.label116 = new System.Windows.Forms.Label();
            this.txtDoPymntExcRate = new System.Windows.Forms.TextBox();
            this.label99 = new System.Windows.Forms.Label();
            this.btnDoPayment = new System.Windows.Forms.Button();
            this.txtDoPaymentAmount = new System.Windows.Forms.TextBox();
            this.label93 = new System.Windows.Forms.Label();
            this.cmbDoPaymentPaymentType = new System.Windows.Forms.ComboBox();
            this.btnDailyTotals = new System.Windows.Forms.Button();
            this.label78 = new System.Windows.Forms.Label();
            this.txtFreePrintMsg = new System.Windows.Forms.TextBox();
            this.btnFreePrint = new System.Windows.Forms.Button();
            this.btnGetExchange = new System.Windows.Forms.Button();
            this.btnGetVatRates = new System.Windows.Forms.Button();
            this.label81 = new System.Windows.Forms.Label();
            this.label82 = new System.Windows.Forms.Label();
            this.txtReceiptInqZ = new System.Windows.Forms.TextBox();
            this.txtReceiptInqR = new System.Windows.Forms.TextBox();
            this.btnReceiptInq = new System.Windows.Forms.Button();
            this.btnPowerOFF = new System.Windows.Forms.Button();
            this.btnRestartEcrApp = new System.Windows.Forms.Button();
            this.chckBoxPrintPLUSlip = new System.Windows.Forms.CheckBox();
            this.label141 = new System.Windows.Forms.Label();
            this.txtSetPLUStockPiece = new System.Windows.Forms.TextBox();
            this.cmbStockControl = new System.Windows.Forms.ComboBox();
            this.label140 = new System.Windows.Forms.Label();
            this.label139 = new System.Windows.Forms.Label();
            this.txtSetPLUGroupNo = new System.Windows.Forms.TextBox();
            this.label138 = new System.Windows.Forms.Label();
            this.txtPluNo = new System.Windows.Forms.TextBox();
            this.label135 = new System.Windows.Forms.Label();
            this.txtSetPLUAmount = new System.Windows.Forms.TextBox();
            this.label137 = new System.Windows.Forms.Label();
            this.txtSetPluItemName = new System.Windows.Forms.TextBox();
            this.label119 = new System.Windows.Forms.Label();
            this.txtSetPLUBarcode = new System.Windows.Forms.TextBox();
            this.btnSetPLU = new System.Windows.Forms.Button();
            this.btnGetDepList = new System.Windows.Forms.Button();
            this.txtSetDepUnitAmt = new System.Windows.Forms.TextBox();
            this.label148 = new System.Windows.Forms.Label();
            this.txtSetDepLimitAmt = new System.Windows.Forms.TextBox();
            this.label147 = new System.Windows.Forms.Label();
            this.txtSetDepName = new System.Windows.Forms.TextBox();
            this.label146 = new System.Windows.Forms.Label();
            this.label154 = new System.Windows.Forms.Label();
            this.cmbSetDepId = new System.Windows.Forms.ComboBox();
            this.label157 = new System.Windows.Forms.Label();
            this.btnSetDepartment = new System.Windows.Forms.Button();
            this.cmbSetDepTaxId = new System.Windows.Forms.ComboBox();
            this.label150 = new System.Windows.Forms.Label();
            this.label151 = new System.Windows.Forms.Label();
            this.btnGetPLUList = new System.Windows.Forms.Button();
            this.txtGetPLUListPLU2 = new System.Windows.Forms.TextBox();
            this.txtGetPLUListPLU1 = new System.Windows.Forms.TextBox();
            this.txtSetGroupName = new System.Windows.Forms.TextBox();
            this.label169 = new System.Windows.Forms.Label();
            this.label168 = new System.Windows.Forms.Label();
            this.cmbSetGroupDepId = new System.Windows.Forms.ComboBox();
            this.label167 = new System.Windows.Forms.Label();
            this.txtSetGroupNo = new System.Windows.Forms.TextBox();
            this.btnSetGroup = new System.Windows.Forms.Button();
            this.membersBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.IpTxtBox = new System.Windows.Forms.TextBox();
            this.label74 = new System.Windows.Forms.Label();
            this.label73 = new System.Windows.Forms.Label();
            this.txtMerchantNo = new System.Windows.Forms.TextBox();
            this.txtOwnerName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtOrderNo = new System.Windows.Forms.TextBox();
            this.cmbDispatchNote = new System.Windows.Forms.ComboBox();
            this.cmbIsTakeComm = new System.Windows.Forms.ComboBox();
            this.label87 = new System.Windows.Forms.Label();
            this.cmbIsLaterOn = new System.Windows.Forms.ComboBox();
            this.label80 = new System.Windows.Forms.Label();
            this.label79 = new System.Windows.Forms.Label();
            this.label88 = new System.Windows.Forms.Label();
            this.ChangeECRModetabPage22 = new System.Windows.Forms.TabPage();
            this.cmbEcrMode = new System.Windows.Forms.ComboBox();
            this.label89 = new System.Windows.Forms.Label();
            this.buttonChangeECRMode = new System.Windows.Forms.Button();
            this.CashierLogouttabPage23 = new System.Windows.Forms.TabPage();
            this.buttonCashierLogout = new System.Windows.Forms.Button();
            this.GetDocumentTotaltabPage24 = new System.Windows.Forms.TabPage();
            this.buttonGetDocumentTotal = new System.Windows.Forms.Button();
            this.GetBankListtabPage25 = new System.Windows.Forms.TabPage();
            this.buttonGetBankList = new System.Windows.Forms.Button();
            this.CloseDocumenttabPage26 = new System.Windows.Forms.TabPage();
            this.label91 = new System.Windows.Forms.Label();
            this.txtCloseDocumentData = new System.Windows.Forms.TextBox();
            this.buttonCloseDocument = new System.Windows.Forms.Button();
            this.label92 = new System.Windows.Forms.Label();
            this.txtDoTranRate = new System.Windows.Forms.TextBox();
            this.label94 = new System.Windows.Forms.Label();
            this.txtDoTranTranId = new System.Windows.Forms.TextBox();
            this.label156 = new System.Windows.Forms.Label();
            this.txtUnitPrice = new System.Windows.Forms.TextBox();
            this.label95 = new System.Windows.Forms.Label();
            this.txtDoTranNonTaxId = new System.Windows.Forms.TextBox();
            this.label96 = new System.Windows.Forms.Label();
            this.txtDoTranItemName = new System.Windows.Forms.TextBox();
            this.txtDoTranPLUId = new System.Windows.Forms.TextBox();
            this.btnClearBatch = new System.Windows.Forms.Button();
            this.btnDoBatchTran = new System.Windows.Forms.Button();
            this.btnAddBatch = new System.Windows.Forms.Button();
            this.lstBatch = new System.Windows.Forms.ListView();
            this.ClmNo = new System.Windows.Forms.ColumnHeader();
            this.clmProcType = new System.Windows.Forms.ColumnHeader();
            this.clmDepId = new System.Windows.Forms.ColumnHeader();
            this.clmCollId = new System.Windows.Forms.ColumnHeader();
            this.clmQtty = new System.Windows.Forms.ColumnHeader();
            this.clmUnitPrice = new System.Windows.Forms.ColumnHeader();
            this.clmBarcode = new System.Windows.Forms.ColumnHeader();
            this.clmRate = new System.Windows.Forms.ColumnHeader();
            this.clmItemName = new System.Windows.Forms.ColumnHeader();
            this.clmAmount = new System.Windows.Forms.ColumnHeader();
            this.clmTranID = new System.Windows.Forms.ColumnHeader();
            this.clmFreetext = new System.Windows.Forms.ColumnHeader();
            this.clmPLUID = new System.Windows.Forms.ColumnHeader();
            this.clmNONTAXID = new System.Windows.Forms.ColumnHeader();
            this.GetMealApptabPage27 = new System.Windows.Forms.TabPage();
            this.buttonGetMealAppList = new System.Windows.Forms.Button();
            this.DrawerPage26 = new System.Windows.Forms.TabPage();
            this.btnDrawerTake = new System.Windows.Forms.Button();
            this.btnDrawerSave = new System.Windows.Forms.Button();
            this.txtDrawerAmount = new System.Windows.Forms.TextBox();
            this.label70 = new System.Windows.Forms.Label();
            this.btnFreePrintClearBatch = new System.Windows.Forms.Button();
            this.btnFreePrintDoBatchTran = new System.Windows.Forms.Button();
            this.btnFreePrintAddBatch = new System.Windows.Forms.Button();
            this.lstFreeTextBatch = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label144 = new System.Windows.Forms.Label();
            this.cmbDoTrn_Duzen = new System.Windows.Forms.ComboBox();
            this.cmbDoTrn_Format = new System.Windows.Forms.ComboBox();
            this.label143 = new System.Windows.Forms.Label();
            this.cmbCloseDocument_Duzen = new System.Windows.Forms.ComboBox();
            this.cmbCloseDocument_Format = new System.Windows.Forms.ComboBox();
            this.label100 = new System.Windows.Forms.Label();
            this.label101 = new System.Windows.Forms.Label();
            this.cmbFreePrint_Duzen = new System.Windows.Forms.ComboBox();
            this.cmbFreePrint_Format = new System.Windows.Forms.ComboBox();
            this.label97 = new System.Windows.Forms.Label();
            this.label98 = new System.Windows.Forms.Label();
            this.NonTaxItemPage28 = new System.Windows.Forms.TabPage();
            this.buttonNonTaxItem = new System.Windows.Forms.Button();
            this.label107 = new System.Windows.Forms.Label();
            this.TxtNonTaxItemName = new System.Windows.Forms.TextBox();
            this.label104 = new System.Windows.Forms.Label();
            this.TxtNonTaxId = new System.Windows.Forms.TextBox();
            this.cmbNonTaxItemTckn = new System.Windows.Forms.ComboBox();
            this.label102 = new System.Windows.Forms.Label();
            this.label103 = new System.Windows.Forms.Label();
            this.txtNonTaxItem_Amount = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label114 = new System.Windows.Forms.Label();
            this.txtDrawerData = new System.Windows.Forms.TextBox();
            this.cmbDrawer_Duzen = new System.Windows.Forms.ComboBox();
            this.label120 = new System.Windows.Forms.Label();
            this.cmbDrawer_Format = new System.Windows.Forms.ComboBox();
            this.label121 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label108 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label109 = new System.Windows.Forms.Label();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label113 = new System.Windows.Forms.Label();
            this.cmbDoPaymentCurrencyIndex = new System.Windows.Forms.ComboBox();
            this.label123 = new System.Windows.Forms.Label();
            this.cmbDoPaymentCurrencyFlag = new System.Windows.Forms.ComboBox();
            this.label122 = new System.Windows.Forms.Label();
            this.SetExchangetabPage29 = new System.Windows.Forms.TabPage();
            this.cmbSetExchangeCurrencyIndex = new System.Windows.Forms.ComboBox();
            this.label126 = new System.Windows.Forms.Label();
            this.label125 = new System.Windows.Forms.Label();
            this.txtSetExchangeExcRate = new System.Windows.Forms.TextBox();
            this.btnSetExchange = new System.Windows.Forms.Button();
            this.label124 = new System.Windows.Forms.Label();
            this.txtSetExchangeCurrencyName = new System.Windows.Forms.TextBox();
            this.tsAuditReport = new System.Windows.Forms.ToolStripMenuItem();
            this.tsAuditMyReport = new System.Windows.Forms.ToolStripMenuItem();
            this.buttonPrintReceipt = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.CommunicationtabPage1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.GMP3EchotabPage2.SuspendLayout();
            this.GMP3PairingtabPage1.SuspendLayout();
            this.PingtabPage3.SuspendLayout();
            this.CashierLogintabPage4.SuspendLayout();
            this.CashierLogouttabPage23.SuspendLayout();
            this.OpenDocumenttabPage7.SuspendLayout();
            this.CarParktabPage8.SuspendLayout();
            this.DoTransactiontabPage9.SuspendLayout();
            this.grpDoTrnFreeText.SuspendLayout();
            this.GetMealApptabPage27.SuspendLayout();
            this.DoPaymenttabPage10.SuspendLayout();
            this.GetDocumentTotaltabPage24.SuspendLayout();
            this.CloseDocumenttabPage26.SuspendLayout();
            this.PrintReporttabPage5.SuspendLayout();
            this.grbReceiptSearch.SuspendLayout();
            this.TabReports.SuspendLayout();
            this.tpPeriodicDT.SuspendLayout();
            this.tpPeriodicZR.SuspendLayout();
            this.tpSingleDTR.SuspendLayout();
            this.tpSingleZR.SuspendLayout();
            this.tpSingleDT.SuspendLayout();
            this.tpPeriodicZT.SuspendLayout();
            this.tpRDetailDT.SuspendLayout();
            this.tpRDetailZR.SuspendLayout();
            this.tpXPLUSale.SuspendLayout();
            this.tpXPLUPgm.SuspendLayout();
            this.tpZPLUSale.SuspendLayout();
            this.tpFMReport_ZDetail_DD.SuspendLayout();
            this.tpFMReport_ZDetail_ZZ.SuspendLayout();
            this.tpFMReport_ZSummry_DD.SuspendLayout();
            this.tpFMReport_ZSummry_ZZ.SuspendLayout();
            this.tpFMReport_Sale.SuspendLayout();
            this.tpBankSlipCopy.SuspendLayout();
            this.tpReportCopy.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SetHeadertabPage6.SuspendLayout();
            this.DailyTotalstabPage11.SuspendLayout();
            this.FreePrinttabPage12.SuspendLayout();
            this.GetExchangetabPage13.SuspendLayout();
            this.GetVATRatestabPage14.SuspendLayout();
            this.ReceiptInquirytabPage15.SuspendLayout();
            this.PowerOffRestarttabPage16.SuspendLayout();
            this.SetPlutabPage17.SuspendLayout();
            this.GetPlutabPage18.SuspendLayout();
            this.SetDepartmenttabPage19.SuspendLayout();
            this.GetDepartmenttabPage20.SuspendLayout();
            this.SetGrouptabPage21.SuspendLayout();
            this.ChangeECRModetabPage22.SuspendLayout();
            this.GetBankListtabPage25.SuspendLayout();
            this.DrawerPage26.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.NonTaxItemPage28.SuspendLayout();
            this.SetExchangetabPage29.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.membersBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // rtbDisplay
            // 
            this.rtbDisplay.Location = new System.Drawing.Point(555, 33);
            this.rtbDisplay.Name = "rtbDisplay";
            this.rtbDisplay.ReadOnly = true;
            this.rtbDisplay.Size = new System.Drawing.Size(437, 657);
            this.rtbDisplay.TabIndex = 1;
            this.rtbDisplay.Text = "";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.CommunicationtabPage1);
            this.tabControl1.Controls.Add(this.GMP3EchotabPage2);
            this.tabControl1.Controls.Add(this.GMP3PairingtabPage1);
            this.tabControl1.Controls.Add(this.PingtabPage3);
            this.tabControl1.Controls.Add(this.CashierLogintabPage4);
            this.tabControl1.Controls.Add(this.CashierLogouttabPage23);
            this.tabControl1.Controls.Add(this.OpenDocumenttabPage7);
            this.tabControl1.Controls.Add(this.CarParktabPage8);
            this.tabControl1.Controls.Add(this.DoTransactiontabPage9);
            this.tabControl1.Controls.Add(this.GetMealApptabPage27);
            this.tabControl1.Controls.Add(this.DoPaymenttabPage10);
            this.tabControl1.Controls.Add(this.GetDocumentTotaltabPage24);
            this.tabControl1.Controls.Add(this.CloseDocumenttabPage26);
            this.tabControl1.Controls.Add(this.PrintReporttabPage5);
            this.tabControl1.Controls.Add(this.SetHeadertabPage6);
            this.tabControl1.Controls.Add(this.DailyTotalstabPage11);
            this.tabControl1.Controls.Add(this.FreePrinttabPage12);
            this.tabControl1.Controls.Add(this.GetExchangetabPage13);
            this.tabControl1.Controls.Add(this.GetVATRatestabPage14);
            this.tabControl1.Controls.Add(this.ReceiptInquirytabPage15);
            this.tabControl1.Controls.Add(this.PowerOffRestarttabPage16);
            this.tabControl1.Controls.Add(this.SetPlutabPage17);
            this.tabControl1.Controls.Add(this.GetPlutabPage18);
            this.tabControl1.Controls.Add(this.SetDepartmenttabPage19);
            this.tabControl1.Controls.Add(this.GetDepartmenttabPage20);
            this.tabControl1.Controls.Add(this.SetGrouptabPage21);
            this.tabControl1.Controls.Add(this.ChangeECRModetabPage22);
            this.tabControl1.Controls.Add(this.GetBankListtabPage25);
            this.tabControl1.Controls.Add(this.DrawerPage26);
            this.tabControl1.Controls.Add(this.NonTaxItemPage28);
            this.tabControl1.Controls.Add(this.SetExchangetabPage29);
            this.tabControl1.Location = new System.Drawing.Point(4, 4);
            this.tabControl1.Multiline = true;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(545, 673);
            this.tabControl1.TabIndex = 0;
            // 
            // CommunicationtabPage1
            // 
            this.CommunicationtabPage1.Controls.Add(this.groupBox2);
            this.CommunicationtabPage1.Location = new System.Drawing.Point(4, 112);
            this.CommunicationtabPage1.Name = "CommunicationtabPage1";
            this.CommunicationtabPage1.Size = new System.Drawing.Size(537, 557);
            this.CommunicationtabPage1.TabIndex = 0;
            this.CommunicationtabPage1.Text = "Communication";
            this.CommunicationtabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.rdoSerialPort);
            this.groupBox2.Controls.Add(this.Label1);
            this.groupBox2.Controls.Add(this.cboPort);
            this.groupBox2.Controls.Add(this.cmbRefreshPorts);
            this.groupBox2.Controls.Add(this.btnOpen);
            this.groupBox2.Controls.Add(this.btnClose);
            this.groupBox2.Controls.Add(this.rdoIp);
            this.groupBox2.Controls.Add(this.label117);
            this.groupBox2.Controls.Add(this.IpTxtBox);
            this.groupBox2.Controls.Add(this.label118);
            this.groupBox2.Controls.Add(this.txtServerPort);
            this.groupBox2.Controls.Add(this.btnConnect);
            this.groupBox2.Controls.Add(this.btnDisconnect);
            this.groupBox2.Location = new System.Drawing.Point(20, 20);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(495, 330);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "CONNECTION";
            // 
            // rdoSerialPort
            // 
            this.rdoSerialPort.AutoSize = true;
            this.rdoSerialPort.Location = new System.Drawing.Point(20, 30);
            this.rdoSerialPort.Name = "rdoSerialPort";
            this.rdoSerialPort.TabIndex = 0;
            this.rdoSerialPort.TabStop = true;
            this.rdoSerialPort.Text = "SERIAL PORT";
            this.rdoSerialPort.UseVisualStyleBackColor = true;
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.Label1.Location = new System.Drawing.Point(40, 66);
            this.Label1.Name = "Label1";
            this.Label1.TabIndex = 1;
            this.Label1.Text = "COM PORT";
            // 
            // cboPort
            // 
            this.cboPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboPort.FormattingEnabled = true;
            this.cboPort.Location = new System.Drawing.Point(160, 62);
            this.cboPort.Name = "cboPort";
            this.cboPort.Size = new System.Drawing.Size(160, 20);
            this.cboPort.TabIndex = 2;
            this.cboPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            // 
            // cmbRefreshPorts
            // 
            this.cmbRefreshPorts.Location = new System.Drawing.Point(330, 60);
            this.cmbRefreshPorts.Name = "cmbRefreshPorts";
            this.cmbRefreshPorts.Size = new System.Drawing.Size(120, 25);
            this.cmbRefreshPorts.TabIndex = 3;
            this.cmbRefreshPorts.Text = "Refresh";
            this.cmbRefreshPorts.UseVisualStyleBackColor = true;
            this.cmbRefreshPorts.Click += new System.EventHandler(this.CmbRefreshPorts_Click);
            // 
            // btnOpen
            // 
            this.btnOpen.Location = new System.Drawing.Point(160, 95);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(120, 40);
            this.btnOpen.TabIndex = 4;
            this.btnOpen.Text = "Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.BtnOpen_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(290, 95);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(120, 40);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // rdoIp
            // 
            this.rdoIp.AutoSize = true;
            this.rdoIp.Location = new System.Drawing.Point(20, 160);
            this.rdoIp.Name = "rdoIp";
            this.rdoIp.TabIndex = 6;
            this.rdoIp.TabStop = true;
            this.rdoIp.Text = "TCP/IP";
            this.rdoIp.UseVisualStyleBackColor = true;
            // 
            // label117
            // 
            this.label117.AutoSize = true;
            this.label117.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label117.Location = new System.Drawing.Point(40, 196);
            this.label117.Name = "label117";
            this.label117.TabIndex = 7;
            this.label117.Text = "IP ADDRESS";
            // 
            // IpTxtBox
            // 
            this.IpTxtBox.Location = new System.Drawing.Point(160, 192);
            this.IpTxtBox.MaxLength = 15;
            this.IpTxtBox.Name = "IpTxtBox";
            this.IpTxtBox.Size = new System.Drawing.Size(160, 21);
            this.IpTxtBox.TabIndex = 8;
            // 
            // label118
            // 
            this.label118.AutoSize = true;
            this.label118.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label118.Location = new System.Drawing.Point(40, 223);
            this.label118.Name = "label118";
            this.label118.TabIndex = 9;
            this.label118.Text = "PORT";
            // 
            // txtServerPort
            // 
            this.txtServerPort.Location = new System.Drawing.Point(160, 219);
            this.txtServerPort.MaxLength = 5;
            this.txtServerPort.Name = "txtServerPort";
            this.txtServerPort.Size = new System.Drawing.Size(160, 21);
            this.txtServerPort.TabIndex = 10;
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(160, 255);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(120, 40);
            this.btnConnect.TabIndex = 11;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.BtnConnect_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Location = new System.Drawing.Point(290, 255);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(120, 40);
            this.btnDisconnect.TabIndex = 12;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Click += new System.EventHandler(this.BtnDisconnect_Click);
            // 
            // GMP3EchotabPage2
            // 
            this.GMP3EchotabPage2.Controls.Add(this.btnEcho);
            this.GMP3EchotabPage2.Location = new System.Drawing.Point(4, 112);
            this.GMP3EchotabPage2.Name = "GMP3EchotabPage2";
            this.GMP3EchotabPage2.Size = new System.Drawing.Size(537, 557);
            this.GMP3EchotabPage2.TabIndex = 1;
            this.GMP3EchotabPage2.Text = "GMP3 Echo";
            this.GMP3EchotabPage2.UseVisualStyleBackColor = true;
            // 
            // btnEcho
            // 
            this.btnEcho.Location = new System.Drawing.Point(150, 181);
            this.btnEcho.Name = "btnEcho";
            this.btnEcho.Size = new System.Drawing.Size(270, 90);
            this.btnEcho.TabIndex = 0;
            this.btnEcho.Text = "GMP3 Echo";
            this.btnEcho.UseVisualStyleBackColor = true;
            this.btnEcho.Click += new System.EventHandler(this.BtnEcho_Click);
            // 
            // GMP3PairingtabPage1
            // 
            this.GMP3PairingtabPage1.Controls.Add(this.btnPair);
            this.GMP3PairingtabPage1.Location = new System.Drawing.Point(4, 112);
            this.GMP3PairingtabPage1.Name = "GMP3PairingtabPage1";
            this.GMP3PairingtabPage1.Size = new System.Drawing.Size(537, 557);
            this.GMP3PairingtabPage1.TabIndex = 2;
            this.GMP3PairingtabPage1.Text = "GMP3 Pairing";
            this.GMP3PairingtabPage1.UseVisualStyleBackColor = true;
            // 
            // btnPair
            // 
            this.btnPair.Location = new System.Drawing.Point(150, 181);
            this.btnPair.Name = "btnPair";
            this.btnPair.Size = new System.Drawing.Size(270, 90);
            this.btnPair.TabIndex = 0;
            this.btnPair.Text = "GMP3 Pairing";
            this.btnPair.UseVisualStyleBackColor = true;
            this.btnPair.Click += new System.EventHandler(this.BtnPair_Click);
            // 
            // PingtabPage3
            // 
            this.PingtabPage3.Controls.Add(this.buttonPing);
            this.PingtabPage3.Location = new System.Drawing.Point(4, 112);
            this.PingtabPage3.Name = "PingtabPage3";
            this.PingtabPage3.Size = new System.Drawing.Size(537, 557);
            this.PingtabPage3.TabIndex = 3;
            this.PingtabPage3.Text = "Ping";
            this.PingtabPage3.UseVisualStyleBackColor = true;
            // 
            // buttonPing
            // 
            this.buttonPing.Location = new System.Drawing.Point(150, 181);
            this.buttonPing.Name = "buttonPing";
            this.buttonPing.Size = new System.Drawing.Size(270, 90);
            this.buttonPing.TabIndex = 0;
            this.buttonPing.Text = "Ping";
            this.buttonPing.UseVisualStyleBackColor = true;
            this.buttonPing.Click += new System.EventHandler(this.ButtonPing_Click);
            // 
            // CashierLogintabPage4
            // 
            this.CashierLogintabPage4.Controls.Add(this.label2);
            this.CashierLogintabPage4.Controls.Add(this.cmbCashierLogin_CashierIdx);
            this.CashierLogintabPage4.Controls.Add(this.label3);
            this.CashierLogintabPage4.Controls.Add(this.txtCashierPwd);
            this.CashierLogintabPage4.Controls.Add(this.buttonCashierLogin);
            this.CashierLogintabPage4.Location = new System.Drawing.Point(4, 112);
            this.CashierLogintabPage4.Name = "CashierLogintabPage4";
            this.CashierLogintabPage4.Size = new System.Drawing.Size(537, 557);
            this.CashierLogintabPage4.TabIndex = 21;
            this.CashierLogintabPage4.Text = "Cashier Login";
            this.CashierLogintabPage4.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label2.Location = new System.Drawing.Point(80, 62);
            this.label2.Name = "label2";
            this.label2.TabIndex = 0;
            this.label2.Text = "CASHIER INDEX";
            // 
            // cmbCashierLogin_CashierIdx
            // 
            this.cmbCashierLogin_CashierIdx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCashierLogin_CashierIdx.FormattingEnabled = true;
            this.cmbCashierLogin_CashierIdx.Items.AddRange(new object[] {
            "00",
            "01",
            "02",
            "03",
            "04",
            "05",
            "06",
            "07",
            "08",
            "09"});
            this.cmbCashierLogin_CashierIdx.Location = new System.Drawing.Point(205, 54);
            this.cmbCashierLogin_CashierIdx.Name = "cmbCashierLogin_CashierIdx";
            this.cmbCashierLogin_CashierIdx.Size = new System.Drawing.Size(154, 20);
            this.cmbCashierLogin_CashierIdx.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label3.Location = new System.Drawing.Point(80, 89);
            this.label3.Name = "label3";
            this.label3.TabIndex = 2;
            this.label3.Text = "PASSWORD";
            // 
            // txtCashierPwd
            // 
            this.txtCashierPwd.Location = new System.Drawing.Point(205, 81);
            this.txtCashierPwd.MaxLength = 8;
            this.txtCashierPwd.Name = "txtCashierPwd";
            this.txtCashierPwd.Size = new System.Drawing.Size(154, 21);
            this.txtCashierPwd.TabIndex = 3;
            this.txtCashierPwd.PasswordChar = '*';
            // 
            // buttonCashierLogin
            // 
            this.buttonCashierLogin.Location = new System.Drawing.Point(150, 181);
            this.buttonCashierLogin.Name = "buttonCashierLogin";
            this.buttonCashierLogin.Size = new System.Drawing.Size(270, 90);
            this.buttonCashierLogin.TabIndex = 4;
            this.buttonCashierLogin.Text = "Cashier Login";
            this.buttonCashierLogin.UseVisualStyleBackColor = true;
            this.buttonCashierLogin.Click += new System.EventHandler(this.ButtonCashierLogin_Click);
            // 
            // CashierLogouttabPage23
            // 
            this.CashierLogouttabPage23.Controls.Add(this.buttonCashierLogout);
            this.CashierLogouttabPage23.Location = new System.Drawing.Point(4, 112);
            this.CashierLogouttabPage23.Name = "CashierLogouttabPage23";
            this.CashierLogouttabPage23.Size = new System.Drawing.Size(537, 557);
            this.CashierLogouttabPage23.TabIndex = 23;
            this.CashierLogouttabPage23.Text = "Cashier Logout";
            this.CashierLogouttabPage23.UseVisualStyleBackColor = true;
            // 
            // buttonCashierLogout
            // 
            this.buttonCashierLogout.Location = new System.Drawing.Point(150, 181);
            this.buttonCashierLogout.Name = "buttonCashierLogout";
            this.buttonCashierLogout.Size = new System.Drawing.Size(270, 90);
            this.buttonCashierLogout.TabIndex = 0;
            this.buttonCashierLogout.Text = "Cashier Logout";
            this.buttonCashierLogout.UseVisualStyleBackColor = true;
            this.buttonCashierLogout.Click += new System.EventHandler(this.ButtonCashierLogout_Click);
            // 
            // OpenDocumenttabPage7
            // 
            this.OpenDocumenttabPage7.Controls.Add(this.label69);
            this.OpenDocumenttabPage7.Controls.Add(this.cmbRcptBegin_DocType);
            this.OpenDocumenttabPage7.Controls.Add(this.label71);
            this.OpenDocumenttabPage7.Controls.Add(this.txtVkn);
            this.OpenDocumenttabPage7.Controls.Add(this.label72);
            this.OpenDocumenttabPage7.Controls.Add(this.txtBillSerialNo);
            this.OpenDocumenttabPage7.Controls.Add(this.label4);
            this.OpenDocumenttabPage7.Controls.Add(this.txtOrderNo);
            this.OpenDocumenttabPage7.Controls.Add(this.label87);
            this.OpenDocumenttabPage7.Controls.Add(this.cmbDispatchNote);
            this.OpenDocumenttabPage7.Controls.Add(this.label80);
            this.OpenDocumenttabPage7.Controls.Add(this.cmbIsLaterOn);
            this.OpenDocumenttabPage7.Controls.Add(this.label76);
            this.OpenDocumenttabPage7.Controls.Add(this.dtpReceiptBeginDate);
            this.OpenDocumenttabPage7.Controls.Add(this.label77);
            this.OpenDocumenttabPage7.Controls.Add(this.dtpReceiptBeginTime);
            this.OpenDocumenttabPage7.Controls.Add(this.label112);
            this.OpenDocumenttabPage7.Controls.Add(this.txtRcptBegin_Amount);
            this.OpenDocumenttabPage7.Controls.Add(this.label110);
            this.OpenDocumenttabPage7.Controls.Add(this.txtRcptBegin_Plate);
            this.OpenDocumenttabPage7.Controls.Add(this.label111);
            this.OpenDocumenttabPage7.Controls.Add(this.txtRcptBegin_Title);
            this.OpenDocumenttabPage7.Controls.Add(this.label115);
            this.OpenDocumenttabPage7.Controls.Add(this.txtRcptBeginCommision);
            this.OpenDocumenttabPage7.Controls.Add(this.label73);
            this.OpenDocumenttabPage7.Controls.Add(this.txtOwnerName);
            this.OpenDocumenttabPage7.Controls.Add(this.label74);
            this.OpenDocumenttabPage7.Controls.Add(this.txtMerchantNo);
            this.OpenDocumenttabPage7.Controls.Add(this.label79);
            this.OpenDocumenttabPage7.Controls.Add(this.cmbIsTakeComm);
            this.OpenDocumenttabPage7.Controls.Add(this.btnOpenDocument);
            this.OpenDocumenttabPage7.Location = new System.Drawing.Point(4, 112);
            this.OpenDocumenttabPage7.Name = "OpenDocumenttabPage7";
            this.OpenDocumenttabPage7.Size = new System.Drawing.Size(537, 557);
            this.OpenDocumenttabPage7.TabIndex = 6;
            this.OpenDocumenttabPage7.Text = "Open Document";
            this.OpenDocumenttabPage7.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label4.Location = new System.Drawing.Point(80, 116);
            this.label4.Name = "label4";
            this.label4.TabIndex = 130;
            this.label4.Text = "ORDER NO";
            // 
            // txtOrderNo
            // 
            this.txtOrderNo.Location = new System.Drawing.Point(205, 108);
            this.txtOrderNo.MaxLength = 20;
            this.txtOrderNo.Name = "txtOrderNo";
            this.txtOrderNo.Size = new System.Drawing.Size(154, 21);
            this.txtOrderNo.TabIndex = 131;
            // 
            // label87
            // 
            this.label87.AutoSize = true;
            this.label87.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label87.Location = new System.Drawing.Point(80, 143);
            this.label87.Name = "label87";
            this.label87.TabIndex = 132;
            this.label87.Text = "DISPATCH NOTE";
            // 
            // cmbDispatchNote
            // 
            this.cmbDispatchNote.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDispatchNote.FormattingEnabled = true;
            this.cmbDispatchNote.Location = new System.Drawing.Point(205, 135);
            this.cmbDispatchNote.Name = "cmbDispatchNote";
            this.cmbDispatchNote.Size = new System.Drawing.Size(154, 20);
            this.cmbDispatchNote.TabIndex = 133;
            // 
            // label80
            // 
            this.label80.AutoSize = true;
            this.label80.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label80.Location = new System.Drawing.Point(80, 170);
            this.label80.Name = "label80";
            this.label80.TabIndex = 134;
            this.label80.Text = "IS LATER ON";
            // 
            // cmbIsLaterOn
            // 
            this.cmbIsLaterOn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbIsLaterOn.FormattingEnabled = true;
            this.cmbIsLaterOn.Location = new System.Drawing.Point(205, 162);
            this.cmbIsLaterOn.Name = "cmbIsLaterOn";
            this.cmbIsLaterOn.Size = new System.Drawing.Size(154, 20);
            this.cmbIsLaterOn.TabIndex = 135;
            this.cmbIsLaterOn.SelectedIndexChanged += new System.EventHandler(this.CmbIsLaterOn_SelectedIndexChanged);
            // 
            // label115
            // 
            this.label115.AutoSize = true;
            this.label115.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label115.Location = new System.Drawing.Point(80, 336);
            this.label115.Name = "label115";
            this.label115.TabIndex = 136;
            this.label115.Text = "COMMISSION";
            // 
            // txtRcptBeginCommision
            // 
            this.txtRcptBeginCommision.Location = new System.Drawing.Point(205, 328);
            this.txtRcptBeginCommision.MaxLength = 12;
            this.txtRcptBeginCommision.Name = "txtRcptBeginCommision";
            this.txtRcptBeginCommision.Size = new System.Drawing.Size(154, 21);
            this.txtRcptBeginCommision.TabIndex = 137;
            // 
            // label73
            // 
            this.label73.AutoSize = true;
            this.label73.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label73.Location = new System.Drawing.Point(80, 363);
            this.label73.Name = "label73";
            this.label73.TabIndex = 138;
            this.label73.Text = "OWNER NAME";
            // 
            // txtOwnerName
            // 
            this.txtOwnerName.Location = new System.Drawing.Point(205, 355);
            this.txtOwnerName.MaxLength = 50;
            this.txtOwnerName.Name = "txtOwnerName";
            this.txtOwnerName.Size = new System.Drawing.Size(154, 21);
            this.txtOwnerName.TabIndex = 139;
            // 
            // label74
            // 
            this.label74.AutoSize = true;
            this.label74.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label74.Location = new System.Drawing.Point(80, 390);
            this.label74.Name = "label74";
            this.label74.TabIndex = 140;
            this.label74.Text = "MERCHANT NO";
            // 
            // txtMerchantNo
            // 
            this.txtMerchantNo.Location = new System.Drawing.Point(205, 382);
            this.txtMerchantNo.MaxLength = 20;
            this.txtMerchantNo.Name = "txtMerchantNo";
            this.txtMerchantNo.Size = new System.Drawing.Size(154, 21);
            this.txtMerchantNo.TabIndex = 141;
            // 
            // label79
            // 
            this.label79.AutoSize = true;
            this.label79.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label79.Location = new System.Drawing.Point(80, 417);
            this.label79.Name = "label79";
            this.label79.TabIndex = 142;
            this.label79.Text = "TAKE COMMISSION";
            // 
            // cmbIsTakeComm
            // 
            this.cmbIsTakeComm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbIsTakeComm.FormattingEnabled = true;
            this.cmbIsTakeComm.Location = new System.Drawing.Point(205, 409);
            this.cmbIsTakeComm.Name = "cmbIsTakeComm";
            this.cmbIsTakeComm.Size = new System.Drawing.Size(154, 20);
            this.cmbIsTakeComm.TabIndex = 143;
            this.cmbIsTakeComm.SelectedIndexChanged += new System.EventHandler(this.CmbIsTakeComm_SelectedIndexChanged);
            this.InitializeComponentPart2();
            this.InitializeComponentPart3();
            this.InitializeComponentPart4();
            this.InitializeComponentPart5();
        }
    }
}
