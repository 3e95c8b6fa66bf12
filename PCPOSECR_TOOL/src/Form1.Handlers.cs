/*
 * Event handlers for the main form. Most handlers build a request object from the form's controls,
 * send it through the shared paygo object, and then print the reply into rtbDisplay with
 * DisplayCommandName, DisplayRespCode and DisplayMember. The command name shown is read from
 * paygo.TranPrms.rspMem.ResponsedTag, which the paygo object holds after each call, so the display
 * calls must come after the send. Other handlers only manage the UI: key filters for numeric
 * fields, combo boxes that enable or clear receipt fields, and a free-text batch kept in
 * lstFreeTextBatch that is later joined into one text block for a single batch transaction.
 * Nothing is printed while paygo.g_bAsync is set.
 */
using System;
using System.Data;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using PCPOSOKC;
using PAYGO_OKC;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Asks the device for its meal-card application list. On success it rebuilds the
        /// payment-type combo with seven fixed types, then adds one entry for each non-empty line
        /// after the first. Each entry is numbered by its line position plus 7. Example:
        /// "hdr\nA\n\nB" splits to [hdr, A, "", B], which gives "08 - A" and "10 - B". The empty
        /// line is skipped but still uses up number 09.
        /// </summary>
        private void ButtonGetMealAppList_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetMealAppListRspParams rspParam = new PAYGO_OKC.PAYGO_OKC.GetMealAppListRspParams();
            paygo.paygo_GetMealAppList_ToDevice(ref rspParam);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspParam.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspParam.TranStatus);
            DisplayMember(rtbDisplay, "MealAppList", rspParam.MealAppList);

            // The null and empty checks run first, so Convert.ToInt32 only sees a non-empty
            // string. The combo is rebuilt only when the code is 0.
            if (rspParam.InternalErrNum != null && rspParam.InternalErrNum != "" && Convert.ToInt32(rspParam.InternalErrNum) == 0)
            {
                if (rspParam.MealAppList != null && rspParam.MealAppList != "")
                {
                    rtbDisplay.AppendText(rspParam.MealAppList);
                }
                // Index 0 of the split never becomes a combo entry, because the loop below starts
                // at 1.
                string[] arryApp = Regex.Split(rspParam.MealAppList ?? "", "\n", RegexOptions.IgnoreCase);
                cmbDoPaymentPaymentType.Items.Clear();
                cmbDoPaymentPaymentType.Items.Add("01 - Cash");
                cmbDoPaymentPaymentType.Items.Add("02 - Credit card");
                cmbDoPaymentPaymentType.Items.Add("03 - Gift");
                cmbDoPaymentPaymentType.Items.Add("04 - Transfer");
                cmbDoPaymentPaymentType.Items.Add("05 - Social");
                cmbDoPaymentPaymentType.Items.Add("06 - Cheque");
                cmbDoPaymentPaymentType.Items.Add("07 - Open Account");
                if (arryApp.Length > 1)
                {
                    for (int appIndex = 1; appIndex < arryApp.Length; appIndex++)
                    {
                        if (arryApp[appIndex].Length > 0)
                        {

                            string tempAppList = String.Format("{0:d2} - ", appIndex + 7);
                            cmbDoPaymentPaymentType.Items.Add(tempAppList + arryApp[appIndex].ToString());
                        }
                    }
                }
                // After a rebuild the selection always returns to "01 - Cash".
                cmbDoPaymentPaymentType.SelectedIndex = 0;
            }
        }


        /// <summary>
        /// Lets through only digits and control keys such as Backspace, so no sign or decimal
        /// separator can be typed.
        /// </summary>
        private void TxtDrawerAmount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Builds the same request as BtnDrawerTake_Click except for DrawerStatus, which is "01"
        /// here and "02" there. The amount goes out as the raw text of txtDrawerAmount. The free
        /// text sent with it comes from the drawer format, Duzen and message controls.
        /// </summary>
        private void BtnDrawerSave_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.DrawerReqParams reqParam = new PAYGO_OKC.PAYGO_OKC.DrawerReqParams();
            PAYGO_OKC.PAYGO_OKC.DrawerRspParams rspParam = new PAYGO_OKC.PAYGO_OKC.DrawerRspParams();

            // The nested free-text object is created here, before its three fields are assigned
            // below.
            reqParam.freeTextReqPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();
            reqParam.Amount = txtDrawerAmount.Text;
            reqParam.DrawerStatus = "01";
            reqParam.freeTextReqPrms.FreeText_Format = cmbDrawer_Format.Text;
            reqParam.freeTextReqPrms.FreeText_Duzen = cmbDrawer_Duzen.Text;
            reqParam.freeTextReqPrms.FreeText_Msg = txtDrawerData.Text;
            paygo.paygo_Drawer_ToDevice(reqParam, ref rspParam);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspParam.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspParam.TranStatus);
            DisplayMember(rtbDisplay, "DrawerTotalAmount", rspParam.DrawerTotalAmount);
        }

        /// <summary>
        /// Same as BtnDrawerSave_Click, with DrawerStatus "02". The reply shows the drawer total
        /// reported by the device.
        /// </summary>
        private void BtnDrawerTake_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.DrawerReqParams reqParam = new PAYGO_OKC.PAYGO_OKC.DrawerReqParams();
            PAYGO_OKC.PAYGO_OKC.DrawerRspParams rspParam = new PAYGO_OKC.PAYGO_OKC.DrawerRspParams();
            reqParam.freeTextReqPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();
            reqParam.Amount = txtDrawerAmount.Text;
            reqParam.DrawerStatus = "02";
            reqParam.freeTextReqPrms.FreeText_Format = cmbDrawer_Format.Text;
            reqParam.freeTextReqPrms.FreeText_Duzen = cmbDrawer_Duzen.Text;
            reqParam.freeTextReqPrms.FreeText_Msg = txtDrawerData.Text;
            paygo.paygo_Drawer_ToDevice(reqParam, ref rspParam);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspParam.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspParam.TranStatus);
            DisplayMember(rtbDisplay, "DrawerTotalAmount", rspParam.DrawerTotalAmount);
        }

        /// <summary>
        /// Acts only when the first two characters of the document type are 01, 02 or 03.
        /// Substring(0, 2) needs at least two characters in that combo's text.
        /// </summary>
        private void CmbIsLaterOn_SelectedIndexChanged(object sender, EventArgs e)
        {
            // if document type is 01,02,03 then its order is later on not fis order , so is later on is use.
            if(cmbRcptBegin_DocType.Text.Substring(0, 2) == "01" || cmbRcptBegin_DocType.Text.Substring(0, 2) == "02" || cmbRcptBegin_DocType.Text.Substring(0, 2) == "03")
            { 
                string isLaterOn = cmbIsLaterOn.Text;
                switch (isLaterOn)
                {
                    // "Yes" clears and disables the bill serial and order number fields. It also
                    // clears amount, plate, title, commission, owner and merchant, but leaves
                    // those enabled. "No" and any other text re-enable only the two serial and
                    // order fields.
                    case "Yes":
                        txtOrderNo.Text = "";
                        txtBillSerialNo.Text = "";
                        txtBillSerialNo.Enabled = false;
                        txtOrderNo.Enabled = false;
                        txtRcptBegin_Amount.Text = "";
                        txtRcptBegin_Plate.Text = "";
                        txtRcptBegin_Title.Text = "";
                        txtRcptBeginCommision.Text = "";
                        txtOwnerName.Text = "";
                        txtMerchantNo.Text = "";
                        break;
                    case "No":
                        txtBillSerialNo.Enabled = true;
                        txtOrderNo.Enabled = true;
                        break;
                    default:
                        txtBillSerialNo.Enabled = true;
                        txtOrderNo.Enabled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Acts only for document type "06", with the same two-character Substring precondition as
        /// CmbIsLaterOn_SelectedIndexChanged.
        /// </summary>
        private void CmbIsTakeComm_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Only commision option is available when document is commision.
            if (cmbRcptBegin_DocType.Text.Substring(0, 2) == "06")
            { 
                string isTakeComm = cmbIsTakeComm.Text;
                switch (isTakeComm)
                {
                    case "Yes":
                        txtRcptBeginCommision.Enabled = true;
                        txtRcptBegin_Amount.Enabled = true;
                        break;
                    // "No" disables and clears the commission field. The amount field stays
                    // enabled but is emptied too.
                    case "No":
                        txtRcptBeginCommision.Enabled = false;
                        txtRcptBeginCommision.Text = "";
                        txtRcptBegin_Amount.Enabled = true;
                        txtRcptBegin_Amount.Text = "";
                        break;
                    default:
                        txtRcptBeginCommision.Enabled = true;
                        txtRcptBegin_Amount.Enabled = true;
                        break;
                }
            }
        }
        /// <summary>
        /// Adds one free-print row to lstFreeTextBatch. FreeText is the first two characters of the
        /// format combo, then the first two of the Duzen combo, then the message length as two
        /// lowercase hex digits, then the message's UTF-8 bytes as a hex string. Example: a
        /// 2-character message with format "01…" and Duzen "02…" starts with "010202". The length
        /// counts the text's .NET characters, not its UTF-8 bytes.
        /// </summary>
        private void BtnFreePrintAddBatch_Click(object sender, EventArgs e)
        {
            PCPOSOKC.BatchTranItem batchItem = new PCPOSOKC.BatchTranItem();
            batchItem.Quantity = null;
            batchItem.UnitPrice = null;
            batchItem.Barcode = null;
            batchItem.Rate = null;
            batchItem.ItemName = null;
            batchItem.Amount = null;
            batchItem.TranId = null;
            batchItem.FreeText = null;
            batchItem.ProcessType = "A1";


            batchItem.FreeText = cmbFreePrint_Format.Text.Substring(0, 2) + cmbFreePrint_Duzen.Text.Substring(0, 2) + String.Format("{0:x2}", txtFreePrintMsg.Text.Length);
            if (txtFreePrintMsg.Text.Length > 0)
            {
                Byte[] utfByteArray = new System.Text.UTF8Encoding().GetBytes(txtFreePrintMsg.Text);
                batchItem.FreeText += PCPOSOKC.Utils.ByteArrayToHexString(utfByteArray, utfByteArray.Length);
            }

            // The 100-row cap is checked after FreeText is built, so a rejected row is simply
            // discarded.
            if (lstFreeTextBatch.Items.Count + 1 > 100)
            {
                MessageBox.Show("The count of item is greater than 100.");
                return;
            }

            // Columns are row number, process type and free text. BtnFreePrintDoBatchTran_Click
            // reads them by SubItems index 0, 1 and 2, so this order must be kept.
            String[] arr = { (lstFreeTextBatch.Items.Count + 1).ToString(), batchItem.ProcessType, batchItem.FreeText };
            lstFreeTextBatch.Items.Add(new ListViewItem(arr));

        }

        /// <summary>
        /// Joins every batch row into one text block. Each record is a fixed series of
        /// "Label:value\n" lines: No and ProType from the row, DepId through TranId left empty, and
        /// FreeText holding the row's hex text. Each record ends with "\r", and two "\n" close the
        /// whole block. Example for one row:
        /// "No:1\nProType:A1\nDepId:\n…TranId:\nFreeText:010202…\n\r\n\n".
        /// </summary>
        private void BtnFreePrintDoBatchTran_Click(object sender, EventArgs e)
        {
            String batchStr = "";

            if (lstFreeTextBatch.Items.Count < 1)
            {
                MessageBox.Show("At least 1 item needs to be added for this action.");
                return;
            }

            // Sends at most 100 records, the same cap that BtnFreePrintAddBatch_Click enforces
            // when rows are added.
            int itemLen = lstFreeTextBatch.Items.Count > 100 ? 100 : lstFreeTextBatch.Items.Count;
            for (int batchIndex = 0; batchIndex < itemLen; batchIndex++)
            {
                batchStr += "No:";
                batchStr += lstFreeTextBatch.Items[batchIndex].SubItems[0].Text;
                batchStr += "\n";
                batchStr += "ProType:";
                batchStr += lstFreeTextBatch.Items[batchIndex].SubItems[1].Text;
                batchStr += "\n";
                batchStr += "DepId:";
                batchStr += "" + "\n";
                batchStr += "PLUId:";
                batchStr += "" + "\n";
                batchStr += "NONTAXId:";
                batchStr += "" + "\n";
                batchStr += "CollId:";
                batchStr += "" + "\n";
                batchStr += "Quantity:";
                batchStr += "" + "\n";
                batchStr += "UnitPrice:";
                batchStr += "" + "\n";
                batchStr += "Barcode:";
                batchStr += "" + "\n";
                batchStr += "Rate:";
                batchStr += "" + "\n";
                batchStr += "ItemName:";
                batchStr += "" + "\n";
                batchStr += "Amount:";
                batchStr += "" + "\n";
                batchStr += "TranId:";
                batchStr += "" + "\n";
                batchStr += "FreeText:";
                if (lstFreeTextBatch.Items[batchIndex].SubItems[2].Text.Length > 0)
                {
                    batchStr += lstFreeTextBatch.Items[batchIndex].SubItems[2].Text;
                }
                batchStr += "\n";
                batchStr += '\r';
            }
            if (itemLen > 0)
            {
                batchStr += "\n";
                batchStr += "\n";
            }

            PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams reqParam = new PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams();
            PAYGO_OKC.PAYGO_OKC.BatchTranRspParams rspParam = new PAYGO_OKC.PAYGO_OKC.BatchTranRspParams();
            // The count sent must match the number of records serialized in batchStr, so both come
            // from itemLen.
            reqParam.BatchItemCnt = itemLen;
            reqParam.strBatchTranItems = batchStr;
            paygo.paygo_FreePrintDoBatchTran_ToDevice(reqParam, ref rspParam);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspParam.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspParam.TranStatus);
            DisplayMember(rtbDisplay, "ZNum", rspParam.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", rspParam.ReceiptNum);
            DisplayMember(rtbDisplay, "SoldItems", rspParam.SoldItems);
        }
        /// <summary>
        /// Empties only the local list. Nothing is sent to the device.
        /// </summary>
        private void BtnFreePrintClearBatch_Click(object sender, EventArgs e)
        {
            lstFreeTextBatch.Items.Clear();
        }

        private void CmbNonTaxItemTckn_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void TxtNonTaxItem_Amount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Besides digits and control keys, this also lets punctuation through, such as '.' or '-'.
        /// </summary>
        private void XtNonTaxId_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && !Char.IsPunctuation(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Sends one non-taxable item line. Amount, id and name go out as raw text.
        /// </summary>
        private void ButtonNonTaxItem_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.NonTaxItemReqParams reqPrms = new PAYGO_OKC.PAYGO_OKC.NonTaxItemReqParams();
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

           
            reqPrms.Amount = txtNonTaxItem_Amount.Text;
            reqPrms.NonTaxId = TxtNonTaxId.Text;
            reqPrms.ItemName = TxtNonTaxItemName.Text;
            // The selected entry must be a ComboboxItem, and one must be selected, because
            // SelectedIndex is used as an index. Its Value is sent, not its display text.
            ComboboxItem selectItem = (ComboboxItem)cmbNonTaxItemTckn.Items[cmbNonTaxItemTckn.SelectedIndex];
            reqPrms.Tckn_value = selectItem.Value;

            paygo.paygo_NonTaxItem_ToDevice(reqPrms, ref rspPrms);


            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }

        /// <summary>
        /// Sets an exchange rate. The currency index is the combo's visible text, and name and rate
        /// are sent as typed.
        /// </summary>
        private void BtnSetExchange_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.SetExchangeReqParams reqPrms = new PAYGO_OKC.PAYGO_OKC.SetExchangeReqParams();
            PAYGO_OKC.PAYGO_OKC.CommonRspParams rspPrms = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            reqPrms.CurrencyName = txtSetExchangeCurrencyName.Text;
            reqPrms.ExcRate = txtSetExchangeExcRate.Text;
            reqPrms.CurrencyIndex = cmbSetExchangeCurrencyIndex.Text;

            paygo.paygo_SetExchange_ToDevice(reqPrms, ref rspPrms);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", rspPrms.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", rspPrms.TranStatus);
        }

        /// <summary>
        /// Only digits pass, so the rate cannot contain a typed decimal separator.
        /// </summary>
        private void TxtSetExchangeExcRate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Prints one "LABEL: value" line, skipping null or empty values. The label is padded to 20
        /// characters and then upper-cased, so "ZNum" prints as "ZNUM" followed by 16 spaces and ":
        /// ". ScrollToCaret keeps the newest line in view.
        /// </summary>
        public void DisplayMember(RichTextBox rtb, string strExplain, string strMember)
        {
            if (paygo.g_bAsync)
                return;
            if (strMember != null && strMember != "")
            {
                rtb.AppendText(String.Format("{0,-20}", strExplain).ToUpper() + ": " + strMember + "\n");
                rtb.ScrollToCaret();
            }
           
        }

        /// <summary>
        /// When a code is present, the line under strExplain shows paygo.ReturnStatus rather than
        /// strMember itself. Next comes the explanation that PCPOSOKC.Utils.GetErrExplain returns
        /// for the numeric code, then a separator. Convert.ToInt32 needs strMember to be numeric.
        /// </summary>
        public void DisplayRespCode(RichTextBox rtb, string strExplain, string strMember)
        {
            if (paygo.g_bAsync)
                return;

            if (strMember != null && strMember != "")
            {
                DisplayMember(rtb, strExplain, paygo.ReturnStatus);
                DisplayMember(rtb, strExplain + " Expl.", PCPOSOKC.Utils.GetErrExplain(Convert.ToInt32(strMember)));
                rtb.AppendText("-------------------------------------- \n");
            }
            else
            {
                // With no code, a timeout message is printed only when the response tag's numeric
                // value is at or past TranStatus.TRAN_END. Otherwise nothing is printed.
                if ((int)paygo.TranPrms.rspMem.ResponsedTag >= (int)PCPOSOKC.TranStatus.TRAN_END)
                {
                    rtb.AppendText("-------------------------------------- \n");
                    DisplayMember(rtb, "ErrRespCode Expl.", "The operation timed out" + "\n");
                }
            }
        }
    }
}
