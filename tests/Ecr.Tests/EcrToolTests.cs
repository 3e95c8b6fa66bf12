/*
 * Drives the register tool's own form handlers against the PAYGO_OKC stand-in register and reads
 * what the form prints into its display box. Needs an X display (xvfb-run). Every test works in
 * its own temporary folder, where the library keeps CommConfig.ini and the pairing key file.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using PCPOSECR_TOOL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ecr.Tests
{
    /// <summary>
    /// Each test builds its own Form1 and reaches its private controls and handlers by reflection.
    /// xUnit makes a new instance per test, and Dispose removes both the form and the folder.
    /// </summary>
    public class EcrToolTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ecr-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so that Dispose can restore the working directory the constructor changes.
        /// </summary>
        private readonly string cwd = Environment.CurrentDirectory;
        private readonly Form1 form;

        public EcrToolTests()
        {
            Directory.CreateDirectory(dir);
            // Set before the form is created, so whatever it reads or writes in the working
            // directory, such as CommConfig.ini, is in this test's folder.
            Environment.CurrentDirectory = dir;
            form = new Form1();
            // Form1_Load is the program's own start; with no serial port at all it would stop at
            // its modal "None COM Port" box, so then only the parts after the port list are run.
            if (SerialPort.GetPortNames().Length > 0)
                Invoke("Form1_Load");
            else
            {
                // Without Form1_Load, the document-type combo and the option combos are filled by
                // calling the same loaders by name.
                Pick("cmbRcptBegin_DocType", 0);
                foreach (string m in new[] { "Cmbbox_DispatchNote_Load", "Cmbbox_IsLaterOn_Load", "Cmbbox_IsTakeComm_Load", "Cmbbox_Tckn_Load", "Cmbbox_CurrencyFlag_Load" })
                    Invoke(m);
            }
        }

        public void Dispose()
        {
            form.Dispose();
            // The working directory is restored before the folder is deleted, so later tests never
            // start inside a removed folder.
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }

        private T C<T>(string name) where T : class
        {
            // Reads a private instance field by name and casts it. A misspelt name makes GetField
            // return null, and the call then throws NullReferenceException.
            return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private void Invoke(string method, params object[] args)
        {
            MethodInfo m = typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            // Explicit arguments are passed as given. Otherwise a parameterless method gets null
            // and an event handler gets (null, EventArgs.Empty). So Invoke("BtnConnect_Click")
            // calls the handler as a click with no sender, while Form1_FormClosing and the
            // KeyPress handler are given their arguments explicitly.
            m.Invoke(form, args.Length > 0 ? args : m.GetParameters().Length == 0 ? null : new object[] { null, EventArgs.Empty });
        }

        /// <summary>Runs a handler and returns what it printed.</summary>
        private string Click(string handler)
        {
            // Clearing first makes the returned text contain only what this one handler printed.
            C<RichTextBox>("rtbDisplay").Clear();
            Invoke(handler);
            return C<RichTextBox>("rtbDisplay").Text;
        }

        private void Text(string box, string value) { C<Control>(box).Text = value; }
        private void Pick(string combo, int index) { C<ComboBox>(combo).SelectedIndex = index; }

        /// <summary>
        /// Connect, pair and cashier login run in this order. The tests below show that commands
        /// fail before connecting and that opening a document fails without a logged-in cashier.
        /// </summary>
        private void ConnectPairLogin()
        {
            Text("IpTxtBox", "localhost");
            Click("BtnConnect_Click");
            Click("BtnPair_Click");
            Pick("cmbCashierLogin_CashierIdx", 0);
            Text("txtCashierPwd", "0000");
            Click("ButtonCashierLogin_Click");
        }

        /// <summary>
        /// Fills one line and adds it to the pending batch through Invoke rather than Click, so
        /// nothing is read back. Quantity is in thousandths and price in hundredths, so 1000 and
        /// 250 print as ELMA 1 X 2,50.
        /// </summary>
        private void AddItem(string name, string qty, string price)
        {
            Pick("cmbDoTranTranType", 1);
            Pick("cmbDoTranDepId", 1);
            Pick("cmbCollection", 0);
            Text("txtDoTranItemName", name);
            Text("txtDoTranQuantity", qty);
            Text("txtUnitPrice", price);
            Invoke("BtnAddBatch_Click");
        }

        /// <summary>Opens a receipt, sends two items as one batch and pays 5,00 cash on 4,50.</summary>
        private string Sale()
        {
            Pick("cmbRcptBegin_DocType", 0);
            Click("BtnOpenDocument_Click");
            AddItem("ELMA", "1000", "250");
            AddItem("ARMUT", "2000", "100");
            // The two batched lines go out in one command. That reply is kept and joined with the
            // payment and close replies.
            string batch = Click("BtnDoBatchTran_Click");
            Pick("cmbDoPaymentPaymentType", 0);
            // 500 hundredths is 5,00 against a total of 4,50 (2,50 + 2 × 1,00). The remaining
            // amount therefore goes to -50, and the receipt copy shows 0,50 change.
            Text("txtDoPaymentAmount", "500");
            return batch + Click("BtnDoPayment_Click") + Click("ButtonCloseDocument_Click");
        }

        [Fact]
        public void ToolOpensWithItsTabsAndReportPagesSwitch()
        {
            TabControl tabs = C<TabControl>("tabControl1");
            // The counts pin the layout: 31 tabs with Communication first, and 10 cashier slots.
            Assert.Equal(31, tabs.TabPages.Count);
            Assert.Equal("Communication", tabs.TabPages[0].Text);
            Assert.Equal(10, C<ComboBox>("cmbCashierLogin_CashierIdx").Items.Count);
            Invoke("TsZPLU_Click");
            // TsZPLU_Click switches the report pages so that the ZPLU sale page comes first.
            Assert.Same(C<TabPage>("tpZPLUSale"), C<TabControl>("TabReports").TabPages[0]);
        }

        [Fact]
        public void ConnectEchoesAndPairingKeepsAKey()
        {
            Text("IpTxtBox", "localhost");
            string echo = Click("BtnConnect_Click");
            Assert.Contains("COMMAND             : Echo", echo);
            Assert.Contains("ERRRESPCODE EXPL.   : Success", echo);
            Assert.Contains("EXTDEVVENDORNAME    : NewLand", echo);

            string pair = Click("BtnPair_Click");
            Assert.Contains("COMMAND             : Pairing", pair);
            Assert.Contains("STATUS              : 01", pair);
            Assert.Contains("KENC KCV", pair);
            // The pairing key file is written into the working directory set by the constructor.
            Assert.True(File.Exists(Path.Combine(dir, "GMP3PRMS.ECR")));

            // closing the form saves the link, which the next start reads back
            Invoke("Form1_FormClosing", null, null);
            // An IP link is saved as COMMTYPE=2.
            Assert.Contains("COMMTYPE=2", File.ReadAllText(Path.Combine(dir, "CommConfig.ini")));
            // a serial link with the server port box left empty is saved too
            Text("txtServerPort", "");
            // Both radio states are set explicitly before closing saves the configuration again.
            C<RadioButton>("rdoIp").Checked = false;
            C<RadioButton>("rdoSerialPort").Checked = true;
            Invoke("Form1_FormClosing", null, null);
            Assert.Contains("COMMTYPE=1", File.ReadAllText(Path.Combine(dir, "CommConfig.ini")));
        }

        [Fact]
        public void ReceiptWithTwoItemsAndAPayment()
        {
            ConnectPairLogin();
            string shown = Sale();
            Assert.Contains("SOLDITEMS           : 2", shown);
            Assert.Contains("REMAINAMOUNT        : -50", shown);
            Assert.Contains("COMMAND             : Close Document", shown);

            // The first receipt of Z number 1 is the sale just made.
            Text("txtReceiptInqZ", "1");
            Text("txtReceiptInqR", "1");
            string copy = Click("BtnReceiptInq_Click");
            Assert.Contains("ELMA 1 X  2,50", copy);
            Assert.Contains("ARMUT 2 X  2,00", copy);
            Assert.Contains("TOTAL  4,50", copy);
            Assert.Contains("CHANGE  0,50", copy);
        }

        [Fact]
        public void XReportThenZReportInAdminModeClosesTheDay()
        {
            ConnectPairLogin();
            Sale();
            string x = Click("TsXDaily_Click");
            Assert.Contains("X REPORT", x);
            Assert.Contains("TOTAL  4,50", x);

            // A Z report is refused while the register is in sale mode. Index 1 of cmbEcrMode is
            // the mode that allows it.
            Assert.Contains("Device is in sale mode; switch to admin mode", Click("TsZDaily_Click"));
            Pick("cmbEcrMode", 1);
            Click("ButtonChangeECRMode_Click");
            string z = Click("TsZDaily_Click");
            Assert.Contains("Z REPORT", z);
            Assert.Contains("RECEIPTS 1", z);

            // After the Z report, the Z number has moved on to 0002 and a fresh X report totals
            // 0,00. A fiscal memory summary over Z 1 to 1 still shows the closed day's 4,50.
            Assert.Contains("ZNUM                : 0002", Click("ButtonPing_Click"));
            Assert.Contains("TOTAL  0,00", Click("TsXDaily_Click"));
            Text("txtFMReport_ZSummry_Z1", "1");
            Text("txtFMReport_ZSummry_Z2", "1");
            Assert.Contains("TOTAL  4,50", Click("BtnFMReport_ZSummry_ZZ_Click"));
        }

        [Fact]
        public void RefusedCommandsShowTheRegisterErrorText()
        {
            // Before connecting, ping gets no answer and prints the timeout text.
            Assert.Contains("The operation timed out", Click("ButtonPing_Click"));

            ConnectPairLogin();
            Pick("cmbDoTranTranType", 1);
            Pick("cmbDoTranDepId", 1);
            Text("txtUnitPrice", "100");
            // A sale line with no open document is refused with internal error 1 and the general
            // device-failure text.
            string sale = Click("BtnDoTransaction_Click");
            Assert.Contains("INTERNALERRNUM      : 1 - NO OPEN DOCUMENT", sale);
            Assert.Contains("The operation could not be done on the device", sale);

            Pick("cmbRcptBegin_DocType", 0);
            Click("BtnOpenDocument_Click");
            Click("BtnDoTransaction_Click");
            // The document opened just above still has an unpaid line, so closing it is refused,
            // and opening another document is refused too.
            Assert.Contains("Unpaid amount remains on the document", Click("ButtonCloseDocument_Click"));
            Assert.Contains("An open document exists on the device", Click("BtnOpenDocument_Click"));
        }

        [Fact]
        public void PrintReceiptSendsTheWholeReceiptInOneCommand()
        {
            ConnectPairLogin();
            AddItem("ELMA", "3000", "150");
            Pick("cmbRcptBegin_DocType", 0);
            // Payment type index 1 prints as CREDIT CARD. 450 equals 3 × 1,50, the whole receipt,
            // and it all goes out in one command with no separate open or close call.
            Pick("cmbDoPaymentPaymentType", 1);
            Pick("cmbDoPaymentCurrencyIndex", 0);
            Text("txtDoPaymentAmount", "450");
            string shown = Click("ButtonPrintReceipt_Click");
            Assert.Contains("COMMAND             : Print Receipt", shown);
            Assert.Contains("PAYMENTNAME         : CREDIT CARD", shown);
            Assert.Contains("DOCUMENTSTATUS      : 1", shown);
        }

        [Fact]
        public void RestartLogsTheCashierOut()
        {
            ConnectPairLogin();
            // A restart reports success but logs the cashier out, so opening a document then asks
            // for a cashier login.
            Assert.Contains("INTERNALERRNUM      : 0 - OK", Click("BtnRestartEcrApp_Click"));
            Pick("cmbRcptBegin_DocType", 0);
            Assert.Contains("Device is not in sale mode; log in a cashier", Click("BtnOpenDocument_Click"));
        }

        [Fact]
        public void NumericBoxesTakeDigitsOnly()
        {
            var letter = new KeyPressEventArgs('a');
            var digit = new KeyPressEventArgs('7');
            // Setting Handled to true is how the box rejects a key: the letter is rejected and the
            // digit is let through.
            Invoke("TxtVkn_KeyPress_1", null, letter);
            Invoke("TxtVkn_KeyPress_1", null, digit);
            Assert.True(letter.Handled);
            Assert.False(digit.Handled);
        }
    }
}
