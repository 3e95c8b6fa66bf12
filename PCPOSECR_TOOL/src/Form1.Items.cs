/*
 * Drives a fiscal cash register through the `paygo` object from form input. Each button handler
 * builds a PAYGO_OKC request from the controls, calls one `paygo_*_ToDevice` method, then writes
 * the returned fields to `rtbDisplay`. The command name shown is read from
 * `paygo.TranPrms.rspMem.ResponsedTag`, which is shared state, so it is always read after the
 * device call. Line items are first collected as rows in `lstBatch` (at most 100). The print and
 * batch handlers then serialise those rows into one text block. The document-type handler enables
 * only the receipt-opening fields that the chosen type uses, and the open and print handlers then
 * read those same fields.
 */
using System;
using System.Text;
using System.Windows.Forms;
using PCPOSOKC;
using PAYGO_OKC;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Enables or disables the receipt-opening inputs for the document type whose number starts
        /// the combo text. It then adjusts them again from the current "Yes"/"No" text of
        /// `cmbIsLaterOn` and `cmbIsTakeComm`. Fields are only disabled here, not cleared, except
        /// where a "Yes"/"No" branch clears them, so stale text in a disabled field is still sent
        /// by BtnOpenDocument_Click and ButtonPrintReceipt_Click.
        /// </summary>
        private void CmbRcptBegin_DocType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo text must begin with two digits; for example, text starting "06" gives 6,
            // which selects the car park receipt layout below. Text shorter than two characters or
            // not numeric makes Substring or Convert.ToInt32 throw.
            int nDocType = Convert.ToInt32(cmbRcptBegin_DocType.Text.Substring(0, 2));
            switch (nDocType)
            {
                // Every case sets all fourteen controls, so the result does not depend on the
                // layout left by an earlier selection.
                case 1: //Sale
                    txtVkn.Enabled = true;
                    txtBillSerialNo.Enabled = true;
                    txtOrderNo.Enabled = true;
                    cmbIsLaterOn.Enabled = true;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = false;
                    dtpReceiptBeginTime.Enabled = false;
                    txtRcptBegin_Amount.Enabled = false;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                case 2: //Salein
                case 3: //Saleout
                    txtVkn.Enabled = true;
                    txtBillSerialNo.Enabled = true;
                    txtOrderNo.Enabled = true;
                    cmbIsLaterOn.Enabled = true;
                    cmbDispatchNote.Enabled = true;
                    dtpReceiptBeginDate.Enabled = false;
                    dtpReceiptBeginTime.Enabled = false;
                    txtRcptBegin_Amount.Enabled = false;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                case 4: //SaleReturnsAndCanceled
                    txtVkn.Enabled = false;
                    txtBillSerialNo.Enabled = false;
                    txtOrderNo.Enabled = false;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = false;
                    dtpReceiptBeginTime.Enabled = false;
                    txtRcptBegin_Amount.Enabled = false;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                case 5: //ReceiptWithoutGoodsAndServices
                    txtVkn.Enabled = true;
                    txtBillSerialNo.Enabled = false;
                    txtOrderNo.Enabled = false;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = false;
                    dtpReceiptBeginTime.Enabled = false;
                    txtRcptBegin_Amount.Enabled = true;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = true;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                case 6: //Car Park Receipt
                    txtVkn.Enabled = false;
                    txtBillSerialNo.Enabled = true;
                    txtOrderNo.Enabled = true;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = true;
                    dtpReceiptBeginTime.Enabled = true;
                    txtRcptBegin_Amount.Enabled = true;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = true;
                    txtRcptBeginCommision.Enabled = true;
                    txtOwnerName.Enabled = true;
                    txtMerchantNo.Enabled = true;
                    break;
                case 7: //Car Park Document
                    txtVkn.Enabled = false;
                    txtBillSerialNo.Enabled = false;
                    txtOrderNo.Enabled = false;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = true;
                    dtpReceiptBeginTime.Enabled = true;
                    txtRcptBegin_Amount.Enabled = false;
                    txtRcptBegin_Plate.Enabled = true;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                case 8: //US OPENDOCUMENT
                    txtVkn.Enabled = true;
                    txtBillSerialNo.Enabled = true;
                    txtOrderNo.Enabled = true;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = true;
                    dtpReceiptBeginTime.Enabled = true;
                    txtRcptBegin_Amount.Enabled = true;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = true;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
                // Any number outside 1–8 disables every optional field.
                default:
                    txtVkn.Enabled = false;
                    txtBillSerialNo.Enabled = false;
                    txtOrderNo.Enabled = false;
                    cmbIsLaterOn.Enabled = false;
                    cmbDispatchNote.Enabled = false;
                    dtpReceiptBeginDate.Enabled = false;
                    dtpReceiptBeginTime.Enabled = false;
                    txtRcptBegin_Amount.Enabled = false;
                    txtRcptBegin_Plate.Enabled = false;
                    txtRcptBegin_Title.Enabled = false;
                    cmbIsTakeComm.Enabled = false;
                    txtRcptBeginCommision.Enabled = false;
                    txtOwnerName.Enabled = false;
                    txtMerchantNo.Enabled = false;
                    break;
            }

            // Runs after the type switch, so it can override what that switch enabled; it has an
            // effect only for types 1–3, the only ones that enable `cmbIsLaterOn`.
            switch (cmbIsLaterOn.Text)
            {
                // "Yes" empties and disables the bill serial and order number, and also empties
                // amount, plate, title, commission, owner and merchant fields, which types 1–3
                // leave disabled anyway.
                case "Yes":
                    if (nDocType >= 1 && nDocType <= 3)
                    {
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
                    }
                    break;

                // "No" only re-enables the two fields that "Yes" disables; it restores no text.
                case "No":
                    if (nDocType >= 1 && nDocType <= 3)
                    {
                        txtBillSerialNo.Enabled = true;
                        txtOrderNo.Enabled = true;
                    }
                    break;
            }

            // Only the car park receipt (type 6) reacts. Any text other than "No", including an
            // empty combo, behaves like "Yes" and keeps commission and amount enabled.
            switch (cmbIsTakeComm.Text)
            {
                case "Yes":
                    if (nDocType == 6)
                    {
                        txtRcptBeginCommision.Enabled = true;
                        txtRcptBegin_Amount.Enabled = true;
                    }
                    break;

                // "No" disables commission and clears both commission and amount, but leaves
                // amount enabled so it can be typed again.
                case "No":
                    if (nDocType == 6)
                    {
                        txtRcptBeginCommision.Enabled = false;
                        txtRcptBegin_Amount.Enabled = true;
                        txtRcptBeginCommision.Text = "";
                        txtRcptBegin_Amount.Text = "";
                    }
                    break;

                default:
                    if (nDocType == 6)
                    {
                        txtRcptBeginCommision.Enabled = true;
                        txtRcptBegin_Amount.Enabled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the register-mode change, using the first two characters of the selected
        /// `cmbEcrMode` text as the mode code, then shows the result.
        /// </summary>
        private void ButtonChangeECRMode_Click(object sender, EventArgs e)
        {
            // The combo text must be at least two characters long, or Substring throws.
            string ecrmode = cmbEcrMode.Text.Substring(0, 2);
            PAYGO_OKC.PAYGO_OKC.CommonRspParams response = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            paygo.paygo_ChangeEcrMode_ToDevice(ecrmode, ref response);

            // The command name comes from `paygo`'s last response memory, not from `response`, so
            // this read must follow the device call.
            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
        }
        /// <summary>
        /// Logs the cashier out on the device; no request fields are taken from the form.
        /// </summary>
        private void ButtonCashierLogout_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.CommonRspParams response = new PAYGO_OKC.PAYGO_OKC.CommonRspParams();

            paygo.paygo_CashierLogout_ToDevice(ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);

            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
        }


        /// <summary>
        /// Asks the device for its bank list and prints the raw `SentBankData` together with the
        /// common status fields.
        /// </summary>
        private void ButtonGetBankList_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetBankListRspParams response = new PAYGO_OKC.PAYGO_OKC.GetBankListRspParams();

            paygo.paygo_GetBankList_ToDevice(ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);
            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "SentBankData", response.SentBankData);
        }

        /// <summary>
        /// Accepts only digits and control keys such as Backspace in the rate box; any other key is
        /// swallowed by setting `Handled`.
        /// </summary>
        private void TxtDoTranRate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Like the rate filter, but also lets punctuation through, so separators can be typed in
        /// the transaction id.
        /// </summary>
        private void TxtDoTranTranId_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && !Char.IsPunctuation(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Same filter as the transaction id: digits, control keys and punctuation.
        /// </summary>
        private void TxtDoTranNonTaxId_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar) && !Char.IsPunctuation(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Opens a receipt on the device from the receipt-opening fields. Every field is copied
        /// whether or not its control is enabled, so disabled fields still send their current text.
        /// </summary>
        private void BtnOpenDocument_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.OpenDocumentReqParams reqparams = new PAYGO_OKC.PAYGO_OKC.OpenDocumentReqParams();
            PAYGO_OKC.PAYGO_OKC.OpenDocumentRspParams response = new PAYGO_OKC.PAYGO_OKC.OpenDocumentRspParams();

            reqparams.Amount = txtRcptBegin_Amount.Text;
            // Date and time go out as six-digit strings, year-month-day and hour-minute-second;
            // for example 2:05:09 PM becomes "140509".
            reqparams.TranDate = dtpReceiptBeginDate.Value.ToString("yyMMdd");
            reqparams.TranTime = dtpReceiptBeginTime.Value.ToString("HHmmss");
            // The full combo text is sent as the document type, not just the two-digit number the
            // enable/disable handler parses.
            reqparams.DocumentType = cmbRcptBegin_DocType.Text;
            reqparams.Vkn = txtVkn.Text;
            reqparams.BillSerialNo = txtBillSerialNo.Text;
            // The three flag combos send the `Value` of the selected `ComboboxItem`, not the
            // display text. Each combo must have a selection, because an index of -1 makes the
            // item lookup throw.
            ComboboxItem itemDispatch = (ComboboxItem)cmbDispatchNote.Items[cmbDispatchNote.SelectedIndex];
            reqparams.DispatchNote_value = itemDispatch.Value;
            reqparams.OrderNo = txtOrderNo.Text;
            ComboboxItem itemIsLaterOn = (ComboboxItem)cmbIsLaterOn.Items[cmbIsLaterOn.SelectedIndex];
            reqparams.IsLaterOn_value = itemIsLaterOn.Value;
            reqparams.OwnerName = txtOwnerName.Text;
            reqparams.MerchantNo = txtMerchantNo.Text;
            ComboboxItem itemIsTakeComm = (ComboboxItem)cmbIsTakeComm.Items[cmbIsTakeComm.SelectedIndex];
            reqparams.IsTakeComm_value = itemIsTakeComm.Value;
            reqparams.Plate = txtRcptBegin_Plate.Text;
            reqparams.Title = txtRcptBegin_Title.Text;
            reqparams.Commision = txtRcptBeginCommision.Text;

            // `response` is passed by ref and filled by the call; the display lines below read
            // only what the call wrote.
            paygo.paygo_OpenDocument_ToDevice(reqparams, ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "TranDate", response.TranDate);
            DisplayMember(rtbDisplay, "TranTime", response.TranTime);
            DisplayMember(rtbDisplay, "ZNum", response.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", response.ReceiptNum);
            DisplayMember(rtbDisplay, "ReceiptUniqueNumber", response.ReceiptUniqueNumber);
        }

        /// <summary>
        /// Asks the device for the current receipt's total and remaining amount and displays them,
        /// including the `ReportSoftCopy` text.
        /// </summary>
        private void ButtonGetDocumentTotal_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.GetReceiptTotalRspParams response = new PAYGO_OKC.PAYGO_OKC.GetReceiptTotalRspParams();

            paygo.paygo_GetReceiptTotal_ToDevice(ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "ReceiptNum", response.ReceiptNum);
            DisplayMember(rtbDisplay, "Amount", response.Amount);
            DisplayMember(rtbDisplay, "RemainAmount", response.RemainAmount);
            DisplayMember(rtbDisplay, "ReportSoftCopy", response.ReportSoftCopy);
        }

        /// <summary>
        /// Sends one combined request: receipt opening, every batched line item, one payment and
        /// the closing free text. The batch text is built exactly as in BtnDoBatchTran_Click, and
        /// the opening and free-text fields are read exactly as in BtnOpenDocument_Click and
        /// ButtonCloseDocument_Click.
        /// </summary>
        private void ButtonPrintReceipt_Click(object sender, EventArgs e)
        {
            string strajax_batchrans_items = "";
            int itemcount = 0;
            // An empty batch table stops here, before any request is built or sent.
            if (lstBatch.Items.Count < 1)
            {
                MessageBox.Show("At least 1 item needs to be added for this action.");
                return;
            }
            // Caps the count at 100, matching the limit BtnAddBatch_Click enforces when rows are
            // added; `BatchItemCnt` below carries this same count.
            itemcount = lstBatch.Items.Count > 100 ? 100 : lstBatch.Items.Count;
            for (int i = 0; i < itemcount; i++)
            {
                // Each row becomes fourteen "Key:value\n" lines in the fixed column order used
                // when the row was built. A column left null when the row was added comes out as
                // the key with nothing after it.
                strajax_batchrans_items += "No:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[0].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "ProType:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[1].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "DepId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[2].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "PLUId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[3].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "NONTAXId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[4].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "CollId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[5].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Quantity:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[6].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "UnitPrice:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[7].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Barcode:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[8].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Rate:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[9].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "ItemName:";
                // The item name is the only column encoded here: its UTF-8 bytes are written as a
                // hex string, so non-ASCII names survive the text format.
                byte[] _ItemName = new UTF8Encoding().GetBytes(lstBatch.Items[i].SubItems[10].Text);
                strajax_batchrans_items += Utils.ByteArrayToHexString(_ItemName, _ItemName.Length); ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Amount:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[11].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "TranId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[12].Text; ;
                strajax_batchrans_items += "\n";

                // FreeText is already hex-encoded when the row is added, so it is copied as is.
                strajax_batchrans_items += "FreeText:";
                if (lstBatch.Items[i].SubItems[13].Text.Length > 0)
                    strajax_batchrans_items += lstBatch.Items[i].SubItems[13].Text; ;
                strajax_batchrans_items += "\n";

                // A carriage return closes each item, so items are separated by "\r" while fields
                // within an item are separated by "\n".
                strajax_batchrans_items += "\r";
            }
            // Two extra newlines mark the end of the whole item block.
            if (itemcount > 0)
            {
                strajax_batchrans_items += "\n";
                strajax_batchrans_items += "\n";
            }

            // The four sub-request objects are created before being filled, because the request
            // starts without them.
            PAYGO_OKC.PAYGO_OKC.PrintReceiptReqParams requestParams = new PAYGO_OKC.PAYGO_OKC.PrintReceiptReqParams();
            PAYGO_OKC.PAYGO_OKC.PrintReceiptRspParams response = new PAYGO_OKC.PAYGO_OKC.PrintReceiptRspParams();

            requestParams.openDocumentReqPrms = new PAYGO_OKC.PAYGO_OKC.OpenDocumentReqParams();
            requestParams.doBatchTranReqPrms = new PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams();
            requestParams.doPaymentReqPrms = new PAYGO_OKC.PAYGO_OKC.DoPaymentReqParams();
            requestParams.freeTextReqPrms = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();

            requestParams.doBatchTranReqPrms.BatchItemCnt = itemcount;
            requestParams.doBatchTranReqPrms.strBatchTranItems = strajax_batchrans_items;

            requestParams.openDocumentReqPrms.Amount = txtRcptBegin_Amount.Text;
            requestParams.openDocumentReqPrms.TranDate = dtpReceiptBeginDate.Value.ToString("yyMMdd");
            requestParams.openDocumentReqPrms.TranTime = dtpReceiptBeginTime.Value.ToString("HHmmss");
            requestParams.openDocumentReqPrms.DocumentType = cmbRcptBegin_DocType.Text;
            requestParams.openDocumentReqPrms.Vkn = txtVkn.Text;
            requestParams.openDocumentReqPrms.BillSerialNo = txtBillSerialNo.Text;
            ComboboxItem itemDispatch = (ComboboxItem)cmbDispatchNote.Items[cmbDispatchNote.SelectedIndex];
            requestParams.openDocumentReqPrms.DispatchNote_value = itemDispatch.Value;
            requestParams.openDocumentReqPrms.OrderNo = txtOrderNo.Text;
            ComboboxItem itemIsLaterOn = (ComboboxItem)cmbIsLaterOn.Items[cmbIsLaterOn.SelectedIndex];
            requestParams.openDocumentReqPrms.IsLaterOn_value = itemIsLaterOn.Value;
            requestParams.openDocumentReqPrms.OwnerName = txtOwnerName.Text;
            requestParams.openDocumentReqPrms.MerchantNo = txtMerchantNo.Text;
            ComboboxItem itemIsTakeComm = (ComboboxItem)cmbIsTakeComm.Items[cmbIsTakeComm.SelectedIndex];
            requestParams.openDocumentReqPrms.IsTakeComm_value = itemIsTakeComm.Value;
            requestParams.openDocumentReqPrms.Plate = txtRcptBegin_Plate.Text;
            requestParams.openDocumentReqPrms.Title = txtRcptBegin_Title.Text;
            requestParams.openDocumentReqPrms.Commision = txtRcptBeginCommision.Text;

            // Payment type and currency index send the full combo text; the currency flag sends
            // the selected item's `Value`, which replaces the empty string set just before.
            requestParams.doPaymentReqPrms.PaymentType = cmbDoPaymentPaymentType.Text;
            requestParams.doPaymentReqPrms.CurrencyIndex = cmbDoPaymentCurrencyIndex.Text;
            requestParams.doPaymentReqPrms.ExcRate = txtDoPymntExcRate.Text;
            requestParams.doPaymentReqPrms.CurrencyFlag_value = "";
            requestParams.doPaymentReqPrms.Amount = txtDoPaymentAmount.Text;
            ComboboxItem itemPaymentCurrency = (ComboboxItem)cmbDoPaymentCurrencyFlag.Items[cmbDoPaymentCurrencyFlag.SelectedIndex];
            requestParams.doPaymentReqPrms.CurrencyFlag_value = itemPaymentCurrency.Value;

            // These are the same three free-text fields that ButtonCloseDocument_Click sends on
            // its own.
            requestParams.freeTextReqPrms.FreeText_Format = cmbCloseDocument_Format.Text;
            requestParams.freeTextReqPrms.FreeText_Duzen = cmbCloseDocument_Duzen.Text;
            requestParams.freeTextReqPrms.FreeText_Msg = txtCloseDocumentData.Text;

            // Like the other handlers, the command name below is read from `paygo`'s shared
            // response memory after this call returns.
            paygo.paygo_PrintReceipt_ToDevice(requestParams, ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "TranDate", response.TranDate);
            DisplayMember(rtbDisplay, "TranTime", response.TranTime);
            DisplayMember(rtbDisplay, "ZNum", response.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", response.ReceiptNum);
            DisplayMember(rtbDisplay, "ReceiptUniqueNumber", response.ReceiptUniqueNumber);
            DisplayMember(rtbDisplay, "Amount", response.Amount);
            DisplayMember(rtbDisplay, "AcquirerId", response.AcquirerId);
            DisplayMember(rtbDisplay, "RemainAmount", response.RemainAmount);
            DisplayMember(rtbDisplay, "PaymentType", response.PaymentType);
            DisplayMember(rtbDisplay, "PaymentName", response.PaymentName);
            DisplayMember(rtbDisplay, "SoldItems", response.SoldItems);

        }

        /// <summary>
        /// Closes the open receipt, sending the closing message with its format and layout codes
        /// taken from the two combos, and shows the remaining amount.
        /// </summary>
        private void ButtonCloseDocument_Click(object sender, EventArgs e)
        {
            PAYGO_OKC.PAYGO_OKC.FreeTextReqParams reqparams = new PAYGO_OKC.PAYGO_OKC.FreeTextReqParams();
            PAYGO_OKC.PAYGO_OKC.CloseDocumentRspParams response = new PAYGO_OKC.PAYGO_OKC.CloseDocumentRspParams();

            reqparams.FreeText_Format = cmbCloseDocument_Format.Text;
            reqparams.FreeText_Duzen = cmbCloseDocument_Duzen.Text;
            reqparams.FreeText_Msg = txtCloseDocumentData.Text;

            paygo.paygo_CloseDocument_ToDevice(reqparams, ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "RemainAmount", response.RemainAmount);
        }
        /// <summary>
        /// Car park amount accepts only digits and control keys.
        /// </summary>
        private void TxtCarPark_Amount_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Unit price accepts only digits and control keys, so it is entered without a decimal
        /// separator and later left-padded to 12 digits.
        /// </summary>
        private void TxtUnitPrice_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// PLU id accepts only digits and control keys; BtnAddBatch_Click pads it to four digits.
        /// </summary>
        private void TxtDoTranPLUId_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// Exchange rate accepts only digits and control keys.
        /// </summary>
        private void TxtDoPymntExcRate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }
        /// <summary>
        /// Validates the line-item inputs and appends one row to `lstBatch`. Numeric fields are
        /// zero-padded to fixed widths and free text is hex-encoded, so the row already holds the
        /// strings the batch serialiser sends. Any failed check shows a message and adds nothing.
        /// </summary>
        private void BtnAddBatch_Click(object sender, EventArgs e)
        {
            // Rows are refused while `paygo.g_nDocumentStatus` shows payment has started or a car
            // park document is open with items.
            if (paygo.g_nDocumentStatus == (int)PAYGO_OKC.PAYGO_OKC.DocumentStatus.Triggered_Paying)
            {
                MessageBox.Show("Now In Paying");
                return;
            }
            else if (paygo.g_nDocumentStatus == (int)PAYGO_OKC.PAYGO_OKC.DocumentStatus.Opened_With_Item)
            {
                MessageBox.Show("Now In Car Park Document");
                return;
            }
            else
            {
                // Optional fields start as null and are filled only when their text box is
                // non-empty, so a blank input produces an empty column in the row.
                PCPOSOKC.BatchTranItem batchItem = new PCPOSOKC.BatchTranItem();
                batchItem.Quantity = null;
                batchItem.UnitPrice = null;
                batchItem.Barcode = null;
                batchItem.Rate = null;
                batchItem.ItemName = null;
                batchItem.Amount = null;
                batchItem.TranId = null;
                batchItem.FreeText = null;
                // The first two characters of the transaction-type combo are the process code that
                // the checks below compare against.
                batchItem.ProcessType = cmbDoTranTranType.Text.Substring(0, 2);

                // "AA" is rejected outright, so it never reaches the batch.
                if (batchItem.ProcessType == "AA")
                {
                    MessageBox.Show("All void cannot be added to the batch table.");
                    return;
                }

                // Every code except "A1" is treated as a sale-style item built from the
                // department, PLU, quantity, price and other inputs. "A1" only builds FreeText.
                if (batchItem.ProcessType != "A1")
                {
                    batchItem.DepartId = cmbDoTranDepId.Text.Substring(0, 2);
                    // "--" in the department combo means no department, so the column is left
                    // empty.
                    if (batchItem.DepartId == "--")
                        batchItem.DepartId = null;
                    batchItem.CollId = cmbCollection.Text.Substring(0, 2);
                    // PLU and non-tax ids are padded to four digits, for example "12" becomes
                    // "0012"; text longer than four characters is kept whole.
                    if (txtDoTranPLUId.Text.Length > 0)
                        batchItem.PLUId = txtDoTranPLUId.Text.PadLeft(4, '0');
                    if (txtDoTranNonTaxId.Text.Length > 0)
                        batchItem.NONTAXId = txtDoTranNonTaxId.Text.PadLeft(4, '0');
                    // Quantity is padded to eight digits and unit price to twelve; for example "5"
                    // becomes "00000005" and "150" becomes "000000000150".
                    if (txtDoTranQuantity.Text.Length > 0)
                        batchItem.Quantity = txtDoTranQuantity.Text.PadLeft(8, '0');
                    if (txtUnitPrice.Text.Length > 0)
                        batchItem.UnitPrice = txtUnitPrice.Text.PadLeft(12, '0');
                    // A non-empty barcode must be exactly 13 characters, so after this check the
                    // padding leaves it unchanged.
                    if (txtDoTranBarcode.Text.Length > 0)
                    {
                        if (txtDoTranBarcode.Text.Length != 13)
                        {
                            MessageBox.Show("Barcode length does not equal 13. Please input again.");
                            return;
                        }
                        batchItem.Barcode = txtDoTranBarcode.Text.PadLeft(13, '0');
                    }
                    // The rules below come from the messages: code "A4" needs an amount, and "A5"
                    // or "A6" need a rate.
                    if (batchItem.ProcessType == "A4" && txtDoTranAmount.Text.Length == 0)
                    {
                        MessageBox.Show("In the amount discount transaction, the amount must be filled!");
                        return;
                    }
                    if (batchItem.ProcessType == "A5" || batchItem.ProcessType == "A6")
                        if (txtDoTranRate.Text.Length == 0)
                        {
                            MessageBox.Show("In the discount and increase transaction, the increase rate must be filled!");
                            return;
                        }
                    // The rate is padded to four digits, for example "5" becomes "0005".
                    if (txtDoTranRate.Text.Length > 0)
                        batchItem.Rate = txtDoTranRate.Text.PadLeft(4, '0');
                    if (txtDoTranItemName.Text.Length > 0)
                        batchItem.ItemName = txtDoTranItemName.Text;
                    // Amount is padded to twelve digits and transaction id to two, for example "3"
                    // becomes "03".
                    if (txtDoTranAmount.Text.Length > 0)
                        batchItem.Amount = txtDoTranAmount.Text.PadLeft(12, '0');
                    if (txtDoTranTranId.Text.Length > 0)
                        batchItem.TranId = txtDoTranTranId.Text.PadLeft(2, '0');
                }
                else
                {
                    // FreeText is the two-character format code, then the two-character layout
                    // code, then the message's character count as lowercase hex, then the
                    // message's UTF-8 bytes as hex. A 10-character message gives the count "0a".
                    batchItem.FreeText = cmbDoTrn_Format.Text.Substring(0, 2) + cmbDoTrn_Duzen.Text.Substring(0, 2) + String.Format("{0:x2}", txtDoTrnRcptEndMsg.Text.Length);

                    // With an empty message, FreeText is just the two codes followed by "00".
                    if (txtDoTrnRcptEndMsg.Text.Length > 0)
                    {
                        byte[] _FreeText = new UTF8Encoding().GetBytes(txtDoTrnRcptEndMsg.Text);
                        batchItem.FreeText += Utils.ByteArrayToHexString(_FreeText, _FreeText.Length);
                    }

                }
                // The 100-row limit is checked after all field validation, so a full table reports
                // this only once the inputs themselves pass.
                if (lstBatch.Items.Count + 1 > 100)
                {
                    MessageBox.Show("The count of item is greater than 100.");
                    return;
                }
                // The row number is the table's count plus one, for example the fourth row gets
                // "4". The fourteen columns must stay in the order the serialisers read them by
                // index 0–13. Numbers are not renumbered when the table is cleared, since clearing
                // empties it.
                String[] row = { (lstBatch.Items.Count + 1).ToString(), batchItem.ProcessType, batchItem.DepartId, batchItem.PLUId, batchItem.NONTAXId, batchItem.CollId,
                                    batchItem.Quantity, batchItem.UnitPrice, batchItem.Barcode, batchItem.Rate, batchItem.ItemName, batchItem.Amount, batchItem.TranId, batchItem.FreeText};

                lstBatch.Items.Add(new ListViewItem(row));

            }
        }

        /// <summary>
        /// Sends only the batched line items, serialised with the same fourteen-field,
        /// "\r"-terminated format as ButtonPrintReceipt_Click, and shows the Z number, receipt
        /// number and sold items returned.
        /// </summary>
        private void BtnDoBatchTran_Click(object sender, EventArgs e)
        {
            string strajax_batchrans_items = "";
            int itemcount = 0;
            if (lstBatch.Items.Count < 1)
            {
                MessageBox.Show("At least 1 item needs to be added for this action.");
                return;
            }
            // The cap of 100 matches the row limit in BtnAddBatch_Click and is the count sent in
            // `BatchItemCnt`.
            itemcount = lstBatch.Items.Count > 100 ? 100 : lstBatch.Items.Count;
            for (int i = 0; i < itemcount; i++)
            {
                strajax_batchrans_items += "No:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[0].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "ProType:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[1].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "DepId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[2].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "PLUId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[3].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "NONTAXId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[4].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "CollId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[5].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Quantity:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[6].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "UnitPrice:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[7].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Barcode:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[8].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Rate:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[9].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "ItemName:";
                byte[] _ItemName = new UTF8Encoding().GetBytes(lstBatch.Items[i].SubItems[10].Text);
                strajax_batchrans_items += Utils.ByteArrayToHexString(_ItemName, _ItemName.Length); ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "Amount:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[11].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "TranId:";
                strajax_batchrans_items += lstBatch.Items[i].SubItems[12].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "FreeText:";
                if (lstBatch.Items[i].SubItems[13].Text.Length > 0)
                    strajax_batchrans_items += lstBatch.Items[i].SubItems[13].Text; ;
                strajax_batchrans_items += "\n";

                strajax_batchrans_items += "\r";
            }
            if (itemcount > 0)
            {
                strajax_batchrans_items += "\n";
                strajax_batchrans_items += "\n";
            }

            PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams reqParams = new PAYGO_OKC.PAYGO_OKC.DoBatchTranReqParams();
            PAYGO_OKC.PAYGO_OKC.BatchTranRspParams response = new PAYGO_OKC.PAYGO_OKC.BatchTranRspParams();

            reqParams.BatchItemCnt = itemcount;
            reqParams.strBatchTranItems = strajax_batchrans_items;

            // As elsewhere, `ResponsedTag` is read from `paygo` only after this call has filled
            // the response.
            paygo.paygo_DoBatchTran_ToDevice(reqParams, ref response);

            DisplayCommandName(rtbDisplay, paygo.TranPrms.rspMem.ResponsedTag);

            DisplayRespCode(rtbDisplay, "InternalErrNum", response.InternalErrNum);
            DisplayMember(rtbDisplay, "DocumentStatus", response.TranStatus);
            DisplayMember(rtbDisplay, "ZNum", response.ZNum);
            DisplayMember(rtbDisplay, "ReceiptNum", response.ReceiptNum);
            DisplayMember(rtbDisplay, "SoldItems", response.SoldItems);
        }
        /// <summary>
        /// Empties the local batch table only; nothing is sent to the device, so items already
        /// transferred stay on the receipt.
        /// </summary>
        private void BtnClearBatch_Click(object sender, EventArgs e)
        {
            lstBatch.Items.Clear();
        }
    }
    
}
