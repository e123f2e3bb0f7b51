/*
 * Creates, positions and adds the fixed dialog's controls, and wires their events to handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		private void InitializeComponent()
		{
			this.components = new global::System.ComponentModel.Container();
			this.B_SaveFile = new global::System.Windows.Forms.Button();
			this.statusLabel2 = new global::System.Windows.Forms.Label();
			this.progressBar = new global::System.Windows.Forms.ProgressBar();
			this.flashButton = new global::System.Windows.Forms.Button();
			this.openFileDialog = new global::System.Windows.Forms.OpenFileDialog();
			this.ecuComboBox = new global::System.Windows.Forms.ComboBox();
			this.infoLabel = new global::System.Windows.Forms.Label();
			this.detailLabel = new global::System.Windows.Forms.Label();
			this.optionCheckBox = new global::System.Windows.Forms.CheckBox();
			this.helpLink = new global::System.Windows.Forms.LinkLabel();
			this.browser = new global::System.Windows.Forms.WebBrowser();
			this.downloadLink = new global::System.Windows.Forms.LinkLabel();
			this.saveButton = new global::System.Windows.Forms.Button();
			this.saveFileDialog = new global::System.Windows.Forms.SaveFileDialog();
			this.statusLabel = new global::System.Windows.Forms.Label();
			this.pollTimer = new global::System.Windows.Forms.Timer(this.components);
			this.cancelButton = new global::System.Windows.Forms.Button();
			this.SuspendLayout();

			this.B_SaveFile.Location = new global::System.Drawing.Point(12, 46);
			this.B_SaveFile.Name = global::StringTable.LocalizedStrings.GetString(15730);
			this.B_SaveFile.Size = new global::System.Drawing.Size(78, 23);
			this.B_SaveFile.TabIndex = 1;
			this.B_SaveFile.Text = global::StringTable.LocalizedStrings.GetString(15766);
			this.B_SaveFile.UseVisualStyleBackColor = true;
			this.B_SaveFile.Click += new global::System.EventHandler(this.OnFormLoad);

			this.statusLabel2.AutoSize = true;
			this.statusLabel2.Location = new global::System.Drawing.Point(202, 51);
			this.statusLabel2.Name = global::StringTable.LocalizedStrings.GetString(15794);
			this.statusLabel2.Size = new global::System.Drawing.Size(63, 13);
			this.statusLabel2.TabIndex = 4;
			this.statusLabel2.Text = global::StringTable.LocalizedStrings.GetString(14824);

			this.progressBar.Location = new global::System.Drawing.Point(96, 46);
			this.progressBar.Name = global::StringTable.LocalizedStrings.GetString(15834);
			this.progressBar.Size = new global::System.Drawing.Size(100, 23);
			this.progressBar.TabIndex = 3;

			this.flashButton.Location = new global::System.Drawing.Point(83, 80);
			this.flashButton.Name = global::StringTable.LocalizedStrings.GetString(15890);
			this.flashButton.Size = new global::System.Drawing.Size(65, 23);
			this.flashButton.TabIndex = 2;
			this.flashButton.Text = global::StringTable.LocalizedStrings.GetString(15926);
			this.flashButton.UseVisualStyleBackColor = true;
			this.flashButton.Click += new global::System.EventHandler(this.WriteEcuData);

			this.openFileDialog.DefaultExt = global::StringTable.LocalizedStrings.GetString(15942);

			this.ecuComboBox.BackColor = global::System.Drawing.SystemColors.Control;
			this.ecuComboBox.DrawMode = global::System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.ecuComboBox.ForeColor = global::System.Drawing.SystemColors.ControlText;
			this.ecuComboBox.FormattingEnabled = true;
			this.ecuComboBox.ItemHeight = 13;
			this.ecuComboBox.Items.AddRange(new object[]
			{
				global::StringTable.LocalizedStrings.GetString(16084),
				global::StringTable.LocalizedStrings.GetString(16116),
				global::StringTable.LocalizedStrings.GetString(16152),
				global::StringTable.LocalizedStrings.GetString(16190)
			});
			this.ecuComboBox.Location = new global::System.Drawing.Point(96, 12);
			this.ecuComboBox.Name = global::StringTable.LocalizedStrings.GetString(16232);
			this.ecuComboBox.Size = new global::System.Drawing.Size(169, 19);
			this.ecuComboBox.TabIndex = 0;
			this.ecuComboBox.DrawItem += new global::System.Windows.Forms.DrawItemEventHandler(this.DrawComboItem);
			this.ecuComboBox.DropDownClosed += new global::System.EventHandler(this.UpdateButtonStates);
			this.ecuComboBox.KeyPress += new global::System.Windows.Forms.KeyPressEventHandler(this.HandleKeyPress);
			this.ecuComboBox.SelectedIndexChanged += new global::System.EventHandler(this.InvokeOnUiThread);

			this.infoLabel.AutoSize = true;
			this.infoLabel.Location = new global::System.Drawing.Point(36, 20);
			this.infoLabel.Name = global::StringTable.LocalizedStrings.GetString(16266);
			this.infoLabel.Size = new global::System.Drawing.Size(54, 13);
			this.infoLabel.TabIndex = 5;
			this.infoLabel.Text = global::StringTable.LocalizedStrings.GetString(16282);

			this.detailLabel.AutoSize = true;
			this.detailLabel.Location = new global::System.Drawing.Point(203, 64);
			this.detailLabel.Name = global::StringTable.LocalizedStrings.GetString(16302);
			this.detailLabel.Size = new global::System.Drawing.Size(0, 13);
			this.detailLabel.TabIndex = 6;

			this.optionCheckBox.AutoSize = true;
			this.optionCheckBox.Location = new global::System.Drawing.Point(12, 113);
			this.optionCheckBox.Name = global::StringTable.LocalizedStrings.GetString(16340);
			this.optionCheckBox.Size = new global::System.Drawing.Size(89, 17);
			this.optionCheckBox.TabIndex = 7;
			this.optionCheckBox.Text = global::StringTable.LocalizedStrings.GetString(16374);
			this.optionCheckBox.UseVisualStyleBackColor = true;
			this.optionCheckBox.CheckedChanged += new global::System.EventHandler(this.ApplyCheckBoxState);

			this.helpLink.AutoSize = true;
			this.helpLink.Location = new global::System.Drawing.Point(166, 113);
			this.helpLink.Name = global::StringTable.LocalizedStrings.GetString(16400);
			this.helpLink.Size = new global::System.Drawing.Size(44, 13);
			this.helpLink.TabIndex = 8;
			this.helpLink.TabStop = true;
			this.helpLink.Text = global::StringTable.LocalizedStrings.GetString(16438);
			this.helpLink.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OpenServiceLink);

			this.browser.Anchor = global::System.Windows.Forms.AnchorStyles.Top | global::System.Windows.Forms.AnchorStyles.Bottom | global::System.Windows.Forms.AnchorStyles.Left | global::System.Windows.Forms.AnchorStyles.Right;
			this.browser.Location = new global::System.Drawing.Point(12, 136);
			this.browser.MinimumSize = new global::System.Drawing.Size(20, 20);
			this.browser.Name = global::StringTable.LocalizedStrings.GetString(16454);
			this.browser.Size = new global::System.Drawing.Size(689, 623);
			this.browser.TabIndex = 9;
			this.browser.WebBrowserShortcutsEnabled = false;

			this.downloadLink.AutoSize = true;
			this.downloadLink.Location = new global::System.Drawing.Point(216, 113);
			this.downloadLink.Name = global::StringTable.LocalizedStrings.GetString(16486);
			this.downloadLink.Size = new global::System.Drawing.Size(73, 13);
			this.downloadLink.TabIndex = 10;
			this.downloadLink.TabStop = true;
			this.downloadLink.Text = global::StringTable.LocalizedStrings.GetString(15518);
			this.downloadLink.LinkClicked += new global::System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ToggleLinkClicked);

			this.saveButton.Location = new global::System.Drawing.Point(12, 80);
			this.saveButton.Name = global::StringTable.LocalizedStrings.GetString(16516);
			this.saveButton.Size = new global::System.Drawing.Size(65, 23);
			this.saveButton.TabIndex = 11;
			this.saveButton.Text = global::StringTable.LocalizedStrings.GetString(16550);
			this.saveButton.UseVisualStyleBackColor = true;
			this.saveButton.Click += new global::System.EventHandler(this.ReadEcuData);

			this.saveFileDialog.DefaultExt = global::StringTable.LocalizedStrings.GetString(15942);

			this.statusLabel.AutoSize = true;
			this.statusLabel.Location = new global::System.Drawing.Point(234, 85);
			this.statusLabel.Name = global::StringTable.LocalizedStrings.GetString(16660);
			this.statusLabel.Size = new global::System.Drawing.Size(0, 13);
			this.statusLabel.TabIndex = 12;

			this.pollTimer.Interval = 10;
			this.pollTimer.Tick += new global::System.EventHandler(this.UpdateUptimeLabel);

			this.cancelButton.Location = new global::System.Drawing.Point(154, 80);
			this.cancelButton.Name = global::StringTable.LocalizedStrings.GetString(16692);
			this.cancelButton.Size = new global::System.Drawing.Size(65, 23);
			this.cancelButton.TabIndex = 13;
			this.cancelButton.Text = global::StringTable.LocalizedStrings.GetString(16726);
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new global::System.EventHandler(this.RunUtilities);

			this.AutoScaleDimensions = new global::System.Drawing.SizeF(6f, 13f);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new global::System.Drawing.Size(713, 771);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.downloadLink);
			this.Controls.Add(this.browser);
			this.Controls.Add(this.helpLink);
			this.Controls.Add(this.optionCheckBox);
			this.Controls.Add(this.detailLabel);
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.ecuComboBox);
			this.Controls.Add(this.flashButton);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.statusLabel2);
			this.Controls.Add(this.B_SaveFile);
			this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = global::StringTable.LocalizedStrings.GetString(16744);
			this.Text = global::StringTable.LocalizedStrings.GetString(16744);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
