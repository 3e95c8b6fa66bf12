/*
 * Sets each control's position, size, input limits and choices, then connects buttons and text-box
 * key presses to the form's handlers.
 */
using PAYGO_OKC.BusinessLogicLayer;
using PAYGO_OKC.DataLayer;
using PAYGO_OKC.PaygoIniHandling;
using PAYGO_OKC.PaygoLogHandling;
using PCPOSOKC;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;


namespace PCPOSECR_TOOL
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Expects every control field to exist already; the closing ResumeLayout calls end the
        /// layout pass for all pages and the form.
        /// </summary>
        private void InitializeComponentPart5()
        {
            this.txtSetPLUBarcode.Location = new System.Drawing.Point(236, 79);
            this.txtSetPLUBarcode.MaxLength = 13;
            this.txtSetPLUBarcode.Name = "txtSetPLUBarcode";
            this.txtSetPLUBarcode.Size = new System.Drawing.Size(219, 21);
            this.txtSetPLUBarcode.TabIndex = 98;
            this.btnSetPLU.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSetPLU.Location = new System.Drawing.Point(150, 310);
            this.btnSetPLU.Name = "btnSetPLU";
            this.btnSetPLU.Size = new System.Drawing.Size(270, 90);
            this.btnSetPLU.TabIndex = 97;
            this.btnSetPLU.Text = "Set PLU";
            this.btnSetPLU.UseVisualStyleBackColor = true;
            this.btnSetPLU.Click += new System.EventHandler(this.BtnSetPLU_Click);
            this.GetPlutabPage18.Controls.Add(this.label150);
            this.GetPlutabPage18.Controls.Add(this.label151);
            this.GetPlutabPage18.Controls.Add(this.btnGetPLUList);
            this.GetPlutabPage18.Controls.Add(this.txtGetPLUListPLU2);
            this.GetPlutabPage18.Controls.Add(this.txtGetPLUListPLU1);
            this.GetPlutabPage18.Location = new System.Drawing.Point(4, 112);
            this.GetPlutabPage18.Name = "GetPlutabPage18";
            this.GetPlutabPage18.Size = new System.Drawing.Size(537, 557);
            this.GetPlutabPage18.TabIndex = 17;
            this.GetPlutabPage18.Text = "Get Plu List";
            this.GetPlutabPage18.UseVisualStyleBackColor = true;
            this.label150.AutoSize = true;
            this.label150.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label150.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label150.Location = new System.Drawing.Point(99, 120);
            this.label150.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label150.Name = "label150";
            this.label150.Size = new System.Drawing.Size(47, 12);
            this.label150.TabIndex = 54;
            this.label150.Text = "PLU END";
            this.label151.AutoSize = true;
            this.label151.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label151.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label151.Location = new System.Drawing.Point(99, 76);
            this.label151.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label151.Name = "label151";
            this.label151.Size = new System.Drawing.Size(59, 12);
            this.label151.TabIndex = 53;
            this.label151.Text = "PLU START";
            this.btnGetPLUList.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnGetPLUList.Location = new System.Drawing.Point(150, 181);
            this.btnGetPLUList.Name = "btnGetPLUList";
            this.btnGetPLUList.Size = new System.Drawing.Size(270, 90);
            this.btnGetPLUList.TabIndex = 55;
            this.btnGetPLUList.Text = "Get PLU List";
            this.btnGetPLUList.UseVisualStyleBackColor = true;
            this.btnGetPLUList.Click += new System.EventHandler(this.BtnGetPLUList_Click);
            this.txtGetPLUListPLU2.Location = new System.Drawing.Point(188, 112);
            this.txtGetPLUListPLU2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtGetPLUListPLU2.MaxLength = 6;
            this.txtGetPLUListPLU2.Name = "txtGetPLUListPLU2";
            this.txtGetPLUListPLU2.Size = new System.Drawing.Size(232, 21);
            this.txtGetPLUListPLU2.TabIndex = 52;
            this.txtGetPLUListPLU2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtGetPLUListPLU2_KeyPress);
            this.txtGetPLUListPLU1.Location = new System.Drawing.Point(188, 69);
            this.txtGetPLUListPLU1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtGetPLUListPLU1.MaxLength = 6;
            this.txtGetPLUListPLU1.Name = "txtGetPLUListPLU1";
            this.txtGetPLUListPLU1.Size = new System.Drawing.Size(232, 21);
            this.txtGetPLUListPLU1.TabIndex = 51;
            this.txtGetPLUListPLU1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtGetPLUListPLU1_KeyPress);
            this.SetDepartmenttabPage19.Controls.Add(this.txtSetDepUnitAmt);
            this.SetDepartmenttabPage19.Controls.Add(this.label148);
            this.SetDepartmenttabPage19.Controls.Add(this.txtSetDepLimitAmt);
            this.SetDepartmenttabPage19.Controls.Add(this.label147);
            this.SetDepartmenttabPage19.Controls.Add(this.txtSetDepName);
            this.SetDepartmenttabPage19.Controls.Add(this.label146);
            this.SetDepartmenttabPage19.Controls.Add(this.label154);
            this.SetDepartmenttabPage19.Controls.Add(this.cmbSetDepId);
            this.SetDepartmenttabPage19.Controls.Add(this.label157);
            this.SetDepartmenttabPage19.Controls.Add(this.btnSetDepartment);
            this.SetDepartmenttabPage19.Controls.Add(this.cmbSetDepTaxId);
            this.SetDepartmenttabPage19.Location = new System.Drawing.Point(4, 112);
            this.SetDepartmenttabPage19.Name = "SetDepartmenttabPage19";
            this.SetDepartmenttabPage19.Size = new System.Drawing.Size(537, 557);
            this.SetDepartmenttabPage19.TabIndex = 18;
            this.SetDepartmenttabPage19.Text = "Set Department List";
            this.SetDepartmenttabPage19.UseVisualStyleBackColor = true;
            this.txtSetDepUnitAmt.Location = new System.Drawing.Point(229, 139);
            this.txtSetDepUnitAmt.MaxLength = 12;
            this.txtSetDepUnitAmt.Name = "txtSetDepUnitAmt";
            this.txtSetDepUnitAmt.Size = new System.Drawing.Size(223, 21);
            this.txtSetDepUnitAmt.TabIndex = 121;
            this.txtSetDepUnitAmt.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSetDepUnitAmt_KeyPress);
            this.label148.AutoSize = true;
            this.label148.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label148.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label148.Location = new System.Drawing.Point(94, 145);
            this.label148.Name = "label148";
            this.label148.Size = new System.Drawing.Size(94, 13);
            this.label148.TabIndex = 120;
            this.label148.Text = "UNIT AMOUNT";
            this.txtSetDepLimitAmt.Location = new System.Drawing.Point(229, 111);
            this.txtSetDepLimitAmt.MaxLength = 12;
            this.txtSetDepLimitAmt.Name = "txtSetDepLimitAmt";
            this.txtSetDepLimitAmt.Size = new System.Drawing.Size(223, 21);
            this.txtSetDepLimitAmt.TabIndex = 119;
            this.txtSetDepLimitAmt.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSetDepLimitAmt_KeyPress);
            this.label147.AutoSize = true;
            this.label147.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label147.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label147.Location = new System.Drawing.Point(95, 112);
            this.label147.Name = "label147";
            this.label147.Size = new System.Drawing.Size(97, 13);
            this.label147.TabIndex = 118;
            this.label147.Text = "LIMIT AMOUNT";
            this.txtSetDepName.Location = new System.Drawing.Point(229, 83);
            this.txtSetDepName.MaxLength = 20;
            this.txtSetDepName.Name = "txtSetDepName";
            this.txtSetDepName.Size = new System.Drawing.Size(223, 21);
            this.txtSetDepName.TabIndex = 117;
            this.label146.AutoSize = true;
            this.label146.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label146.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label146.Location = new System.Drawing.Point(95, 84);
            this.label146.Name = "label146";
            this.label146.Size = new System.Drawing.Size(131, 13);
            this.label146.TabIndex = 116;
            this.label146.Text = "DEPARTMENT NAME";
            this.label154.AutoSize = true;
            this.label154.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label154.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label154.Location = new System.Drawing.Point(95, 31);
            this.label154.Name = "label154";
            this.label154.Size = new System.Drawing.Size(109, 13);
            this.label154.TabIndex = 112;
            this.label154.Text = "DEPARTMENT ID";
            this.cmbSetDepId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSetDepId.FormattingEnabled = true;
            this.cmbSetDepId.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8"});
            this.cmbSetDepId.Location = new System.Drawing.Point(229, 23);
            this.cmbSetDepId.Name = "cmbSetDepId";
            this.cmbSetDepId.Size = new System.Drawing.Size(223, 20);
            this.cmbSetDepId.TabIndex = 113;
            this.label157.AutoSize = true;
            this.label157.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label157.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label157.Location = new System.Drawing.Point(95, 57);
            this.label157.Name = "label157";
            this.label157.Size = new System.Drawing.Size(48, 13);
            this.label157.TabIndex = 114;
            this.label157.Text = "TAX ID";
            this.btnSetDepartment.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSetDepartment.Location = new System.Drawing.Point(150, 181);
            this.btnSetDepartment.Name = "btnSetDepartment";
            this.btnSetDepartment.Size = new System.Drawing.Size(270, 90);
            this.btnSetDepartment.TabIndex = 111;
            this.btnSetDepartment.Text = "Set Department";
            this.btnSetDepartment.UseVisualStyleBackColor = true;
            this.btnSetDepartment.Click += new System.EventHandler(this.BtnSetDepartment_Click);
            this.cmbSetDepTaxId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSetDepTaxId.FormattingEnabled = true;
            this.cmbSetDepTaxId.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8"});
            this.cmbSetDepTaxId.Location = new System.Drawing.Point(229, 53);
            this.cmbSetDepTaxId.Name = "cmbSetDepTaxId";
            this.cmbSetDepTaxId.Size = new System.Drawing.Size(223, 20);
            this.cmbSetDepTaxId.TabIndex = 115;
            this.GetDepartmenttabPage20.Controls.Add(this.btnGetDepList);
            this.GetDepartmenttabPage20.Location = new System.Drawing.Point(4, 112);
            this.GetDepartmenttabPage20.Name = "GetDepartmenttabPage20";
            this.GetDepartmenttabPage20.Size = new System.Drawing.Size(537, 557);
            this.GetDepartmenttabPage20.TabIndex = 19;
            this.GetDepartmenttabPage20.Text = "Get Department List";
            this.GetDepartmenttabPage20.UseVisualStyleBackColor = true;
            this.btnGetDepList.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnGetDepList.Location = new System.Drawing.Point(150, 181);
            this.btnGetDepList.Name = "btnGetDepList";
            this.btnGetDepList.Size = new System.Drawing.Size(270, 90);
            this.btnGetDepList.TabIndex = 51;
            this.btnGetDepList.Text = "Get Department List";
            this.btnGetDepList.UseVisualStyleBackColor = true;
            this.btnGetDepList.Click += new System.EventHandler(this.BtnGetDepList_Click);
            this.SetGrouptabPage21.Controls.Add(this.txtSetGroupName);
            this.SetGrouptabPage21.Controls.Add(this.label169);
            this.SetGrouptabPage21.Controls.Add(this.label168);
            this.SetGrouptabPage21.Controls.Add(this.cmbSetGroupDepId);
            this.SetGrouptabPage21.Controls.Add(this.label167);
            this.SetGrouptabPage21.Controls.Add(this.txtSetGroupNo);
            this.SetGrouptabPage21.Controls.Add(this.btnSetGroup);
            this.SetGrouptabPage21.Location = new System.Drawing.Point(4, 112);
            this.SetGrouptabPage21.Name = "SetGrouptabPage21";
            this.SetGrouptabPage21.Size = new System.Drawing.Size(537, 557);
            this.SetGrouptabPage21.TabIndex = 20;
            this.SetGrouptabPage21.Text = "Set Group";
            this.SetGrouptabPage21.UseVisualStyleBackColor = true;
            this.txtSetGroupName.Location = new System.Drawing.Point(215, 112);
            this.txtSetGroupName.MaxLength = 20;
            this.txtSetGroupName.Name = "txtSetGroupName";
            this.txtSetGroupName.Size = new System.Drawing.Size(223, 21);
            this.txtSetGroupName.TabIndex = 125;
            this.label169.AutoSize = true;
            this.label169.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label169.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label169.Location = new System.Drawing.Point(100, 113);
            this.label169.Name = "label169";
            this.label169.Size = new System.Drawing.Size(90, 13);
            this.label169.TabIndex = 124;
            this.label169.Text = "GROUP NAME";
            this.label168.AutoSize = true;
            this.label168.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label168.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label168.Location = new System.Drawing.Point(100, 85);
            this.label168.Name = "label168";
            this.label168.Size = new System.Drawing.Size(109, 13);
            this.label168.TabIndex = 122;
            this.label168.Text = "DEPARTMENT ID";
            this.cmbSetGroupDepId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSetGroupDepId.FormattingEnabled = true;
            this.cmbSetGroupDepId.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8"});
            this.cmbSetGroupDepId.Location = new System.Drawing.Point(215, 82);
            this.cmbSetGroupDepId.Name = "cmbSetGroupDepId";
            this.cmbSetGroupDepId.Size = new System.Drawing.Size(223, 20);
            this.cmbSetGroupDepId.TabIndex = 123;
            this.label167.AutoSize = true;
            this.label167.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label167.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label167.Location = new System.Drawing.Point(100, 55);
            this.label167.Name = "label167";
            this.label167.Size = new System.Drawing.Size(73, 13);
            this.label167.TabIndex = 121;
            this.label167.Text = "GROUP NO";
            this.txtSetGroupNo.Location = new System.Drawing.Point(215, 54);
            this.txtSetGroupNo.MaxLength = 4;
            this.txtSetGroupNo.Name = "txtSetGroupNo";
            this.txtSetGroupNo.Size = new System.Drawing.Size(223, 21);
            this.txtSetGroupNo.TabIndex = 120;
            this.txtSetGroupNo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSetGroupNo_KeyPress);
            this.btnSetGroup.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSetGroup.Location = new System.Drawing.Point(150, 181);
            this.btnSetGroup.Name = "btnSetGroup";
            this.btnSetGroup.Size = new System.Drawing.Size(270, 90);
            this.btnSetGroup.TabIndex = 119;
            this.btnSetGroup.Text = "Set Group";
            this.btnSetGroup.UseVisualStyleBackColor = true;
            this.btnSetGroup.Click += new System.EventHandler(this.BtnSetGroup_Click);
            this.ChangeECRModetabPage22.Controls.Add(this.cmbEcrMode);
            this.ChangeECRModetabPage22.Controls.Add(this.label89);
            this.ChangeECRModetabPage22.Controls.Add(this.buttonChangeECRMode);
            this.ChangeECRModetabPage22.Location = new System.Drawing.Point(4, 112);
            this.ChangeECRModetabPage22.Name = "ChangeECRModetabPage22";
            this.ChangeECRModetabPage22.Size = new System.Drawing.Size(537, 557);
            this.ChangeECRModetabPage22.TabIndex = 22;
            this.ChangeECRModetabPage22.Text = "Change ECR Mode";
            this.ChangeECRModetabPage22.UseVisualStyleBackColor = true;
            this.cmbEcrMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEcrMode.FormattingEnabled = true;
            this.cmbEcrMode.Items.AddRange(new object[] {
            "02 - SALE",
            "03 - ADMIN"});
            this.cmbEcrMode.Location = new System.Drawing.Point(287, 63);
            this.cmbEcrMode.Name = "cmbEcrMode";
            this.cmbEcrMode.Size = new System.Drawing.Size(108, 20);
            this.cmbEcrMode.TabIndex = 87;
            this.label89.AutoSize = true;
            this.label89.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label89.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label89.Location = new System.Drawing.Point(147, 63);
            this.label89.Name = "label89";
            this.label89.Size = new System.Drawing.Size(72, 13);
            this.label89.TabIndex = 86;
            this.label89.Text = "ECR MODE";
            this.buttonChangeECRMode.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonChangeECRMode.Location = new System.Drawing.Point(150, 181);
            this.buttonChangeECRMode.Name = "buttonChangeECRMode";
            this.buttonChangeECRMode.Size = new System.Drawing.Size(270, 90);
            this.buttonChangeECRMode.TabIndex = 85;
            this.buttonChangeECRMode.Text = "CHANGE ECR MODE";
            this.buttonChangeECRMode.UseVisualStyleBackColor = true;
            this.buttonChangeECRMode.Click += new System.EventHandler(this.ButtonChangeECRMode_Click);
            this.GetBankListtabPage25.Controls.Add(this.buttonGetBankList);
            this.GetBankListtabPage25.Location = new System.Drawing.Point(4, 112);
            this.GetBankListtabPage25.Name = "GetBankListtabPage25";
            this.GetBankListtabPage25.Size = new System.Drawing.Size(537, 557);
            this.GetBankListtabPage25.TabIndex = 25;
            this.GetBankListtabPage25.Text = "Get Bank List";
            this.GetBankListtabPage25.UseVisualStyleBackColor = true;
            this.buttonGetBankList.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonGetBankList.Location = new System.Drawing.Point(150, 181);
            this.buttonGetBankList.Name = "buttonGetBankList";
            this.buttonGetBankList.Size = new System.Drawing.Size(270, 90);
            this.buttonGetBankList.TabIndex = 87;
            this.buttonGetBankList.Text = "Get Bank List";
            this.buttonGetBankList.UseVisualStyleBackColor = true;
            this.buttonGetBankList.Click += new System.EventHandler(this.ButtonGetBankList_Click);
            this.DrawerPage26.Controls.Add(this.groupBox3);
            this.DrawerPage26.Controls.Add(this.groupBox1);
            this.DrawerPage26.Controls.Add(this.btnDrawerTake);
            this.DrawerPage26.Controls.Add(this.btnDrawerSave);
            this.DrawerPage26.Controls.Add(this.txtDrawerAmount);
            this.DrawerPage26.Controls.Add(this.label70);
            this.DrawerPage26.Location = new System.Drawing.Point(4, 112);
            this.DrawerPage26.Name = "DrawerPage26";
            this.DrawerPage26.Padding = new System.Windows.Forms.Padding(3);
            this.DrawerPage26.Size = new System.Drawing.Size(537, 557);
            this.DrawerPage26.TabIndex = 28;
            this.DrawerPage26.Text = "Drawer";
            this.DrawerPage26.UseVisualStyleBackColor = true;
            this.groupBox3.Controls.Add(this.label114);
            this.groupBox3.Controls.Add(this.txtDrawerData);
            this.groupBox3.Controls.Add(this.cmbDrawer_Duzen);
            this.groupBox3.Controls.Add(this.label120);
            this.groupBox3.Controls.Add(this.cmbDrawer_Format);
            this.groupBox3.Controls.Add(this.label121);
            this.groupBox3.Location = new System.Drawing.Point(89, 57);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(301, 95);
            this.groupBox3.TabIndex = 130;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "FREE TEXT";
            this.label114.AutoSize = true;
            this.label114.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label114.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label114.Location = new System.Drawing.Point(5, 18);
            this.label114.Name = "label114";
            this.label114.Size = new System.Drawing.Size(58, 13);
            this.label114.TabIndex = 146;
            this.label114.Text = "FORMAT";
            this.txtDrawerData.Location = new System.Drawing.Point(83, 59);
            this.txtDrawerData.MaxLength = 66;
            this.txtDrawerData.Name = "txtDrawerData";
            this.txtDrawerData.Size = new System.Drawing.Size(201, 21);
            this.txtDrawerData.TabIndex = 105;
            this.cmbDrawer_Duzen.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDrawer_Duzen.FormattingEnabled = true;
            this.cmbDrawer_Duzen.Items.AddRange(new object[] {
            "01 - Left Aligned",
            "02 - Right Aligned",
            "03 - Centered Aligned"});
            this.cmbDrawer_Duzen.Location = new System.Drawing.Point(83, 35);
            this.cmbDrawer_Duzen.Name = "cmbDrawer_Duzen";
            this.cmbDrawer_Duzen.Size = new System.Drawing.Size(201, 20);
            this.cmbDrawer_Duzen.TabIndex = 149;
            this.label120.AutoSize = true;
            this.label120.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label120.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label120.Location = new System.Drawing.Point(5, 67);
            this.label120.Name = "label120";
            this.label120.Size = new System.Drawing.Size(66, 13);
            this.label120.TabIndex = 106;
            this.label120.Text = "MESSAGE";
            this.cmbDrawer_Format.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDrawer_Format.FormattingEnabled = true;
            this.cmbDrawer_Format.Items.AddRange(new object[] {
            "01  - PRN_FONT_14",
            "02  - PRN_FONT_16",
            "03  - PRN_FONT_21",
            "04  - PRN_FONT_24",
            "05  - PRN_FONT_28",
            "10  - PRN_QR_Code",
            "20  - Printer Skip Line (New line)"});
            this.cmbDrawer_Format.Location = new System.Drawing.Point(83, 11);
            this.cmbDrawer_Format.Name = "cmbDrawer_Format";
            this.cmbDrawer_Format.Size = new System.Drawing.Size(201, 20);
            this.cmbDrawer_Format.TabIndex = 148;
            this.label121.AutoSize = true;
            this.label121.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label121.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label121.Location = new System.Drawing.Point(5, 42);
            this.label121.Name = "label121";
            this.label121.Size = new System.Drawing.Size(76, 13);
            this.label121.TabIndex = 147;
            this.label121.Text = "TEXTALIGN";
            this.groupBox1.Controls.Add(this.label108);
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Controls.Add(this.comboBox1);
            this.groupBox1.Controls.Add(this.label109);
            this.groupBox1.Controls.Add(this.comboBox2);
            this.groupBox1.Controls.Add(this.label113);
            this.groupBox1.Location = new System.Drawing.Point(89, 64);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(290, 88);
            this.groupBox1.TabIndex = 130;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "FREE TEXT";
            this.label108.AutoSize = true;
            this.label108.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label108.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label108.Location = new System.Drawing.Point(67, 18);
            this.label108.Name = "label108";
            this.label108.Size = new System.Drawing.Size(58, 13);
            this.label108.TabIndex = 146;
            this.label108.Text = "FORMAT";
            this.textBox1.Location = new System.Drawing.Point(145, 59);
            this.textBox1.MaxLength = 66;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(201, 21);
            this.textBox1.TabIndex = 105;
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "01 - Left Aligned",
            "02 - Right Aligned",
            "03 - Centered Aligned"});
            this.comboBox1.Location = new System.Drawing.Point(145, 35);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(201, 20);
            this.comboBox1.TabIndex = 149;
            this.label109.AutoSize = true;
            this.label109.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label109.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label109.Location = new System.Drawing.Point(67, 67);
            this.label109.Name = "label109";
            this.label109.Size = new System.Drawing.Size(66, 13);
            this.label109.TabIndex = 106;
            this.label109.Text = "MESSAGE";
            this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Items.AddRange(new object[] {
            "01  - PRN_FONT_14",
            "02  - PRN_FONT_16",
            "03  - PRN_FONT_21",
            "04  - PRN_FONT_24",
            "05  - PRN_FONT_28",
            "10 - PRN_QR_Code",
            "20 - Printer Skip Line (New line)"});
            this.comboBox2.Location = new System.Drawing.Point(145, 11);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(201, 20);
            this.comboBox2.TabIndex = 148;
            this.label113.AutoSize = true;
            this.label113.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label113.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label113.Location = new System.Drawing.Point(67, 42);
            this.label113.Name = "label113";
            this.label113.Size = new System.Drawing.Size(76, 13);
            this.label113.TabIndex = 147;
            this.label113.Text = "TEXTALIGN";
            this.btnDrawerTake.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnDrawerTake.Location = new System.Drawing.Point(314, 181);
            this.btnDrawerTake.Name = "btnDrawerTake";
            this.btnDrawerTake.Size = new System.Drawing.Size(124, 90);
            this.btnDrawerTake.TabIndex = 109;
            this.btnDrawerTake.Text = "P / O";
            this.btnDrawerTake.UseVisualStyleBackColor = true;
            this.btnDrawerTake.Click += new System.EventHandler(this.BtnDrawerTake_Click);
            this.btnDrawerSave.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnDrawerSave.Location = new System.Drawing.Point(150, 181);
            this.btnDrawerSave.Name = "btnDrawerSave";
            this.btnDrawerSave.Size = new System.Drawing.Size(124, 90);
            this.btnDrawerSave.TabIndex = 109;
            this.btnDrawerSave.Text = "R / A";
            this.btnDrawerSave.UseVisualStyleBackColor = true;
            this.btnDrawerSave.Click += new System.EventHandler(this.BtnDrawerSave_Click);
            this.txtDrawerAmount.Location = new System.Drawing.Point(176, 25);
            this.txtDrawerAmount.MaxLength = 12;
            this.txtDrawerAmount.Name = "txtDrawerAmount";
            this.txtDrawerAmount.Size = new System.Drawing.Size(201, 21);
            this.txtDrawerAmount.TabIndex = 110;
            this.txtDrawerAmount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtDrawerAmount_KeyPress);
            this.label70.AutoSize = true;
            this.label70.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label70.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label70.Location = new System.Drawing.Point(97, 26);
            this.label70.Name = "label70";
            this.label70.Size = new System.Drawing.Size(60, 13);
            this.label70.TabIndex = 111;
            this.label70.Text = "AMOUNT";
            this.NonTaxItemPage28.Controls.Add(this.buttonNonTaxItem);
            this.NonTaxItemPage28.Controls.Add(this.label107);
            this.NonTaxItemPage28.Controls.Add(this.TxtNonTaxItemName);
            this.NonTaxItemPage28.Controls.Add(this.label104);
            this.NonTaxItemPage28.Controls.Add(this.TxtNonTaxId);
            this.NonTaxItemPage28.Controls.Add(this.cmbNonTaxItemTckn);
            this.NonTaxItemPage28.Controls.Add(this.label102);
            this.NonTaxItemPage28.Controls.Add(this.label103);
            this.NonTaxItemPage28.Controls.Add(this.txtNonTaxItem_Amount);
            this.NonTaxItemPage28.Location = new System.Drawing.Point(4, 112);
            this.NonTaxItemPage28.Margin = new System.Windows.Forms.Padding(2);
            this.NonTaxItemPage28.Name = "NonTaxItemPage28";
            this.NonTaxItemPage28.Size = new System.Drawing.Size(537, 557);
            this.NonTaxItemPage28.TabIndex = 29;
            this.NonTaxItemPage28.Text = "Non Tax Item";
            this.NonTaxItemPage28.UseVisualStyleBackColor = true;
            this.buttonNonTaxItem.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonNonTaxItem.Location = new System.Drawing.Point(150, 181);
            this.buttonNonTaxItem.Name = "buttonNonTaxItem";
            this.buttonNonTaxItem.Size = new System.Drawing.Size(270, 90);
            this.buttonNonTaxItem.TabIndex = 150;
            this.buttonNonTaxItem.Text = "Non Tax Item";
            this.buttonNonTaxItem.UseVisualStyleBackColor = true;
            this.buttonNonTaxItem.Click += new System.EventHandler(this.ButtonNonTaxItem_Click);
            this.label107.AutoSize = true;
            this.label107.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label107.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label107.Location = new System.Drawing.Point(150, 90);
            this.label107.Name = "label107";
            this.label107.Size = new System.Drawing.Size(76, 13);
            this.label107.TabIndex = 149;
            this.label107.Text = "ITEM NAME";
            this.TxtNonTaxItemName.Location = new System.Drawing.Point(235, 88);
            this.TxtNonTaxItemName.MaxLength = 20;
            this.TxtNonTaxItemName.Name = "TxtNonTaxItemName";
            this.TxtNonTaxItemName.Size = new System.Drawing.Size(186, 21);
            this.TxtNonTaxItemName.TabIndex = 148;
            this.label104.AutoSize = true;
            this.label104.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label104.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label104.Location = new System.Drawing.Point(150, 61);
            this.label104.Name = "label104";
            this.label104.Size = new System.Drawing.Size(79, 13);
            this.label104.TabIndex = 147;
            this.label104.Text = "NON TAX ID";
            this.TxtNonTaxId.Location = new System.Drawing.Point(235, 57);
            this.TxtNonTaxId.MaxLength = 10;
            this.TxtNonTaxId.Name = "TxtNonTaxId";
            this.TxtNonTaxId.Size = new System.Drawing.Size(186, 21);
            this.TxtNonTaxId.TabIndex = 146;
            this.TxtNonTaxId.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.XtNonTaxId_KeyPress);
            this.cmbNonTaxItemTckn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbNonTaxItemTckn.FormattingEnabled = true;
            this.cmbNonTaxItemTckn.Items.AddRange(new object[] {
            "No",
            "Yes"});
            this.cmbNonTaxItemTckn.Location = new System.Drawing.Point(235, 115);
            this.cmbNonTaxItemTckn.Name = "cmbNonTaxItemTckn";
            this.cmbNonTaxItemTckn.Size = new System.Drawing.Size(186, 20);
            this.cmbNonTaxItemTckn.TabIndex = 145;
            this.cmbNonTaxItemTckn.SelectedIndexChanged += new System.EventHandler(this.CmbNonTaxItemTckn_SelectedIndexChanged);
            this.label102.AutoSize = true;
            this.label102.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label102.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label102.Location = new System.Drawing.Point(150, 117);
            this.label102.Name = "label102";
            this.label102.Size = new System.Drawing.Size(40, 13);
            this.label102.TabIndex = 144;
            this.label102.Text = "TCKN";
            this.label103.AutoSize = true;
            this.label103.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label103.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label103.Location = new System.Drawing.Point(150, 33);
            this.label103.Name = "label103";
            this.label103.Size = new System.Drawing.Size(60, 13);
            this.label103.TabIndex = 143;
            this.label103.Text = "AMOUNT";
            this.txtNonTaxItem_Amount.Location = new System.Drawing.Point(235, 29);
            this.txtNonTaxItem_Amount.MaxLength = 12;
            this.txtNonTaxItem_Amount.Name = "txtNonTaxItem_Amount";
            this.txtNonTaxItem_Amount.Size = new System.Drawing.Size(186, 21);
            this.txtNonTaxItem_Amount.TabIndex = 142;
            this.txtNonTaxItem_Amount.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtNonTaxItem_Amount_KeyPress);
            this.SetExchangetabPage29.Controls.Add(this.label124);
            this.SetExchangetabPage29.Controls.Add(this.txtSetExchangeCurrencyName);
            this.SetExchangetabPage29.Controls.Add(this.cmbSetExchangeCurrencyIndex);
            this.SetExchangetabPage29.Controls.Add(this.label126);
            this.SetExchangetabPage29.Controls.Add(this.label125);
            this.SetExchangetabPage29.Controls.Add(this.txtSetExchangeExcRate);
            this.SetExchangetabPage29.Controls.Add(this.btnSetExchange);
            this.SetExchangetabPage29.Location = new System.Drawing.Point(4, 112);
            this.SetExchangetabPage29.Name = "SetExchangetabPage29";
            this.SetExchangetabPage29.Size = new System.Drawing.Size(537, 557);
            this.SetExchangetabPage29.TabIndex = 30;
            this.SetExchangetabPage29.Text = "Set Exchange";
            this.SetExchangetabPage29.UseVisualStyleBackColor = true;
            this.label124.AutoSize = true;
            this.label124.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label124.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label124.Location = new System.Drawing.Point(120, 32);
            this.label124.Name = "label124";
            this.label124.Size = new System.Drawing.Size(114, 13);
            this.label124.TabIndex = 152;
            this.label124.Text = "CURRENCY NAME";
            this.txtSetExchangeCurrencyName.Location = new System.Drawing.Point(247, 24);
            this.txtSetExchangeCurrencyName.MaxLength = 20;
            this.txtSetExchangeCurrencyName.Name = "txtSetExchangeCurrencyName";
            this.txtSetExchangeCurrencyName.Size = new System.Drawing.Size(167, 21);
            this.txtSetExchangeCurrencyName.TabIndex = 151;
            this.cmbSetExchangeCurrencyIndex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSetExchangeCurrencyIndex.FormattingEnabled = true;
            this.cmbSetExchangeCurrencyIndex.Items.AddRange(new object[] {
            "01",
            "02",
            "03",
            "04",
            "05",
            "06",
            "07",
            "08"});
            this.cmbSetExchangeCurrencyIndex.Location = new System.Drawing.Point(247, 90);
            this.cmbSetExchangeCurrencyIndex.Name = "cmbSetExchangeCurrencyIndex";
            this.cmbSetExchangeCurrencyIndex.Size = new System.Drawing.Size(167, 20);
            this.cmbSetExchangeCurrencyIndex.TabIndex = 150;
            this.label126.AutoSize = true;
            this.label126.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label126.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label126.Location = new System.Drawing.Point(120, 94);
            this.label126.Name = "label126";
            this.label126.Size = new System.Drawing.Size(117, 13);
            this.label126.TabIndex = 149;
            this.label126.Text = "CURRENCY INDEX";
            this.label125.AutoSize = true;
            this.label125.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold);
            this.label125.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label125.Location = new System.Drawing.Point(120, 61);
            this.label125.Name = "label125";
            this.label125.Size = new System.Drawing.Size(111, 13);
            this.label125.TabIndex = 146;
            this.label125.Text = "EXCHANGE RATE";
            this.txtSetExchangeExcRate.Location = new System.Drawing.Point(247, 56);
            this.txtSetExchangeExcRate.MaxLength = 10;
            this.txtSetExchangeExcRate.Name = "txtSetExchangeExcRate";
            this.txtSetExchangeExcRate.Size = new System.Drawing.Size(167, 21);
            this.txtSetExchangeExcRate.TabIndex = 145;
            txtSetExchangeExcRate.KeyPress += new System.Windows.Forms.KeyPressEventHandler(TxtSetExchangeExcRate_KeyPress);
            this.btnSetExchange.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSetExchange.Location = new System.Drawing.Point(150, 181);
            this.btnSetExchange.Name = "btnSetExchange";
            this.btnSetExchange.Size = new System.Drawing.Size(270, 90);
            this.btnSetExchange.TabIndex = 144;
            this.btnSetExchange.Text = "Set Exchange";
            this.btnSetExchange.UseVisualStyleBackColor = true;
            this.btnSetExchange.Click += new System.EventHandler(this.BtnSetExchange_Click);
            this.Clear_Button.Location = new System.Drawing.Point(917, 4);
            this.Clear_Button.Name = "Clear_Button";
            this.Clear_Button.Size = new System.Drawing.Size(75, 23);
            this.Clear_Button.TabIndex = 2;
            this.Clear_Button.Text = "Clear";
            this.Clear_Button.UseVisualStyleBackColor = true;
            this.Clear_Button.Click += new System.EventHandler(this.Clear_Button_Click);
            // 
            // membersBindingSource
            // 
            this.membersBindingSource.DataSource = typeof(PCPOSOKC.Members);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(999, 697);
            this.Controls.Add(this.Clear_Button);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.rtbDisplay);
            this.Name = "Form1";
            this.Text = "PCPOSECR_TOOL V1.0.0.9";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.tabControl1.ResumeLayout(false);
            this.CommunicationtabPage1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.GMP3EchotabPage2.ResumeLayout(false);
            this.GMP3PairingtabPage1.ResumeLayout(false);
            this.PingtabPage3.ResumeLayout(false);
            this.CashierLogintabPage4.ResumeLayout(false);
            this.CashierLogintabPage4.PerformLayout();
            this.CashierLogouttabPage23.ResumeLayout(false);
            this.OpenDocumenttabPage7.ResumeLayout(false);
            this.OpenDocumenttabPage7.PerformLayout();
            this.CarParktabPage8.ResumeLayout(false);
            this.CarParktabPage8.PerformLayout();
            this.DoTransactiontabPage9.ResumeLayout(false);
            this.DoTransactiontabPage9.PerformLayout();
            this.grpDoTrnFreeText.ResumeLayout(false);
            this.grpDoTrnFreeText.PerformLayout();
            this.GetMealApptabPage27.ResumeLayout(false);
            this.DoPaymenttabPage10.ResumeLayout(false);
            this.DoPaymenttabPage10.PerformLayout();
            this.GetDocumentTotaltabPage24.ResumeLayout(false);
            this.CloseDocumenttabPage26.ResumeLayout(false);
            this.CloseDocumenttabPage26.PerformLayout();
            this.PrintReporttabPage5.ResumeLayout(false);
            this.PrintReporttabPage5.PerformLayout();
            this.grbReceiptSearch.ResumeLayout(false);
            this.TabReports.ResumeLayout(false);
            this.tpPeriodicDT.ResumeLayout(false);
            this.tpPeriodicDT.PerformLayout();
            this.tpPeriodicZR.ResumeLayout(false);
            this.tpPeriodicZR.PerformLayout();
            this.tpSingleDTR.ResumeLayout(false);
            this.tpSingleDTR.PerformLayout();
            this.tpSingleZR.ResumeLayout(false);
            this.tpSingleZR.PerformLayout();
            this.tpSingleDT.ResumeLayout(false);
            this.tpSingleDT.PerformLayout();
            this.tpPeriodicZT.ResumeLayout(false);
            this.tpPeriodicZT.PerformLayout();
            this.tpRDetailDT.ResumeLayout(false);
            this.tpRDetailDT.PerformLayout();
            this.tpRDetailZR.ResumeLayout(false);
            this.tpRDetailZR.PerformLayout();
            this.tpXPLUSale.ResumeLayout(false);
            this.tpXPLUSale.PerformLayout();
            this.tpXPLUPgm.ResumeLayout(false);
            this.tpXPLUPgm.PerformLayout();
            this.tpZPLUSale.ResumeLayout(false);
            this.tpZPLUSale.PerformLayout();
            this.tpFMReport_ZDetail_DD.ResumeLayout(false);
            this.tpFMReport_ZDetail_DD.PerformLayout();
            this.tpFMReport_ZDetail_ZZ.ResumeLayout(false);
            this.tpFMReport_ZDetail_ZZ.PerformLayout();
            this.tpFMReport_ZSummry_DD.ResumeLayout(false);
            this.tpFMReport_ZSummry_DD.PerformLayout();
            this.tpFMReport_ZSummry_ZZ.ResumeLayout(false);
            this.tpFMReport_ZSummry_ZZ.PerformLayout();
            this.tpFMReport_Sale.ResumeLayout(false);
            this.tpFMReport_Sale.PerformLayout();
            this.tpBankSlipCopy.ResumeLayout(false);
            this.tpBankSlipCopy.PerformLayout();
            this.tpReportCopy.ResumeLayout(false);
            this.tpReportCopy.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.SetHeadertabPage6.ResumeLayout(false);
            this.SetHeadertabPage6.PerformLayout();
            this.DailyTotalstabPage11.ResumeLayout(false);
            this.FreePrinttabPage12.ResumeLayout(false);
            this.FreePrinttabPage12.PerformLayout();
            this.GetExchangetabPage13.ResumeLayout(false);
            this.GetVATRatestabPage14.ResumeLayout(false);
            this.ReceiptInquirytabPage15.ResumeLayout(false);
            this.ReceiptInquirytabPage15.PerformLayout();
            this.PowerOffRestarttabPage16.ResumeLayout(false);
            this.SetPlutabPage17.ResumeLayout(false);
            this.SetPlutabPage17.PerformLayout();
            this.GetPlutabPage18.ResumeLayout(false);
            this.GetPlutabPage18.PerformLayout();
            this.SetDepartmenttabPage19.ResumeLayout(false);
            this.SetDepartmenttabPage19.PerformLayout();
            this.GetDepartmenttabPage20.ResumeLayout(false);
            this.SetGrouptabPage21.ResumeLayout(false);
            this.SetGrouptabPage21.PerformLayout();
            this.ChangeECRModetabPage22.ResumeLayout(false);
            this.ChangeECRModetabPage22.PerformLayout();
            this.GetBankListtabPage25.ResumeLayout(false);
            this.DrawerPage26.ResumeLayout(false);
            this.DrawerPage26.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.NonTaxItemPage28.ResumeLayout(false);
            this.NonTaxItemPage28.PerformLayout();
            this.SetExchangetabPage29.ResumeLayout(false);
            this.SetExchangetabPage29.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.membersBindingSource)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
