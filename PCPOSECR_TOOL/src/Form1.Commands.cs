/*
 * Button and menu handlers for the main form, which drive a fiscal cash register through the paygo
 * field. Every handler that contacts the device follows the same steps: it fills a request object
 * from text boxes, combo boxes or date pickers, then calls a paygo_..._ToDevice method that fills
 * a response object passed by ref. It then writes the command tag and the response fields into
 * rtbDisplay. The command tag is read from the shared paygo.TranPrms.rspMem after the call, so it
 * reflects whichever call completed last. Menu items that need user input never call the device
 * themselves; they swap the report tabs to a single input page whose button sends the request.
 */
using System;
using System.Windows.Forms;
using PAYGO_OKC;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        #region PLU FUNCTIONS
        /// <summary>
        /// Sends the two PLU text values exactly as typed, neither trimmed nor checked for
        /// emptiness. The reply is read into a GetDepListRspParams, the same response type the
        /// department list uses, so the result is shown from its DepartmentInfo member.
        /// </summary>
        private void BtnGetPLUList_Click(object sender, EventArgs e)
        {
            string GetPLUListParam1 = txtGetPLUListPLU1.Text;
            string GetPLUListParam2 = txtGetPLUListPLU2.Text;

            PAYGO_OKC.PAYGO_OKC.GetDepListRspParams rsp = new PAYGO_OKC.PAYGO_OKC.GetDepListRspParams();
            // The response object is created fresh just before the call and passed by ref, so the
            // members displayed below hold only what this call wrote into it.
            paygo.paygo_GetPLUList_ToDevice(GetPLUListParam1, GetPLUListParam2, ref rsp);

            // ResponsedTag is read from the shared paygo.TranPrms state, not from rsp, so this
            // line must follow the device call; moved earlier, it would show the tag left by the
            // previous command.
            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "DepartmentInfo", rsp.DepartmentInfo);

        }
        // PLU - SET DEPARTMENT
        private void BtnSetDepartment_Click(object sender, EventArgs e)
        {
            // All five request fields are copied as raw text. A combo box's Text gives the
            // selected item's text or whatever was typed, and nothing here checks for empty
            // values, so the request is always sent.
            PAYGO_OKC.PAYGO_OKC.SetDepartmentListReqParams req = new PAYGO_OKC.PAYGO_OKC.SetDepartmentListReqParams();
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            req.Amount = txtSetDepUnitAmt.Text;
            req.DepartmentId = cmbSetDepId.Text;
            req.VatGroup = cmbSetDepTaxId.Text;
            req.ItemName = txtSetDepName.Text;
            req.DepLimitAmount = txtSetDepLimitAmt.Text;
            // CommonRspParams is only read for its error number and status below, so no payload
            // member is displayed for this command.
            paygo.paygo_SetDepList_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);

        }
        // PLU - GET DEPARTMENT
        private void BtnGetDepList_Click(object sender, EventArgs e)
        {
            // The department list call takes no request object, only the response, so there is
            // nothing to validate before sending; DepartmentInfo is shown as returned.
            PAYGO_OKC.PAYGO_OKC.GetDepListRspParams rsp = new PAYGO_OKC.PAYGO_OKC.GetDepListRspParams();

            paygo.paygo_GetDepList_ToDevice(ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "DepartmentInfo", rsp.DepartmentInfo);

        }
        // PLU - SET GROUP
        private void BtnSetGroup_Click(object sender, EventArgs e)
        {
            // Same pattern as setting a department: the group number, department and name go out
            // as typed, with no emptiness check, and only the error number and status come back
            // for display.
            PAYGO_OKC.PAYGO_OKC.SetGroupReqParams req = new PAYGO_OKC.PAYGO_OKC.SetGroupReqParams();
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rsp = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            req.GroupNo = txtSetGroupNo.Text;
            req.DepartmentId = cmbSetGroupDepId.Text;
            req.GroupName = txtSetGroupName.Text;
            paygo.paygo_SetGroup_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);

        }
        #endregion
        #region SUMMARIZED REPORTS
        // REPORT - X DAILY
        private void TsXDaily_Click(object sender, EventArgs e)
        {
            // A summarized X report needs no range, so every field except ReportType is an empty
            // string. Every report handler in this form still assigns all fourteen fields, even
            // the ones it leaves empty.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            // The x3 format writes the value as lowercase hex with at least three digits. Every
            // code in this form already has six digits, so 0x100000 becomes the string 100000 and
            // the padding never takes effect.
            req.ReportType = string.Format("{0:x3}", 0x100000);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            // ReportSoftCopy holds the report text returned in the response, and it is shown after
            // the status fields.
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);

        }
        // REPORT - X PLU SALE
        private void TsXPLUSale_Click(object sender, EventArgs e)
        {
            // Shows only the X PLU sale input page. Clearing first means a single report page is
            // visible at a time. The page objects stay referenced by their fields, so they can be
            // removed and added back repeatedly. The device is contacted only when that page's
            // button is pressed.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpXPLUSale);
        }
        // REPORT - Z DAILY
        private void TsZDaily_Click(object sender, EventArgs e)
        {
            // Built exactly like the X daily request; only the ReportType code differs, 0x200000
            // here against 0x100000 there.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x200000);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }
        // REPORT - Z PLU SALE
        private void TsZPLU_Click(object sender, EventArgs e)
        {
            // Same single-page switch, this time to the Z PLU sale input page.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpZPLUSale);
        }

        // REPORT - EJ REPORT COPY
        private void TsZReportCopy_Click(object sender, EventArgs e)
        {
            // Same single-page switch, to the report copy page; no request is sent from here.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpReportCopy);
        }

        // REPORT - DETAILED REPORTS
        // - DETAILED DAILY - EJ
        private void TsEJDetail_Click(object sender, EventArgs e)
        {
            // Has no range fields; only the type code 0x310000, sent as the string 310000, sets
            // this request apart from the other summarized reports.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x310000);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }
        // - ENDED JOURNALS REPORT - Z DETAIL
        private void TsEJZDetail_Click(object sender, EventArgs e)
        {
            // Same empty-range request as the handler above, differing only in the code 0x320000.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x320000);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);

        }
        // - TS RECEIPT REPORT/DETAIL - DT
        private void TsEJDetail_DT_Click(object sender, EventArgs e)
        {
            // Switches to the receipt detail page that takes a date and time range.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpRDetailDT);
        }
        // - TS RECEIPT REPORT/DETAIL - ZR
        private void TsEJDetail_ZR_Click(object sender, EventArgs e)
        {
            // Switches to the receipt detail page that takes Z number and receipt number ranges.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpRDetailZR);
        }

        // REPORT - E.J REPORT COPY
        // TS SINGLE RECEIPT COPY - REQ(DateAndTime)
        private void TsEJRCopy_Single_DT_Click(object sender, EventArgs e)
        {
            // Switches to the single receipt copy page that takes a date and time.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpSingleDT);
        }
        // TS SINGLE RECEIPT COPY - REQ(DateTimeReceiptNo)
        private void TsEJRCopy_Single_DTR_Click(object sender, EventArgs e)
        {
            // Switches to the single receipt copy page that takes a date, time and receipt number.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpSingleDTR);
        }
        // TS SINGLE RECEIPT COPY - REQ(ZNoReceiptNo)
        private void TsEJRCopy_Single_ZR_Click(object sender, EventArgs e)
        {
            // Switches to the single receipt copy page that takes a Z number and a receipt number.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpSingleZR);
        }
        // TS PERIODIC RECEIPT COPY - REQ(DateAndTime)
        private void TsEJRCopy_Periodic_DT_Click(object sender, EventArgs e)
        {
            // Switches to the periodic receipt copy page that takes a date and time range.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpPeriodicDT);
        }
        // TS PERIODIC RECEIPT COPY - REQ(ZNoReceiptNo)
        private void TsEJRCopy_Periodic_ZR_Click(object sender, EventArgs e)
        {
            // Switches to the periodic receipt copy page that takes Z number and receipt number
            // ranges.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpPeriodicZR);
        }
        // TS PERIODIC RECEIPT COPY - REQ(ZNoTime)
        private void TsEJRCopy_Periodic_ZT_Click(object sender, EventArgs e)
        {
            // Switches to the periodic receipt copy page that takes a Z number range and a time
            // range.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpPeriodicZT);
        }

        // REPORT - F.M REPORT - Z DETAIL REPORT
        private void TsFMReport_ZDetail_DD_Click(object sender, EventArgs e)
        {
            // Switches to the fiscal memory Z detail page that takes two dates.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpFMReport_ZDetail_DD);
        }
        /// <summary>
        /// Companion to the handler above, showing the Z detail page with the Z-to-Z range instead.
        /// </summary>
        private void TsFMReport_ZDetail_ZZ_Click(object sender, EventArgs e)
        {
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpFMReport_ZDetail_ZZ);
        }


        // REPORT - F.M REPORT - Z SUMMARY REPORT
        private void TsFMReport_ZSummary_DD_Click(object sender, EventArgs e)
        {
            // Switches to the fiscal memory Z summary page with the date-to-date range.
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpFMReport_ZSummry_DD);
        }
        /// <summary>
        /// Companion to the handler above, showing the Z summary page with the Z-to-Z range.
        /// </summary>
        private void TsFMReport_ZSummary_ZZ_Click(object sender, EventArgs e)
        {
            TabReports.TabPages.Clear();
            TabReports.TabPages.Add(tpFMReport_ZSummry_ZZ);
        }

        #endregion

        #region REPORT FUNCTIONS
        // REPORT - E.J REPORT COPY
        // PERIODIC RECEIPT COPY - REQ(DATEANDTIME)
        private void BtnPeriodicDT_Click(object sender, EventArgs e)
        {
            // All four range values come from date and time pickers, which always hold a value, so
            // this handler runs no emptiness check and always sends the request.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x342001);
            // The yyMMdd format gives six digits: a two-digit year, then the month, then the day.
            // Dates and times go in separate fields, so a range start is StartDate together with
            // StartTime.
            req.StartDate = dtpPeriodicDT_RCpyStartD.Value.ToString("yyMMdd");
            req.EndDate = dtpPeriodicDT_RCpyFinishD.Value.ToString("yyMMdd");
            // The HHmmss format uses the 24-hour clock, so 2:05:09 in the afternoon becomes
            // 140509. Start and end are never compared here; an end earlier than the start is
            // passed on unchanged.
            req.StartTime = dtpPeriodicDT_RCpyStartT.Value.ToString("HHmmss");
            req.EndTime = dtpPeriodicDT_RCpyFinishT.Value.ToString("HHmmss");
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }
        // PERIODIC RECEIPT COPY - REQ(ZNOANDRECEIPTNO)
        private void BtnPeriodicZR_Click(object sender, EventArgs e)
        {
            // Uses the text-box counterpart of the date range: the start and end Z numbers and
            // receipt numbers, with every date and time field left empty.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x342002);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = txtPeriodicZR_RCpyStartZ.Text;
            req.EndZNo = txtPeriodicZR_RCpyFinishZ.Text;
            req.StartRNo = txtPeriodicZR_RCpyStartR.Text;
            req.EndRNo = txtPeriodicZR_RCpyFinishR.Text;
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            // Sends only when all four range texts are non-empty. The test looks at length only,
            // so any non-empty text, numeric or not, reaches the device as typed. Otherwise a
            // message box appears, nothing is sent and rtbDisplay is left unchanged.
            if (req.StartZNo.Length > 0 && req.StartRNo.Length > 0 && req.EndZNo.Length > 0 && req.EndRNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);

                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // SINGLE RECEIPT COPY - REQ(DATEANDRECEIPTNO)
        private void BtnSingleDTR_Click(object sender, EventArgs e)
        {
            // Mixes picker and text input. The date and time always have values, so only the
            // receipt number is checked. The End fields stay empty because a single receipt is
            // requested.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            // Formatted the same way as the other codes, so 0x341003 is sent as 341003.
            req.ReportType = string.Format("{0:x3}", 0x341003);
            req.StartDate = dtpSingleDTR_RCpyStartD.Value.ToString("yyMMdd");
            req.EndDate = "";
            req.StartTime = dtpSingleDTR_RCpyStartT.Value.ToString("HHmmss");
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = txtSingleDTR_RCpyStartR.Text;
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            if (req.StartRNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);

                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - SINGLE RECIEPT COPY - REQ(ZNOANDRECEIPTNO)
        private void BtnSingleZR_Click(object sender, EventArgs e)
        {
            // Takes a single Z number and receipt number from text boxes, with no date or time
            // fields filled.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x341002);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = txtSingleZR_RCpyStartZ.Text;
            req.EndZNo = "";
            req.StartRNo = txtSingleZR_RCpyStartR.Text;
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";
            // Both values must be non-empty; if either is missing, the message box is shown
            // instead of sending the request.
            if (req.StartZNo.Length > 0 && req.StartRNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);


                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - SINGLE RECIEPT COPY - REQ(DATEANDTIME)
        private void BtnSingleDT_Click(object sender, EventArgs e)
        {
            // Only the start date and time are filled, both from pickers, so there is nothing to
            // validate and the request is always sent.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x341001);
            req.StartDate = dtpSingleDT_RCpyStartD.Value.ToString("yyMMdd");
            req.EndDate = "";
            req.StartTime = dtpSingleDT_RCpyStartT.Value.ToString("HHmmss");
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }
        // PERIODIC RECEIPT COPY - REQ(ZNOTIME)
        private void BtnPeriodicZT_Click(object sender, EventArgs e)
        {
            // Combines a time range from pickers with a Z number range from text boxes; the date
            // fields stay empty.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x342004);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = dtpPeriodicZT_RCpyStartT.Value.ToString("HHmmss");
            req.EndTime = dtpPeriodicZT_RCpyFinishT.Value.ToString("HHmmss");
            req.StartZNo = txtPeriodicZT_RCpyStartZ.Text;
            req.EndZNo = txtPeriodicZT_RCpyFinishZ.Text;
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            // Only the two Z numbers are checked, since the times always come from pickers; an
            // empty Z number blocks the request.
            if (req.StartZNo.Length > 0 && req.EndZNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);

                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");

        }
        // RECEIPT DETAIL - REQ(DATEANDTIME)
        private void BtnRDetailDT_Click(object sender, EventArgs e)
        {
            // Same shape as the periodic date-and-time copy, with four picker values and no check,
            // under the code 0x330001.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x330001);
            req.StartDate = dtpReceiptDetailDT_StartD.Value.ToString("yyMMdd");
            req.EndDate = dtpReceiptDetailDT_FinishD.Value.ToString("yyMMdd");
            req.StartTime = dtpReceiptDetailDT_StartT.Value.ToString("HHmmss");
            req.EndTime = dtpReceiptDetailDT_FinishT.Value.ToString("HHmmss");
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }
        // RECEIPT DETAIL - REQ(ZNOANDRECEIPTNO)
        private void BtnRDetailZR_Click(object sender, EventArgs e)
        {
            // Takes Z number and receipt number ranges from four text boxes for the receipt detail
            // report.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x330002);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = txtReceiptDetailZR_StartZ.Text;
            req.EndZNo = txtReceiptDetailZR_FinishZ.Text;
            req.StartRNo = txtReceiptDetailZR_StartR.Text;
            req.EndRNo = txtReceiptDetailZR_FinishR.Text;
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            // All four texts must be non-empty before the request is sent; otherwise the same
            // message box is shown.
            if (req.StartZNo.Length > 0 && req.EndZNo.Length > 0  && req.StartRNo.Length > 0 && req.EndRNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);


                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - X PLU SALE
        private void BtnXPLUSale_Click(object sender, EventArgs e)
        {
            // The PLU range comes from two text boxes, and all other range fields stay empty.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x100010);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = txtXPLUSaleP1.Text;
            req.EndPLUNo = txtXPLUSaleP2.Text;
            // Both PLU bounds must be non-empty. The order of the start and end values is not
            // checked.
            if (req.StartPLUNo.Length > 0 && req.EndPLUNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);
                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - X PLU SALE - PGM
        private void BtnXPLUPgm_Click(object sender, EventArgs e)
        {
            // Same PLU-range request as the X PLU sale, differing only in the code 0x100020.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x100020);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = txtXPLUPgmP1.Text;
            req.EndPLUNo = txtXPLUPgmP2.Text;
            if (req.StartPLUNo.Length > 0 && req.EndPLUNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);

                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - Z PLU SALE
        private void BtnZPLUSale_Click(object sender, EventArgs e)
        {
            // Same PLU-range request, under the code 0x200010 and with its own pair of text boxes.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x200010);
            req.StartDate = "";
            req.EndDate = "";
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = txtZPLUSaleP1.Text;
            req.EndPLUNo = txtZPLUSaleP2.Text;
            if (req.StartPLUNo.Length > 0 && req.EndPLUNo.Length > 0)
            {
                paygo.paygo_PrintReport_ToDevice(req, ref rsp);

                DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
                DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
                DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
                DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
            }
            else MessageBox.Show("The request field cannot be empty!");
        }
        // REPORT - FM REPORT - Z DETAIL - (DateAndDate)
        private void BtnFMReport_ZDetail_DD_Click(object sender, EventArgs e)
        {
            // Sends only the two dates from pickers, leaving the time fields empty. Because
            // pickers always hold a value, no check is made before the request goes out.
            PAYGO_OKC.PAYGO_OKC.PrintReportReqParams req = new PAYGO_OKC.PAYGO_OKC.PrintReportReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReportRspParams rsp = new PAYGO_OKC.PAYGO_OKC.PrintReportRspParams();

            req.AcquirerId = "";
            req.ZNum = "";
            req.ReceiptNum = "";
            req.ReportType = string.Format("{0:x3}", 0x400101);
            req.StartDate = dtpFMReport_ZDetail_D1.Value.ToString("yyMMdd");
            req.EndDate = dtpFMReport_ZDetail_D2.Value.ToString("yyMMdd");
            req.StartTime = "";
            req.EndTime = "";
            req.StartZNo = "";
            req.EndZNo = "";
            req.StartRNo = "";
            req.EndRNo = "";
            req.StartPLUNo = "";
            req.EndPLUNo = "";

            paygo.paygo_PrintReport_ToDevice(req, ref rsp);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rsp.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rsp.TranStatus);
            DisplayMember(rtbDisplay, "ReportSoftCopy", rsp.ReportSoftCopy);
        }

        #endregion
    }
}
