/*
 * Handlers the designer parts wire but no other part holds: the digit-only key filters of the
 * numeric boxes, the restart button, the report pages and menu items whose codes no other part
 * sends, the bank slip type combo, the transaction type combo and the Clear button. Device jobs
 * follow the other handlers: build the request from the controls, call one paygo_..._ToDevice
 * method, then print the command name and the reply fields to rtbDisplay.
 */
using System;
using System.Windows.Forms;
using PAYGO_OKC;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        // Report codes of the pages below. They follow the scheme of the codes the other parts
        // send: the family digit (2 Z, 3 electronic journal, 4 fiscal memory) and, for ranges,
        // 01 by date and 02 by Z number, as in 0x341001/0x341002 and 0x400101.
        private const int RptZCopy = 0x350000, RptBankSlipCopy = 0x360000, RptFMZDetailZZ = 0x400102,
            RptFMZSummaryDD = 0x400201, RptFMZSummaryZZ = 0x400202, RptFMSale = 0x400301, RptAudit = 0x500000;

        #region KEY FILTERS
        // Each numeric box accepts digits and control keys such as Backspace only.
        private void TxtVkn_KeyPress_1(object sender, KeyPressEventArgs e)
        {
            // Setting Handled drops the key before the box shows it, so letters, spaces, signs and
            // decimal points never appear, while Backspace and other control characters still
            // reach the box.
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Since only digits are accepted, an amount typed here can hold no decimal separator and
        /// is entered as one whole number.
        /// </summary>
        private void TxtRcptBegin_Amount_KeyPress_1(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// The same digit test guards the transaction amount, so that box also holds only digits
        /// and no separator.
        /// </summary>
        private void TxtDoTranAmount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtDoTranBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtDoTranQuantity_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtDoPaymentAmount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetDepUnitAmt_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetDepLimitAmt_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetGroupNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// This box and the one below bound a PLU range, and both take digits only.
        /// </summary>
        private void TxtGetPLUListPLU1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtGetPLUListPLU2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPluNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetPLUAmount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetPLUGroupNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSetPLUStockPiece_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptInqZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptInqR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// The Z number typed here is the one BtnFMReport_Sale_Click puts into StartZNo.
        /// </summary>
        private void TxtFMReport_Sale_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// This box and TxtFMReport_ZDetail_Z2 give the start and end Z numbers that
        /// BtnFMReport_ZDetail_ZZ_Click sends.
        /// </summary>
        private void TxtFMReport_ZDetail_Z1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtFMReport_ZDetail_Z2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// This box and TxtFMReport_ZSummry_Z2 give the range for BtnFMReport_ZSummry_ZZ_Click.
        /// </summary>
        private void TxtFMReport_ZSummry_Z1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtFMReport_ZSummry_Z2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// The periodic and single copy boxes from here on take Z and receipt numbers, which are
        /// digits only.
        /// </summary>
        private void TxtPeriodicZR_RCpyStartZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPeriodicZR_RCpyStartR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPeriodicZR_RCpyFinishZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPeriodicZR_RCpyFinishR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPeriodicZT_RCpyStartZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtPeriodicZT_RCpyFinishZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSingleDTR_RCpyStartR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSingleZR_RCpyStartZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtSingleZR_RCpyStartR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptDetailZR_StartZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptDetailZR_StartR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptDetailZR_FinishZ_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtReceiptDetailZR_FinishR_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtXPLUSaleP1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtXPLUSaleP2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtXPLUPgmP1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtXPLUPgmP2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtZPLUSaleP1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void TxtZPLUSaleP2_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }
        #endregion

        #region JOBS
        /// <summary>
        /// Restarts the register application and prints the common reply, like power off.
        /// </summary>
        private void BtnRestartEcrApp_Click(object sender, EventArgs e)
        {
            // The reply object is created before the call because a ref argument must already be
            // assigned.
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms;
            rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            // The device fills rspPrms in place through the ref parameter, and the printing below
            // reads it afterwards.
            paygo.paygo_RestartApp_ToDevice(ref rspPrms);

            // The command name comes from the tag of the last reply the library stored, not from
            // rspPrms, so it is read only after the call returns.
            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            // TranStatus is printed under the label DocumentStatus, the same label SendReport
            // uses.
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }

        /// <summary>
        /// Sends one report request with every field empty except those given, and prints the
        /// reply with its soft copy, as the report handlers in Form1.Commands.cs do.
        /// </summary>
        private void SendReport(int code, PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req)
        {
            // A new reply object is made for each request, so fields from an earlier report never
            // carry over.
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            // The code becomes lowercase hex of at least three digits, so RptZCopy 0x350000 goes
            // out as "350000" and RptFMZDetailZZ 0x400102 as "400102". Padding to three digits
            // matters only for codes below 0x100, and none of the codes here are that small.
            req.ReportType = string.Format("{0:x3}", code);
            // The request already carries every field the page set, and ReportType is written into
            // it just before it is sent.
            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            // The soft copy of the report is printed after the status so the whole reply shows in
            // one block.
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }

        /// <summary>
        /// Builds the base request that every report page starts from.
        /// </summary>
        private static PAYGO_OKC.PAYGO_OKC.PrintReportReqParams EmptyReport()
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            // The chained assignments give each text field an empty string, so a field a page does
            // not set goes out empty.
            req.AcquirerId = req.ZNum = req.ReceiptNum = req.StartDate = req.EndDate = req.StartTime = req.EndTime = "";
            req.StartZNo = req.EndZNo = req.StartRNo = req.EndRNo = req.StartPLUNo = req.EndPLUNo = "";
            return req;
        }

        // REPORT - Z REPORT COPY (ZNo)
        private void BtnZReport_Copy_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            req.ZNum = txtZReportCopy_ZNo.Text;
            // Only an empty box is refused here; whatever the box holds is otherwise sent as
            // typed.
            if (req.ZNum.Length > 0)
                SendReport(RptZCopy, req);
            else MessageBox.Show("The request field cannot be empty!");
        }

        // REPORT - FM REPORT - Z DETAIL - (ZNoAndZNo)
        private void BtnFMReport_ZDetail_ZZ_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            req.StartZNo = txtFMReport_ZDetail_Z1.Text;
            req.EndZNo = txtFMReport_ZDetail_Z2.Text;
            // Both ends of the range must be filled in. The two numbers are not compared here and
            // go to the device as typed.
            if (req.StartZNo.Length > 0 && req.EndZNo.Length > 0)
                SendReport(RptFMZDetailZZ, req);
            else MessageBox.Show("The request field cannot be empty!");
        }

        // REPORT - FM REPORT - Z SUMMARY - (DateAndDate)
        private void BtnFMReport_ZSummry_DD_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            // A date picker always holds a value, so this page has no empty check. Each date
            // becomes six digits, two each for year, month and day.
            req.StartDate = dtpFMReport_ZSummry_D1.Value.ToString("yyMMdd");
            req.EndDate = dtpFMReport_ZSummry_D2.Value.ToString("yyMMdd");
            SendReport(RptFMZSummaryDD, req);
        }

        // REPORT - FM REPORT - Z SUMMARY - (ZNoAndZNo)
        private void BtnFMReport_ZSummry_ZZ_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            req.StartZNo = txtFMReport_ZSummry_Z1.Text;
            req.EndZNo = txtFMReport_ZSummry_Z2.Text;
            // As on the Z detail page, both range ends are required and are sent as typed.
            if (req.StartZNo.Length > 0 && req.EndZNo.Length > 0)
                SendReport(RptFMZSummaryZZ, req);
            else MessageBox.Show("The request field cannot be empty!");
        }

        // REPORT - FM REPORT - SALES (ZNo)
        private void BtnFMReport_Sale_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            // A single Z number goes into StartZNo, and EndZNo stays empty.
            req.StartZNo = txtFMReport_Sale.Text;
            if (req.StartZNo.Length > 0)
                SendReport(RptFMSale, req);
            else MessageBox.Show("The request field cannot be empty!");
        }

        // REPORT - BANK ADDITIONAL COPY (AcquirerId, ZNo, ReceiptNo)
        private void BtnBankSlipCopy_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = EmptyReport();
            req.AcquirerId = txtSlipCopy_AcquirerID.Text;
            req.ZNum = txtSlipCopy_ZNo.Text;
            req.ReceiptNum = txtSlipCopy_FisNo.Text;
            // Only the Z and receipt numbers are required. The acquirer id may be empty, or may
            // already hold the prefix that CmbPrintReportSlipType_SelectedIndexChanged copied from
            // the chosen bank line.
            if (req.ZNum.Length > 0 && req.ReceiptNum.Length > 0)
                SendReport(RptBankSlipCopy, req);
            else MessageBox.Show("The request field cannot be empty!");
        }

        /// <summary>
        /// Fills the slip type list with the banks the register reports, one line each, the first
        /// time the list is clicked.
        /// </summary>
        private void CmbPrintReportSlipType_Click(object sender, EventArgs e)
        {
            // The device is asked only while the list is empty. If a reply adds no lines, the next
            // click asks again.
            if (cmbPrintReportSlipType.Items.Count > 0)
                return;
            PAYGO_OKC.PAYGO_OKC.GetBankListRspParams response = new PAYGO_OKC.PAYGO_OKC.GetBankListRspParams();

            // The bank list reply is filled in place through the ref parameter.
            paygo.paygo_GetBankList_ToDevice(ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            // The raw bank data is printed as received, before it is split into list items.
            DisplayMember(rtbDisplay, "SentBankData", response.SentBankData);
            // When the reply carries no bank data, the list is left as it was.
            if (response.SentBankData != null)
                foreach (string bank in response.SentBankData.Split('\n'))
                    if (bank.Length > 0)
                        cmbPrintReportSlipType.Items.Add(bank);
        }

        /// <summary>
        /// The acquirer id is the first four characters of the chosen bank line.
        /// </summary>
        private void CmbPrintReportSlipType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reads the shown text of the chosen line rather than its index, since the items are
            // the raw bank lines.
            string bank = cmbPrintReportSlipType.Text;
            // For example, a line beginning "0012" puts "0012" into the acquirer box. A line
            // shorter than four characters is copied whole, and a blank choice clears the box.
            txtSlipCopy_AcquirerID.Text = bank.Length >= 4 ? bank.Substring(0, 4) : bank;
        }

        // REPORT - AUDIT REPORT
        private void TsAuditMyReport_Click(object sender, EventArgs e)
        {
            // The audit report takes no range or number, so the empty base request is sent
            // unchanged.
            SendReport(RptAudit, EmptyReport());
        }

        /// <summary>
        /// Clears only the output pane and sends nothing to the device.
        /// </summary>
        private void Clear_Button_Click(object sender, EventArgs e)
        {
            rtbDisplay.Clear();
        }

        /// <summary>
        /// Enables the inputs the chosen process type uses, by the rules BtnAddBatch_Click checks:
        /// A1 sends only the free text, A7 and AA take no item fields, A5 and A6 take a rate and A4
        /// an amount.
        /// </summary>
        private void CmbDoTranTranType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each item in the list must begin with its two-character code, for example "A5 ..."
            // gives "A5".
            string type = cmbDoTranTranType.Text.Substring(0, 2);
            // For example, with A4 item is true, so the item fields, the amount and the rate
            // follow from that choice. With A1, A7 or AA every item field is disabled. Controls
            // not set here keep their current state.
            bool item = type != "A1" && type != "A7" && type != "AA";
            cmbDoTranDepId.Enabled = item;
            cmbCollection.Enabled = item;
            txtDoTranPLUId.Enabled = item;
            txtDoTranNonTaxId.Enabled = item;
            txtDoTranQuantity.Enabled = item;
            txtUnitPrice.Enabled = item;
            txtDoTranBarcode.Enabled = item;
            txtDoTranItemName.Enabled = item;
            txtDoTranTranId.Enabled = item;
            // The amount is open for item types other than A5 and A6. With A4 it is enabled and
            // the rate is not; with A5 the amount is disabled.
            txtDoTranAmount.Enabled = item && type != "A5" && type != "A6";
            // The rate is enabled only for A5 and A6, so A1, A7 and AA get neither an amount nor a
            // rate.
            txtDoTranRate.Enabled = type == "A5" || type == "A6";
        }
        #endregion
    }
}
