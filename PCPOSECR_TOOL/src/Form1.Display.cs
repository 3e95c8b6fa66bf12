/*
 * Turns fiscal-terminal message tags and echo response fields into text in a RichTextBox.
 * DisplayCommandName clears the box and writes a single padded COMMAND line naming the operation.
 * Each request tag and its matching response tag map to the same name. Display_GMP3Echo_Members
 * writes the echo response's fields group by group and does not clear the box itself. Both methods
 * first read g_bAsync on the shared paygo object and write nothing while it is true, so paygo must
 * be set before either is called.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds the components released in Dispose; it may be null, which Dispose checks before
        /// disposing it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Maps a message tag to a readable name and shows it as the only text in rtb. Request and
        /// response tags share one case, so both directions print the same name. Tags not listed
        /// reach the default branch and leave the box empty, with the font already changed.
        /// </summary>
        public void DisplayCommandName(RichTextBox rtb, PCPOSOKC.Tags nTag)
        {
            // While asynchronous mode is on, the box is left exactly as it was: it is not cleared
            // and its font is not changed.
            if (paygo.g_bAsync == true)
                return;
            // Clearing first makes each call replace the previous command name instead of stacking
            // lines under it.
            rtb.Clear();
            // A monospaced font keeps the 20-column padded label aligned. A new Font object is
            // created only when the box does not already use that font.
            if (rtb.Font.Name != "Courier New" || rtb.Font.Size != 9 || rtb.Font.Style != FontStyle.Bold)
                rtb.Font = new Font("Courier New", 9, FontStyle.Bold);
            switch (nTag)
            {
                case PCPOSOKC.Tags.msgREQ_GMP3Echo:
                case PCPOSOKC.Tags.msgRSP_GMP3Echo:
                    // The label is left-aligned and padded to 20 characters before upper-casing,
                    // so it reads COMMAND, then 13 spaces, then ": Echo". Every case below builds
                    // its line the same way and changes only the name. ScrollToCaret then keeps
                    // the appended line in view.
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Echo\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GMP3Pair:
                case PCPOSOKC.Tags.msgRSP_GMP3Pair:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Pairing\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_Ping:
                case PCPOSOKC.Tags.msgRSP_Ping:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Ping\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_SetHeader:
                case PCPOSOKC.Tags.msgRSP_SetHeader:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set Header\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_OpenDocument:
                case PCPOSOKC.Tags.msgRSP_OpenDocument:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Open Document\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_CloseDocument:
                case PCPOSOKC.Tags.msgRSP_CloseDocument:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Close Document\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_DoTran:
                case PCPOSOKC.Tags.msgRSP_DoTran:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Do Transaction\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GetReceiptTot:
                case PCPOSOKC.Tags.msgRSP_GetReceiptTot:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Receipt Total\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_DoPayment:
                case PCPOSOKC.Tags.msgRSP_DoPayment:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Do Payment\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_InfoInquiry:
                case PCPOSOKC.Tags.msgRSP_InfoInquiry:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Information Inquiry\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_SavePayment:
                case PCPOSOKC.Tags.msgRSP_SavePayment:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Save Payment\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_FreePrint:
                case PCPOSOKC.Tags.msgRSP_FreePrint:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Free Print\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_PrintReport:
                case PCPOSOKC.Tags.msgRSP_PrintReport:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Print Report\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GetExchange:
                case PCPOSOKC.Tags.msgRSP_GetExchange:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Exchange\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_SetExchange:
                case PCPOSOKC.Tags.msgRSP_SetExchange:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set Exchange\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GetVatRates:
                case PCPOSOKC.Tags.msgRSP_GetVatRates:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Vat Rates\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_ReceiptInq:
                case PCPOSOKC.Tags.msgRSP_ReceiptInq:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Receipt Inquiry\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_CashierLogin:
                case PCPOSOKC.Tags.msgRSP_CashierLogin:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Cashier Login\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_ChangeEcrMode:
                case PCPOSOKC.Tags.msgRSP_ChangeEcrMode:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Change Ecr Mode\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_EcrConfig:
                case PCPOSOKC.Tags.msgRSP_EcrConfig:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Ecr Config\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_RestartApp:
                case PCPOSOKC.Tags.msgRSP_RestartApp:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Restart App\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_SetPaperStatus:
                case PCPOSOKC.Tags.msgRSP_SetPaperStatus:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set Paper Status\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_OpenDrawer:
                case PCPOSOKC.Tags.msgRSP_OpenDrawer:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Open Drawer\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GetDrawerStat:
                case PCPOSOKC.Tags.msgRSP_GetDrawerStat:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Drawer Status\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_SetPLU:
                case PCPOSOKC.Tags.msgRSP_SetPLU:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set PLU\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_BatchTran:
                case PCPOSOKC.Tags.msgRSP_BatchTran:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Batch Transaction\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_GetBankList:
                case PCPOSOKC.Tags.msgRSP_GetBankList:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Bank List\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_GetDepList:
                case PCPOSOKC.Tags.msgRSP_GetDepList:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Department List:\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_SetDepList:
                case PCPOSOKC.Tags.msgRSP_SetDepList:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set Department List\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_GetPLUList:
                case PCPOSOKC.Tags.msgRSP_GetPLUList:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get PLU List\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_SetGroup:
                case PCPOSOKC.Tags.msgRSP_SetGroup:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Set Group\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_PowerOFF:
                case PCPOSOKC.Tags.msgRSP_PowerOFF:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Power Off\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_GetUniqueId:
                case PCPOSOKC.Tags.msgRSP_GetUniqueId:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Unique Id\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_AccountEnd:
                case PCPOSOKC.Tags.msgRSP_AccountEnd:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Account End\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_AccountInfo:
                case PCPOSOKC.Tags.msgRSP_AccountInfo:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Account Information\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_CardInfo:
                case PCPOSOKC.Tags.msgRSP_CardInfo:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Card Information\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_GetDailyTotals:
                case PCPOSOKC.Tags.msgRSP_GetDailyTotals:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Daily Totals\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_CarPark:
                case PCPOSOKC.Tags.msgRSP_CarPark:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Car Park\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_CashierLogout:
                case PCPOSOKC.Tags.msgRSP_CashierLogout:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Cashier Logout\n");
                    rtb.ScrollToCaret();
                    break;
                case PCPOSOKC.Tags.msgREQ_GetMealAppList:
                case PCPOSOKC.Tags.msgRSP_GetMealAppList:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Get Meal App List\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_Drawer:
                case PCPOSOKC.Tags.msgRSP_Drawer:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Drawer\n");
                    rtb.ScrollToCaret();
                    break;

                case PCPOSOKC.Tags.msgREQ_NonTaxItem:  
                case PCPOSOKC.Tags.msgRSP_NonTaxItem:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Non Tax Item\n");
                    rtb.ScrollToCaret();
                    break;
                // Both multi-command transaction tags are shown under the name Print Receipt.
                case PCPOSOKC.Tags.msgREQ_MultiCmd_Tran:
                case PCPOSOKC.Tags.msgRSP_MultiCmd_Tran:
                    rtb.AppendText(string.Format("{0,-20}", "Command").ToUpper() + ": Print Receipt\n");
                    rtb.ScrollToCaret();
                    break;
                // Any other tag writes nothing, so the box stays cleared in the Courier New font
                // set above.
                default:
                    break;


            }

        }

        /// <summary>
        /// Writes the fields of an echo response to rtb in a fixed order. The order is: status
        /// fields from groupDF6F, then the DF02 terminal and trace fields, then the DF41 register
        /// and external-device fields, then the DF6F cryptographic fields, then the document status
        /// and finally the key check value. It returns 0 once the fields are written.
        /// </summary>
        private int Display_GMP3Echo_Members(RichTextBox rtb, PAYGO_OKC.PAYGO_OKC.EchoRspParams echoRspPrms)
        {
            // In asynchronous mode nothing is written and -1 is returned, so a caller can tell a
            // skipped display from a written one.
            if (paygo.g_bAsync == true)
                return -1;

            // InternalErrNum is shown only when no ErrRespCode came back, so a response that
            // carries that code shows the code without the internal number.
            if (echoRspPrms.groupDF6F.ErrRespCode == null)
            {
                // The text form of the value is followed by its integer value in uppercase hex
                // with at least two digits. An integer value of 10 ends in [0x0A], and 300 ends in
                // [0x12C].
                DisplayMember(rtb, "InternalErrNum", echoRspPrms.InternalErrNum + " " + string.Format("[0x{0:X2}]", System.Convert.ToInt32(echoRspPrms.InternalErrNum)));
            }

            // ErrRespCode goes through DisplayRespCode rather than DisplayMember, and it is passed
            // on even when it is null.
            DisplayRespCode(rtb, "ErrRespCode", echoRspPrms.groupDF6F.ErrRespCode);
            DisplayMember(rtb, "VersionInfo", echoRspPrms.groupDF6F.VersionInfo);
            DisplayMember(rtb, "ExtDevIndex", echoRspPrms.groupDF6F.ExtDevIndex);
            DisplayMember(rtb, "keyInvalidationCnt", echoRspPrms.groupDF6F.keyInvalidationCnt);
            DisplayMember(rtb, "status", echoRspPrms.groupDF6F.status);

            // DF02 group: terminal serial, trace number, and transaction date and time.
            DisplayMember(rtb, "TermSerial", echoRspPrms.groupDF02.TermSerial);
            DisplayMember(rtb, "TraceNo", echoRspPrms.groupDF02.TraceNo);
            DisplayMember(rtb, "TranDate", echoRspPrms.groupDF02.TranDate);
            DisplayMember(rtb, "TranTime", echoRspPrms.groupDF02.TranTime);

            // DF41 group: register and external device model, serial and vendor fields, along with
            // the random-number and encrypted fields.
            DisplayMember(rtb, "EcrModel", echoRspPrms.groupDF41.EcrModel);
            DisplayMember(rtb, "EcrRandomNumReq", echoRspPrms.groupDF41.EcrRandomNumReq);
            DisplayMember(rtb, "EcrRandomNumRsp", echoRspPrms.groupDF41.EcrRandomNumRsp);
            DisplayMember(rtb, "EncryptedMsg", echoRspPrms.groupDF41.EncryptedMsg);
            DisplayMember(rtb, "EncryptedUnique", echoRspPrms.groupDF41.EncryptedUnique);
            DisplayMember(rtb, "EcrSerial", echoRspPrms.groupDF41.EcrSerial);
            DisplayMember(rtb, "EcrVendorName", echoRspPrms.groupDF41.EcrVendorName);
            DisplayMember(rtb, "ExtDevModel", echoRspPrms.groupDF41.ExtDevModel);
            DisplayMember(rtb, "ExtDevSerial", echoRspPrms.groupDF41.ExtDevSerial);
            DisplayMember(rtb, "ExtDevVendorName", echoRspPrms.groupDF41.ExtDevVendorName);

            // The cryptographic fields of groupDF6F come after the DF41 group, although that same
            // group's status fields were printed first.
            DisplayMember(rtb, "CryptgrmA", echoRspPrms.groupDF6F.CryptgrmA);
            DisplayMember(rtb, "CryptgrmB", echoRspPrms.groupDF6F.CryptgrmB);
            DisplayMember(rtb, "DHGenerator", echoRspPrms.groupDF6F.DHGenerator);
            DisplayMember(rtb, "DHPrime", echoRspPrms.groupDF6F.DHPrime);
            DisplayMember(rtb, "HMACVerifyVal", echoRspPrms.groupDF6F.HMACVerifyVal);
            DisplayMember(rtb, "OkcCert", echoRspPrms.groupDF6F.OkcCert);
            DisplayMember(rtb, "OkcSign", echoRspPrms.groupDF6F.OkcSign);
            DisplayMember(rtb, "VendorPrivateField", echoRspPrms.groupDF6F.VendorPrivateField);
            // TranStatus appears on screen under the label DocumentStatus.
            DisplayMember(rtb, "DocumentStatus", echoRspPrms.TranStatus);

            // Kcv is written last, and its label begins with a newline character.
            DisplayMember(rtb, "\nKenc Kcv", echoRspPrms.groupDF6F.Kcv);
            return 0;
        }
        /// <summary>
        /// Releases the container's components only when disposing is true and the container
        /// exists. base.Dispose runs on both paths, so the form itself is always disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
