/*
 * Positions the report tabs' labels, inputs and PRINT buttons, and wires their key-press and click
 * handlers.
 */
namespace PCPOSECR_TOOL
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void InitializeComponentPart3()
        {
            cmbPeriodicZR_ReceiptType.Location = new System.Drawing.Point(113, 131);
            cmbPeriodicZR_ReceiptType.Name = "cmbPeriodicZR_ReceiptType";
            cmbPeriodicZR_ReceiptType.Size = new System.Drawing.Size(163, 17);
            cmbPeriodicZR_ReceiptType.TabIndex = 85;
            //
            // label34
            //
            this.label34.AutoSize = true;
            this.label34.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label34.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label34.Location = new System.Drawing.Point(344, 66);
            this.label34.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(38, 13);
            this.label34.TabIndex = 10;
            this.label34.Text = "R NO";
            //
            // label33
            //
            this.label33.AutoSize = true;
            this.label33.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label33.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label33.Location = new System.Drawing.Point(161, 66);
            this.label33.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(37, 13);
            this.label33.TabIndex = 9;
            this.label33.Text = "Z NO";
            //
            // btnPeriodicZR
            //
            this.btnPeriodicZR.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnPeriodicZR.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnPeriodicZR.Location = new System.Drawing.Point(347, 116);
            this.btnPeriodicZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnPeriodicZR.Name = "btnPeriodicZR";
            this.btnPeriodicZR.Size = new System.Drawing.Size(100, 40);
            this.btnPeriodicZR.TabIndex = 8;
            this.btnPeriodicZR.Text = "PRINT";
            this.btnPeriodicZR.UseVisualStyleBackColor = true;
            this.btnPeriodicZR.Click += new System.EventHandler(this.BtnPeriodicZR_Click);
            //
            // label7
            //
            this.label7.AutoSize = true;
            this.label7.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label7.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label7.Location = new System.Drawing.Point(161, 19);
            this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(37, 13);
            this.label7.TabIndex = 4;
            this.label7.Text = "Z NO";
            //
            // label8
            //
            this.label8.AutoSize = true;
            this.label8.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label8.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label8.Location = new System.Drawing.Point(19, 87);
            this.label8.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(33, 13);
            this.label8.TabIndex = 7;
            this.label8.Text = "END";
            //
            // label9
            //
            this.label9.AutoSize = true;
            this.label9.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label9.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label9.Location = new System.Drawing.Point(344, 19);
            this.label9.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(38, 13);
            this.label9.TabIndex = 5;
            this.label9.Text = "R NO";
            //
            // label10
            //
            this.label10.AutoSize = true;
            this.label10.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label10.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label10.Location = new System.Drawing.Point(19, 49);
            this.label10.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(76, 13);
            this.label10.TabIndex = 6;
            this.label10.Text = "BEGINNING";
            //
            // txtPeriodicZR_RCpyStartZ
            //
            this.txtPeriodicZR_RCpyStartZ.Location = new System.Drawing.Point(113, 42);
            this.txtPeriodicZR_RCpyStartZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZR_RCpyStartZ.MaxLength = 4;
            this.txtPeriodicZR_RCpyStartZ.Name = "txtPeriodicZR_RCpyStartZ";
            this.txtPeriodicZR_RCpyStartZ.Size = new System.Drawing.Size(163, 20);
            this.txtPeriodicZR_RCpyStartZ.TabIndex = 0;
            this.txtPeriodicZR_RCpyStartZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZR_RCpyStartZ_KeyPress);
            //
            // txtPeriodicZR_RCpyFinishR
            //
            this.txtPeriodicZR_RCpyFinishR.Location = new System.Drawing.Point(321, 82);
            this.txtPeriodicZR_RCpyFinishR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZR_RCpyFinishR.MaxLength = 6;
            this.txtPeriodicZR_RCpyFinishR.Name = "txtPeriodicZR_RCpyFinishR";
            this.txtPeriodicZR_RCpyFinishR.Size = new System.Drawing.Size(126, 20);
            this.txtPeriodicZR_RCpyFinishR.TabIndex = 3;
            this.txtPeriodicZR_RCpyFinishR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZR_RCpyFinishR_KeyPress);
            //
            // txtPeriodicZR_RCpyStartR
            //
            this.txtPeriodicZR_RCpyStartR.Location = new System.Drawing.Point(321, 42);
            this.txtPeriodicZR_RCpyStartR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZR_RCpyStartR.MaxLength = 6;
            this.txtPeriodicZR_RCpyStartR.Name = "txtPeriodicZR_RCpyStartR";
            this.txtPeriodicZR_RCpyStartR.Size = new System.Drawing.Size(126, 20);
            this.txtPeriodicZR_RCpyStartR.TabIndex = 2;
            this.txtPeriodicZR_RCpyStartR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZR_RCpyStartR_KeyPress);
            //
            // txtPeriodicZR_RCpyFinishZ
            //
            this.txtPeriodicZR_RCpyFinishZ.Location = new System.Drawing.Point(113, 82);
            this.txtPeriodicZR_RCpyFinishZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZR_RCpyFinishZ.MaxLength = 4;
            this.txtPeriodicZR_RCpyFinishZ.Name = "txtPeriodicZR_RCpyFinishZ";
            this.txtPeriodicZR_RCpyFinishZ.Size = new System.Drawing.Size(163, 20);
            this.txtPeriodicZR_RCpyFinishZ.TabIndex = 1;
            this.txtPeriodicZR_RCpyFinishZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZR_RCpyFinishZ_KeyPress);
            //
            // tpSingleDTR
            //
            this.tpSingleDTR.BackColor = System.Drawing.Color.LightGray;
            this.tpSingleDTR.Controls.Add(this.dtpSingleDTR_RCpyStartT);
            this.tpSingleDTR.Controls.Add(this.label23);
            this.tpSingleDTR.Controls.Add(this.btnSingleDTR);
            this.tpSingleDTR.Controls.Add(this.label11);
            this.tpSingleDTR.Controls.Add(this.label12);
            this.tpSingleDTR.Controls.Add(this.dtpSingleDTR_RCpyStartD);
            this.tpSingleDTR.Controls.Add(this.txtSingleDTR_RCpyStartR);
            this.tpSingleDTR.Location = new System.Drawing.Point(4, 22);
            this.tpSingleDTR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpSingleDTR.Name = "tpSingleDTR";
            this.tpSingleDTR.Size = new System.Drawing.Size(502, 184);
            this.tpSingleDTR.TabIndex = 2;
            this.tpSingleDTR.Text = "SINGLE RECEIPT COPY BY DATE_TIME AND RECEIPT NO";
            //
            // dtpSingleDTR_RCpyStartT
            //
            this.dtpSingleDTR_RCpyStartT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpSingleDTR_RCpyStartT.Location = new System.Drawing.Point(110, 53);
            this.dtpSingleDTR_RCpyStartT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpSingleDTR_RCpyStartT.Name = "dtpSingleDTR_RCpyStartT";
            this.dtpSingleDTR_RCpyStartT.Size = new System.Drawing.Size(200, 20);
            this.dtpSingleDTR_RCpyStartT.TabIndex = 6;
            //
            // label23
            //
            this.label23.AutoSize = true;
            this.label23.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label23.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label23.Location = new System.Drawing.Point(40, 53);
            this.label23.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(37, 13);
            this.label23.TabIndex = 5;
            this.label23.Text = "TIME";
            //
            // btnSingleDTR
            //
            this.btnSingleDTR.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnSingleDTR.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSingleDTR.Location = new System.Drawing.Point(214, 116);
            this.btnSingleDTR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnSingleDTR.Name = "btnSingleDTR";
            this.btnSingleDTR.Size = new System.Drawing.Size(100, 40);
            this.btnSingleDTR.TabIndex = 4;
            this.btnSingleDTR.Text = "PRINT";
            this.btnSingleDTR.UseVisualStyleBackColor = true;
            this.btnSingleDTR.Click += new System.EventHandler(this.BtnSingleDTR_Click);
            //
            // label11
            //
            this.label11.AutoSize = true;
            this.label11.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label11.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label11.Location = new System.Drawing.Point(40, 87);
            this.label11.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(38, 13);
            this.label11.TabIndex = 3;
            this.label11.Text = "R NO";
            //
            // label12
            //
            this.label12.AutoSize = true;
            this.label12.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label12.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label12.Location = new System.Drawing.Point(40, 25);
            this.label12.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(40, 13);
            this.label12.TabIndex = 2;
            this.label12.Text = "DATE";
            //
            // dtpSingleDTR_RCpyStartD
            //
            this.dtpSingleDTR_RCpyStartD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpSingleDTR_RCpyStartD.Location = new System.Drawing.Point(110, 17);
            this.dtpSingleDTR_RCpyStartD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpSingleDTR_RCpyStartD.Name = "dtpSingleDTR_RCpyStartD";
            this.dtpSingleDTR_RCpyStartD.Size = new System.Drawing.Size(200, 20);
            this.dtpSingleDTR_RCpyStartD.TabIndex = 1;
            //
            // txtSingleDTR_RCpyStartR
            //
            this.txtSingleDTR_RCpyStartR.Location = new System.Drawing.Point(110, 87);
            this.txtSingleDTR_RCpyStartR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtSingleDTR_RCpyStartR.MaxLength = 6;
            this.txtSingleDTR_RCpyStartR.Name = "txtSingleDTR_RCpyStartR";
            this.txtSingleDTR_RCpyStartR.Size = new System.Drawing.Size(200, 20);
            this.txtSingleDTR_RCpyStartR.TabIndex = 0;
            this.txtSingleDTR_RCpyStartR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSingleDTR_RCpyStartR_KeyPress);
            //
            // tpSingleZR
            //
            this.tpSingleZR.BackColor = System.Drawing.Color.LightGray;
            this.tpSingleZR.Controls.Add(this.btnSingleZR);
            this.tpSingleZR.Controls.Add(this.label13);
            this.tpSingleZR.Controls.Add(this.label14);
            this.tpSingleZR.Controls.Add(this.txtSingleZR_RCpyStartR);
            this.tpSingleZR.Controls.Add(this.txtSingleZR_RCpyStartZ);
            this.tpSingleZR.Location = new System.Drawing.Point(4, 22);
            this.tpSingleZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpSingleZR.Name = "tpSingleZR";
            this.tpSingleZR.Size = new System.Drawing.Size(502, 184);
            this.tpSingleZR.TabIndex = 3;
            this.tpSingleZR.Text = "SINGLE R COPY ACCORDING TO Z NO AND R NO";
            //
            // btnSingleZR
            //
            this.btnSingleZR.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnSingleZR.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSingleZR.Location = new System.Drawing.Point(254, 105);
            this.btnSingleZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnSingleZR.Name = "btnSingleZR";
            this.btnSingleZR.Size = new System.Drawing.Size(100, 40);
            this.btnSingleZR.TabIndex = 4;
            this.btnSingleZR.Text = "PRINT";
            this.btnSingleZR.UseVisualStyleBackColor = true;
            this.btnSingleZR.Click += new System.EventHandler(this.BtnSingleZR_Click);
            //
            // label13
            //
            this.label13.AutoSize = true;
            this.label13.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label13.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label13.Location = new System.Drawing.Point(34, 74);
            this.label13.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(38, 13);
            this.label13.TabIndex = 3;
            this.label13.Text = "R NO";
            //
            // label14
            //
            this.label14.AutoSize = true;
            this.label14.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label14.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label14.Location = new System.Drawing.Point(34, 30);
            this.label14.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(37, 13);
            this.label14.TabIndex = 2;
            this.label14.Text = "Z NO";
            //
            // txtSingleZR_RCpyStartR
            //
            this.txtSingleZR_RCpyStartR.Location = new System.Drawing.Point(133, 66);
            this.txtSingleZR_RCpyStartR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtSingleZR_RCpyStartR.MaxLength = 6;
            this.txtSingleZR_RCpyStartR.Name = "txtSingleZR_RCpyStartR";
            this.txtSingleZR_RCpyStartR.Size = new System.Drawing.Size(222, 20);
            this.txtSingleZR_RCpyStartR.TabIndex = 1;
            this.txtSingleZR_RCpyStartR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSingleZR_RCpyStartR_KeyPress);
            //
            // txtSingleZR_RCpyStartZ
            //
            this.txtSingleZR_RCpyStartZ.Location = new System.Drawing.Point(133, 23);
            this.txtSingleZR_RCpyStartZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtSingleZR_RCpyStartZ.MaxLength = 4;
            this.txtSingleZR_RCpyStartZ.Name = "txtSingleZR_RCpyStartZ";
            this.txtSingleZR_RCpyStartZ.Size = new System.Drawing.Size(222, 20);
            this.txtSingleZR_RCpyStartZ.TabIndex = 0;
            this.txtSingleZR_RCpyStartZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtSingleZR_RCpyStartZ_KeyPress);
            //
            // tpSingleDT
            //
            this.tpSingleDT.BackColor = System.Drawing.Color.LightGray;
            this.tpSingleDT.Controls.Add(this.dtpSingleDT_RCpyStartT);
            this.tpSingleDT.Controls.Add(this.label24);
            this.tpSingleDT.Controls.Add(this.btnSingleDT);
            this.tpSingleDT.Controls.Add(this.label15);
            this.tpSingleDT.Controls.Add(this.dtpSingleDT_RCpyStartD);
            this.tpSingleDT.Location = new System.Drawing.Point(4, 22);
            this.tpSingleDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpSingleDT.Name = "tpSingleDT";
            this.tpSingleDT.Size = new System.Drawing.Size(502, 184);
            this.tpSingleDT.TabIndex = 4;
            this.tpSingleDT.Text = "SINGLE PLU COPY BY DATE AND TIME";
            //
            // dtpSingleDT_RCpyStartT
            //
            this.dtpSingleDT_RCpyStartT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpSingleDT_RCpyStartT.Location = new System.Drawing.Point(121, 64);
            this.dtpSingleDT_RCpyStartT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpSingleDT_RCpyStartT.Name = "dtpSingleDT_RCpyStartT";
            this.dtpSingleDT_RCpyStartT.Size = new System.Drawing.Size(200, 20);
            this.dtpSingleDT_RCpyStartT.TabIndex = 4;
            //
            // label24
            //
            this.label24.AutoSize = true;
            this.label24.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label24.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label24.Location = new System.Drawing.Point(47, 69);
            this.label24.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(37, 13);
            this.label24.TabIndex = 3;
            this.label24.Text = "TIME";
            //
            // btnSingleDT
            //
            this.btnSingleDT.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnSingleDT.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSingleDT.Location = new System.Drawing.Point(221, 101);
            this.btnSingleDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnSingleDT.Name = "btnSingleDT";
            this.btnSingleDT.Size = new System.Drawing.Size(100, 40);
            this.btnSingleDT.TabIndex = 2;
            this.btnSingleDT.Text = "PRINT";
            this.btnSingleDT.UseVisualStyleBackColor = true;
            this.btnSingleDT.Click += new System.EventHandler(this.BtnSingleDT_Click);
            //
            // label15
            //
            this.label15.AutoSize = true;
            this.label15.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label15.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label15.Location = new System.Drawing.Point(47, 35);
            this.label15.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(40, 13);
            this.label15.TabIndex = 1;
            this.label15.Text = "DATE";
            //
            // dtpSingleDT_RCpyStartD
            //
            this.dtpSingleDT_RCpyStartD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpSingleDT_RCpyStartD.Location = new System.Drawing.Point(121, 29);
            this.dtpSingleDT_RCpyStartD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpSingleDT_RCpyStartD.Name = "dtpSingleDT_RCpyStartD";
            this.dtpSingleDT_RCpyStartD.Size = new System.Drawing.Size(200, 20);
            this.dtpSingleDT_RCpyStartD.TabIndex = 0;
            //
            // tpPeriodicZT
            //
            this.tpPeriodicZT.BackColor = System.Drawing.Color.LightGray;
            this.tpPeriodicZT.Controls.Add(this.label155);
            this.tpPeriodicZT.Controls.Add(this.cmbPeriodicZT_ReceiptType);
            this.tpPeriodicZT.Controls.Add(this.label36);
            this.tpPeriodicZT.Controls.Add(this.label35);
            this.tpPeriodicZT.Controls.Add(this.dtpPeriodicZT_RCpyFinishT);
            this.tpPeriodicZT.Controls.Add(this.txtPeriodicZT_RCpyFinishZ);
            this.tpPeriodicZT.Controls.Add(this.txtPeriodicZT_RCpyStartZ);
            this.tpPeriodicZT.Controls.Add(this.label26);
            this.tpPeriodicZT.Controls.Add(this.label25);
            this.tpPeriodicZT.Controls.Add(this.btnPeriodicZT);
            this.tpPeriodicZT.Controls.Add(this.label16);
            this.tpPeriodicZT.Controls.Add(this.label17);
            this.tpPeriodicZT.Controls.Add(this.dtpPeriodicZT_RCpyStartT);
            this.tpPeriodicZT.Location = new System.Drawing.Point(4, 22);
            this.tpPeriodicZT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpPeriodicZT.Name = "tpPeriodicZT";
            this.tpPeriodicZT.Size = new System.Drawing.Size(502, 184);
            this.tpPeriodicZT.TabIndex = 5;
            this.tpPeriodicZT.Text = "PERIODIC RECEIPT COPY BY Z NO AND TIME";
            //
            // label155
            //
            this.label155.AutoSize = true;
            this.label155.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label155.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label155.Location = new System.Drawing.Point(8, 139);
            this.label155.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label155.Name = "label155";
            this.label155.Size = new System.Drawing.Size(50, 13);
            this.label155.TabIndex = 88;
            this.label155.Text = "FILTER";
            //
            // cmbPeriodicZT_ReceiptType
            //
            this.cmbPeriodicZT_ReceiptType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPeriodicZT_ReceiptType.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F,
                                                      System.Drawing.FontStyle.Bold,
                                                      System.Drawing.GraphicsUnit.Point);
            this.cmbPeriodicZT_ReceiptType.FormattingEnabled = true;
            this.cmbPeriodicZT_ReceiptType.Items.AddRange(new object[] { "--", "53 - SALES RECEIPT",
                                              "4E - CANCELLED SALES RECEIPT",
                                              "42 - INFORMATION SLIP" });
            this.cmbPeriodicZT_ReceiptType.Location = new System.Drawing.Point(123, 131);
            this.cmbPeriodicZT_ReceiptType.Name = "cmbPeriodicZT_ReceiptType";
            this.cmbPeriodicZT_ReceiptType.Size = new System.Drawing.Size(175, 17);
            this.cmbPeriodicZT_ReceiptType.TabIndex = 87;
            //
            // label36
            //
            this.label36.AutoSize = true;
            this.label36.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label36.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label36.Location = new System.Drawing.Point(319, 64);
            this.label36.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(37, 13);
            this.label36.TabIndex = 10;
            this.label36.Text = "TIME";
            //
            // label35
            //
            this.label35.AutoSize = true;
            this.label35.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label35.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label35.Location = new System.Drawing.Point(178, 64);
            this.label35.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(37, 13);
            this.label35.TabIndex = 9;
            this.label35.Text = "Z NO";
            //
            // dtpPeriodicZT_RCpyFinishT
            //
            this.dtpPeriodicZT_RCpyFinishT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpPeriodicZT_RCpyFinishT.Location = new System.Drawing.Point(322, 79);
            this.dtpPeriodicZT_RCpyFinishT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicZT_RCpyFinishT.Name = "dtpPeriodicZT_RCpyFinishT";
            this.dtpPeriodicZT_RCpyFinishT.Size = new System.Drawing.Size(156, 20);
            this.dtpPeriodicZT_RCpyFinishT.TabIndex = 8;
            //
            // txtPeriodicZT_RCpyFinishZ
            //
            this.txtPeriodicZT_RCpyFinishZ.Location = new System.Drawing.Point(122, 81);
            this.txtPeriodicZT_RCpyFinishZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZT_RCpyFinishZ.MaxLength = 4;
            this.txtPeriodicZT_RCpyFinishZ.Name = "txtPeriodicZT_RCpyFinishZ";
            this.txtPeriodicZT_RCpyFinishZ.Size = new System.Drawing.Size(176, 20);
            this.txtPeriodicZT_RCpyFinishZ.TabIndex = 7;
            this.txtPeriodicZT_RCpyFinishZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZT_RCpyFinishZ_KeyPress);
            //
            // txtPeriodicZT_RCpyStartZ
            //
            this.txtPeriodicZT_RCpyStartZ.Location = new System.Drawing.Point(123, 40);
            this.txtPeriodicZT_RCpyStartZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtPeriodicZT_RCpyStartZ.MaxLength = 4;
            this.txtPeriodicZT_RCpyStartZ.Name = "txtPeriodicZT_RCpyStartZ";
            this.txtPeriodicZT_RCpyStartZ.Size = new System.Drawing.Size(175, 20);
            this.txtPeriodicZT_RCpyStartZ.TabIndex = 0;
            this.txtPeriodicZT_RCpyStartZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPeriodicZT_RCpyStartZ_KeyPress);
            //
            // label26
            //
            this.label26.AutoSize = true;
            this.label26.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label26.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label26.Location = new System.Drawing.Point(8, 88);
            this.label26.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(33, 13);
            this.label26.TabIndex = 6;
            this.label26.Text = "END";
            //
            // label25
            //
            this.label25.AutoSize = true;
            this.label25.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label25.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label25.Location = new System.Drawing.Point(8, 48);
            this.label25.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(76, 13);
            this.label25.TabIndex = 5;
            this.label25.Text = "BEGINNING";
            //
            // btnPeriodicZT
            //
            this.btnPeriodicZT.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnPeriodicZT.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnPeriodicZT.Location = new System.Drawing.Point(378, 122);
            this.btnPeriodicZT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnPeriodicZT.Name = "btnPeriodicZT";
            this.btnPeriodicZT.Size = new System.Drawing.Size(100, 40);
            this.btnPeriodicZT.TabIndex = 4;
            this.btnPeriodicZT.Text = "PRINT";
            this.btnPeriodicZT.UseVisualStyleBackColor = true;
            this.btnPeriodicZT.Click += new System.EventHandler(this.BtnPeriodicZT_Click);
            //
            // label16
            //
            this.label16.AutoSize = true;
            this.label16.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label16.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label16.Location = new System.Drawing.Point(319, 19);
            this.label16.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(37, 13);
            this.label16.TabIndex = 3;
            this.label16.Text = "TIME";
            //
            // label17
            //
            this.label17.AutoSize = true;
            this.label17.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label17.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label17.Location = new System.Drawing.Point(178, 19);
            this.label17.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(37, 13);
            this.label17.TabIndex = 2;
            this.label17.Text = "Z NO";
            //
            // dtpPeriodicZT_RCpyStartT
            //
            this.dtpPeriodicZT_RCpyStartT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpPeriodicZT_RCpyStartT.Location = new System.Drawing.Point(322, 40);
            this.dtpPeriodicZT_RCpyStartT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpPeriodicZT_RCpyStartT.Name = "dtpPeriodicZT_RCpyStartT";
            this.dtpPeriodicZT_RCpyStartT.Size = new System.Drawing.Size(156, 20);
            this.dtpPeriodicZT_RCpyStartT.TabIndex = 1;
            //
            // tpRDetailDT
            //
            this.tpRDetailDT.BackColor = System.Drawing.Color.Silver;
            this.tpRDetailDT.Controls.Add(this.label38);
            this.tpRDetailDT.Controls.Add(this.label37);
            this.tpRDetailDT.Controls.Add(this.dtpReceiptDetailDT_FinishT);
            this.tpRDetailDT.Controls.Add(this.dtpReceiptDetailDT_StartT);
            this.tpRDetailDT.Controls.Add(this.label28);
            this.tpRDetailDT.Controls.Add(this.label27);
            this.tpRDetailDT.Controls.Add(this.label18);
            this.tpRDetailDT.Controls.Add(this.label19);
            this.tpRDetailDT.Controls.Add(this.btnRDetailDT);
            this.tpRDetailDT.Controls.Add(this.dtpReceiptDetailDT_FinishD);
            this.tpRDetailDT.Controls.Add(this.dtpReceiptDetailDT_StartD);
            this.tpRDetailDT.Location = new System.Drawing.Point(4, 22);
            this.tpRDetailDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpRDetailDT.Name = "tpRDetailDT";
            this.tpRDetailDT.Padding = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpRDetailDT.Size = new System.Drawing.Size(502, 184);
            this.tpRDetailDT.TabIndex = 9;
            this.tpRDetailDT.Text = "DATE TIME INTERVAL VOUCHER DETAIL REPORT";
            //
            // label38
            //
            this.label38.AutoSize = true;
            this.label38.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label38.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label38.Location = new System.Drawing.Point(373, 54);
            this.label38.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(37, 13);
            this.label38.TabIndex = 10;
            this.label38.Text = "TIME";
            //
            // label37
            //
            this.label37.AutoSize = true;
            this.label37.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label37.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label37.Location = new System.Drawing.Point(169, 57);
            this.label37.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(40, 13);
            this.label37.TabIndex = 9;
            this.label37.Text = "DATE";
            //
            // dtpReceiptDetailDT_FinishT
            //
            this.dtpReceiptDetailDT_FinishT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpReceiptDetailDT_FinishT.Location = new System.Drawing.Point(319, 72);
            this.dtpReceiptDetailDT_FinishT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptDetailDT_FinishT.Name = "dtpReceiptDetailDT_FinishT";
            this.dtpReceiptDetailDT_FinishT.Size = new System.Drawing.Size(156, 20);
            this.dtpReceiptDetailDT_FinishT.TabIndex = 8;
            //
            // dtpReceiptDetailDT_StartT
            //
            this.dtpReceiptDetailDT_StartT.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.dtpReceiptDetailDT_StartT.Location = new System.Drawing.Point(319, 31);
            this.dtpReceiptDetailDT_StartT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptDetailDT_StartT.Name = "dtpReceiptDetailDT_StartT";
            this.dtpReceiptDetailDT_StartT.Size = new System.Drawing.Size(156, 20);
            this.dtpReceiptDetailDT_StartT.TabIndex = 7;
            //
            // label28
            //
            this.label28.AutoSize = true;
            this.label28.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label28.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label28.Location = new System.Drawing.Point(373, 3);
            this.label28.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(37, 13);
            this.label28.TabIndex = 6;
            this.label28.Text = "TIME";
            //
            // label27
            //
            this.label27.AutoSize = true;
            this.label27.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label27.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label27.Location = new System.Drawing.Point(169, 3);
            this.label27.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(40, 13);
            this.label27.TabIndex = 5;
            this.label27.Text = "DATE";
            //
            // label18
            //
            this.label18.AutoSize = true;
            this.label18.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label18.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label18.Location = new System.Drawing.Point(7, 78);
            this.label18.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(33, 13);
            this.label18.TabIndex = 4;
            this.label18.Text = "END";
            //
            // label19
            //
            this.label19.AutoSize = true;
            this.label19.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label19.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label19.Location = new System.Drawing.Point(7, 33);
            this.label19.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(76, 13);
            this.label19.TabIndex = 3;
            this.label19.Text = "BEGINNING";
            //
            // btnRDetailDT
            //
            this.btnRDetailDT.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnRDetailDT.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnRDetailDT.Location = new System.Drawing.Point(376, 109);
            this.btnRDetailDT.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnRDetailDT.Name = "btnRDetailDT";
            this.btnRDetailDT.Size = new System.Drawing.Size(100, 40);
            this.btnRDetailDT.TabIndex = 2;
            this.btnRDetailDT.Text = "PRINT";
            this.btnRDetailDT.UseVisualStyleBackColor = true;
            this.btnRDetailDT.Click += new System.EventHandler(this.BtnRDetailDT_Click);
            //
            // dtpReceiptDetailDT_FinishD
            //
            this.dtpReceiptDetailDT_FinishD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpReceiptDetailDT_FinishD.Location = new System.Drawing.Point(100, 72);
            this.dtpReceiptDetailDT_FinishD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptDetailDT_FinishD.Name = "dtpReceiptDetailDT_FinishD";
            this.dtpReceiptDetailDT_FinishD.Size = new System.Drawing.Size(185, 20);
            this.dtpReceiptDetailDT_FinishD.TabIndex = 1;
            //
            // dtpReceiptDetailDT_StartD
            //
            this.dtpReceiptDetailDT_StartD.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpReceiptDetailDT_StartD.Location = new System.Drawing.Point(100, 31);
            this.dtpReceiptDetailDT_StartD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpReceiptDetailDT_StartD.Name = "dtpReceiptDetailDT_StartD";
            this.dtpReceiptDetailDT_StartD.Size = new System.Drawing.Size(185, 20);
            this.dtpReceiptDetailDT_StartD.TabIndex = 0;
            //
            // tpRDetailZR
            //
            this.tpRDetailZR.BackColor = System.Drawing.Color.Silver;
            this.tpRDetailZR.Controls.Add(this.label30);
            this.tpRDetailZR.Controls.Add(this.label29);
            this.tpRDetailZR.Controls.Add(this.label20);
            this.tpRDetailZR.Controls.Add(this.label39);
            this.tpRDetailZR.Controls.Add(this.txtReceiptDetailZR_FinishR);
            this.tpRDetailZR.Controls.Add(this.txtReceiptDetailZR_FinishZ);
            this.tpRDetailZR.Controls.Add(this.txtReceiptDetailZR_StartR);
            this.tpRDetailZR.Controls.Add(this.txtReceiptDetailZR_StartZ);
            this.tpRDetailZR.Controls.Add(this.label40);
            this.tpRDetailZR.Controls.Add(this.label41);
            this.tpRDetailZR.Controls.Add(this.btnRDetailZR);
            this.tpRDetailZR.Location = new System.Drawing.Point(4, 22);
            this.tpRDetailZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpRDetailZR.Name = "tpRDetailZR";
            this.tpRDetailZR.Padding = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.tpRDetailZR.Size = new System.Drawing.Size(502, 184);
            this.tpRDetailZR.TabIndex = 10;
            this.tpRDetailZR.Text = "Z NO / R NO PLU DETAIL REPORT RANGE";
            //
            // label30
            //
            this.label30.AutoSize = true;
            this.label30.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label30.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label30.Location = new System.Drawing.Point(344, 58);
            this.label30.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(38, 13);
            this.label30.TabIndex = 10;
            this.label30.Text = "R NO";
            //
            // label29
            //
            this.label29.AutoSize = true;
            this.label29.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label29.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label29.Location = new System.Drawing.Point(181, 58);
            this.label29.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(37, 13);
            this.label29.TabIndex = 9;
            this.label29.Text = "Z NO";
            //
            // label20
            //
            this.label20.AutoSize = true;
            this.label20.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label20.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label20.Location = new System.Drawing.Point(26, 81);
            this.label20.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(33, 13);
            this.label20.TabIndex = 8;
            this.label20.Text = "END";
            //
            // label39
            //
            this.label39.AutoSize = true;
            this.label39.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label39.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label39.Location = new System.Drawing.Point(26, 36);
            this.label39.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label39.Name = "label39";
            this.label39.Size = new System.Drawing.Size(76, 13);
            this.label39.TabIndex = 7;
            this.label39.Text = "BEGINNING";
            //
            // txtReceiptDetailZR_FinishR
            //
            this.txtReceiptDetailZR_FinishR.Location = new System.Drawing.Point(308, 74);
            this.txtReceiptDetailZR_FinishR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtReceiptDetailZR_FinishR.MaxLength = 6;
            this.txtReceiptDetailZR_FinishR.Name = "txtReceiptDetailZR_FinishR";
            this.txtReceiptDetailZR_FinishR.Size = new System.Drawing.Size(138, 20);
            this.txtReceiptDetailZR_FinishR.TabIndex = 6;
            this.txtReceiptDetailZR_FinishR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtReceiptDetailZR_FinishR_KeyPress);
            //
            // txtReceiptDetailZR_FinishZ
            //
            this.txtReceiptDetailZR_FinishZ.Location = new System.Drawing.Point(130, 74);
            this.txtReceiptDetailZR_FinishZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtReceiptDetailZR_FinishZ.MaxLength = 4;
            this.txtReceiptDetailZR_FinishZ.Name = "txtReceiptDetailZR_FinishZ";
            this.txtReceiptDetailZR_FinishZ.Size = new System.Drawing.Size(138, 20);
            this.txtReceiptDetailZR_FinishZ.TabIndex = 5;
            this.txtReceiptDetailZR_FinishZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtReceiptDetailZR_FinishZ_KeyPress);
            //
            // txtReceiptDetailZR_StartR
            //
            this.txtReceiptDetailZR_StartR.Location = new System.Drawing.Point(308, 29);
            this.txtReceiptDetailZR_StartR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtReceiptDetailZR_StartR.MaxLength = 6;
            this.txtReceiptDetailZR_StartR.Name = "txtReceiptDetailZR_StartR";
            this.txtReceiptDetailZR_StartR.Size = new System.Drawing.Size(138, 20);
            this.txtReceiptDetailZR_StartR.TabIndex = 1;
            this.txtReceiptDetailZR_StartR.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtReceiptDetailZR_StartR_KeyPress);
            //
            // txtReceiptDetailZR_StartZ
            //
            this.txtReceiptDetailZR_StartZ.Location = new System.Drawing.Point(130, 29);
            this.txtReceiptDetailZR_StartZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtReceiptDetailZR_StartZ.MaxLength = 4;
            this.txtReceiptDetailZR_StartZ.Name = "txtReceiptDetailZR_StartZ";
            this.txtReceiptDetailZR_StartZ.Size = new System.Drawing.Size(138, 20);
            this.txtReceiptDetailZR_StartZ.TabIndex = 0;
            this.txtReceiptDetailZR_StartZ.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtReceiptDetailZR_StartZ_KeyPress);
            //
            // label40
            //
            this.label40.AutoSize = true;
            this.label40.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label40.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label40.Location = new System.Drawing.Point(344, 13);
            this.label40.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(38, 13);
            this.label40.TabIndex = 4;
            this.label40.Text = "R NO";
            //
            // label41
            //
            this.label41.AutoSize = true;
            this.label41.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label41.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label41.Location = new System.Drawing.Point(181, 13);
            this.label41.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(37, 13);
            this.label41.TabIndex = 3;
            this.label41.Text = "Z NO";
            //
            // btnRDetailZR
            //
            this.btnRDetailZR.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnRDetailZR.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnRDetailZR.Location = new System.Drawing.Point(347, 116);
            this.btnRDetailZR.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnRDetailZR.Name = "btnRDetailZR";
            this.btnRDetailZR.Size = new System.Drawing.Size(100, 40);
            this.btnRDetailZR.TabIndex = 2;
            this.btnRDetailZR.Text = "PRINT";
            this.btnRDetailZR.UseVisualStyleBackColor = true;
            this.btnRDetailZR.Click += new System.EventHandler(this.BtnRDetailZR_Click);
            //
            // tpXPLUSale
            //
            this.tpXPLUSale.BackColor = System.Drawing.Color.Silver;
            this.tpXPLUSale.Controls.Add(this.btnXPLUSale);
            this.tpXPLUSale.Controls.Add(this.label42);
            this.tpXPLUSale.Controls.Add(this.label43);
            this.tpXPLUSale.Controls.Add(this.txtXPLUSaleP2);
            this.tpXPLUSale.Controls.Add(this.txtXPLUSaleP1);
            this.tpXPLUSale.Location = new System.Drawing.Point(4, 22);
            this.tpXPLUSale.Name = "tpXPLUSale";
            this.tpXPLUSale.Padding = new System.Windows.Forms.Padding(3);
            this.tpXPLUSale.Size = new System.Drawing.Size(502, 184);
            this.tpXPLUSale.TabIndex = 11;
            this.tpXPLUSale.Text = "X REPORT PLU SALES";
            //
            // btnXPLUSale
            //
            this.btnXPLUSale.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnXPLUSale.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnXPLUSale.Location = new System.Drawing.Point(285, 111);
            this.btnXPLUSale.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnXPLUSale.Name = "btnXPLUSale";
            this.btnXPLUSale.Size = new System.Drawing.Size(100, 40);
            this.btnXPLUSale.TabIndex = 9;
            this.btnXPLUSale.Text = "PRINT";
            this.btnXPLUSale.UseVisualStyleBackColor = true;
            this.btnXPLUSale.Click += new System.EventHandler(this.BtnXPLUSale_Click);
            //
            // label42
            //
            this.label42.AutoSize = true;
            this.label42.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label42.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label42.Location = new System.Drawing.Point(65, 80);
            this.label42.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(61, 13);
            this.label42.TabIndex = 8;
            this.label42.Text = "PLU END";
            //
            // label43
            //
            this.label43.AutoSize = true;
            this.label43.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label43.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label43.Location = new System.Drawing.Point(65, 36);
            this.label43.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(76, 13);
            this.label43.TabIndex = 7;
            this.label43.Text = "PLU START";
            //
            // txtXPLUSaleP2
            //
            this.txtXPLUSaleP2.Location = new System.Drawing.Point(164, 72);
            this.txtXPLUSaleP2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtXPLUSaleP2.MaxLength = 6;
            this.txtXPLUSaleP2.Name = "txtXPLUSaleP2";
            this.txtXPLUSaleP2.Size = new System.Drawing.Size(222, 20);
            this.txtXPLUSaleP2.TabIndex = 6;
            this.txtXPLUSaleP2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtXPLUSaleP2_KeyPress);
            //
            // txtXPLUSaleP1
            //
            this.txtXPLUSaleP1.Location = new System.Drawing.Point(164, 29);
            this.txtXPLUSaleP1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtXPLUSaleP1.MaxLength = 6;
            this.txtXPLUSaleP1.Name = "txtXPLUSaleP1";
            this.txtXPLUSaleP1.Size = new System.Drawing.Size(222, 20);
            this.txtXPLUSaleP1.TabIndex = 5;
            this.txtXPLUSaleP1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtXPLUSaleP1_KeyPress);
            //
            // tpXPLUPgm
            //
            this.tpXPLUPgm.BackColor = System.Drawing.Color.Silver;
            this.tpXPLUPgm.Controls.Add(this.btnXPLUPgm);
            this.tpXPLUPgm.Controls.Add(this.label44);
            this.tpXPLUPgm.Controls.Add(this.label45);
            this.tpXPLUPgm.Controls.Add(this.txtXPLUPgmP2);
            this.tpXPLUPgm.Controls.Add(this.txtXPLUPgmP1);
            this.tpXPLUPgm.Location = new System.Drawing.Point(4, 22);
            this.tpXPLUPgm.Name = "tpXPLUPgm";
            this.tpXPLUPgm.Padding = new System.Windows.Forms.Padding(3);
            this.tpXPLUPgm.Size = new System.Drawing.Size(502, 184);
            this.tpXPLUPgm.TabIndex = 12;
            this.tpXPLUPgm.Text = "X REPORT PLU PROGRAM";
            //
            // btnXPLUPgm
            //
            this.btnXPLUPgm.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnXPLUPgm.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnXPLUPgm.Location = new System.Drawing.Point(286, 107);
            this.btnXPLUPgm.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnXPLUPgm.Name = "btnXPLUPgm";
            this.btnXPLUPgm.Size = new System.Drawing.Size(100, 40);
            this.btnXPLUPgm.TabIndex = 14;
            this.btnXPLUPgm.Text = "PRINT";
            this.btnXPLUPgm.UseVisualStyleBackColor = true;
            this.btnXPLUPgm.Click += new System.EventHandler(this.BtnXPLUPgm_Click);
            //
            // label44
            //
            this.label44.AutoSize = true;
            this.label44.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label44.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label44.Location = new System.Drawing.Point(66, 76);
            this.label44.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(61, 13);
            this.label44.TabIndex = 13;
            this.label44.Text = "PLU END";
            //
            // label45
            //
            this.label45.AutoSize = true;
            this.label45.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label45.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label45.Location = new System.Drawing.Point(66, 32);
            this.label45.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(76, 13);
            this.label45.TabIndex = 12;
            this.label45.Text = "PLU START";
            //
            // txtXPLUPgmP2
            //
            this.txtXPLUPgmP2.Location = new System.Drawing.Point(165, 68);
            this.txtXPLUPgmP2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtXPLUPgmP2.MaxLength = 6;
            this.txtXPLUPgmP2.Name = "txtXPLUPgmP2";
            this.txtXPLUPgmP2.Size = new System.Drawing.Size(222, 20);
            this.txtXPLUPgmP2.TabIndex = 11;
            this.txtXPLUPgmP2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtXPLUPgmP2_KeyPress);
            //
            // txtXPLUPgmP1
            //
            this.txtXPLUPgmP1.Location = new System.Drawing.Point(165, 25);
            this.txtXPLUPgmP1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtXPLUPgmP1.MaxLength = 6;
            this.txtXPLUPgmP1.Name = "txtXPLUPgmP1";
            this.txtXPLUPgmP1.Size = new System.Drawing.Size(222, 20);
            this.txtXPLUPgmP1.TabIndex = 10;
            this.txtXPLUPgmP1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtXPLUPgmP1_KeyPress);
            //
            // tpZPLUSale
            //
            this.tpZPLUSale.BackColor = System.Drawing.Color.Silver;
            this.tpZPLUSale.Controls.Add(this.btnZPLUSale);
            this.tpZPLUSale.Controls.Add(this.label46);
            this.tpZPLUSale.Controls.Add(this.label47);
            this.tpZPLUSale.Controls.Add(this.txtZPLUSaleP2);
            this.tpZPLUSale.Controls.Add(this.txtZPLUSaleP1);
            this.tpZPLUSale.Location = new System.Drawing.Point(4, 22);
            this.tpZPLUSale.Name = "tpZPLUSale";
            this.tpZPLUSale.Padding = new System.Windows.Forms.Padding(3);
            this.tpZPLUSale.Size = new System.Drawing.Size(502, 184);
            this.tpZPLUSale.TabIndex = 13;
            this.tpZPLUSale.Text = "Z REPORT PLU SALES";
            //
            // btnZPLUSale
            //
            this.btnZPLUSale.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnZPLUSale.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnZPLUSale.Location = new System.Drawing.Point(287, 109);
            this.btnZPLUSale.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnZPLUSale.Name = "btnZPLUSale";
            this.btnZPLUSale.Size = new System.Drawing.Size(100, 40);
            this.btnZPLUSale.TabIndex = 19;
            this.btnZPLUSale.Text = "PRINT";
            this.btnZPLUSale.UseVisualStyleBackColor = true;
            this.btnZPLUSale.Click += new System.EventHandler(this.BtnZPLUSale_Click);
            //
            // label46
            //
            this.label46.AutoSize = true;
            this.label46.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label46.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label46.Location = new System.Drawing.Point(67, 78);
            this.label46.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(61, 13);
            this.label46.TabIndex = 18;
            this.label46.Text = "PLU END";
            //
            // label47
            //
            this.label47.AutoSize = true;
            this.label47.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label47.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label47.Location = new System.Drawing.Point(67, 34);
            this.label47.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(76, 13);
            this.label47.TabIndex = 17;
            this.label47.Text = "PLU START";
            //
            // txtZPLUSaleP2
            //
            this.txtZPLUSaleP2.Location = new System.Drawing.Point(166, 70);
            this.txtZPLUSaleP2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtZPLUSaleP2.MaxLength = 6;
            this.txtZPLUSaleP2.Name = "txtZPLUSaleP2";
            this.txtZPLUSaleP2.Size = new System.Drawing.Size(222, 20);
            this.txtZPLUSaleP2.TabIndex = 16;
            this.txtZPLUSaleP2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtZPLUSaleP2_KeyPress);
            //
            // txtZPLUSaleP1
            //
            this.txtZPLUSaleP1.Location = new System.Drawing.Point(166, 27);
            this.txtZPLUSaleP1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtZPLUSaleP1.MaxLength = 6;
            this.txtZPLUSaleP1.Name = "txtZPLUSaleP1";
            this.txtZPLUSaleP1.Size = new System.Drawing.Size(222, 20);
            this.txtZPLUSaleP1.TabIndex = 15;
            this.txtZPLUSaleP1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtZPLUSaleP1_KeyPress);
            //
            // tpFMReport_ZDetail_DD
            //
            this.tpFMReport_ZDetail_DD.BackColor = System.Drawing.Color.Silver;
            this.tpFMReport_ZDetail_DD.Controls.Add(this.label49);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.label51);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.btnFMReport_ZDetail_DD);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.dtpFMReport_ZDetail_D2);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.label52);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.dtpFMReport_ZDetail_D1);
            this.tpFMReport_ZDetail_DD.Controls.Add(this.label53);
            this.tpFMReport_ZDetail_DD.Location = new System.Drawing.Point(4, 22);
            this.tpFMReport_ZDetail_DD.Name = "tpFMReport_ZDetail_DD";
            this.tpFMReport_ZDetail_DD.Padding = new System.Windows.Forms.Padding(3);
            this.tpFMReport_ZDetail_DD.Size = new System.Drawing.Size(502, 184);
            this.tpFMReport_ZDetail_DD.TabIndex = 14;
            this.tpFMReport_ZDetail_DD.Text = "FM Z DETAIL BETWEEN TWO DATES";
            //
            // label49
            //
            this.label49.AutoSize = true;
            this.label49.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label49.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label49.Location = new System.Drawing.Point(243, 69);
            this.label49.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(40, 13);
            this.label49.TabIndex = 20;
            this.label49.Text = "DATE";
            //
            // label51
            //
            this.label51.AutoSize = true;
            this.label51.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label51.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label51.Location = new System.Drawing.Point(243, 14);
            this.label51.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label51.Name = "label51";
            this.label51.Size = new System.Drawing.Size(40, 13);
            this.label51.TabIndex = 16;
            this.label51.Text = "DATE";
            //
            // btnFMReport_ZDetail_DD
            //
            this.btnFMReport_ZDetail_DD.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnFMReport_ZDetail_DD.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnFMReport_ZDetail_DD.Location = new System.Drawing.Point(358, 130);
            this.btnFMReport_ZDetail_DD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnFMReport_ZDetail_DD.Name = "btnFMReport_ZDetail_DD";
            this.btnFMReport_ZDetail_DD.Size = new System.Drawing.Size(112, 40);
            this.btnFMReport_ZDetail_DD.TabIndex = 15;
            this.btnFMReport_ZDetail_DD.Text = "PRINT";
            this.btnFMReport_ZDetail_DD.UseVisualStyleBackColor = true;
            this.btnFMReport_ZDetail_DD.Click += new System.EventHandler(this.BtnFMReport_ZDetail_DD_Click);
            //
            // dtpFMReport_ZDetail_D2
            //
            this.dtpFMReport_ZDetail_D2.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpFMReport_ZDetail_D2.Location = new System.Drawing.Point(183, 92);
            this.dtpFMReport_ZDetail_D2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpFMReport_ZDetail_D2.Name = "dtpFMReport_ZDetail_D2";
            this.dtpFMReport_ZDetail_D2.Size = new System.Drawing.Size(177, 20);
            this.dtpFMReport_ZDetail_D2.TabIndex = 12;
            //
            // label52
            //
            this.label52.AutoSize = true;
            this.label52.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label52.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label52.Location = new System.Drawing.Point(85, 97);
            this.label52.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label52.Name = "label52";
            this.label52.Size = new System.Drawing.Size(33, 13);
            this.label52.TabIndex = 14;
            this.label52.Text = "END";
            //
            // dtpFMReport_ZDetail_D1
            //
            this.dtpFMReport_ZDetail_D1.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpFMReport_ZDetail_D1.Location = new System.Drawing.Point(183, 34);
            this.dtpFMReport_ZDetail_D1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.dtpFMReport_ZDetail_D1.Name = "dtpFMReport_ZDetail_D1";
            this.dtpFMReport_ZDetail_D1.Size = new System.Drawing.Size(177, 20);
            this.dtpFMReport_ZDetail_D1.TabIndex = 11;
            //
            // label53
            //
            this.label53.AutoSize = true;
            this.label53.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label53.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label53.Location = new System.Drawing.Point(85, 39);
            this.label53.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label53.Name = "label53";
            this.label53.Size = new System.Drawing.Size(76, 13);
            this.label53.TabIndex = 13;
            this.label53.Text = "BEGINNING";
            //
            // tpFMReport_ZDetail_ZZ
            //
            this.tpFMReport_ZDetail_ZZ.BackColor = System.Drawing.Color.Silver;
            this.tpFMReport_ZDetail_ZZ.Controls.Add(this.txtFMReport_ZDetail_Z2);
            this.tpFMReport_ZDetail_ZZ.Controls.Add(this.btnFMReport_ZDetail_ZZ);
            this.tpFMReport_ZDetail_ZZ.Controls.Add(this.label48);
            this.tpFMReport_ZDetail_ZZ.Controls.Add(this.label50);
            this.tpFMReport_ZDetail_ZZ.Controls.Add(this.txtFMReport_ZDetail_Z1);
            this.tpFMReport_ZDetail_ZZ.Location = new System.Drawing.Point(4, 22);
            this.tpFMReport_ZDetail_ZZ.Name = "tpFMReport_ZDetail_ZZ";
            this.tpFMReport_ZDetail_ZZ.Padding = new System.Windows.Forms.Padding(3);
            this.tpFMReport_ZDetail_ZZ.Size = new System.Drawing.Size(502, 184);
            this.tpFMReport_ZDetail_ZZ.TabIndex = 15;
            this.tpFMReport_ZDetail_ZZ.Text = "FM Z DETAIL BETWEEN TWO Z NO";
            //
            // txtFMReport_ZDetail_Z2
            //
            this.txtFMReport_ZDetail_Z2.Location = new System.Drawing.Point(177, 82);
            this.txtFMReport_ZDetail_Z2.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtFMReport_ZDetail_Z2.MaxLength = 4;
            this.txtFMReport_ZDetail_Z2.Name = "txtFMReport_ZDetail_Z2";
            this.txtFMReport_ZDetail_Z2.Size = new System.Drawing.Size(222, 20);
            this.txtFMReport_ZDetail_Z2.TabIndex = 20;
            this.txtFMReport_ZDetail_Z2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtFMReport_ZDetail_Z2_KeyPress);
            //
            // btnFMReport_ZDetail_ZZ
            //
            this.btnFMReport_ZDetail_ZZ.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnFMReport_ZDetail_ZZ.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnFMReport_ZDetail_ZZ.Location = new System.Drawing.Point(299, 111);
            this.btnFMReport_ZDetail_ZZ.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnFMReport_ZDetail_ZZ.Name = "btnFMReport_ZDetail_ZZ";
            this.btnFMReport_ZDetail_ZZ.Size = new System.Drawing.Size(100, 40);
            this.btnFMReport_ZDetail_ZZ.TabIndex = 19;
            this.btnFMReport_ZDetail_ZZ.Text = "PRINT";
            this.btnFMReport_ZDetail_ZZ.UseVisualStyleBackColor = true;
            this.btnFMReport_ZDetail_ZZ.Click += new System.EventHandler(this.BtnFMReport_ZDetail_ZZ_Click);
            //
            // label48
            //
            this.label48.AutoSize = true;
            this.label48.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label48.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label48.Location = new System.Drawing.Point(79, 80);
            this.label48.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(63, 13);
            this.label48.TabIndex = 18;
            this.label48.Text = "ZNO END";
            //
            // label50
            //
            this.label50.AutoSize = true;
            this.label50.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label50.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label50.Location = new System.Drawing.Point(79, 36);
            this.label50.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label50.Name = "label50";
            this.label50.Size = new System.Drawing.Size(78, 13);
            this.label50.TabIndex = 17;
            this.label50.Text = "ZNO START";
            //
            // txtFMReport_ZDetail_Z1
            //
            this.txtFMReport_ZDetail_Z1.Location = new System.Drawing.Point(178, 29);
            this.txtFMReport_ZDetail_Z1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.txtFMReport_ZDetail_Z1.MaxLength = 4;
            this.txtFMReport_ZDetail_Z1.Name = "txtFMReport_ZDetail_Z1";
            this.txtFMReport_ZDetail_Z1.Size = new System.Drawing.Size(222, 20);
            this.txtFMReport_ZDetail_Z1.TabIndex = 15;
            this.txtFMReport_ZDetail_Z1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtFMReport_ZDetail_Z1_KeyPress);
            //
            // tpFMReport_ZSummry_DD
            //
            this.tpFMReport_ZSummry_DD.BackColor = System.Drawing.Color.Silver;
            this.tpFMReport_ZSummry_DD.Controls.Add(this.label54);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.label55);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.btnFMReport_ZSummry_DD);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.dtpFMReport_ZSummry_D2);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.label56);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.dtpFMReport_ZSummry_D1);
            this.tpFMReport_ZSummry_DD.Controls.Add(this.label57);
            this.tpFMReport_ZSummry_DD.Location = new System.Drawing.Point(4, 22);
            this.tpFMReport_ZSummry_DD.Name = "tpFMReport_ZSummry_DD";
            this.tpFMReport_ZSummry_DD.Padding = new System.Windows.Forms.Padding(3);
            this.tpFMReport_ZSummry_DD.Size = new System.Drawing.Size(502, 184);
            this.tpFMReport_ZSummry_DD.TabIndex = 16;
            this.tpFMReport_ZSummry_DD.Text = "FM Z SUMMARY BETWEEN TWO DATES";
            //
            // label54
            //
            this.label54.AutoSize = true;
            this.label54.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label54.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label54.Location = new System.Drawing.Point(217, 67);
            this.label54.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(40, 13);
            this.label54.TabIndex = 27;
            this.label54.Text = "DATE";
            //
            // label55
            //
            this.label55.AutoSize = true;
            this.label55.ForeColor = System.Drawing.SystemColors.MenuText;
            this.label55.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label55.Location = new System.Drawing.Point(217, 12);
            this.label55.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label55.Name = "label55";
            this.label55.Size = new System.Drawing.Size(40, 13);
            this.label55.TabIndex = 26;
            this.label55.Text = "DATE";
            //
            // btnFMReport_ZSummry_DD
            //
            this.btnFMReport_ZSummry_DD.ForeColor = System.Drawing.SystemColors.MenuText;
            this.btnFMReport_ZSummry_DD.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnFMReport_ZSummry_DD.Location = new System.Drawing.Point(332, 128);
            this.btnFMReport_ZSummry_DD.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnFMReport_ZSummry_DD.Name = "btnFMReport_ZSummry_DD";
            this.btnFMReport_ZSummry_DD.Size = new System.Drawing.Size(112, 40);
            this.btnFMReport_ZSummry_DD.TabIndex = 25;
            this.btnFMReport_ZSummry_DD.Text = "PRINT";
            this.btnFMReport_ZSummry_DD.UseVisualStyleBackColor = true;
            this.btnFMReport_ZSummry_DD.Click += new System.EventHandler(this.BtnFMReport_ZSummry_DD_Click);
        }
    }
}
