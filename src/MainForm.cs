using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PCFirmwareLoader
{
    public class MainForm : Form
    {
        BootLoaderInterface loader;
        internal AdvancedSettings advanced;
        FirmwareData firmware;

        private IContainer components;
        private Label label1;
        private Label label2;
        private TextBox txtIp;
        private TextBox txtSubnet;
        private Button btnConnect;
        private Button btnAdvanced;
        private Label lblFirmware;
        private Button btnOpen;
        private Button btnProgram;
        private Button btnReset;
        private TextBox txtLog;

        public MainForm()
        {
            InitializeComponent();
            loader = new BootLoaderInterface();
            advanced = new AdvancedSettings();
            txtIp.Text = BootLoaderInterface.IP;
            SetFirmware(FirmwareData.FromAssembly(), "built-in");
        }

        void Log(string text)
        {
            txtLog.AppendText(text + Environment.NewLine);
        }

        void SetFirmware(FirmwareData data, string name)
        {
            firmware = data;
            lblFirmware.Text = String.Format("Firmware: {0}, id {1}, version {2}.{3}, {4} hex records, {5} page records",
                name, data.header.firmwareId, data.header.vmajor, data.header.vminor, data.hexRecords.Count, data.pageRecords.Count);
        }

        /// <summary>
        /// Dotted address text as a UInt32, high byte first: 10.7.7.7 is 0x0A070707.
        /// </summary>
        static UInt32 AddressToUInt32(string text)
        {
            Byte[] b = IPAddress.Parse(text).GetAddressBytes();

            return (UInt32)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
        }

        internal async Task ConnectBoard()
        {
            try
            {
                BootInfo info = await loader.Connect(txtIp.Text);
                Log(String.Format("Connected to {0}: loader {1}.{2}, program id {3}, hardware id {4}, board {5}.{6}, firmware id {7}",
                    txtIp.Text, info.LoaderVersionMajor, info.LoaderVersionMinor, info.BoardProgId, info.BoardHardId,
                    info.BoardVersionMajor, info.BoardVersionMinor, info.BoardFirmId));
                btnProgram.Enabled = true;
                btnReset.Enabled = true;
            }
            catch (Exception ex)
            {
                Log("Connect failed: " + ex.Message);
            }
        }

        internal void OpenFirmware(string fname)
        {
            try
            {
                SetFirmware(FirmwareData.FromFile(fname), Path.GetFileName(fname));
            }
            catch (Exception ex)
            {
                Log("Could not open " + fname + ": " + ex.Message);
            }
        }

        internal async Task ProgramBoard()
        {
            FirmwareDataFileHeader h = firmware.header;

            try
            {
                Log("Erasing flash.");
                await loader.EraseFlash();

                Log(String.Format("Writing {0} hex records and {1} page records.", firmware.hexRecords.Count, firmware.pageRecords.Count));
                foreach (MicrochipHexRecord hex in firmware.hexRecords)
                    await loader.ProgramFlash(hex);
                foreach (FlashPageRecord page in firmware.pageRecords)
                    await loader.WriteFlashPage(page);

                Log("Checking CRC.");
                if (!await loader.ReadCRC(h.programCRC, h.programStartAddress, h.programLength))
                {
                    Log("CRC error: the board's flash does not match the firmware.");
                    return;
                }

                if (advanced.ApplyAdvancedSettings)
                {
                    Log(String.Format("Writing full flash settings: hardware id {0}, serial number {1}.", advanced.HardwareId, advanced.SerialNumber));
                    await loader.WriteFullFlashSettings(h.progId, h.numFullPages, h.bytesRemaining, h.firmwareId, h.vmajor, h.vminor,
                        advanced.HardwareId, advanced.SerialNumber, AddressToUInt32(txtIp.Text), AddressToUInt32(txtSubnet.Text),
                        BootLoaderInterface.PORT);

                    if (advanced.AutoResetAndIncrementSerialNumber)
                    {
                        Log("Resetting the board.");
                        await loader.SoftReset();
                        advanced.SerialNumber++;
                    }
                }
                else
                {
                    Log("Writing flash settings.");
                    await loader.WriteFlashSettings(h.progId, h.numFullPages, h.bytesRemaining, h.firmwareId, h.vmajor, h.vminor);
                }

                Log("Programming done.");
            }
            catch (Exception ex)
            {
                Log("Programming failed: " + ex.Message);
            }
        }

        internal async Task ResetBoard()
        {
            try
            {
                await loader.SoftReset();
                Log("Reset sent.");
            }
            catch (Exception ex)
            {
                Log("Reset failed: " + ex.Message);
            }
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            await ConnectBoard();
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Firmware files (*.eff)|*.eff";

                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenFirmware(dialog.FileName);
            }
        }

        private async void btnProgram_Click(object sender, EventArgs e)
        {
            await ProgramBoard();
        }

        private async void btnReset_Click(object sender, EventArgs e)
        {
            await ResetBoard();
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            new AdvancedSettingsForm(advanced).Show();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtIp = new TextBox();
            this.txtSubnet = new TextBox();
            this.btnConnect = new Button();
            this.btnAdvanced = new Button();
            this.lblFirmware = new Label();
            this.btnOpen = new Button();
            this.btnProgram = new Button();
            this.btnReset = new Button();
            this.txtLog = new TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(61, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "IP address:";
            // 
            // txtIp
            // 
            this.txtIp.Location = new Point(91, 12);
            this.txtIp.Name = "txtIp";
            this.txtIp.Size = new Size(120, 20);
            this.txtIp.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new Size(73, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Subnet mask:";
            // 
            // txtSubnet
            // 
            this.txtSubnet.Location = new Point(91, 38);
            this.txtSubnet.Name = "txtSubnet";
            this.txtSubnet.Size = new Size(120, 20);
            this.txtSubnet.TabIndex = 3;
            this.txtSubnet.Text = "255.255.255.0";
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new Point(226, 10);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(75, 23);
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // btnAdvanced
            // 
            this.btnAdvanced.Location = new Point(307, 10);
            this.btnAdvanced.Name = "btnAdvanced";
            this.btnAdvanced.Size = new Size(90, 23);
            this.btnAdvanced.TabIndex = 5;
            this.btnAdvanced.Text = "Advanced...";
            this.btnAdvanced.UseVisualStyleBackColor = true;
            this.btnAdvanced.Click += new EventHandler(this.btnAdvanced_Click);
            // 
            // lblFirmware
            // 
            this.lblFirmware.AutoSize = true;
            this.lblFirmware.Location = new Point(12, 70);
            this.lblFirmware.Name = "lblFirmware";
            this.lblFirmware.Size = new Size(52, 13);
            this.lblFirmware.TabIndex = 6;
            this.lblFirmware.Text = "Firmware:";
            // 
            // btnOpen
            // 
            this.btnOpen.Location = new Point(12, 92);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new Size(75, 23);
            this.btnOpen.TabIndex = 7;
            this.btnOpen.Text = "Open...";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);
            // 
            // btnProgram
            // 
            this.btnProgram.Enabled = false;
            this.btnProgram.Location = new Point(93, 92);
            this.btnProgram.Name = "btnProgram";
            this.btnProgram.Size = new Size(75, 23);
            this.btnProgram.TabIndex = 8;
            this.btnProgram.Text = "Program";
            this.btnProgram.UseVisualStyleBackColor = true;
            this.btnProgram.Click += new EventHandler(this.btnProgram_Click);
            // 
            // btnReset
            // 
            this.btnReset.Enabled = false;
            this.btnReset.Location = new Point(174, 92);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new Size(75, 23);
            this.btnReset.TabIndex = 9;
            this.btnReset.Text = "Reset";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new EventHandler(this.btnReset_Click);
            // 
            // txtLog
            // 
            this.txtLog.Location = new Point(12, 124);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Size = new Size(480, 230);
            this.txtLog.TabIndex = 10;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(504, 366);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.btnProgram);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.lblFirmware);
            this.Controls.Add(this.btnAdvanced);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.txtSubnet);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtIp);
            this.Controls.Add(this.label1);
            this.Name = "MainForm";
            this.Text = "PC Firmware Loader";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
