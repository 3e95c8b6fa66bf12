/*
 * Main window of the register test tool: one Windows Forms form that owns a single PAYGO_OKC
 * instance for register commands, a SerialNotify object for device events, and fields for every
 * tab, menu item and input control. The constructor builds the controls, defers USB notification
 * registration to the Load event, then sets device info on the PAYGO_OKC instance. Every window
 * message goes through WndProc, which hands it to SerialNotify.DeviceChange before normal
 * handling, so plug-in and removal events reach that object for as long as the window lives.
 * Transmission type, currency list and log file name are public state that other code of the form
 * sets and reads.
 */
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created with the form and fed by WndProc with every message, so one instance serves the
        /// whole window and its state lasts as long as the form does.
        /// </summary>
        private PCPOSOKC.SerialNotify serialNtf = new PCPOSOKC.SerialNotify();

        /// <summary>
        /// Five colors indexed 0 to 4, running blue, green, black, orange, red. An index outside
        /// 0..4 throws IndexOutOfRangeException, so any code that picks a color by level must keep
        /// the level in that range.
        /// </summary>
        private Color[] MessageColor = new Color[] { Color.Blue, Color.Green, Color.Black, Color.Orange, Color.Red };

        /// <summary>
        /// Built by a field initializer with the argument false. Field initializers run before the
        /// constructor body, so this instance already exists when paygo_SetDeviceInfo is called on
        /// it below.
        /// </summary>
        PAYGO_OKC.PAYGO_OKC paygo = new PAYGO_OKC.PAYGO_OKC(false);
        /// <summary>
        /// Order matters here: InitializeComponent runs first so the control fields are assigned;
        /// the USB registration is only attached to Load and runs later; the device info call is
        /// made once per form instance.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            // Registration waits for Load, which fires after the window exists and just before it
            // is first shown, so the handle passed is the one whose messages WndProc then
            // receives. The lambda's parameters are the usual sender and event args and are not
            // used.
            this.Load += (e, k) =>
            {
                PCPOSOKC.OnDeviceChange.RegisterUsbDeviceNotification(this.Handle);
            };
            // Passes three fixed strings to the PAYGO_OKC instance; they are the same on every
            // run, and the call happens once because the constructor runs once per form.
            paygo.paygo_SetDeviceInfo("NewLand", "EXTDEVICEDLL", "001009");
        }
        /// <summary>
        /// Runs for every message the window receives, not only device changes. The DeviceChange
        /// call therefore has to return quickly and not throw, or painting, input and closing of
        /// the whole form would stall or fail.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Called before base.WndProc so serialNtf sees each message first. Message is a struct
            // passed here without ref, so DeviceChange gets a copy; anything it writes to that
            // copy's Result does not reach Windows.
            serialNtf.DeviceChange(this, m);
            // Must stay: the base class handles all standard messages and sets m.Result. Without
            // this call the form would stop painting, responding to input and closing.
            base.WndProc(ref m);
        }
        /// <summary>
        /// Numbering starts at 1: UsbPort is 1, SerialPort 2, TcpIp 3. A field of this type that
        /// has never been set holds 0, which matches none of the named members.
        /// </summary>
        public enum TransmissionType
        {
            UsbPort = 1,
            SerialPort,
            TcpIp,
            Hex
        }

        /// <summary>
        /// Public and null until some code assigns it, so readers must check for null before
        /// indexing or reading Length.
        /// </summary>
        public string[] ConfigCurrencies;

        /// <summary>
        /// Starts as 0, which is no named TransmissionType, until the property setter runs.
        /// </summary>
        TransmissionType _transType;
        /// <summary>
        /// Plain pass-through with no validation: any integer cast to the enum, for example
        /// (TransmissionType)7, is stored and returned unchanged.
        /// </summary>
        public TransmissionType CurrentTransmissionType
        {
            get { return _transType; }
            set { _transType = value; }
        }

        /// <summary>
        /// Public and null until assigned; code that opens or appends to a log by this name must
        /// handle null.
        /// </summary>
        public string g_nLogFile;

        /// <summary>
        /// A RichTextBox, unlike a plain TextBox, can show runs of text in different colors, such
        /// as those in MessageColor.
        /// </summary>
        private RichTextBox rtbDisplay;
        /// <summary>
        /// Main tab control. The number suffixes in the page field names repeat (two pages end in
        /// 1, and both DrawerPage26 and CloseDocumenttabPage26 end in 26), so find a page by its
        /// full field name, not by its number.
        /// </summary>
        private TabControl tabControl1;
        private TabPage CommunicationtabPage1;
        private TabPage GMP3EchotabPage2;
        private TabPage PingtabPage3;
        private TabPage CashierLogintabPage4;
        private TabPage PrintReporttabPage5;
        private TabPage SetHeadertabPage6;
        private TabPage OpenDocumenttabPage7;
        private TabPage CarParktabPage8;
        private TabPage DoTransactiontabPage9;
        private TabPage DoPaymenttabPage10;
        private TabPage DailyTotalstabPage11;
        private TabPage FreePrinttabPage12;
        private TabPage GetExchangetabPage13;
        private TabPage GetVATRatestabPage14;
        private TabPage ReceiptInquirytabPage15;
        private TabPage PowerOffRestarttabPage16;
        private TabPage SetPlutabPage17;
        private TabPage GetPlutabPage18;
        private TabPage SetDepartmenttabPage19;
        private TabPage GetDepartmenttabPage20;
        private TabPage SetGrouptabPage21;
        private Button Clear_Button;
        private GroupBox groupBox2;
        private Button btnDisconnect;
        private Button btnConnect;
        private Label label118;
        /// <summary>
        /// Port selection: a serial radio button, a port combo box with its own refresh button,
        /// open and close plus connect and disconnect buttons, and an IP radio button with a server
        /// port box. Only two radio buttons are declared, against the three members of
        /// TransmissionType.
        /// </summary>
        private RadioButton rdoSerialPort;
        private Button cmbRefreshPorts;
        private Label label117;
        private Button btnClose;
        private Button btnOpen;
        private Label Label1;
        private ComboBox cboPort;
        private TextBox txtServerPort;
        private RadioButton rdoIp;
        private Button btnEcho;
        private TabPage GMP3PairingtabPage1;
        private Button btnPair;
        private Button buttonPing;
        private ComboBox cmbCashierLogin_CashierIdx;
        private Label label2;
        private Label label3;
        private Button buttonCashierLogin;
        private TextBox txtCashierPwd;
        private MenuStrip menuStrip1;
        /// <summary>
        /// Report menu tree: X and Z entries, EJ entries split into detail and copy, with copy
        /// split into single and periodic, and FM entries for Z detail and Z summary. Leaf suffixes
        /// such as DT, ZR, ZT, DD and ZZ recur in the TabReports page names.
        /// </summary>
        private ToolStripMenuItem tsX;
        private ToolStripMenuItem tsXDaily;
        private ToolStripMenuItem tsXPLUSale;
        private ToolStripMenuItem tsZ;
        private ToolStripMenuItem tsZDaily;
        private ToolStripMenuItem tsZPLU;
        private ToolStripMenuItem tsZReportCopy;
        private ToolStripMenuItem tsEJReport;
        private ToolStripMenuItem tsEJDetail;
        private ToolStripMenuItem tsEJZDetail;
        private ToolStripMenuItem tsEJRDetail;
        private ToolStripMenuItem tsEJDetail_DT;
        private ToolStripMenuItem tsEJDetail_ZR;
        private ToolStripMenuItem tsEJRCopy;
        private ToolStripMenuItem tsEJRCopy_Single;
        private ToolStripMenuItem tsEJRCopy_Single_DT;
        private ToolStripMenuItem tsEJRCopy_Single_DTR;
        private ToolStripMenuItem tsEJRCopy_Single_ZR;
        private ToolStripMenuItem tsEJRCopy_Periodic;
        private ToolStripMenuItem tsEJRCopy_Periodic_DT;
        private ToolStripMenuItem tsEJRCopy_Periodic_ZR;
        private ToolStripMenuItem tsEJRCopy_Periodic_ZT;
        private ToolStripMenuItem tsFMReport;
        private ToolStripMenuItem tsFMReport_ZDetail;
        private ToolStripMenuItem tsFMReport_ZDetail_DD;
        private ToolStripMenuItem tsFMReport_ZDetail_ZZ;
        private ToolStripMenuItem tsFMReport_ZSummary;
        private ToolStripMenuItem tsFMReport_ZSummary_DD;
        private ToolStripMenuItem tsFMReport_ZSummary_ZZ;
        private GroupBox grbReceiptSearch;
        /// <summary>
        /// Nested tab control. Its pages carry the same suffixes as the menu leaves (tpPeriodicDT,
        /// tpSingleZR, tpFMReport_ZDetail_DD and so on), and each page has its own input fields and
        /// its own button.
        /// </summary>
        private TabControl TabReports;
        private TabPage tpPeriodicDT;
        private Label label152;
        /// <summary>
        /// Each periodic page (DT, ZR, ZT) has a separate receipt type combo box, so a choice made
        /// on one page is not seen by the others.
        /// </summary>
        private ComboBox cmbPeriodicDT_ReceiptType;
        private Label label32;
        private Label label31;
        /// <summary>
        /// Date and time are split across two pickers: …StartD goes with …StartT and …FinishD with
        /// …FinishT. A full start or finish moment must be built from both controls, for example
        /// the date part of one and the time of day of the other.
        /// </summary>
        private DateTimePicker dtpPeriodicDT_RCpyFinishT;
        private DateTimePicker dtpPeriodicDT_RCpyStartT;
        private Label label22;
        private Label label21;
        private Button btnPeriodicDT;
        private DateTimePicker dtpPeriodicDT_RCpyFinishD;
        private Label label6;
        private DateTimePicker dtpPeriodicDT_RCpyStartD;
        private Label label5;
        private TabPage tpPeriodicZR;
        private Label label153;
        private ComboBox cmbPeriodicZR_ReceiptType;
        private Label label34;
        private Label label33;
        private Button btnPeriodicZR;
        private Label label7;
        private Label label8;
        private Label label9;
        private Label label10;
        /// <summary>
        /// Z and R numbers on the ZR pages are plain text boxes, so their values arrive as strings.
        /// Empty text, letters, or a finish below its start are all possible and must be handled
        /// when the text is parsed.
        /// </summary>
        private TextBox txtPeriodicZR_RCpyStartZ;
        private TextBox txtPeriodicZR_RCpyFinishR;
        private TextBox txtPeriodicZR_RCpyStartR;
        private TextBox txtPeriodicZR_RCpyFinishZ;
        private TabPage tpSingleDTR;
        private DateTimePicker dtpSingleDTR_RCpyStartT;
        private Label label23;
        private Button btnSingleDTR;
        private Label label11;
        private Label label12;
        private DateTimePicker dtpSingleDTR_RCpyStartD;
        private TextBox txtSingleDTR_RCpyStartR;
        private TabPage tpSingleZR;
        private Button btnSingleZR;
        private Label label13;
        private Label label14;
        private TextBox txtSingleZR_RCpyStartR;
        private TextBox txtSingleZR_RCpyStartZ;
        private TabPage tpSingleDT;
        private DateTimePicker dtpSingleDT_RCpyStartT;
        private Label label24;
        private Button btnSingleDT;
        private Label label15;
        private DateTimePicker dtpSingleDT_RCpyStartD;
        private TabPage tpPeriodicZT;
        private Label label155;
        private ComboBox cmbPeriodicZT_ReceiptType;
        private Label label36;
        private Label label35;
        private DateTimePicker dtpPeriodicZT_RCpyFinishT;
        private TextBox txtPeriodicZT_RCpyFinishZ;
        private TextBox txtPeriodicZT_RCpyStartZ;
        private Label label26;
        private Label label25;
        private Button btnPeriodicZT;
        private Label label16;
        private Label label17;
        private DateTimePicker dtpPeriodicZT_RCpyStartT;
        private TabPage tpRDetailDT;
        private Label label38;
        private Label label37;
        private DateTimePicker dtpReceiptDetailDT_FinishT;
        private DateTimePicker dtpReceiptDetailDT_StartT;
        private Label label28;
        private Label label27;
        private Label label18;
        private Label label19;
        private Button btnRDetailDT;
        private DateTimePicker dtpReceiptDetailDT_FinishD;
        private DateTimePicker dtpReceiptDetailDT_StartD;
        private TabPage tpRDetailZR;
        private Label label30;
        private Label label29;
        private Label label20;
        private Label label39;
        private TextBox txtReceiptDetailZR_FinishR;
        private TextBox txtReceiptDetailZR_FinishZ;
        private TextBox txtReceiptDetailZR_StartR;
        private TextBox txtReceiptDetailZR_StartZ;
        private Label label40;
        private Label label41;
        private Button btnRDetailZR;
        /// <summary>
        /// The X PLU sale, X PLU program and Z PLU sale pages each take two text inputs, P1 and P2,
        /// and each has its own button.
        /// </summary>
        private TabPage tpXPLUSale;
        private Button btnXPLUSale;
        private Label label42;
        private Label label43;
        private TextBox txtXPLUSaleP2;
        private TextBox txtXPLUSaleP1;
        private TabPage tpXPLUPgm;
        private Button btnXPLUPgm;
        private Label label44;
        private Label label45;
        private TextBox txtXPLUPgmP2;
        private TextBox txtXPLUPgmP1;
        private TabPage tpZPLUSale;
        private Button btnZPLUSale;
        private Label label46;
        private Label label47;
        private TextBox txtZPLUSaleP2;
        private TextBox txtZPLUSaleP1;
        private TabPage tpFMReport_ZDetail_DD;
        private Label label49;
        private Label label51;
        private Button btnFMReport_ZDetail_DD;
        private DateTimePicker dtpFMReport_ZDetail_D2;
        private Label label52;
        private DateTimePicker dtpFMReport_ZDetail_D1;
        private Label label53;
        private TabPage tpFMReport_ZDetail_ZZ;
        private TextBox txtFMReport_ZDetail_Z2;
        private Button btnFMReport_ZDetail_ZZ;
        private Label label48;
        private Label label50;
        private TextBox txtFMReport_ZDetail_Z1;
        /// <summary>
        /// Fields on these pages are spelled ZSummry, while the menu items use ZSummary. Both
        /// spellings must be used exactly as written when referring to the controls.
        /// </summary>
        private TabPage tpFMReport_ZSummry_DD;
        private Label label54;
        private Label label55;
        private Button btnFMReport_ZSummry_DD;
        private DateTimePicker dtpFMReport_ZSummry_D2;
        private Label label56;
        private DateTimePicker dtpFMReport_ZSummry_D1;
        private Label label57;
        private TabPage tpFMReport_ZSummry_ZZ;
        private TextBox txtFMReport_ZSummry_Z2;
        private Button btnFMReport_ZSummry_ZZ;
        private Label label58;
        private Label label59;
        private TextBox txtFMReport_ZSummry_Z1;
        private TabPage tpFMReport_Sale;
        private Button btnFMReport_Sale;
        private Label label61;
        private TextBox txtFMReport_Sale;
        /// <summary>
        /// Bank slip copy inputs: Z, receipt and EKU numbers plus an acquirer ID, all as text, and
        /// a slip type combo box.
        /// </summary>
        private TabPage tpBankSlipCopy;
        private TextBox txtSlipCopy_AcquirerID;
        private Label label174;
        private ComboBox cmbPrintReportSlipType;
        private Label label171;
        private TextBox txtSlipCopy_EkuNo;
        private Label lblSlipCopyEkuNo;
        private TextBox txtSlipCopy_FisNo;
        private Label lblSlipCopyRNo;
        private TextBox txtSlipCopy_ZNo;
        private Label lblSlipCopyZNo;
        private Button btnBankSlipCopy;
        private TabPage tpReportCopy;
        private Label lblZReportCopyZNo;
        private TextBox txtZReportCopy_ZNo;
        private Button btnZReport_Copy;
        /// <summary>
        /// Eight checkboxes cbLine0 to cbLine7 and eight text boxes txtHeaderLine0 to
        /// txtHeaderLine7 share the suffixes 0 to 7. They are declared in reverse order, which has
        /// no effect on behaviour.
        /// </summary>
        private CheckBox cbLine7;
        private CheckBox cbLine6;
        private CheckBox cbLine5;
        private CheckBox cbLine4;
        private CheckBox cbLine3;
        private CheckBox cbLine2;
        private CheckBox cbLine1;
        private CheckBox cbLine0;
        private Label label68;
        private TextBox txtHeaderLine7;
        private Label label67;
        private TextBox txtHeaderLine6;
        private Label label66;
        private TextBox txtHeaderLine5;
        private Label label65;
        private TextBox txtHeaderLine4;
        private Label label64;
        private TextBox txtHeaderLine3;
        private Label label63;
        private TextBox txtHeaderLine2;
        private Label label62;
        private TextBox txtHeaderLine1;
        private Label label60;
        private TextBox txtHeaderLine0;
        private Button btnSetHeader;
        private Label label115;
        /// <summary>
        /// Open-document inputs: commission, amount, title and plate as text, begin date and time
        /// in separate pickers, a document type combo box, and bill serial and tax number boxes.
        /// Numeric values arrive as strings.
        /// </summary>
        private TextBox txtRcptBeginCommision;
        private Label label77;
        private DateTimePicker dtpReceiptBeginTime;
        private Label label76;
        private DateTimePicker dtpReceiptBeginDate;
        private Label label112;
        private TextBox txtRcptBegin_Amount;
        private TextBox txtRcptBegin_Title;
        private Label label111;
        private TextBox txtRcptBegin_Plate;
        private Label label110;
        private ComboBox cmbRcptBegin_DocType;
        private Label label72;
        private TextBox txtBillSerialNo;
        private Label label71;
        private TextBox txtVkn;
        private Label label69;
        private Button btnOpenDocument;
        /// <summary>
        /// Car park page: a plate number and an amount as text, and a payment type combo box.
        /// </summary>
        private ComboBox cmbCarPark_PaymentType;
        private TextBox txtCarPark_Amount;
        private Label label105;
        private Label label106;
        private Label label75;
        private TextBox txtCarPark_PlateNO;
        private Button btnCarPark;
        /// <summary>
        /// The transaction page has its own free-text group and receipt-end message box. Its format
        /// and layout pair, cmbDoTrn_Format and cmbDoTrn_Duzen, is separate from the pairs with the
        /// same suffixes on the close-document, free-print and drawer pages.
        /// </summary>
        private GroupBox grpDoTrnFreeText;
        private TextBox txtDoTrnRcptEndMsg;
        private Label label145;
        private Label label133;
        private ComboBox cmbCollection;
        private ComboBox cmbDoTranDepId;
        /// <summary>
        /// Transaction type, department and collection are combo boxes; barcode, quantity, amount,
        /// rate, transaction id, unit price, non-tax id, item name and PLU id are text boxes.
        /// </summary>
        private ComboBox cmbDoTranTranType;
        private Label label86;
        private TextBox txtDoTranBarcode;
        private Label label85;
        private TextBox txtDoTranQuantity;
        private Label label83;
        private Label label84;
        private Button btnDoTransaction;
        private Label label90;
        private TextBox txtDoTranAmount;
        private Label label116;
        /// <summary>
        /// Exchange rate and payment amount are text, so values such as a decimal separator that
        /// depends on culture settings have to be handled when parsing.
        /// </summary>
        private TextBox txtDoPymntExcRate;
        private Label label99;
        private Button btnDoPayment;
        private TextBox txtDoPaymentAmount;
        private Label label93;
        private ComboBox cmbDoPaymentPaymentType;
        private Button btnDailyTotals;
        private Label label78;
        private TextBox txtFreePrintMsg;
        private Button btnFreePrint;
        private Button btnGetExchange;
        private Button btnGetVatRates;
        private Label label81;
        private Label label82;
        private TextBox txtReceiptInqZ;
        private TextBox txtReceiptInqR;
        private Button btnReceiptInq;
        private Button btnPowerOFF;
        private Button btnRestartEcrApp;
        /// <summary>
        /// PLU inputs: barcode, item name, amount, PLU number, group number and stock piece count
        /// as text, a stock control combo box, and a checkbox for printing the PLU slip.
        /// </summary>
        private CheckBox chckBoxPrintPLUSlip;
        private Label label141;
        private TextBox txtSetPLUStockPiece;
        private ComboBox cmbStockControl;
        private Label label140;
        private Label label139;
        private TextBox txtSetPLUGroupNo;
        private Label label138;
        private TextBox txtPluNo;
        private Label label135;
        private TextBox txtSetPLUAmount;
        private Label label137;
        private TextBox txtSetPluItemName;
        private Label label119;
        private TextBox txtSetPLUBarcode;
        private Button btnSetPLU;
        private Button btnGetDepList;
        /// <summary>
        /// Department inputs: id and tax id come from combo boxes, while name, limit amount and
        /// unit amount come from text boxes.
        /// </summary>
        private TextBox txtSetDepUnitAmt;
        private Label label148;
        private TextBox txtSetDepLimitAmt;
        private Label label147;
        private TextBox txtSetDepName;
        private Label label146;
        private Label label154;
        private ComboBox cmbSetDepId;
        private Label label157;
        private Button btnSetDepartment;
        private ComboBox cmbSetDepTaxId;
        private Label label150;
        private Label label151;
        private Button btnGetPLUList;
        /// <summary>
        /// The two PLU list boxes, PLU1 and PLU2, are free text, so either one may be empty or
        /// non-numeric when read.
        /// </summary>
        private TextBox txtGetPLUListPLU2;
        private TextBox txtGetPLUListPLU1;
        private TextBox txtSetGroupName;
        private Label label169;
        private Label label168;
        private ComboBox cmbSetGroupDepId;
        private Label label167;
        private TextBox txtSetGroupNo;
        private Button btnSetGroup;
        private BindingSource membersBindingSource;
        private TextBox IpTxtBox;
        private Label label74;
        private Label label73;
        private TextBox txtMerchantNo;
        private TextBox txtOwnerName;
        private Label label4;
        private TextBox txtOrderNo;
        private ComboBox cmbDispatchNote;
        private ComboBox cmbIsTakeComm;
        private Label label87;
        private ComboBox cmbIsLaterOn;
        private Label label80;
        private Label label79;
        private Label label88;
        /// <summary>
        /// Pages further down (ECR mode, cashier logout, document total, bank list, close document)
        /// each hold one button and at most a few inputs.
        /// </summary>
        private TabPage ChangeECRModetabPage22;
        private ComboBox cmbEcrMode;
        private Label label89;
        private Button buttonChangeECRMode;
        private TabPage CashierLogouttabPage23;
        private Button buttonCashierLogout;
        private TabPage GetDocumentTotaltabPage24;
        private Button buttonGetDocumentTotal;
        private TabPage GetBankListtabPage25;
        private Button buttonGetBankList;
        private TabPage CloseDocumenttabPage26;
        private Label label91;
        private TextBox txtCloseDocumentData;
        private Button buttonCloseDocument;
        private Label label92;
        private TextBox txtDoTranRate;
        private Label label94;
        private TextBox txtDoTranTranId;
        private Label label156;
        private TextBox txtUnitPrice;
        private Label label95;
        private TextBox txtDoTranNonTaxId;
        private Label label96;
        private TextBox txtDoTranItemName;
        private TextBox txtDoTranPLUId;
        /// <summary>
        /// Transaction batch: add, run and clear buttons with a ListView whose fourteen column
        /// headers name the same fields as the transaction inputs: number, process type,
        /// department, collection, quantity, unit price, barcode, rate, item name, amount,
        /// transaction id, free text, PLU id and non-tax id.
        /// </summary>
        private Button btnClearBatch;
        private Button btnDoBatchTran;
        private Button btnAddBatch;
        private ListView lstBatch;
        private ColumnHeader ClmNo;
        private ColumnHeader clmProcType;
        private ColumnHeader clmDepId;
        private ColumnHeader clmCollId;
        private ColumnHeader clmQtty;
        private ColumnHeader clmUnitPrice;
        private ColumnHeader clmBarcode;
        private ColumnHeader clmRate;
        private ColumnHeader clmItemName;
        private ColumnHeader clmAmount;
        private ColumnHeader clmTranID;
        private ColumnHeader clmFreetext;
        private ColumnHeader clmPLUID;
        private ColumnHeader clmNONTAXID;
        private TabPage GetMealApptabPage27;
        private Button buttonGetMealAppList;
        private TabPage DrawerPage26;
        private Button btnDrawerTake;
        private Button btnDrawerSave;
        private TextBox txtDrawerAmount;
        private Label label70;
        /// <summary>
        /// Free-print batch: add, run and clear buttons with a three-column ListView, kept apart
        /// from the transaction batch list.
        /// </summary>
        private Button btnFreePrintClearBatch;
        private Button btnFreePrintDoBatchTran;
        private Button btnFreePrintAddBatch;
        private ListView lstFreeTextBatch;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private Label label144;
        private ComboBox cmbDoTrn_Duzen;
        private ComboBox cmbDoTrn_Format;
        private Label label143;
        private ComboBox cmbCloseDocument_Duzen;
        private ComboBox cmbCloseDocument_Format;
        private Label label100;
        private Label label101;
        private ComboBox cmbFreePrint_Duzen;
        private ComboBox cmbFreePrint_Format;
        private Label label97;
        private Label label98;
        /// <summary>
        /// Non-tax item page: id, name and amount as text, and a combo box named cmbNonTaxItemTckn.
        /// </summary>
        private TabPage NonTaxItemPage28;
        private Button buttonNonTaxItem;
        private Label label107;
        private TextBox TxtNonTaxItemName;
        private Label label104;
        private TextBox TxtNonTaxId;
        private ComboBox cmbNonTaxItemTckn;
        private Label label102;
        private Label label103;
        private TextBox txtNonTaxItem_Amount;
        /// <summary>
        /// Drawer group: data text with its own format and layout combo boxes, next to the drawer
        /// amount box and its save and take buttons.
        /// </summary>
        private GroupBox groupBox3;
        private Label label114;
        private TextBox txtDrawerData;
        private ComboBox cmbDrawer_Duzen;
        private Label label120;
        private ComboBox cmbDrawer_Format;
        private Label label121;
        private GroupBox groupBox1;
        private Label label108;
        private TextBox textBox1;
        private ComboBox comboBox1;
        private Label label109;
        private ComboBox comboBox2;
        private Label label113;
        /// <summary>
        /// Payment currency is chosen by two combo boxes, an index and a flag, beside the payment
        /// type and amount inputs.
        /// </summary>
        private ComboBox cmbDoPaymentCurrencyIndex;
        private Label label123;
        private ComboBox cmbDoPaymentCurrencyFlag;
        private Label label122;
        /// <summary>
        /// Set-exchange page: a currency index combo box, with currency name and rate entered as
        /// text.
        /// </summary>
        private TabPage SetExchangetabPage29;
        private ComboBox cmbSetExchangeCurrencyIndex;
        private Label label126;
        private Label label125;
        private TextBox txtSetExchangeExcRate;
        private Button btnSetExchange;
        private Label label124;
        private TextBox txtSetExchangeCurrencyName;
        /// <summary>
        /// Audit menu entries, declared after the report menu tree.
        /// </summary>
        private ToolStripMenuItem tsAuditReport;
        private ToolStripMenuItem tsAuditMyReport;
        private Button buttonPrintReceipt;
    }
}
