/*
 * Edits an AdvancedSettings object through a small form. The constructor copies the current values
 * into the controls and subscribes to PropertyChanged, so changes made elsewhere show up here.
 * Each control's change handler writes its value back. Load turns ApplyAdvancedSettings on and
 * FormClosed turns it off, so the settings apply only while the form stays open. Dispose removes
 * the subscription.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PCFirmwareLoader
{
    public class AdvancedSettingsForm : Form
    {
        AdvancedSettings advanced;

        private IContainer components;
        private CheckBox chkAuto;
        private NumericUpDown nudSerial;
        private NumericUpDown nudHardId;
        private Label label1;
        private Label label2;
        private Label label3;
        private Button button1;

        /// <summary>
        /// InitializeComponent must run first so the controls exist. Setting their values
        /// afterwards can raise the ValueChanged handlers, which write the same values back.
        /// </summary>
        public AdvancedSettingsForm(AdvancedSettings adv)
        {
            this.advanced = adv;
            InitializeComponent();
            nudHardId.Value = advanced.HardwareId;
            nudSerial.Value = advanced.SerialNumber;
            chkAuto.Checked = advanced.AutoResetAndIncrementSerialNumber;
            adv.PropertyChanged += adv_PropertyChanged;
        }

        /// <summary>
        /// Keeps the two numeric boxes in step when SerialNumber or HardwareId changes outside this
        /// form; any other property name is ignored.
        /// </summary>
        void adv_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SerialNumber")
                nudSerial.Value = advanced.SerialNumber;
            else if (e.PropertyName == "HardwareId")
                nudHardId.Value = advanced.HardwareId;
        }

        private void AdvancedSettings_Load(object sender, System.EventArgs e)
        {
            advanced.ApplyAdvancedSettings = true;
        }

        private void AdvancedSettingsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            advanced.ApplyAdvancedSettings = false;
        }

        private void button1_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void chkAuto_CheckedChanged(object sender, EventArgs e)
        {
            advanced.AutoResetAndIncrementSerialNumber = chkAuto.Checked;
        }

        private void nudSerial_ValueChanged(object sender, EventArgs e)
        {
            advanced.SerialNumber = (uint)nudSerial.Value;
        }

        private void nudHardId_ValueChanged(object sender, EventArgs e)
        {
            advanced.hardwareId = (uint)nudHardId.Value;
        }

        /// <summary>
        /// Unsubscribing here means the settings object no longer holds this form through its event
        /// and never updates disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                advanced.PropertyChanged -= adv_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both NumericUpDown maximums come from the decimal bit constructor with the low word all
        /// ones, which equals UInt32.MaxValue, and the minimum stays at zero. The uint casts in the
        /// change handlers therefore always fit.
        /// </summary>
        private void InitializeComponent()
        {
            this.chkAuto = new CheckBox();
            this.nudSerial = new NumericUpDown();
            this.nudHardId = new NumericUpDown();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.button1 = new Button();
            ((ISupportInitialize)(this.nudSerial)).BeginInit();
            ((ISupportInitialize)(this.nudHardId)).BeginInit();
            this.SuspendLayout();
            // 
            // chkAuto
            // 
            this.chkAuto.AutoSize = true;
            this.chkAuto.Location = new Point(12, 12);
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Size = new Size(339, 17);
            this.chkAuto.TabIndex = 0;
            this.chkAuto.Text = "Automatically reset and increment serial number after programming.";
            this.chkAuto.UseVisualStyleBackColor = true;
            this.chkAuto.CheckedChanged += new EventHandler(this.chkAuto_CheckedChanged);
            // 
            // nudSerial
            // 
            this.nudSerial.Location = new Point(91, 35);
            this.nudSerial.Maximum = new decimal(new int[] { -1, 0, 0, 0 });
            this.nudSerial.Name = "nudSerial";
            this.nudSerial.Size = new Size(120, 20);
            this.nudSerial.TabIndex = 1;
            this.nudSerial.ValueChanged += new EventHandler(this.nudSerial_ValueChanged);
            // 
            // nudHardId
            // 
            this.nudHardId.Location = new Point(91, 61);
            this.nudHardId.Maximum = new decimal(new int[] { -1, 0, 0, 0 });
            this.nudHardId.Name = "nudHardId";
            this.nudHardId.Size = new Size(120, 20);
            this.nudHardId.TabIndex = 1;
            this.nudHardId.ValueChanged += new EventHandler(this.nudHardId_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 37);
            this.label1.Name = "label1";
            this.label1.Size = new Size(73, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "SerialNumber:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 63);
            this.label2.Name = "label2";
            this.label2.Size = new Size(65, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "HardwareId:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(15, 91);
            this.label3.Name = "label3";
            this.label3.Size = new Size(276, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Leave this box open to keep advanced settings enabled.";
            // 
            // button1
            // 
            this.button1.Location = new Point(259, 49);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "Done.";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // AdvancedSettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(372, 116);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.nudHardId);
            this.Controls.Add(this.nudSerial);
            this.Controls.Add(this.chkAuto);
            this.Name = "AdvancedSettingsForm";
            this.Text = "AdvancedSettings";
            this.FormClosed += new FormClosedEventHandler(this.AdvancedSettingsForm_FormClosed);
            this.Load += new EventHandler(this.AdvancedSettings_Load);
            ((ISupportInitialize)(this.nudSerial)).EndInit();
            ((ISupportInitialize)(this.nudHardId)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
