/*
 * Lays out the document-opening fields and the car park, transaction, payment, total,
 * close-document and report tabs, and wires their events to handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using PAYGO_OKC;

namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Only sets properties on controls that already exist, so every control must be
        /// constructed before this runs or a NullReferenceException is thrown.
        /// </summary>
        private void InitializeComponentPart2()
        {
            // 
            // label77
            // 
            this.label77.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label77.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label77.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label77.Location = new System.Drawing.Point(80, 223);
            this.label77.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label77.Name = "label77";
            this.label77.Size = new System.Drawing.Size(37, 13);
            this.label77.TabIndex = 127;
            this.label77.Text = "TIME";
            // 
            // dtpReceiptBeginTime
            // 
            this.dtpReceiptBeginTime.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpReceiptBeginTime.Location = new System.Drawing.Point(205, 215);
            this.dtpReceiptBeginTime.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptBeginTime.Name = "dtpReceiptBeginTime";
            this.dtpReceiptBeginTime.Size = new System.Drawing.Size(154, 21);
            this.dtpReceiptBeginTime.TabIndex = 126;
            // 
            // label76
            // 
            this.label76.AutoSize = true;
            this.label76.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label76.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label76.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label76.Location = new System.Drawing.Point(80, 196);
            this.label76.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label76.Name = "label76";
            this.label76.Size = new System.Drawing.Size(40, 13);
            this.label76.TabIndex = 125;
            this.label76.Text = "DATE";
            // 
            // dtpReceiptBeginDate
            // 
            this.dtpReceiptBeginDate.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpReceiptBeginDate.Location = new System.Drawing.Point(205, 188);
            this.dtpReceiptBeginDate.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptBeginDate.Name = "dtpReceiptBeginDate";
            this.dtpReceiptBeginDate.Size = new System.Drawing.Size(154, 21);
            this.dtpReceiptBeginDate.TabIndex = 124;
            // 
            // label112
            // 
            this.label112.AutoSize = true;
            this.label112.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label112.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label112.Location = new System.Drawing.Point(80, 250);
            this.label112.Name = "label112";
            this.label112.Size = new System.Drawing.Size(60, 13);
            this.label112.TabIndex = 123;
            this.label112.Text = "AMOUNT";
            // 
            // txtRcptBegin_Amount
            // 
            this.txtRcptBegin_Amount.Location = new System.Drawing.Point(205, 242);
            this.txtRcptBegin_Amount.MaxLength = 12;
            this.txtRcptBegin_Amount.Name = "txtRcptBegin_Amount";
            this.txtRcptBegin_Amount.Size = new System.Drawing.Size(154, 21);
            this.txtRcptBegin_Amount.TabIndex = 122;
            this.txtRcptBegin_Amount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtRcptBegin_Amount_KeyPress_1);
            // 
            // txtRcptBegin_Title
            // 
            this.txtRcptBegin_Title.Location = new System.Drawing.Point(205, 301);
            this.txtRcptBegin_Title.MaxLength = 50;
            this.txtRcptBegin_Title.Name = "txtRcptBegin_Title";
            this.txtRcptBegin_Title.Size = new System.Drawing.Size(154, 21);
            this.txtRcptBegin_Title.TabIndex = 121;
            // 
            // label111
            // 
            this.label111.AutoSize = true;
            this.label111.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label111.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label111.Location = new System.Drawing.Point(80, 309);
            this.label111.Name = "label111";
            this.label111.Size = new System.Drawing.Size(42, 13);
            this.label111.TabIndex = 120;
            this.label111.Text = "TITLE";
            // 
            // txtRcptBegin_Plate
            // 
            this.txtRcptBegin_Plate.Location = new System.Drawing.Point(205, 269);
            this.txtRcptBegin_Plate.MaxLength = 10;
            this.txtRcptBegin_Plate.Name = "txtRcptBegin_Plate";
            this.txtRcptBegin_Plate.Size = new System.Drawing.Size(154, 21);
            this.txtRcptBegin_Plate.TabIndex = 119;
            // 
            // label110
            // 
            this.label110.AutoSize = true;
            this.label110.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label110.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label110.Location = new System.Drawing.Point(80, 277);
            this.label110.Name = "label110";
            this.label110.Size = new System.Drawing.Size(68, 13);
            this.label110.TabIndex = 118;
            this.label110.Text = "PLATE NO";
            // 
            // cmbRcptBegin_DocType
            // 
            this.cmbRcptBegin_DocType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRcptBegin_DocType.FormattingEnabled = true;
            this.cmbRcptBegin_DocType.Items.AddRange(new object[] {
            "00 - Fiscal Receipt",
            "01 - Invoice",
            "02 - E-Invoice",
            "03 - E-Archive",
            "04 - Meal-Card",
            "05 - Advance",
            "06 - Invoice-Collec",
            "07 - Car-Park",
            "08 - Current-Collec"});
            this.cmbRcptBegin_DocType.Location = new System.Drawing.Point(205, 28);
            this.cmbRcptBegin_DocType.Name = "cmbRcptBegin_DocType";
            this.cmbRcptBegin_DocType.Size = new System.Drawing.Size(154, 20);
            this.cmbRcptBegin_DocType.TabIndex = 115;
            this.cmbRcptBegin_DocType.SelectedIndexChanged += new System.EventHandler(this.CmbRcptBegin_DocType_SelectedIndexChanged);
            // 
            // label72
            // 
            this.label72.AutoSize = true;
            this.label72.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label72.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label72.Location = new System.Drawing.Point(80, 89);
            this.label72.Name = "label72";
            this.label72.Size = new System.Drawing.Size(73, 13);
            this.label72.TabIndex = 114;
            this.label72.Text = "SERIAL NO";
            // 
            // txtBillSerialNo
            // 
            this.txtBillSerialNo.Location = new System.Drawing.Point(205, 81);
            this.txtBillSerialNo.MaxLength = 10;
            this.txtBillSerialNo.Name = "txtBillSerialNo";
            this.txtBillSerialNo.Size = new System.Drawing.Size(154, 21);
            this.txtBillSerialNo.TabIndex = 113;
            // 
            // label71
            // 
            this.label71.AutoSize = true;
            this.label71.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label71.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label71.Location = new System.Drawing.Point(80, 62);
            this.label71.Name = "label71";
            this.label71.Size = new System.Drawing.Size(71, 13);
            this.label71.TabIndex = 112;
            this.label71.Text = "VKN/TCKN";
            // 
            // txtVkn
            // 
            this.txtVkn.Location = new System.Drawing.Point(205, 54);
            this.txtVkn.MaxLength = 12;
            this.txtVkn.Name = "txtVkn";
            this.txtVkn.Size = new System.Drawing.Size(154, 21);
            this.txtVkn.TabIndex = 111;
            this.txtVkn.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtVkn_KeyPress_1);
            // 
            // label69
            // 
            this.label69.AutoSize = true;
            this.label69.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label69.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label69.Location = new System.Drawing.Point(80, 35);
            this.label69.Name = "label69";
            this.label69.Size = new System.Drawing.Size(113, 13);
            this.label69.TabIndex = 108;
            this.label69.Text = "DOCUMENT TYPE";
            // 
            // btnOpenDocument
            // 
            this.btnOpenDocument.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnOpenDocument.Location = new System.Drawing.Point(83, 454);
            this.btnOpenDocument.Name = "btnOpenDocument";
            this.btnOpenDocument.Size = new System.Drawing.Size(293, 51);
            this.btnOpenDocument.TabIndex = 107;
            this.btnOpenDocument.Text = "Open Document";
            this.btnOpenDocument.UseVisualStyleBackColor = true;
            this.btnOpenDocument.Click += new System.EventHandler(this.BtnOpenDocument_Click);

            // 
            // CarParktabPage8
            // 
            this.CarParktabPage8.Controls.Add(this.cmbCarPark_PaymentType);
            this.CarParktabPage8.Controls.Add(this.txtCarPark_Amount);
            this.CarParktabPage8.Controls.Add(this.label105);
            this.CarParktabPage8.Controls.Add(this.label106);
            this.CarParktabPage8.Controls.Add(this.label75);
            this.CarParktabPage8.Controls.Add(this.txtCarPark_PlateNO);
            this.CarParktabPage8.Controls.Add(this.btnCarPark);
            this.CarParktabPage8.Location = new System.Drawing.Point(4, 112);
            this.CarParktabPage8.Name = "CarParktabPage8";
            this.CarParktabPage8.Size = new System.Drawing.Size(537, 557);
            this.CarParktabPage8.TabIndex = 7;
            this.CarParktabPage8.Text = "Car Park";
            this.CarParktabPage8.UseVisualStyleBackColor = true;
            // 
            // cmbCarPark_PaymentType
            // 
            this.cmbCarPark_PaymentType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCarPark_PaymentType.FormattingEnabled = true;
            this.cmbCarPark_PaymentType.Items.AddRange(new object[] {
            "01 - Cash",
            "02 - Credit"});
            this.cmbCarPark_PaymentType.Location = new System.Drawing.Point(230, 87);
            this.cmbCarPark_PaymentType.Name = "cmbCarPark_PaymentType";
            this.cmbCarPark_PaymentType.Size = new System.Drawing.Size(200, 20);
            this.cmbCarPark_PaymentType.TabIndex = 107;
            // 
            // txtCarPark_Amount
            // 
            this.txtCarPark_Amount.Location = new System.Drawing.Point(230, 56);
            this.txtCarPark_Amount.MaxLength = 12;
            this.txtCarPark_Amount.Name = "txtCarPark_Amount";
            this.txtCarPark_Amount.Size = new System.Drawing.Size(200, 21);
            this.txtCarPark_Amount.TabIndex = 106;
            this.txtCarPark_Amount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtCarPark_Amount_KeyPress);
            // 
            // label105
            // 
            this.label105.AutoSize = true;
            this.label105.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label105.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label105.Location = new System.Drawing.Point(120, 90);
            this.label105.Name = "label105";
            this.label105.Size = new System.Drawing.Size(102, 13);
            this.label105.TabIndex = 105;
            this.label105.Text = "PAYMENT TYPE";
            // 
            // label106
            // 
            this.label106.AutoSize = true;
            this.label106.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label106.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label106.Location = new System.Drawing.Point(120, 60);
            this.label106.Name = "label106";
            this.label106.Size = new System.Drawing.Size(60, 13);
            this.label106.TabIndex = 104;
            this.label106.Text = "AMOUNT";
            // 
            // label75
            // 
            this.label75.AutoSize = true;
            this.label75.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label75.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label75.Location = new System.Drawing.Point(120, 118);
            this.label75.Name = "label75";
            this.label75.Size = new System.Drawing.Size(64, 13);
            this.label75.TabIndex = 103;
            this.label75.Text = "PLATENO";
            // 
            // txtCarPark_PlateNO
            // 
            this.txtCarPark_PlateNO.Location = new System.Drawing.Point(230, 116);
            this.txtCarPark_PlateNO.MaxLength = 16;
            this.txtCarPark_PlateNO.Name = "txtCarPark_PlateNO";
            this.txtCarPark_PlateNO.Size = new System.Drawing.Size(200, 21);
            this.txtCarPark_PlateNO.TabIndex = 102;
            // 
            // btnCarPark
            // 
            this.btnCarPark.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCarPark.Location = new System.Drawing.Point(160, 181);
            this.btnCarPark.Name = "btnCarPark";
            this.btnCarPark.Size = new System.Drawing.Size(270, 90);
            this.btnCarPark.TabIndex = 101;
            this.btnCarPark.Text = "Car Park";
            this.btnCarPark.UseVisualStyleBackColor = true;
            this.btnCarPark.Click += new System.EventHandler(this.BtnCarPark_Click);
            // 
            // DoTransactiontabPage9
            // 
            this.DoTransactiontabPage9.Controls.Add(this.btnClearBatch);
            this.DoTransactiontabPage9.Controls.Add(this.btnDoBatchTran);
            this.DoTransactiontabPage9.Controls.Add(this.btnAddBatch);
            this.DoTransactiontabPage9.Controls.Add(this.lstBatch);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranPLUId);
            this.DoTransactiontabPage9.Controls.Add(this.label96);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranItemName);
            this.DoTransactiontabPage9.Controls.Add(this.label156);
            this.DoTransactiontabPage9.Controls.Add(this.txtUnitPrice);
            this.DoTransactiontabPage9.Controls.Add(this.label95);
            this.DoTransactiontabPage9.Controls.Add(this.label94);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranNonTaxId);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranTranId);
            this.DoTransactiontabPage9.Controls.Add(this.label92);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranRate);
            this.DoTransactiontabPage9.Controls.Add(this.label90);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranAmount);
            this.DoTransactiontabPage9.Controls.Add(this.grpDoTrnFreeText);
            this.DoTransactiontabPage9.Controls.Add(this.label133);
            this.DoTransactiontabPage9.Controls.Add(this.cmbCollection);
            this.DoTransactiontabPage9.Controls.Add(this.cmbDoTranDepId);
            this.DoTransactiontabPage9.Controls.Add(this.cmbDoTranTranType);
            this.DoTransactiontabPage9.Controls.Add(this.label86);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranBarcode);
            this.DoTransactiontabPage9.Controls.Add(this.label85);
            this.DoTransactiontabPage9.Controls.Add(this.txtDoTranQuantity);
            this.DoTransactiontabPage9.Controls.Add(this.label83);
            this.DoTransactiontabPage9.Controls.Add(this.label88);
            this.DoTransactiontabPage9.Controls.Add(this.label84);
            this.DoTransactiontabPage9.Controls.Add(this.btnDoTransaction);
            this.DoTransactiontabPage9.Location = new System.Drawing.Point(4, 112);
            this.DoTransactiontabPage9.Name = "DoTransactiontabPage9";
            this.DoTransactiontabPage9.Size = new System.Drawing.Size(537, 557);
            this.DoTransactiontabPage9.TabIndex = 8;
            this.DoTransactiontabPage9.Text = "Do Transaction";
            this.DoTransactiontabPage9.UseVisualStyleBackColor = true;
            // 
            // btnClearBatch
            // 
            this.btnClearBatch.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnClearBatch.Location = new System.Drawing.Point(417, 521);
            this.btnClearBatch.Name = "btnClearBatch";
            this.btnClearBatch.Size = new System.Drawing.Size(106, 23);
            this.btnClearBatch.TabIndex = 145;
            this.btnClearBatch.Text = "CLEAR BATCH";
            this.btnClearBatch.UseVisualStyleBackColor = true;
            this.btnClearBatch.Click += new System.EventHandler(this.BtnClearBatch_Click);
            // 
            // btnDoBatchTran
            // 
            this.btnDoBatchTran.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnDoBatchTran.Location = new System.Drawing.Point(166, 521);
            this.btnDoBatchTran.Name = "btnDoBatchTran";
            this.btnDoBatchTran.Size = new System.Drawing.Size(106, 23);
            this.btnDoBatchTran.TabIndex = 144;
            this.btnDoBatchTran.Text = "DO BATCH TRAN";
            this.btnDoBatchTran.UseVisualStyleBackColor = true;
            this.btnDoBatchTran.Click += new System.EventHandler(this.BtnDoBatchTran_Click);
            // 
            // btnAddBatch
            // 
            this.btnAddBatch.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnAddBatch.Location = new System.Drawing.Point(10, 521);
            this.btnAddBatch.Name = "btnAddBatch";
            this.btnAddBatch.Size = new System.Drawing.Size(106, 23);
            this.btnAddBatch.TabIndex = 143;
            this.btnAddBatch.Text = "ADD BATCH";
            this.btnAddBatch.UseVisualStyleBackColor = true;
            this.btnAddBatch.Click += new System.EventHandler(this.BtnAddBatch_Click);
            // 
            // lstBatch
            // 
            this.lstBatch.BackColor = System.Drawing.Color.LightGray;
            this.lstBatch.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ClmNo,
            this.clmProcType,
            this.clmDepId,
            this.clmPLUID,
            this.clmNONTAXID,
            this.clmCollId,
            this.clmQtty,
            this.clmUnitPrice,
            this.clmBarcode,
            this.clmRate,
            this.clmItemName,
            this.clmAmount,
            this.clmTranID,
            this.clmFreetext});
            this.lstBatch.GridLines = true;
            this.lstBatch.HideSelection = false;
            this.lstBatch.Location = new System.Drawing.Point(10, 288);
            this.lstBatch.MultiSelect = false;
            this.lstBatch.Name = "lstBatch";
            this.lstBatch.Size = new System.Drawing.Size(513, 227);
            this.lstBatch.TabIndex = 142;
            this.lstBatch.UseCompatibleStateImageBehavior = false;
            this.lstBatch.View = System.Windows.Forms.View.Details;
            // 
            // ClmNo
            // 
            this.ClmNo.Text = "NO";
            this.ClmNo.Width = 38;
            // 
            // clmProcType
            // 
            this.clmProcType.Text = "PROCTYPE";
            // 
            // clmDepId
            // 
            this.clmDepId.Text = "DEPID";
            this.clmDepId.Width = 45;
            // 
            // clmPLUID
            // 
            this.clmPLUID.Text = "PLUID";
            this.clmPLUID.Width = 45;
            // 
            // clmNONTAXID
            // 
            this.clmNONTAXID.Text = "NONTAXID";
            // 
            // clmCollId
            // 
            this.clmCollId.Text = "COLLECTIONID";
            this.clmCollId.Width = 85;
            // 
            // clmQtty
            // 
            this.clmQtty.Text = "QUANTITY";
            // 
            // clmUnitPrice
            // 
            this.clmUnitPrice.Text = "UNITPRICE";
            this.clmUnitPrice.Width = 70;
            // 
            // clmBarcode
            // 
            this.clmBarcode.Text = "BARCODE";
            this.clmBarcode.Width = 55;
            // 
            // clmRate
            // 
            this.clmRate.Text = "RATE";
            this.clmRate.Width = 40;
            // 
            // clmItemName
            // 
            this.clmItemName.Text = "ITEMNAME";
            this.clmItemName.Width = 78;
            // 
            // clmAmount
            // 
            this.clmAmount.Text = "AMOUNT";
            this.clmAmount.Width = 70;
            // 
            // clmTranID
            // 
            this.clmTranID.Text = "TRANID";
            this.clmTranID.Width = 57;
            // 
            // clmFreetext
            // 
            this.clmFreetext.Text = "FREETEXT";
            this.clmFreetext.Width = 92;
            // 
            // txtDoTranPLUId
            // 
            this.txtDoTranPLUId.Location = new System.Drawing.Point(143, 57);
            this.txtDoTranPLUId.MaxLength = 4;
            this.txtDoTranPLUId.Name = "txtDoTranPLUId";
            this.txtDoTranPLUId.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranPLUId.TabIndex = 141;
            this.txtDoTranPLUId.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranPLUId_KeyPress);
            // 
            // label96
            // 
            this.label96.AutoSize = true;
            this.label96.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label96.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label96.Location = new System.Drawing.Point(282, 40);
            this.label96.Name = "label96";
            this.label96.Size = new System.Drawing.Size(76, 13);
            this.label96.TabIndex = 140;
            this.label96.Text = "ITEM NAME";
            // 
            // txtDoTranItemName
            // 
            this.txtDoTranItemName.Location = new System.Drawing.Point(378, 32);
            this.txtDoTranItemName.MaxLength = 20;
            this.txtDoTranItemName.Name = "txtDoTranItemName";
            this.txtDoTranItemName.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranItemName.TabIndex = 139;
            // 
            // label156
            // 
            this.label156.AutoSize = true;
            this.label156.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label156.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label156.Location = new System.Drawing.Point(282, 114);
            this.label156.Name = "label156";
            this.label156.Size = new System.Drawing.Size(78, 13);
            this.label156.TabIndex = 138;
            this.label156.Text = "UNIT PRICE";
            // 
            // txtUnitPrice
            // 
            this.txtUnitPrice.Location = new System.Drawing.Point(378, 106);
            this.txtUnitPrice.MaxLength = 12;
            this.txtUnitPrice.Name = "txtUnitPrice";
            this.txtUnitPrice.Size = new System.Drawing.Size(133, 21);
            this.txtUnitPrice.TabIndex = 137;
            this.txtUnitPrice.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtUnitPrice_KeyPress);
            // 
            // label95
            // 
            this.label95.AutoSize = true;
            this.label95.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label95.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label95.Location = new System.Drawing.Point(7, 90);
            this.label95.Name = "label95";
            this.label95.Size = new System.Drawing.Size(79, 13);
            this.label95.TabIndex = 136;
            this.label95.Text = "NON TAX ID";
            // 
            // label94
            // 
            this.label94.AutoSize = true;
            this.label94.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label94.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label94.Location = new System.Drawing.Point(282, 139);
            this.label94.Name = "label94";
            this.label94.Size = new System.Drawing.Size(58, 13);
            this.label94.TabIndex = 136;
            this.label94.Text = "TRAN ID";
            // 
            // txtDoTranNonTaxId
            // 
            this.txtDoTranNonTaxId.Location = new System.Drawing.Point(143, 82);
            this.txtDoTranNonTaxId.MaxLength = 10;
            this.txtDoTranNonTaxId.Name = "txtDoTranNonTaxId";
            this.txtDoTranNonTaxId.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranNonTaxId.TabIndex = 135;
            this.txtDoTranNonTaxId.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranNonTaxId_KeyPress);
            // 
            // txtDoTranTranId
            // 
            this.txtDoTranTranId.Location = new System.Drawing.Point(378, 131);
            this.txtDoTranTranId.MaxLength = 10;
            this.txtDoTranTranId.Name = "txtDoTranTranId";
            this.txtDoTranTranId.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranTranId.TabIndex = 135;
            this.txtDoTranTranId.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranTranId_KeyPress);
            // 
            // label92
            // 
            this.label92.AutoSize = true;
            this.label92.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label92.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label92.Location = new System.Drawing.Point(282, 65);
            this.label92.Name = "label92";
            this.label92.Size = new System.Drawing.Size(73, 13);
            this.label92.TabIndex = 134;
            this.label92.Text = "%+ %-RATE";
            // 
            // txtDoTranRate
            // 
            this.txtDoTranRate.Location = new System.Drawing.Point(378, 57);
            this.txtDoTranRate.MaxLength = 6;
            this.txtDoTranRate.Name = "txtDoTranRate";
            this.txtDoTranRate.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranRate.TabIndex = 133;
            this.txtDoTranRate.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranRate_KeyPress);
            // 
            // label90
            // 
            this.label90.AutoSize = true;
            this.label90.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label90.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label90.Location = new System.Drawing.Point(282, 90);
            this.label90.Name = "label90";
            this.label90.Size = new System.Drawing.Size(60, 13);
            this.label90.TabIndex = 132;
            this.label90.Text = "AMOUNT";
            // 
            // txtDoTranAmount
            // 
            this.txtDoTranAmount.Location = new System.Drawing.Point(378, 82);
            this.txtDoTranAmount.MaxLength = 12;
            this.txtDoTranAmount.Name = "txtDoTranAmount";
            this.txtDoTranAmount.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranAmount.TabIndex = 131;
            this.txtDoTranAmount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranAmount_KeyPress);
            // 
            // grpDoTrnFreeText
            // 
            this.grpDoTrnFreeText.Controls.Add(this.label144);
            this.grpDoTrnFreeText.Controls.Add(this.txtDoTrnRcptEndMsg);
            this.grpDoTrnFreeText.Controls.Add(this.cmbDoTrn_Duzen);
            this.grpDoTrnFreeText.Controls.Add(this.label145);
            this.grpDoTrnFreeText.Controls.Add(this.cmbDoTrn_Format);
            this.grpDoTrnFreeText.Controls.Add(this.label143);
            this.grpDoTrnFreeText.Location = new System.Drawing.Point(10, 158);
            this.grpDoTrnFreeText.Name = "grpDoTrnFreeText";
            this.grpDoTrnFreeText.Size = new System.Drawing.Size(503, 88);
            this.grpDoTrnFreeText.TabIndex = 129;
            this.grpDoTrnFreeText.TabStop = false;
            this.grpDoTrnFreeText.Text = "FREE TEXT";
            // 
            // label144
            // 
            this.label144.AutoSize = true;
            this.label144.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label144.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label144.Location = new System.Drawing.Point(7, 18);
            this.label144.Name = "label144";
            this.label144.Size = new System.Drawing.Size(58, 13);
            this.label144.TabIndex = 146;
            this.label144.Text = "FORMAT";
            // 
            // txtDoTrnRcptEndMsg
            // 
            this.txtDoTrnRcptEndMsg.Location = new System.Drawing.Point(145, 59);
            this.txtDoTrnRcptEndMsg.MaxLength = 66;
            this.txtDoTrnRcptEndMsg.Name = "txtDoTrnRcptEndMsg";
            this.txtDoTrnRcptEndMsg.Size = new System.Drawing.Size(342, 21);
            this.txtDoTrnRcptEndMsg.TabIndex = 105;
            // 
            // cmbDoTrn_Duzen
            // 
            this.cmbDoTrn_Duzen.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoTrn_Duzen.FormattingEnabled = true;
            this.cmbDoTrn_Duzen.Items.AddRange(new object[] {
            "01 - Left Aligned",
            "02 - Right Aligned",
            "03 - Centered Aligned"});
            this.cmbDoTrn_Duzen.Location = new System.Drawing.Point(145, 35);
            this.cmbDoTrn_Duzen.Name = "cmbDoTrn_Duzen";
            this.cmbDoTrn_Duzen.Size = new System.Drawing.Size(342, 20);
            this.cmbDoTrn_Duzen.TabIndex = 149;
            // 
            // label145
            // 
            this.label145.AutoSize = true;
            this.label145.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label145.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label145.Location = new System.Drawing.Point(7, 67);
            this.label145.Name = "label145";
            this.label145.Size = new System.Drawing.Size(66, 13);
            this.label145.TabIndex = 106;
            this.label145.Text = "MESSAGE";
            // 
            // cmbDoTrn_Format
            // 
            this.cmbDoTrn_Format.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoTrn_Format.FormattingEnabled = true;
            this.cmbDoTrn_Format.Items.AddRange(new object[] {
            "01  - PRN_FONT_14",
            "02  - PRN_FONT_16",
            "03  - PRN_FONT_21",
            "04  - PRN_FONT_24",
            "05  - PRN_FONT_28",
            "10  - PRN_QR_Code",
            "20  - Printer Skip Line (New line)"});
            this.cmbDoTrn_Format.Location = new System.Drawing.Point(145, 11);
            this.cmbDoTrn_Format.Name = "cmbDoTrn_Format";
            this.cmbDoTrn_Format.Size = new System.Drawing.Size(342, 20);
            this.cmbDoTrn_Format.TabIndex = 148;
            // 
            // label143
            // 
            this.label143.AutoSize = true;
            this.label143.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label143.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label143.Location = new System.Drawing.Point(7, 42);
            this.label143.Name = "label143";
            this.label143.Size = new System.Drawing.Size(76, 13);
            this.label143.TabIndex = 147;
            this.label143.Text = "TEXTALIGN";
            // 
            // label133
            // 
            this.label133.AutoSize = true;
            this.label133.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label133.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label133.Location = new System.Drawing.Point(7, 114);
            this.label133.Name = "label133";
            this.label133.Size = new System.Drawing.Size(101, 13);
            this.label133.TabIndex = 128;
            this.label133.Text = "COLLECTION ID";
            // 
            // cmbCollection
            // 
            this.cmbCollection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCollection.FormattingEnabled = true;
            this.cmbCollection.Items.AddRange(new object[] {
            "00",
            "01",
            "02",
            "03",
            "04",
            "05",
            "06",
            "07",
            "08",
            "09",
            "10",
            "11"});
            this.cmbCollection.Location = new System.Drawing.Point(143, 107);
            this.cmbCollection.Name = "cmbCollection";
            this.cmbCollection.Size = new System.Drawing.Size(133, 20);
            this.cmbCollection.TabIndex = 127;
            // 
            // cmbDoTranDepId
            // 
            this.cmbDoTranDepId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoTranDepId.FormattingEnabled = true;
            this.cmbDoTranDepId.Items.AddRange(new object[] {
            "--",
            "01",
            "02",
            "03",
            "04",
            "05",
            "06",
            "07",
            "08"});
            this.cmbDoTranDepId.Location = new System.Drawing.Point(143, 33);
            this.cmbDoTranDepId.Name = "cmbDoTranDepId";
            this.cmbDoTranDepId.Size = new System.Drawing.Size(133, 20);
            this.cmbDoTranDepId.TabIndex = 126;
            // 
            // cmbDoTranTranType
            // 
            this.cmbDoTranTranType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoTranTranType.FormattingEnabled = true;
            this.cmbDoTranTranType.Items.AddRange(new object[] {
            "A1 - FreeText",
            "A2 - Department Sale",
            "A3 - PLU Sale",
            "A4 - Amount Discount",
            "A5 - % Discount",
            "A6 - % Increments",
            "A7 - Subtotal",
            "A8 - Error Correction",
            "A9 - Product Void",
            "AA - All Void",
            "AB - Non-Tax"});
            this.cmbDoTranTranType.Location = new System.Drawing.Point(143, 9);
            this.cmbDoTranTranType.Name = "cmbDoTranTranType";
            this.cmbDoTranTranType.Size = new System.Drawing.Size(133, 20);
            this.cmbDoTranTranType.TabIndex = 125;
            this.cmbDoTranTranType.SelectedIndexChanged += new System.EventHandler(this.CmbDoTranTranType_SelectedIndexChanged);
            // 
            // label86
            // 
            this.label86.AutoSize = true;
            this.label86.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label86.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label86.Location = new System.Drawing.Point(282, 16);
            this.label86.Name = "label86";
            this.label86.Size = new System.Drawing.Size(66, 13);
            this.label86.TabIndex = 124;
            this.label86.Text = "BARCODE";
            // 
            // txtDoTranBarcode
            // 
            this.txtDoTranBarcode.Location = new System.Drawing.Point(378, 8);
            this.txtDoTranBarcode.MaxLength = 13;
            this.txtDoTranBarcode.Name = "txtDoTranBarcode";
            this.txtDoTranBarcode.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranBarcode.TabIndex = 122;
            this.txtDoTranBarcode.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranBarcode_KeyPress);
            // 
            // label85
            // 
            this.label85.AutoSize = true;
            this.label85.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label85.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label85.Location = new System.Drawing.Point(7, 139);
            this.label85.Name = "label85";
            this.label85.Size = new System.Drawing.Size(70, 13);
            this.label85.TabIndex = 121;
            this.label85.Text = "QUANTITY";
            // 
            // txtDoTranQuantity
            // 
            this.txtDoTranQuantity.Location = new System.Drawing.Point(143, 131);
            this.txtDoTranQuantity.MaxLength = 8;
            this.txtDoTranQuantity.Name = "txtDoTranQuantity";
            this.txtDoTranQuantity.Size = new System.Drawing.Size(133, 21);
            this.txtDoTranQuantity.TabIndex = 120;
            this.txtDoTranQuantity.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoTranQuantity_KeyPress);
            // 
            // label83
            // 
            this.label83.AutoSize = true;
            this.label83.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label83.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label83.Location = new System.Drawing.Point(7, 16);
            this.label83.Name = "label83";
            this.label83.Size = new System.Drawing.Size(131, 13);
            this.label83.TabIndex = 118;
            this.label83.Text = "TRANSACTION TYPE";
            // 
            // label88
            // 
            this.label88.AutoSize = true;
            this.label88.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label88.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label88.Location = new System.Drawing.Point(7, 65);
            this.label88.Name = "label88";
            this.label88.Size = new System.Drawing.Size(48, 13);
            this.label88.TabIndex = 119;
            this.label88.Text = "PLU ID";
            // 
            // label84
            // 
            this.label84.AutoSize = true;
            this.label84.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label84.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label84.Location = new System.Drawing.Point(7, 40);
            this.label84.Name = "label84";
            this.label84.Size = new System.Drawing.Size(109, 13);
            this.label84.TabIndex = 119;
            this.label84.Text = "DEPARTMENT ID";
            // 
            // btnDoTransaction
            // 
            this.btnDoTransaction.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnDoTransaction.Location = new System.Drawing.Point(155, 252);
            this.btnDoTransaction.Name = "btnDoTransaction";
            this.btnDoTransaction.Size = new System.Drawing.Size(270, 29);
            this.btnDoTransaction.TabIndex = 117;
            this.btnDoTransaction.Text = "Do Transaction";
            this.btnDoTransaction.UseVisualStyleBackColor = true;
            this.btnDoTransaction.Click += new System.EventHandler(this.BtnDoTransaction_Click);
            // 
            // GetMealApptabPage27
            // 
            this.GetMealApptabPage27.Controls.Add(this.buttonGetMealAppList);
            this.GetMealApptabPage27.Location = new System.Drawing.Point(4, 112);
            this.GetMealApptabPage27.Name = "GetMealApptabPage27";
            this.GetMealApptabPage27.Size = new System.Drawing.Size(537, 557);
            this.GetMealApptabPage27.TabIndex = 27;
            this.GetMealApptabPage27.Text = "Get Meal App";
            this.GetMealApptabPage27.UseVisualStyleBackColor = true;
            // 
            // buttonGetMealAppList
            // 
            this.buttonGetMealAppList.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonGetMealAppList.Location = new System.Drawing.Point(150, 181);
            this.buttonGetMealAppList.Name = "buttonGetMealAppList";
            this.buttonGetMealAppList.Size = new System.Drawing.Size(270, 90);
            this.buttonGetMealAppList.TabIndex = 88;
            this.buttonGetMealAppList.Text = "Get Meal App";
            this.buttonGetMealAppList.UseVisualStyleBackColor = true;
            this.buttonGetMealAppList.Click += new System.EventHandler(this.ButtonGetMealAppList_Click);
            // 
            // DoPaymenttabPage10
            // 
            this.DoPaymenttabPage10.Controls.Add(this.cmbDoPaymentCurrencyIndex);
            this.DoPaymenttabPage10.Controls.Add(this.label123);
            this.DoPaymenttabPage10.Controls.Add(this.cmbDoPaymentCurrencyFlag);
            this.DoPaymenttabPage10.Controls.Add(this.label122);
            this.DoPaymenttabPage10.Controls.Add(this.label116);
            this.DoPaymenttabPage10.Controls.Add(this.txtDoPymntExcRate);
            this.DoPaymenttabPage10.Controls.Add(this.label99);
            this.DoPaymenttabPage10.Controls.Add(this.btnDoPayment);
            this.DoPaymenttabPage10.Controls.Add(this.txtDoPaymentAmount);
            this.DoPaymenttabPage10.Controls.Add(this.label93);
            this.DoPaymenttabPage10.Controls.Add(this.cmbDoPaymentPaymentType);
            this.DoPaymenttabPage10.Location = new System.Drawing.Point(4, 112);
            this.DoPaymenttabPage10.Name = "DoPaymenttabPage10";
            this.DoPaymenttabPage10.Size = new System.Drawing.Size(537, 557);
            this.DoPaymenttabPage10.TabIndex = 9;
            this.DoPaymenttabPage10.Text = "Do Payment";
            this.DoPaymenttabPage10.UseVisualStyleBackColor = true;
            // 
            // cmbDoPaymentCurrencyIndex
            // 
            this.cmbDoPaymentCurrencyIndex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoPaymentCurrencyIndex.FormattingEnabled = true;
            this.cmbDoPaymentCurrencyIndex.Items.AddRange(new object[] {
            "00",
            "01",
            "02",
            "03",
            "04",
            "05",
            "06",
            "07",
            "08"});
            this.cmbDoPaymentCurrencyIndex.Location = new System.Drawing.Point(253, 132);
            this.cmbDoPaymentCurrencyIndex.Name = "cmbDoPaymentCurrencyIndex";
            this.cmbDoPaymentCurrencyIndex.Size = new System.Drawing.Size(167, 20);
            this.cmbDoPaymentCurrencyIndex.TabIndex = 145;
            // 
            // label123
            // 
            this.label123.AutoSize = true;
            this.label123.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label123.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label123.Location = new System.Drawing.Point(126, 139);
            this.label123.Name = "label123";
            this.label123.Size = new System.Drawing.Size(117, 13);
            this.label123.TabIndex = 144;
            this.label123.Text = "CURRENCY INDEX";
            // 
            // cmbDoPaymentCurrencyFlag
            // 
            this.cmbDoPaymentCurrencyFlag.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoPaymentCurrencyFlag.FormattingEnabled = true;
            this.cmbDoPaymentCurrencyFlag.Items.AddRange(new object[] {
            "No",
            "Yes"});
            this.cmbDoPaymentCurrencyFlag.Location = new System.Drawing.Point(253, 104);
            this.cmbDoPaymentCurrencyFlag.Name = "cmbDoPaymentCurrencyFlag";
            this.cmbDoPaymentCurrencyFlag.Size = new System.Drawing.Size(167, 20);
            this.cmbDoPaymentCurrencyFlag.TabIndex = 143;
            // 
            // label122
            // 
            this.label122.AutoSize = true;
            this.label122.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label122.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label122.Location = new System.Drawing.Point(126, 111);
            this.label122.Name = "label122";
            this.label122.Size = new System.Drawing.Size(110, 13);
            this.label122.TabIndex = 142;
            this.label122.Text = "CURRENCY FLAG";
            // 
            // label116
            // 
            this.label116.AutoSize = true;
            this.label116.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label116.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label116.Location = new System.Drawing.Point(126, 79);
            this.label116.Name = "label116";
            this.label116.Size = new System.Drawing.Size(111, 13);
            this.label116.TabIndex = 111;
            this.label116.Text = "EXCHANGE RATE";
            // 
            // txtDoPymntExcRate
            // 
            this.txtDoPymntExcRate.Location = new System.Drawing.Point(253, 74);
            this.txtDoPymntExcRate.MaxLength = 10;
            this.txtDoPymntExcRate.Name = "txtDoPymntExcRate";
            this.txtDoPymntExcRate.Size = new System.Drawing.Size(167, 21);
            this.txtDoPymntExcRate.TabIndex = 110;
            this.txtDoPymntExcRate.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoPymntExcRate_KeyPress);
            // 
            // label99
            // 
            this.label99.AutoSize = true;
            this.label99.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label99.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label99.Location = new System.Drawing.Point(127, 25);
            this.label99.Name = "label99";
            this.label99.Size = new System.Drawing.Size(102, 13);
            this.label99.TabIndex = 106;
            this.label99.Text = "PAYMENT TYPE";
            // 
            // btnDoPayment
            // 
            this.btnDoPayment.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnDoPayment.Location = new System.Drawing.Point(150, 181);
            this.btnDoPayment.Name = "btnDoPayment";
            this.btnDoPayment.Size = new System.Drawing.Size(270, 90);
            this.btnDoPayment.TabIndex = 105;
            this.btnDoPayment.Text = "Do Payment";
            this.btnDoPayment.UseVisualStyleBackColor = true;
            this.btnDoPayment.Click += new System.EventHandler(this.BtnDoPayment_Click);
            // 
            // txtDoPaymentAmount
            // 
            this.txtDoPaymentAmount.Location = new System.Drawing.Point(253, 44);
            this.txtDoPaymentAmount.MaxLength = 12;
            this.txtDoPaymentAmount.Name = "txtDoPaymentAmount";
            this.txtDoPaymentAmount.Size = new System.Drawing.Size(167, 21);
            this.txtDoPaymentAmount.TabIndex = 107;
            this.txtDoPaymentAmount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDoPaymentAmount_KeyPress);
            // 
            // label93
            // 
            this.label93.AutoSize = true;
            this.label93.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label93.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label93.Location = new System.Drawing.Point(127, 49);
            this.label93.Name = "label93";
            this.label93.Size = new System.Drawing.Size(60, 13);
            this.label93.TabIndex = 108;
            this.label93.Text = "AMOUNT";
            // 
            // cmbDoPaymentPaymentType
            // 
            this.cmbDoPaymentPaymentType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDoPaymentPaymentType.FormattingEnabled = true;
            this.cmbDoPaymentPaymentType.Items.AddRange(new object[] {
            "01 - Cash",
            "02 - Credit card",
            "03 - Gift",
            "04 - Transfer",
            "05 - Social",
            "06 - Cheque",
            "07 - Open Account"});
            this.cmbDoPaymentPaymentType.Location = new System.Drawing.Point(253, 18);
            this.cmbDoPaymentPaymentType.Name = "cmbDoPaymentPaymentType";
            this.cmbDoPaymentPaymentType.Size = new System.Drawing.Size(167, 20);
            this.cmbDoPaymentPaymentType.TabIndex = 109;
            // 
            // GetDocumentTotaltabPage24
            // 
            this.GetDocumentTotaltabPage24.Controls.Add(this.buttonGetDocumentTotal);
            this.GetDocumentTotaltabPage24.Location = new System.Drawing.Point(4, 112);
            this.GetDocumentTotaltabPage24.Name = "GetDocumentTotaltabPage24";
            this.GetDocumentTotaltabPage24.Size = new System.Drawing.Size(537, 557);
            this.GetDocumentTotaltabPage24.TabIndex = 24;
            this.GetDocumentTotaltabPage24.Text = "Get Document Total";
            this.GetDocumentTotaltabPage24.UseVisualStyleBackColor = true;
            // 
            // buttonGetDocumentTotal
            // 
            this.buttonGetDocumentTotal.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonGetDocumentTotal.Location = new System.Drawing.Point(150, 181);
            this.buttonGetDocumentTotal.Name = "buttonGetDocumentTotal";
            this.buttonGetDocumentTotal.Size = new System.Drawing.Size(270, 90);
            this.buttonGetDocumentTotal.TabIndex = 86;
            this.buttonGetDocumentTotal.Text = "Get Document Total";
            this.buttonGetDocumentTotal.UseVisualStyleBackColor = true;
            this.buttonGetDocumentTotal.Click += new System.EventHandler(this.ButtonGetDocumentTotal_Click);
            // 
            // CloseDocumenttabPage26
            // 
            this.CloseDocumenttabPage26.Controls.Add(this.cmbCloseDocument_Duzen);
            this.CloseDocumenttabPage26.Controls.Add(this.cmbCloseDocument_Format);
            this.CloseDocumenttabPage26.Controls.Add(this.label100);
            this.CloseDocumenttabPage26.Controls.Add(this.label101);
            this.CloseDocumenttabPage26.Controls.Add(this.label91);
            this.CloseDocumenttabPage26.Controls.Add(this.txtCloseDocumentData);
            this.CloseDocumenttabPage26.Controls.Add(this.buttonPrintReceipt);
            this.CloseDocumenttabPage26.Controls.Add(this.buttonCloseDocument);
            
            this.CloseDocumenttabPage26.Location = new System.Drawing.Point(4, 112);
            this.CloseDocumenttabPage26.Name = "CloseDocumenttabPage26";
            this.CloseDocumenttabPage26.Size = new System.Drawing.Size(537, 557);
            this.CloseDocumenttabPage26.TabIndex = 26;
            this.CloseDocumenttabPage26.Text = "Close Document";
            this.CloseDocumenttabPage26.UseVisualStyleBackColor = true;
            // 
            // cmbCloseDocument_Duzen
            // 
            this.cmbCloseDocument_Duzen.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCloseDocument_Duzen.FormattingEnabled = true;
            this.cmbCloseDocument_Duzen.Items.AddRange(new object[] {
            "01 - Left Aligned",
            "02 - Right Aligned",
            "03 - Centered Aligned"});
            this.cmbCloseDocument_Duzen.Location = new System.Drawing.Point(174, 54);
            this.cmbCloseDocument_Duzen.Name = "cmbCloseDocument_Duzen";
            this.cmbCloseDocument_Duzen.Size = new System.Drawing.Size(342, 20);
            this.cmbCloseDocument_Duzen.TabIndex = 115;
            // 
            // cmbCloseDocument_Format
            // 
            this.cmbCloseDocument_Format.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCloseDocument_Format.FormattingEnabled = true;
            this.cmbCloseDocument_Format.Items.AddRange(new object[] {
            "01 - PRN_FONT_14",
            "02 - PRN_FONT_16",
            "03 - PRN_FONT_21",
            "04 - PRN_FONT_24",
            "05 - PRN_FONT_28",
            "10 - PRN_QR_Code",
            "20 - Printer Skip Line"});
            this.cmbCloseDocument_Format.Location = new System.Drawing.Point(174, 24);
            this.cmbCloseDocument_Format.Name = "cmbCloseDocument_Format";
            this.cmbCloseDocument_Format.Size = new System.Drawing.Size(342, 20);
            this.cmbCloseDocument_Format.TabIndex = 114;
            // 
            // label100
            // 
            this.label100.AutoSize = true;
            this.label100.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label100.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label100.Location = new System.Drawing.Point(22, 61);
            this.label100.Name = "label100";
            this.label100.Size = new System.Drawing.Size(76, 13);
            this.label100.TabIndex = 113;
            this.label100.Text = "TEXTALIGN";
            // 
            // label101
            // 
            this.label101.AutoSize = true;
            this.label101.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label101.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label101.Location = new System.Drawing.Point(20, 31);
            this.label101.Name = "label101";
            this.label101.Size = new System.Drawing.Size(58, 13);
            this.label101.TabIndex = 112;
            this.label101.Text = "FORMAT";
            // 
            // label91
            // 
            this.label91.AutoSize = true;
            this.label91.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label91.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label91.Location = new System.Drawing.Point(22, 96);
            this.label91.Name = "label91";
            this.label91.Size = new System.Drawing.Size(102, 13);
            this.label91.TabIndex = 111;
            this.label91.Text = "FREE MESSAGE";
            // 
            // txtCloseDocumentData
            // 
            this.txtCloseDocumentData.Location = new System.Drawing.Point(174, 88);
            this.txtCloseDocumentData.MaxLength = 100;
            this.txtCloseDocumentData.Name = "txtCloseDocumentData";
            this.txtCloseDocumentData.Size = new System.Drawing.Size(342, 21);
            this.txtCloseDocumentData.TabIndex = 110;
            // 
            // buttonPrintReceipt
            // 
            this.buttonPrintReceipt.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonPrintReceipt.Location = new System.Drawing.Point(150, 297);
            this.buttonPrintReceipt.Name = "buttonPrintReceipt";
            this.buttonPrintReceipt.Size = new System.Drawing.Size(270, 90);
            this.buttonPrintReceipt.TabIndex = 109;
            this.buttonPrintReceipt.Text = "Print Receipt";
            this.buttonPrintReceipt.UseVisualStyleBackColor = true;
            this.buttonPrintReceipt.Click += new System.EventHandler(this.ButtonPrintReceipt_Click);
            // 
            // buttonCloseDocument
            // 
            this.buttonCloseDocument.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonCloseDocument.Location = new System.Drawing.Point(150, 181);
            this.buttonCloseDocument.Name = "buttonCloseDocument";
            this.buttonCloseDocument.Size = new System.Drawing.Size(270, 90);
            this.buttonCloseDocument.TabIndex = 109;
            this.buttonCloseDocument.Text = "Close Document";
            this.buttonCloseDocument.UseVisualStyleBackColor = true;
            this.buttonCloseDocument.Click += new System.EventHandler(this.ButtonCloseDocument_Click);

            //
            // PrintReporttabPage5
            //
            this.PrintReporttabPage5.Controls.Add(this.grbReceiptSearch);
            this.PrintReporttabPage5.Controls.Add(this.menuStrip1);
            
            this.PrintReporttabPage5.Location = new System.Drawing.Point(4, 112);
            this.PrintReporttabPage5.Name = "PrintReporttabPage5";
            this.PrintReporttabPage5.Size = new System.Drawing.Size(537, 557);
            this.PrintReporttabPage5.TabIndex = 4;
            this.PrintReporttabPage5.Text = "Print Report";
            this.PrintReporttabPage5.UseVisualStyleBackColor = true;
            // 
            // grbReceiptSearch
            // 
            this.grbReceiptSearch.Controls.Add(this.TabReports);
            this.grbReceiptSearch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.grbReceiptSearch.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.grbReceiptSearch.Location = new System.Drawing.Point(2, 121);
            this.grbReceiptSearch.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.grbReceiptSearch.Name = "grbReceiptSearch";
            this.grbReceiptSearch.Padding = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.grbReceiptSearch.Size = new System.Drawing.Size(525, 235);
            this.grbReceiptSearch.TabIndex = 61;
            this.grbReceiptSearch.TabStop = false;
            this.grbReceiptSearch.Text = "PRINT REPORT";
            // 
            // TabReports
            // 
            this.TabReports.Controls.Add(this.tpPeriodicDT);
            this.TabReports.Controls.Add(this.tpPeriodicZR);
            this.TabReports.Controls.Add(this.tpSingleDTR);
            this.TabReports.Controls.Add(this.tpSingleZR);
            this.TabReports.Controls.Add(this.tpSingleDT);
            this.TabReports.Controls.Add(this.tpPeriodicZT);
            this.TabReports.Controls.Add(this.tpRDetailDT);
            this.TabReports.Controls.Add(this.tpRDetailZR);
            this.TabReports.Controls.Add(this.tpXPLUSale);
            this.TabReports.Controls.Add(this.tpXPLUPgm);
            this.TabReports.Controls.Add(this.tpZPLUSale);
            this.TabReports.Controls.Add(this.tpFMReport_ZDetail_DD);
            this.TabReports.Controls.Add(this.tpFMReport_ZDetail_ZZ);
            this.TabReports.Controls.Add(this.tpFMReport_ZSummry_DD);
            this.TabReports.Controls.Add(this.tpFMReport_ZSummry_ZZ);
            this.TabReports.Controls.Add(this.tpFMReport_Sale);
            this.TabReports.Controls.Add(this.tpBankSlipCopy);
            this.TabReports.Controls.Add(this.tpReportCopy);

            this.TabReports.Location = new System.Drawing.Point(6, 19);
            this.TabReports.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.TabReports.Name = "TabReports";
            this.TabReports.SelectedIndex = 0;
            this.TabReports.Size = new System.Drawing.Size(510, 210);
            this.TabReports.TabIndex = 0;

            //tpPeriodicDT
            this.tpPeriodicDT.BackColor = System.Drawing.Color.LightGray;
            this.tpPeriodicDT.Controls.Add(this.label152);
            this.tpPeriodicDT.Controls.Add(this.cmbPeriodicDT_ReceiptType);
            this.tpPeriodicDT.Controls.Add(this.label32);
            this.tpPeriodicDT.Controls.Add(this.label31);
            this.tpPeriodicDT.Controls.Add(this.dtpPeriodicDT_RCpyFinishT);
            this.tpPeriodicDT.Controls.Add(this.dtpPeriodicDT_RCpyStartT);
            this.tpPeriodicDT.Controls.Add(this.label22);
            this.tpPeriodicDT.Controls.Add(this.label21);
            this.tpPeriodicDT.Controls.Add(this.btnPeriodicDT);
            this.tpPeriodicDT.Controls.Add(this.dtpPeriodicDT_RCpyFinishD);
            this.tpPeriodicDT.Controls.Add(this.label6);
            this.tpPeriodicDT.Controls.Add(this.dtpPeriodicDT_RCpyStartD);
            this.tpPeriodicDT.Controls.Add(this.label5);
            this.tpPeriodicDT.Location = new System.Drawing.Point(4, 22);
            this.tpPeriodicDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpPeriodicDT.Name = "tpPeriodicDT";
            this.tpPeriodicDT.Padding = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpPeriodicDT.Size = new System.Drawing.Size(502, 184);
            this.tpPeriodicDT.TabIndex = 0;
            this.tpPeriodicDT.Text = "PERIODIC RECEIPT COPY BY DATE AND TIME";
            // 
            // label152
            // 
            this.label152.AutoSize = true;
            this.label152.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label152.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label152.Location = new System.Drawing.Point(15, 141);
            this.label152.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label152.Name = "label152";
            this.label152.Size = new System.Drawing.Size(65, 13);
            this.label152.TabIndex = 84;
            this.label152.Text = "FİLTRELE";
            // 
            // cmbPeriodicDT_ReceiptType
            // 
            this.cmbPeriodicDT_ReceiptType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPeriodicDT_ReceiptType.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Bold);
            this.cmbPeriodicDT_ReceiptType.FormattingEnabled = true;
            this.cmbPeriodicDT_ReceiptType.Items.AddRange(new object[] {
            "--",
            "53 - SATIŞ FİŞİ",
            "4E - İPTAL EDİLMİŞ SATIŞ FİŞİ",
            "42 -BİLGİ FİŞİ"});
            this.cmbPeriodicDT_ReceiptType.Location = new System.Drawing.Point(113, 133);
            this.cmbPeriodicDT_ReceiptType.Name = "cmbPeriodicDT_ReceiptType";
            this.cmbPeriodicDT_ReceiptType.Size = new System.Drawing.Size(177, 17);
            this.cmbPeriodicDT_ReceiptType.TabIndex = 83;
            // 
            // label32
            // 
            this.label32.AutoSize = true;
            this.label32.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label32.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label32.Location = new System.Drawing.Point(371, 64);
            this.label32.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label32.Name = "label32";
            this.label32.Size = new System.Drawing.Size(37, 13);
            this.label32.TabIndex = 10;
            this.label32.Text = "TIME";
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label31.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label31.Location = new System.Drawing.Point(173, 64);
            this.label31.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(40, 13);
            this.label31.TabIndex = 9;
            this.label31.Text = "DATE";
            // 
            // dtpPeriodicDT_RCpyFinishT
            // 
            this.dtpPeriodicDT_RCpyFinishT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpPeriodicDT_RCpyFinishT.Location = new System.Drawing.Point(308, 87);
            this.dtpPeriodicDT_RCpyFinishT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicDT_RCpyFinishT.Name = "dtpPeriodicDT_RCpyFinishT";
            this.dtpPeriodicDT_RCpyFinishT.Size = new System.Drawing.Size(158, 20);
            this.dtpPeriodicDT_RCpyFinishT.TabIndex = 8;
            // 
            // dtpPeriodicDT_RCpyStartT
            // 
            this.dtpPeriodicDT_RCpyStartT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpPeriodicDT_RCpyStartT.Location = new System.Drawing.Point(308, 29);
            this.dtpPeriodicDT_RCpyStartT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicDT_RCpyStartT.Name = "dtpPeriodicDT_RCpyStartT";
            this.dtpPeriodicDT_RCpyStartT.Size = new System.Drawing.Size(158, 20);
            this.dtpPeriodicDT_RCpyStartT.TabIndex = 7;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label22.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label22.Location = new System.Drawing.Point(371, 13);
            this.label22.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(37, 13);
            this.label22.TabIndex = 6;
            this.label22.Text = "TIME";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label21.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label21.Location = new System.Drawing.Point(173, 13);
            this.label21.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(40, 13);
            this.label21.TabIndex = 5;
            this.label21.Text = "DATE";
            // 
            // btnPeriodicDT
            // 
            this.btnPeriodicDT.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnPeriodicDT.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnPeriodicDT.Location = new System.Drawing.Point(354, 134);
            this.btnPeriodicDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnPeriodicDT.Name = "btnPeriodicDT";
            this.btnPeriodicDT.Size = new System.Drawing.Size(112, 40);
            this.btnPeriodicDT.TabIndex = 4;
            this.btnPeriodicDT.Text = "PRINT";
            this.btnPeriodicDT.UseVisualStyleBackColor = true;
            this.btnPeriodicDT.Click += new System.EventHandler(this.BtnPeriodicDT_Click);
            // 
            // dtpPeriodicDT_RCpyFinishD
            // 
            this.dtpPeriodicDT_RCpyFinishD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpPeriodicDT_RCpyFinishD.Location = new System.Drawing.Point(113, 87);
            this.dtpPeriodicDT_RCpyFinishD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicDT_RCpyFinishD.Name = "dtpPeriodicDT_RCpyFinishD";
            this.dtpPeriodicDT_RCpyFinishD.Size = new System.Drawing.Size(177, 20);
            this.dtpPeriodicDT_RCpyFinishD.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label6.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label6.Location = new System.Drawing.Point(15, 92);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 13);
            this.label6.TabIndex = 3;
            this.label6.Text = "END";
            // 
            // dtpPeriodicDT_RCpyStartD
            // 
            this.dtpPeriodicDT_RCpyStartD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpPeriodicDT_RCpyStartD.Location = new System.Drawing.Point(113, 29);
            this.dtpPeriodicDT_RCpyStartD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicDT_RCpyStartD.Name = "dtpPeriodicDT_RCpyStartD";
            this.dtpPeriodicDT_RCpyStartD.Size = new System.Drawing.Size(177, 20);
            this.dtpPeriodicDT_RCpyStartD.TabIndex = 0;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label5.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label5.Location = new System.Drawing.Point(15, 34);
            this.label5.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(76, 13);
            this.label5.TabIndex = 2;
            this.label5.Text = "BEGINNING";
            // 
            // tpPeriodicZR
            // 
            this.tpPeriodicZR.BackColor = System.Drawing.Color.LightGray;
            this.tpPeriodicZR.Controls.Add(this.label153);
            this.tpPeriodicZR.Controls.Add(this.cmbPeriodicZR_ReceiptType);
            this.tpPeriodicZR.Controls.Add(this.label34);
            this.tpPeriodicZR.Controls.Add(this.label33);
            this.tpPeriodicZR.Controls.Add(this.btnPeriodicZR);
            this.tpPeriodicZR.Controls.Add(this.label7);
            this.tpPeriodicZR.Controls.Add(this.label8);
            this.tpPeriodicZR.Controls.Add(this.label9);
            this.tpPeriodicZR.Controls.Add(this.label10);
            this.tpPeriodicZR.Controls.Add(this.txtPeriodicZR_RCpyStartZ);
            this.tpPeriodicZR.Controls.Add(this.txtPeriodicZR_RCpyFinishR);
            this.tpPeriodicZR.Controls.Add(this.txtPeriodicZR_RCpyStartR);
            this.tpPeriodicZR.Controls.Add(this.txtPeriodicZR_RCpyFinishZ);
            this.tpPeriodicZR.Location = new System.Drawing.Point(4, 22);
            this.tpPeriodicZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpPeriodicZR.Name = "tpPeriodicZR";
            this.tpPeriodicZR.Padding = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpPeriodicZR.Size = new System.Drawing.Size(502, 184);
            this.tpPeriodicZR.TabIndex = 1;
            this.tpPeriodicZR.Text = "PERIODIC RECEIPT COPY ACCORDING TO Z NO AND RECEIPT NO";
            // 
            // label153
            // 
            this.label153.AutoSize = true;
            this.label153.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label153.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label153.Location = new System.Drawing.Point(19, 139);
            this.label153.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label153.Name = "label153";
            this.label153.Size = new System.Drawing.Size(65, 13);
            this.label153.TabIndex = 86;
            this.label153.Text = "FİLTRELE";
            // 
            // cmbPeriodicZR_ReceiptType
            // 
            this.cmbPeriodicZR_ReceiptType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPeriodicZR_ReceiptType.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Bold);
            this.cmbPeriodicZR_ReceiptType.FormattingEnabled = true;
            this.cmbPeriodicZR_ReceiptType.Items.AddRange(new object[] {
            "--",
            "53 - SATIŞ FİŞİ",
            "4E - İPTAL EDİLMİŞ SATIŞ FİŞİ",
            "42 -BİLGİ FİŞİ"});
        }
    }
}
