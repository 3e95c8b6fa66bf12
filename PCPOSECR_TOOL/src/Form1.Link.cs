/*
 * Drives a test form for a fiscal cash register through the paygo object. On load it reads the
 * saved link settings and fills the combo boxes, and when a port or address is set it opens the
 * link and runs a GMP3 echo. Each button copies control values into a PAYGO_OKC request object,
 * calls the matching paygo_..._ToDevice method, then prints paygo.TranPrms.rspMem.ResponsedTag and
 * the reply fields to rtbDisplay. The serial device notifier reopens or closes the serial link as
 * the device appears or goes, and closing the form writes the link settings back before closing
 * the link. The serial and TCP/IP radio buttons decide which link the load, notifier and closing
 * code use, so the open and connect buttons set them first.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Management;
using PAYGO_OKC;
using PCPOSOKC;
#endregion

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        #region Form1 Events

        /// <summary>
        /// Form1 initialize operations
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Hooked up before any link is opened, so device add and remove events reach
            // SerialNotify_OnNotify for the whole life of the form.
            serialNtf.OnNotify += SerialNotify_OnNotify;

            // Turns on the paygo library's logging before any command is sent.
            paygo.paygo_SetLogStatus(true, "");

            // LoadValues checks the serial radio button and fills the port list first; the stored
            // link type read below then overrides that choice.
            LoadValues();
            Cmbbox_DispatchNote_Load();
            Cmbbox_IsLaterOn_Load();
            Cmbbox_IsTakeComm_Load();
            Cmbbox_Tckn_Load();
            Cmbbox_CurrencyFlag_Load();

            // Builds the notifier's log path in the application folder as "Log", then the current
            // date as eight digits (year, month, day), then ".txt", so each day appends to its own
            // file.
            g_nLogFile = AppDomain.CurrentDomain.BaseDirectory;
            string d = DateTime.Now.ToString("yyyyMMdd");
            g_nLogFile += "Log";
            g_nLogFile += d;
            g_nLogFile += ".txt";

            // These defaults stand if the stored configuration leaves the ref values as they are:
            // type 1 (serial) and server port 41200.
            Int32 commType = 1;
            string port;
            port = "";
            string ipAdress;
            ipAdress = "";
            Int32 serverPort = 41200;
            // Two 100-byte unmanaged buffers that paygo_GetCommunicateConfig fills with the port
            // name and the IP address, which are read back as ANSI strings below.
            IntPtr str1 = Marshal.AllocHGlobal(100);
            IntPtr str2 = Marshal.AllocHGlobal(100);

            paygo.paygo_GetCommunicateConfig(ref commType, str1, str2, ref serverPort);
            port = Marshal.PtrToStringAnsi(str1);
            ipAdress = Marshal.PtrToStringAnsi(str2);
            Marshal.FreeHGlobal(str1);
            Marshal.FreeHGlobal(str2);

            // Type 1 selects serial and 2 selects TCP/IP; any other value keeps the serial choice
            // made by LoadValues.
            if (commType == 1)
            {
                rdoSerialPort.Checked = true;
                rdoIp.Checked = false;
            }
            else if (commType == 2)
            {
                rdoSerialPort.Checked = false;
                rdoIp.Checked = true;
            }
            cboPort.Text = port;
            IpTxtBox.Text = ipAdress;
            txtServerPort.Text = string.Format("{0}", serverPort);

            string bIp = IpTxtBox.Text;
            string bPort = txtServerPort.Text;
            string bCommPort = cboPort.Text;

            // Only in async mode is paygo given a reference to the display box; otherwise replies
            // are printed here through the Display helpers.
            if(paygo.g_bAsync)
            {
                paygo.rtbDisplay = rtbDisplay;
            }

            // Connects at start only when there is something to connect to: a COM port name, or
            // both an IP address and a server port. For example, an empty COM name with an IP set
            // but an empty port skips the connect.
            if ((bCommPort.Length > 0) || ((bIp.Length > 0) && (bPort.Length > 0)))
            {
                // The radio pair is tested in both directions, so one clear link type is needed;
                // if both or neither are checked, no link is opened.
                if (rdoSerialPort.Checked && !rdoIp.Checked)
                {
                    // A fresh reply object is passed by ref on each call, so the call fills it and
                    // no fields carry over from an earlier reply.
                    PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
                    rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

                    paygo.paygo_OpenSerialPortAndGMP3Echo_ToDevice(bCommPort,
                    bIp, bPort, ref rspPrms);
                    // The serial port name is stored in SerialNotify.m_PortName each time a serial
                    // link is opened here, in the notifier handler and in BtnOpen_Click.
                    SerialNotify.m_PortName = bCommPort;

                    // Prints the tag of the reply paygo last received, then the echo fields.
                    DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                    Display_GMP3Echo_Members(rtbDisplay, rspPrms);
                }
                else if (!rdoSerialPort.Checked && rdoIp.Checked)
                {
                    PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;

                    rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

                    // The COM port name is passed on the TCP/IP path too, since the paygo call
                    // takes the same three values for both links.
                    paygo.paygo_OpenTcpIpAndGMP3Echo_ToDevice(bCommPort,
                        bIp, bPort, ref rspPrms);

                    DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                    Display_GMP3Echo_Members(rtbDisplay, rspPrms);
                }
            }
        }

        /// <summary>
        /// Acts on serial device arrival and removal only while the serial link is selected. An ADD
        /// reopens the port named in cboPort and repeats the GMP3 echo, and a REMOVE closes the
        /// link. Progress markers go to the console and are appended to the daily log file. Any
        /// exception, whether from the link or from writing the log, is swallowed and the handler
        /// returns silently.
        /// </summary>
        private void SerialNotify_OnNotify(Object sender, DeviceNotifyEvent e)
        {
            try
            {
                switch (e.eventType)
                {
                    case EventType.ADD:
                        if (rdoSerialPort.Checked && !rdoIp.Checked)
                        {
                            Console.WriteLine("ADD 0");
                            File.AppendAllText(g_nLogFile, "ADD 0" + Environment.NewLine);
                            Console.WriteLine("ADD 1");
                            File.AppendAllText(g_nLogFile, "ADD 1" + Environment.NewLine);
                            // The control values are read when the event fires, so edits made
                            // after startup apply on reconnect.
                            string bIp = IpTxtBox.Text;
                            string bPort = txtServerPort.Text;
                            string bCommPort = cboPort.Text;
                            PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
                            rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

                            paygo.paygo_OpenSerialPortAndGMP3Echo_ToDevice(bCommPort,
                            bIp, bPort, ref rspPrms);
                            SerialNotify.m_PortName = bCommPort;

                            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                            Display_GMP3Echo_Members(rtbDisplay, rspPrms);

                            Console.WriteLine("ADD THEN ECHO");
                            File.AppendAllText(g_nLogFile, "ADD THEN ECHO" + Environment.NewLine);
                        }
                        break;
                    case EventType.REMOVE:
                        if (rdoSerialPort.Checked && !rdoIp.Checked)
                        {
                            Console.WriteLine("REMOVE 1");
                            File.AppendAllText(g_nLogFile, "REMOVE 1" + Environment.NewLine);
                            // After a removal the link stays shut until the next ADD event or an
                            // explicit open.
                            paygo.paygo_CloseComm();
                        }
                        break;
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Updates Serial port portname things
        /// </summary>
        /// <param name="obj"></param>
        public void SetPortNameValues(object obj)
        {
            // A newly created SerialPort holds the class's default port name, which is used only
            // as the preferred choice below.
            SerialPort port = new SerialPort();

            ((ComboBox)obj).Items.Clear();

            // The list is rebuilt from the ports present now, so a port that has gone drops out
            // and the box's text may be replaced below.
            foreach (string str in SerialPort.GetPortNames())
            {
                ((ComboBox)obj).Items.Add(str);
            }
            // The default port name is picked when this machine has it; otherwise the first listed
            // port is selected.
            if (((ComboBox)obj).Items.Contains((port.PortName)))
            {
                ((ComboBox)obj).Text = port.PortName;
            }
            else if (((ComboBox)obj).Items.Count > 0)
            {
                ((ComboBox)obj).SelectedIndex = 0;
            }
            else
            {
                // With no ports at all the box stays empty and the user is told. The form still
                // loads, and Form1_Load later puts the stored COM name into the box's text.
                MessageBox.Show(this, "If no COM ports were found on your computer,\nplease install the COM port and restart the application.", "None COM Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Loads Form1 values
        /// </summary>
        private void LoadValues()
        {
            SetPortNameValues(this.cboPort);

            // Serial is the default link type; Form1_Load may switch it after reading the stored
            // configuration.
            rdoSerialPort.Checked = true;
            CurrentTransmissionType = TransmissionType.Hex;
            // Every combo box below must already hold items from the designer, because setting
            // SelectedIndex past the item count throws ArgumentOutOfRangeException.
            cmbCashierLogin_CashierIdx.SelectedIndex = 0;
            cmbRcptBegin_DocType.SelectedIndex = 0;
            cmbDoTranTranType.SelectedIndex = 0;
            // The department combo starts at its second entry, while the others start at the
            // first.
            cmbDoTranDepId.SelectedIndex = 1;
            cmbCollection.SelectedIndex = 0;
            cmbDoPaymentPaymentType.SelectedIndex = 0;
            cmbDoPaymentCurrencyIndex.SelectedIndex = 0;
            cmbSetExchangeCurrencyIndex.SelectedIndex = 0;
            cmbStockControl.SelectedIndex = 0;
            cmbDoTrn_Duzen.SelectedIndex = 0;
            cmbDoTrn_Format.SelectedIndex = 0;
            cmbFreePrint_Format.SelectedIndex = 0;
            cmbFreePrint_Duzen.SelectedIndex = 0;
            cmbCloseDocument_Format.SelectedIndex = 0;
            cmbCloseDocument_Duzen.SelectedIndex = 0;
            cmbDrawer_Format.SelectedIndex = 0;
            cmbDrawer_Duzen.SelectedIndex = 0;
            cmbSetDepId.SelectedIndex = 0;
            cmbSetDepTaxId.SelectedIndex = 0;
            cmbPeriodicDT_ReceiptType.SelectedIndex = 0;
            cmbPeriodicZR_ReceiptType.SelectedIndex = 0;
            cmbPeriodicZT_ReceiptType.SelectedIndex = 0;
            cmbSetGroupDepId.SelectedIndex = 0;
            // Removes every page of the reports tab control at start.
            TabReports.TabPages.Clear();
        }

        /// <summary>
        /// Fills the dispatch note choice with Text/Value pairs, so the box shows Yes or No while
        /// code can read "1" or "0" from the selected ComboboxItem; Yes is the default.
        /// </summary>
        private void Cmbbox_DispatchNote_Load()
		{
			cmbDispatchNote.Items.Clear();
			cmbDispatchNote.DisplayMember = "Text";
			cmbDispatchNote.ValueMember = "Value";
			cmbDispatchNote.Items.Add(new ComboboxItem { Text = "Yes", Value = "1" });
			cmbDispatchNote.Items.Add(new ComboboxItem { Text = "No", Value = "0" });
			cmbDispatchNote.SelectedIndex = 0;
		}

		/// <summary>
		/// Same Yes/No pattern with Yes ("1") as the default.
		/// </summary>
		private void Cmbbox_IsLaterOn_Load()
		{
			cmbIsLaterOn.Items.Clear();
			cmbIsLaterOn.DisplayMember = "Text";
			cmbIsLaterOn.ValueMember = "Value";		
			cmbIsLaterOn.Items.Add(new ComboboxItem { Text = "Yes", Value = "1" });
			cmbIsLaterOn.Items.Add(new ComboboxItem { Text = "No", Value = "0" });
			cmbIsLaterOn.SelectedIndex = 0;
		}

		/// <summary>
		/// Same Yes/No pattern with Yes ("1") as the default.
		/// </summary>
		private void Cmbbox_IsTakeComm_Load()
		{
			cmbIsTakeComm.Items.Clear();
			cmbIsTakeComm.DisplayMember = "Text";
			cmbIsTakeComm.ValueMember = "Value";		
			cmbIsTakeComm.Items.Add(new ComboboxItem { Text = "Yes", Value = "1" });
			cmbIsTakeComm.Items.Add(new ComboboxItem { Text = "No", Value = "0" });
			cmbIsTakeComm.SelectedIndex = 0;
		}
		/// <summary>
		/// Same Yes/No pattern for the non-tax item choice, with Yes ("1") as the default.
		/// </summary>
		private void Cmbbox_Tckn_Load()
		{
			cmbNonTaxItemTckn.Items.Clear();
			cmbNonTaxItemTckn.DisplayMember = "Text";
			cmbNonTaxItemTckn.ValueMember = "Value";		
			cmbNonTaxItemTckn.Items.Add(new ComboboxItem { Text = "Yes", Value = "1" });
			cmbNonTaxItemTckn.Items.Add(new ComboboxItem { Text = "No", Value = "0" });
			cmbNonTaxItemTckn.SelectedIndex = 0;
		}
		
		/// <summary>
		/// Same pattern but with No listed first, so the default currency flag is "0";
		/// BtnDoPayment_Click reads the Value of the selected item.
		/// </summary>
		private void Cmbbox_CurrencyFlag_Load()
		{
			cmbDoPaymentCurrencyFlag.Items.Clear();
			cmbDoPaymentCurrencyFlag.DisplayMember = "Text";
			cmbDoPaymentCurrencyFlag.ValueMember = "Value";		
			cmbDoPaymentCurrencyFlag.Items.Add(new ComboboxItem { Text = "No", Value = "0" });
			cmbDoPaymentCurrencyFlag.Items.Add(new ComboboxItem { Text = "Yes", Value = "1" });
			cmbDoPaymentCurrencyFlag.SelectedIndex = 0;
		}

        /// <summary>
        /// Displays messages at the main text box
        /// </summary>
        /// <param name="type">MessageType</param>
        /// <param name="msg">Message</param>
        [STAThread]
        public void DisplayData(MessageType type, string msg)
        {
            // Invoke runs the update on the thread that owns rtbDisplay, so this method can be
            // called from another thread; the call waits until the UI thread has finished the
            // update.
            rtbDisplay.Invoke(new EventHandler(delegate
            {
                // Clears any selected text before the bold font and the colour for this message
                // type are set.
                rtbDisplay.SelectedText = string.Empty;
                rtbDisplay.SelectionFont = new Font(rtbDisplay.SelectionFont, FontStyle.Bold);
                // MessageColor is indexed by the numeric value of the MessageType, so its entries
                // must follow the enum order.
                rtbDisplay.SelectionColor = MessageColor[(int)type];
                rtbDisplay.AppendText(msg);
                rtbDisplay.ScrollToCaret();
            }));
        }

        #endregion

        #region Form1 Events

        /// <summary>
        /// Saves the link settings chosen on the form so the next start reconnects the same way,
        /// then closes the link and disposes the device notifier.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            string bIp = IpTxtBox.Text;
            string bPort = txtServerPort.Text;
            string bCommPort = cboPort.Text;
            // TCPIP is the fallback when the radio pair is in neither clear state.
            COMMTYPE commMode = COMMTYPE.TCPIP;

            if (rdoSerialPort.Checked && !rdoIp.Checked)
            {
                commMode = COMMTYPE.RS232;
            }
            else if (!rdoSerialPort.Checked && rdoIp.Checked)
            {
                commMode = COMMTYPE.TCPIP;
            }

            // A server port text that does not parse as an Int32, such as an empty box on a serial
            // link, is saved as the default port 41200.
            int serverPort;
            if (!int.TryParse(bPort, out serverPort)) serverPort = 41200;
            paygo.paygo_SetCommunicateConfig((int)commMode, bCommPort, bIp, serverPort);
            paygo.paygo_CloseComm();
            serialNtf.Dispose();
        }

        #endregion

        #region COM Port

        private void CmbRefreshPorts_Click(object sender, EventArgs e)
        {
            SetPortNameValues(this.cboPort);
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
            // The button is disabled during the blocking open and echo, then enabled again
            // afterwards.
            btnOpen.Enabled = false;

            // Forcing the serial radio makes the notifier and the closing save treat the link as
            // serial from now on.
            rdoSerialPort.Checked = true;
            rdoIp.Checked = false;

            string bIp = IpTxtBox.Text;
            string bPort = txtServerPort.Text;
            string bCommPort = cboPort.Text;
            PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

            paygo.paygo_OpenSerialPortAndGMP3Echo_ToDevice(bCommPort,
             bIp, bPort, ref rspPrms);
	     SerialNotify.m_PortName = bCommPort;

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            Display_GMP3Echo_Members(rtbDisplay, rspPrms);

            btnOpen.Enabled = true;
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            // Re-enables the open button and closes whichever link paygo has open.
            btnOpen.Enabled = true;
            paygo.paygo_CloseComm();
        }

        #endregion

        #region TCP/IP
        private bool isIp(string ip)
        {
            if (String.IsNullOrEmpty(ip))
                return false;

            ip = ip.Trim();
            // Each octet alternative covers 250-255, 200-249 or one to three digits with an
            // optional leading 0 or 1, so "010" also matches as an octet.
            string pattern = @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$";
            return Regex.IsMatch(ip, pattern);
        }

        private void BtnConnect_Click(object sender, EventArgs e)
        {
            // The button is disabled during the blocking connect and echo, then enabled again
            // afterwards.
            btnConnect.Enabled = false;

            // Forcing the TCP/IP radio makes the notifier ignore device events and makes the
            // closing save store TCPIP.
            rdoSerialPort.Checked = false;
            rdoIp.Checked = true;

            string bIp = IpTxtBox.Text;
            string bPort = txtServerPort.Text;
            string bCommPort = cboPort.Text;
            PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

            paygo.paygo_OpenTcpIpAndGMP3Echo_ToDevice(bCommPort,
             bIp, bPort, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            Display_GMP3Echo_Members(rtbDisplay, rspPrms);

            btnConnect.Enabled = true;
        }

        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            // Re-enables the connect button and closes whichever link paygo has open.
            btnConnect.Enabled = true;
            paygo.paygo_CloseComm();
        }

        #endregion

        #region GMP3

        /// <summary>
        /// GMP3 Echo Command
        /// </summary>
        private void BtnEcho_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

            // Sends a GMP3 echo over the link that is already open; no port is opened here.
            paygo.paygo_GMP3Echo_ToDevice(ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            Display_GMP3Echo_Members(rtbDisplay, rspPrms);
        }

        private void BtnPair_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.EchoRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.EchoRspParams();

            // Runs GMP3 pairing on the open link; the reply comes back in the same echo response
            // shape and is printed the same way.
            paygo.paygo_GMP3Pair_ToDevice(ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            Display_GMP3Echo_Members(rtbDisplay, rspPrms);
        }
        #endregion

        #region ECR_INTERFACE

        /// <summary>
        /// Queries device status over the open link and prints the reply. The TranStatus field is
        /// labelled DocumentStatus on screen, as in the other handlers.
        /// </summary>
        private void ButtonPing_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PingRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.PingRspParams();

            paygo.paygo_Ping_ToDevice(ref rspPrms);
            
            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
            DisplayMember(rtbDisplay, "AppVersion", rspPrms.AppVersion);
            DisplayMember(rtbDisplay, "TranDate", rspPrms.TranDate);
            DisplayMember(rtbDisplay, "TranTime", rspPrms.TranTime);
            DisplayMember(rtbDisplay, "ZNum", rspPrms.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", rspPrms.ReceiptNum);
            DisplayMember(rtbDisplay, "EJNum", rspPrms.EJNum);
            DisplayMember(rtbDisplay, "Amount", rspPrms.Amount);
            DisplayMember(rtbDisplay, "FiscalId", rspPrms.FiscalId);
            DisplayMember(rtbDisplay, "CashierId", rspPrms.CashierId);
            DisplayMember(rtbDisplay, "EcrMode", rspPrms.EcrMode);
            DisplayMember(rtbDisplay, "EcrLocation", rspPrms.EcrLocation);
        }

        private void ButtonCashierLogin_Click(object sender, EventArgs e)
        {
            // The cashier index is taken from the combo's text, not its SelectedIndex, so what the
            // list shows is what is sent.
            string bCashierIdx = cmbCashierLogin_CashierIdx.Text;
            string bCashierPwd = txtCashierPwd.Text;
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            paygo.paygo_CashierLogin_ToDevice(bCashierIdx, bCashierPwd, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }

        private void BtnSetHeader_Click(object sender, EventArgs e)
        {
            string bMessage = "";
			List<TextBox> txtHdr = new List<TextBox>();
			List<CheckBox> chck = new List<CheckBox>();
			chck.Add(cbLine0);
			chck.Add(cbLine1);
			chck.Add(cbLine2);
			chck.Add(cbLine3);
			chck.Add(cbLine4);
			chck.Add(cbLine5);
			chck.Add(cbLine6);
			chck.Add(cbLine7);
			txtHdr.Add(txtHeaderLine0);
			txtHdr.Add(txtHeaderLine1);
			txtHdr.Add(txtHeaderLine2);
			txtHdr.Add(txtHeaderLine3);
			txtHdr.Add(txtHeaderLine4);
            txtHdr.Add(txtHeaderLine5);
			txtHdr.Add(txtHeaderLine6);
			txtHdr.Add(txtHeaderLine7);
			// A box is matched to its text box by position, so both lists must be in the same
			// order. This step changes the text boxes themselves, so the space stays on the form
			// after sending.
			foreach(var a in chck)
			{
				if(a.Checked)
				{
					txtHdr[chck.IndexOf(a)].Text = " ";
				}
			}

			int i = 0;
			foreach(var t in txtHdr)
			{	
				// Empty, unchecked lines are left out entirely, so the device receives only the
				// indexes present.
				if(t.Text.Length > 0)
				{
					bMessage += "\n";
					bMessage += txtHdr.IndexOf(t).ToString();
					bMessage += t.Text;
				}
				i++;
			}
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            paygo.paygo_SetHeader_ToDevice(bMessage, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }

        /// <summary>
        /// Swaps six characters for six others by pairing each entry of tlt with the entry of tlt1
        /// at the same index and applying the pairs in order; all other characters pass through
        /// unchanged.
        /// </summary>
        public static string TrCharReplace(string str)
		{		
			char[] tlt = new char[6] { 'ð','þ','ý','Þ','Ý','Ð'};
			char[] tlt1 = new char[6] { 'ğ','ş','ı','Ş','İ','Ğ'};
			
			for(int i =0; i < tlt.Length ; i++)
			{
				str = str.Replace(tlt[i],tlt1[i]);
			}	
			return str;
        }

        #endregion

        #region CarPark
        private void BtnCarPark_Click(object sender, EventArgs e)
        {
            String Amount = txtCarPark_Amount.Text;
            // Only the first two characters of the chosen payment type text are sent; text shorter
            // than two characters makes Substring throw.
            String PaymentType = cmbCarPark_PaymentType.Text.Substring(0, 2);
            String PlateNO = txtCarPark_PlateNO.Text;
            PAYGO_OKC.PAYGO_OKC.CarParkRspParams rspPrms1;
            rspPrms1 = new PAYGO_OKC.PAYGO_OKC.CarParkRspParams();

            paygo.paygo_CarPark_ToDevice((string) Amount, (string) PaymentType, (string)PlateNO, ref rspPrms1);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms1.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms1.TranStatus);
            DisplayMember(rtbDisplay, "ZNum", rspPrms1.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", rspPrms1.ReceiptNum);
            DisplayMember(rtbDisplay, "Amount", rspPrms1.Amount);
        }
        #endregion

        #region DOTRANSACTION
        /// <summary>
        /// Sends one sale line built from the form's fields, together with a free-text block for
        /// the receipt end message, then prints the sale reply.
        /// </summary>
        private void BtnDoTransaction_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.DoTransReqParams doTranDataPrms;
            doTranDataPrms = new PAYGO_OKC.PAYGO_OKC.DoTransReqParams();
            
            PAYGO_OKC.PAYGO_OKC.DoTranRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.DoTranRspParams();

            // The nested free-text request gets its own instance, so its format, layout and
            // message can be set below.
            doTranDataPrms.freeTextReqPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();

            doTranDataPrms.Amount = txtDoTranAmount.Text;
            doTranDataPrms.ProcessType = cmbDoTranTranType.Text;
            doTranDataPrms.DepartmentId = cmbDoTranDepId.Text;
            doTranDataPrms.PLUID = txtDoTranPLUId.Text;
            doTranDataPrms.NonTaxId = txtDoTranNonTaxId.Text;
            doTranDataPrms.Quantity = txtDoTranQuantity.Text;
            doTranDataPrms.UnitPrice = txtUnitPrice.Text;
            doTranDataPrms.Barcode = txtDoTranBarcode.Text;
            doTranDataPrms.Rate = txtDoTranRate.Text;
            doTranDataPrms.ItemName = txtDoTranItemName.Text;
            doTranDataPrms.TranId = txtDoTranTranId.Text;
            doTranDataPrms.CollectionId = cmbCollection.Text;
            doTranDataPrms.freeTextReqPrms.FreeText_Format = cmbDoTrn_Format.Text;
            doTranDataPrms.freeTextReqPrms.FreeText_Duzen = cmbDoTrn_Duzen.Text;
            doTranDataPrms.freeTextReqPrms.FreeText_Msg = txtDoTrnRcptEndMsg.Text;

            paygo.paygo_DoTran_ToDevice(doTranDataPrms, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
            DisplayMember(rtbDisplay, "ZNum", rspPrms.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", rspPrms.ReceiptNum);
            // SubTotalAmonut is the field's own spelling in the response type.
            DisplayMember(rtbDisplay, "SubTotalAmonut", rspPrms.SubTotalAmonut);
            DisplayMember(rtbDisplay, "SoldItems", rspPrms.SoldItems);
        }
        #endregion

        #region DOPAYMENT
        /// <summary>
        /// Sends a payment built from the payment type, amount, currency index, exchange rate and
        /// currency flag, then prints the payment reply.
        /// </summary>
        private void BtnDoPayment_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.DoPaymentReqParams doPaymentPrms;
            doPaymentPrms = new PAYGO_OKC.PAYGO_OKC.DoPaymentReqParams();
            
            PAYGO_OKC.PAYGO_OKC.DoPaymentRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.DoPaymentRspParams();

            doPaymentPrms.PaymentType = cmbDoPaymentPaymentType.Text;
            doPaymentPrms.Amount = txtDoPaymentAmount.Text;
            doPaymentPrms.CurrencyIndex = cmbDoPaymentCurrencyIndex.Text;
            doPaymentPrms.ExcRate = txtDoPymntExcRate.Text;
            // The flag is cleared first and then set to the Value of the selected ComboboxItem:
            // "0" for No or "1" for Yes. The cast relies on the items added in
            // Cmbbox_CurrencyFlag_Load, and a SelectedIndex of -1 would throw.
            doPaymentPrms.CurrencyFlag_value = "";
			ComboboxItem currencyFlag = (ComboboxItem)cmbDoPaymentCurrencyFlag.Items[this.cmbDoPaymentCurrencyFlag.SelectedIndex];
			doPaymentPrms.CurrencyFlag_value = currencyFlag.Value;
            paygo.paygo_DoPayment_ToDevice(doPaymentPrms, ref rspPrms); 

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
            DisplayMember(rtbDisplay, "ZNum", rspPrms.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", rspPrms.ReceiptNum);
            DisplayMember(rtbDisplay, "Amount", rspPrms.Amount);
            DisplayMember(rtbDisplay, "AcquirerId", rspPrms.AcquirerId);
            DisplayMember(rtbDisplay, "RemainAmount", rspPrms.RemainAmount);
            DisplayMember(rtbDisplay, "PaymentType", rspPrms.PaymentType);
            DisplayMember(rtbDisplay, "PaymentName", rspPrms.PaymentName);
       }

        #endregion

        #region RECEIPTINQ
        private void BtnReceiptInq_Click(object sender, EventArgs e)
        {
            // The Z count and receipt sequence are sent as typed, with no checks here.
            String bCount = txtReceiptInqZ.Text;
            String bDocSeq = txtReceiptInqR.Text;
            PAYGO_OKC.PAYGO_OKC.ReceiptInqRspParams rspPrms1;
            rspPrms1 = new PAYGO_OKC.PAYGO_OKC.ReceiptInqRspParams();

            paygo.paygo_ReceiptInq_ToDevice((string)bCount, (string)bDocSeq, ref rspPrms1);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms1.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms1.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rspPrms1.ReportSoftCopy);
        }
        #endregion

        #region DAILYTOTALS
        private void BtnDailyTotals_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetDailyTotalsRspParams rspPrms1;
            rspPrms1 = new PAYGO_OKC.PAYGO_OKC.GetDailyTotalsRspParams();

            // Takes no input; the totals come back as one DailyTotals value, which is printed as
            // returned.
            paygo.paygo_GetDailyTotals_ToDevice(ref rspPrms1);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms1.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms1.TranStatus);
            DisplayMember(rtbDisplay, "DailyTotals", rspPrms1.DailyTotals);
        }
        #endregion

        #region FREEPRINT
        private void BtnFreePrint_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.FreeTextReqParams freeTextDataPrms;
            freeTextDataPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();

            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            // The format and layout come from the combo texts and the message from the text box,
            // with no checks here.
            freeTextDataPrms.FreeText_Format = cmbFreePrint_Format.Text;
            freeTextDataPrms.FreeText_Duzen = cmbFreePrint_Duzen.Text;
            freeTextDataPrms.FreeText_Msg = txtFreePrintMsg.Text;

            paygo.paygo_FreePrint_ToDevice(freeTextDataPrms, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }
        #endregion

        #region GETEXCHANGE
        private void BtnGetExchange_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetExchangeRspParams rspPrms1;
            rspPrms1 = new PAYGO_OKC.PAYGO_OKC.GetExchangeRspParams();

            // Takes no input; the currency table is printed as returned.
            paygo.paygo_GetExchange_ToDevice(ref rspPrms1);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms1.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms1.TranStatus);
            DisplayMember(rtbDisplay, "CurrTable", rspPrms1.CurrTable);
        }
        #endregion

        #region GETVATRATES
        /// <summary>
        /// Prints the error code and status. Then, only on success and outside async mode, it
        /// splits VatRates into eight rates.
        /// </summary>
        private void BtnGetVatRates_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetVatRatesRspParams rspPrms1;
            rspPrms1 = new PAYGO_OKC.PAYGO_OKC.GetVatRatesRspParams();

            paygo.paygo_GetVatRates_ToDevice(ref rspPrms1);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms1.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms1.TranStatus);

            // Success means InternalErrNum and VatRates are both present and the error number
            // parses to 0; a non-numeric error number makes Convert throw.
            if ((rspPrms1.InternalErrNum != null) && (rspPrms1.VatRates != null) && (Convert.ToUInt32(rspPrms1.InternalErrNum) == 0))
            {
                // In async mode the handler stops here without printing the table.
                if (paygo.g_bAsync)
                {
                    return;
                }
                // VatRates is read as eight fixed four-character fields at offsets 0, 4 and so on
                // up to 28. Each field is parsed as an unsigned number, so leading zeros drop; for
                // example, "0018" prints 18. A string shorter than 32 characters makes Substring
                // throw partway through the table.
                rtbDisplay.AppendText("======== VAT RATES ======== \n");
                rtbDisplay.AppendText("VAT 1 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(0, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 2 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(4, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 3 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(8, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 4 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(12, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 5 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(16, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 6 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(20, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 7 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(24, 4)).ToString() + "\n");
                rtbDisplay.AppendText("VAT 8 RATE....: " + Convert.ToUInt32(rspPrms1.VatRates.Substring(28, 4)).ToString() + "\n");
            }
        }
        #endregion

        #region POWEROFF
        private void BtnPowerOFF_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            // Sends the power off command and prints only the common reply fields.
            paygo.paygo_PowerOFF_ToDevice(ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }
        #endregion

        #region SETPLU
        /// <summary>
        /// Defines one PLU item from the form's text boxes and combo, then prints the common reply.
        /// </summary>
        private void BtnSetPLU_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.SetPLUReqParams setPLUPrms;
            setPLUPrms = new PAYGO_OKC.PAYGO_OKC.SetPLUReqParams();

            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            setPLUPrms.Amount = txtSetPLUAmount.Text;
            setPLUPrms.PLUNo = txtPluNo.Text;
            setPLUPrms.Barcode = txtSetPLUBarcode.Text;
            setPLUPrms.ItemName = txtSetPluItemName.Text;
            setPLUPrms.GroupNo = txtSetPLUGroupNo.Text;
            setPLUPrms.StockControl = cmbStockControl.Text;
            setPLUPrms.StockPiece = txtSetPLUStockPiece.Text;
            // The slip flag is sent as "1" when the checkbox is ticked and "0" otherwise.
            setPLUPrms.PrintPLUSlip = chckBoxPrintPLUSlip.Checked ? "1" : "0";

            paygo.paygo_SetPLU_ToDevice(setPLUPrms, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }
        #endregion
    }
}
