/*
 * A Windows Forms tool that configures a display over a serial port and upgrades its firmware
 * either over that port or over USB in DFU mode. Each button handler disables the form, opens the
 * shared port through MyOpen (which can probe the device first), writes command bytes and data,
 * and closes the port in a finally block. ParseMessage turns text-box contents into lists of text
 * and hex-byte entries, padded to a fixed width, which Send and Save replay onto the port. The USB
 * path uses devicemanager, enterdfu_mode and downloadtask in that order, sharing programstate,
 * mode, DevicePathName, BLOCK_SIZE and blocknum. WndProc passes device-change messages into a
 * hidden status label, whose TextChanged handler closes the USB device when it is removed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Collections;
using System.Text;

namespace VFD
{
	/// <summary>
	/// Summary description for VFD.
	/// </summary>
	public class VFD : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cboDevice;
		private System.Windows.Forms.ComboBox cboBaudRate;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnUpgradeByCOMPort;
		private System.Windows.Forms.Button btnResetDefault;
		private System.Windows.Forms.Button btnReadFromVFD;
		private System.Windows.Forms.Button btnSaveToVFD;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox txtWelcomeMsg1;
		private System.Windows.Forms.TextBox txtWelcomeMsg2;
		private System.Windows.Forms.TextBox txtSendToVFD;
		private System.Windows.Forms.Button btnSend;
		private System.Windows.Forms.Button btnClear;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.ComboBox cboCommandMode;
		private System.Windows.Forms.ComboBox cboFont;
		private System.Windows.Forms.Button btnUpgradeByUSB;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		/// <summary>
		/// The one port used by every serial operation. Each handler opens it through MyOpen and
		/// closes it in its finally block, and the form stays disabled in between, so only one
		/// operation uses it at a time.
		/// </summary>
		private System.IO.Ports.SerialPort serial = new SerialPort();
		private string[] ports;
		private string device;
		private int baudRate;
		/// <summary>
		/// Set to true only by SetCboBox, when at least one port is listed. MyOpen refuses to open
		/// anything while it is false.
		/// </summary>
		private bool deviceFound = false;
		/// <summary>
		/// These three lists hold object[] pairs, either {"txt", text} or {"int", two hex digits},
		/// in output order. ParseMessage replaces them and the Save and Send handlers replay them.
		/// </summary>
		private System.Collections.ArrayList arrWelcomeMsg1 = new System.Collections.ArrayList();
		private System.Collections.ArrayList arrWelcomeMsg2 = new System.Collections.ArrayList();
		private System.Collections.ArrayList arrSendToVFD = new System.Collections.ArrayList();
        /// <summary>
        /// Code page identifiers passed to Encoding.GetEncoding, indexed by the font byte. There
        /// are 18 entries, matching the 18 cboFont items, so index i decodes text for font i.
        /// </summary>
        private int[] CodePage = new int[] {437,858,858,858,858,858,858,858,932,863,858,866,852,857,860,852,737,28597};

        private Label tsDevicestatus;
        private ProgressBar progressBar1;
        private Label label9;
		private Label label10;
        private ComboBox cboBaudRate2;

		/// <summary>
		/// ScanDevice looks for the runtime GUID first and the DFU GUID second. The one that
		/// matches sets mode to MODE_APP or MODE_DFU.
		/// </summary>
		const string DEVICE_GUID_STRING_RUNTIME = "{50043E30-6061-4125-8BDD-89D86241DAF0}";
		const string DEVICE_GUID_STRING_DFU = "{850F69DF-CA91-42ef-9C8A-275569B5DA89}";

		const int MODE_NONE = 0;
		const int MODE_APP = 1;
		const int MODE_DFU = 2;
        /// <summary>
        /// These states are ordered, and closeDevice depends on that order. It releases the device
        /// for any state from ST_DEVICE_OPENED upward, so ST_FILE_OPENED and ST_DOWNLOADING count
        /// as open.
        /// </summary>
        const int ST_IDLE = 0;
        const int ST_DEVICE_FOUND = 1;
        const int ST_DEVICE_OPENED = 2;
        const int ST_FILE_OPENED = 3;
        const int ST_DOWNLOADING = 4;
		const int BWPOLLTIMEOUT = 1;

        /// <summary>
        /// These are USB DFU state codes. They are compared with byte 0 of Getstate and byte 4 of
        /// Getstatus in Download_firmware.
        /// </summary>
        const byte DFU_IDLE = 2;
        const byte DFU_DNLOAD_IDLE = 5;
        const byte DFU_ERROR = 10;

        /// <summary>
        /// The Windows device-change message and the wParam event codes that DeviceChanging tells
        /// apart.
        /// </summary>
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVNODES_CHANGED = 0x0007;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        WinUsbDevice DFU_Device = new WinUsbDevice();
		DeviceManagement DFU_DeviceManagement = new DeviceManagement();
		Guid DeviceGuid;
        string DevicePathName="";
        int programstate = ST_IDLE;
        int mode = MODE_NONE;

        IntPtr DeviceNotificationHandle;
        string filedownloadpath = "";
        /// <summary>
        /// Set by devicemanager from one descriptor byte, so it ranges from 0 to 255. It is the DFU
        /// block length used by Download_firmware and PrepareData.
        /// </summary>
        ushort BLOCK_SIZE;
        /// <summary>
        /// The current DFU block number. The USB upgrade handler resets it to 0 before each
        /// download, and it goes up by one for each block sent.
        /// </summary>
        ushort blocknum;
        /// <summary>
        /// The firmware file length in bytes, filled by ReadFile. Download_firmware uses it as both
        /// the loop bound and the progress bar maximum.
        /// </summary>
        uint sizeofdata;
        /// <summary>
        /// A running count of firmware bytes sent over USB. It drives the progress bar value.
        /// </summary>
        int bytesTransmitted = 0;
        byte[] firmware_down;
        /// <summary>
        /// Set to true by tsDeviceStatus_TextChanged when the device is removed while programstate
        /// is ST_DOWNLOADING.
        /// </summary>
        bool downloadinterrupted = false;

		public VFD()
		{
			// A failure while building the controls is shown in a message box, and the exception
			// is not passed on, so the form still gets constructed.
			try
			{
				InitializeComponent();
				this.StartPosition = FormStartPosition.CenterScreen;
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region "Component Designer generated code"
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(VFD));
			label1 = new System.Windows.Forms.Label();
			label2 = new System.Windows.Forms.Label();
			cboDevice = new System.Windows.Forms.ComboBox();
			cboBaudRate = new System.Windows.Forms.ComboBox();
			label3 = new System.Windows.Forms.Label();
			btnUpgradeByCOMPort = new System.Windows.Forms.Button();
			btnResetDefault = new System.Windows.Forms.Button();
			btnReadFromVFD = new System.Windows.Forms.Button();
			btnSaveToVFD = new System.Windows.Forms.Button();
			panel1 = new System.Windows.Forms.Panel();
			label4 = new System.Windows.Forms.Label();
			label5 = new System.Windows.Forms.Label();
			label6 = new System.Windows.Forms.Label();
			label7 = new System.Windows.Forms.Label();
			label8 = new System.Windows.Forms.Label();
			txtWelcomeMsg1 = new System.Windows.Forms.TextBox();
			txtWelcomeMsg2 = new System.Windows.Forms.TextBox();
			txtSendToVFD = new System.Windows.Forms.TextBox();
			btnSend = new System.Windows.Forms.Button();
			btnClear = new System.Windows.Forms.Button();
			btnExit = new System.Windows.Forms.Button();
			cboCommandMode = new System.Windows.Forms.ComboBox();
			cboFont = new System.Windows.Forms.ComboBox();
			btnUpgradeByUSB = new System.Windows.Forms.Button();
			openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            tsDevicestatus = new System.Windows.Forms.Label();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            label9 = new System.Windows.Forms.Label();
			label10 = new System.Windows.Forms.Label();
            cboBaudRate2 = new System.Windows.Forms.ComboBox();
			SuspendLayout();
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label1.Location = new System.Drawing.Point(4, 109);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(52, 16);
			label1.TabIndex = 0;
			label1.Text = "Device";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label2.Location = new System.Drawing.Point(144, 109);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(73, 16);
			label2.TabIndex = 1;
			label2.Text = "Baud Rate";
			// 
			// cboDevice
			// 
			cboDevice.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			cboDevice.FormattingEnabled = true;
			cboDevice.Location = new System.Drawing.Point(4, 129);
			cboDevice.Name = "cboDevice";
			cboDevice.Size = new System.Drawing.Size(134, 24);
			cboDevice.TabIndex = 2;
			cboDevice.DropDown += new System.EventHandler(this.cboDevice_DropDown);
			// 
			// cboBaudRate
			// 
			cboBaudRate.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			cboBaudRate.FormattingEnabled = true;
			cboBaudRate.Items.AddRange(new object[] {
            "9600,n,8,1(Default)",
            "19200,n,8,1"});
			cboBaudRate.Location = new System.Drawing.Point(144, 129);
			cboBaudRate.Name = "cboBaudRate";
			cboBaudRate.Size = new System.Drawing.Size(150, 24);
			cboBaudRate.TabIndex = 3;
			cboBaudRate.SelectedIndexChanged += new System.EventHandler(this.cboBaudRate_SelectedIndexChanged);
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label3.Location = new System.Drawing.Point(4, 274);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(125, 16);
			label3.TabIndex = 4;
			label3.Text = "Firmware Upgrade";
			// 
			// btnUpgradeByCOMPort
			// 
			btnUpgradeByCOMPort.BackgroundImage = ((System.Drawing.Image)(componentResourceManager.GetObject("btnUpgradeByCOMPort.BackgroundImage")));
			btnUpgradeByCOMPort.Location = new System.Drawing.Point(150, 294);
			btnUpgradeByCOMPort.Name = "btnUpgradeByCOMPort";
			btnUpgradeByCOMPort.Size = new System.Drawing.Size(150, 130);
			btnUpgradeByCOMPort.TabIndex = 5;
			btnUpgradeByCOMPort.UseVisualStyleBackColor = true;
			btnUpgradeByCOMPort.Click += new System.EventHandler(this.btnUpgradeByCOMPort_Click);
			// 
			// btnResetDefault
			// 
			btnResetDefault.BackgroundImage = global::VFD.Properties.Resources.Bt_RD_a;
			btnResetDefault.Location = new System.Drawing.Point(0, 497);
			btnResetDefault.Name = "btnResetDefault";
			btnResetDefault.Size = new System.Drawing.Size(100, 100);
			btnResetDefault.TabIndex = 6;
			btnResetDefault.UseVisualStyleBackColor = true;
			btnResetDefault.Click += new System.EventHandler(this.btnResetDefault_Click);
			// 
			// btnReadFromVFD
			// 
			btnReadFromVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_RFV_a;
			btnReadFromVFD.Location = new System.Drawing.Point(100, 497);
			btnReadFromVFD.Name = "btnReadFromVFD";
			btnReadFromVFD.Size = new System.Drawing.Size(100, 100);
			btnReadFromVFD.TabIndex = 7;
			btnReadFromVFD.UseVisualStyleBackColor = true;
			btnReadFromVFD.Click += new System.EventHandler(this.btnReadFromVFD_Click);
			// 
			// btnSaveToVFD
			// 
			btnSaveToVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_STV_a;
			btnSaveToVFD.Location = new System.Drawing.Point(200, 497);
			btnSaveToVFD.Name = "btnSaveToVFD";
			btnSaveToVFD.Size = new System.Drawing.Size(100, 100);
			btnSaveToVFD.TabIndex = 8;
			btnSaveToVFD.UseVisualStyleBackColor = true;
			btnSaveToVFD.Click += new System.EventHandler(this.btnSaveToVFD_Click);
			// 
			// panel1
			// 
			panel1.BackgroundImage = global::VFD.Properties.Resources.headline;
			panel1.Location = new System.Drawing.Point(0, 0);
			panel1.Name = "panel1";
			panel1.Size = new System.Drawing.Size(800, 80);
			panel1.TabIndex = 9;
			// 
			// label4
			// 
			label4.AutoSize = true;
			label4.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label4.Location = new System.Drawing.Point(325, 111);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(113, 16);
			label4.TabIndex = 10;
			label4.Text = "Command Mode";
			// 
			// label5
			// 
			label5.AutoSize = true;
			label5.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label5.Location = new System.Drawing.Point(402, 157);
			label5.Name = "label5";
			label5.Size = new System.Drawing.Size(36, 16);
			label5.TabIndex = 11;
			label5.Text = "Font";
			// 
			// label6
			// 
			label6.AutoSize = true;
			label6.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label6.Location = new System.Drawing.Point(325, 257);
			label6.Name = "label6";
			label6.Size = new System.Drawing.Size(269, 16);
			label6.TabIndex = 12;
			label6.Text = "Welcome Message 1 (Max 20 Characters)";
			// 
			// label7
			// 
			label7.AutoSize = true;
			label7.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label7.Location = new System.Drawing.Point(325, 343);
			label7.Name = "label7";
			label7.Size = new System.Drawing.Size(269, 16);
			label7.TabIndex = 13;
			label7.Text = "Welcome Message 2 (Max 40 Characters)";
			// 
			// label8
			// 
			label8.AutoSize = true;
			label8.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label8.Location = new System.Drawing.Point(325, 429);
			label8.Name = "label8";
			label8.Size = new System.Drawing.Size(135, 16);
			label8.TabIndex = 14;
			label8.Text = "Text - Send To VFD";
			// 
			// txtWelcomeMsg1
			// 
			txtWelcomeMsg1.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			txtWelcomeMsg1.Location = new System.Drawing.Point(325, 277);
			txtWelcomeMsg1.Name = "txtWelcomeMsg1";
			txtWelcomeMsg1.Size = new System.Drawing.Size(451, 27);
			txtWelcomeMsg1.TabIndex = 15;
			// 
			// txtWelcomeMsg2
			// 
			txtWelcomeMsg2.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			txtWelcomeMsg2.Location = new System.Drawing.Point(325, 363);
			txtWelcomeMsg2.Name = "txtWelcomeMsg2";
			txtWelcomeMsg2.Size = new System.Drawing.Size(451, 27);
			txtWelcomeMsg2.TabIndex = 16;
			// 
			// txtSendToVFD
			// 
			txtSendToVFD.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			txtSendToVFD.Location = new System.Drawing.Point(325, 449);
			txtSendToVFD.Name = "txtSendToVFD";
			txtSendToVFD.Size = new System.Drawing.Size(451, 27);
			txtSendToVFD.TabIndex = 17;
			// 
			// btnSend
			// 
			btnSend.BackgroundImage = global::VFD.Properties.Resources.Bt_Send_a;
			btnSend.Location = new System.Drawing.Point(477, 518);
			btnSend.Name = "btnSend";
			btnSend.Size = new System.Drawing.Size(150, 70);
			btnSend.TabIndex = 18;
			btnSend.UseVisualStyleBackColor = true;
			btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// btnClear
			// 
			btnClear.BackgroundImage = global::VFD.Properties.Resources.Bt_Clear_a;
			btnClear.Location = new System.Drawing.Point(316, 518);
			btnClear.Name = "btnClear";
			btnClear.Size = new System.Drawing.Size(150, 70);
			btnClear.TabIndex = 19;
			btnClear.UseVisualStyleBackColor = true;
			btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// btnExit
			// 
			btnExit.BackgroundImage = global::VFD.Properties.Resources.Bt_Exit_a;
			btnExit.Location = new System.Drawing.Point(638, 518);
			btnExit.Name = "btnExit";
			btnExit.Size = new System.Drawing.Size(150, 70);
			btnExit.TabIndex = 20;
			btnExit.UseVisualStyleBackColor = true;
			btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// cboCommandMode
			// 
			cboCommandMode.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			cboCommandMode.FormattingEnabled = true;
			cboCommandMode.Items.AddRange(new object[] {
            "PL-200",
            "EPSON(Default)",
            "UTC_STA",
            "UTC_ENH",
            "AEDEX",
            "ADM788",
            "DSP800",
            "CD5220",
            "EMAX",
            "LOGIC"});
			cboCommandMode.Location = new System.Drawing.Point(456, 106);
			cboCommandMode.Name = "cboCommandMode";
			cboCommandMode.Size = new System.Drawing.Size(320, 24);
			cboCommandMode.TabIndex = 21;
			// 
			// cboFont
			// 
			cboFont.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			cboFont.FormattingEnabled = true;
			cboFont.Items.AddRange(new object[] {
            "U.S.A/EUROPE(Default)",
            "FRANCE",
            "GERMANY",
            "UK",
            "DENMARK_I",
            "SWEDEN",
            "ITALY",
            "SPAIN CP858",
            "JAPAN",
            "NORWAY",
            "DENMARK_II",
            "RUSSIA",
            "SLAVONIC",
            "TURKEY",
            "PORTUGAL",
            "SPAIN CP852",
            "GREEK CP737",
            "GREEK CP8859-7"});
			cboFont.Location = new System.Drawing.Point(456, 154);
			cboFont.Name = "cboFont";
			cboFont.Size = new System.Drawing.Size(320, 24);
			cboFont.TabIndex = 22;
			// 
			// btnUpgradeByUSB
			// 
			btnUpgradeByUSB.BackgroundImage = global::VFD.Properties.Resources.Bt_USB_a;
			btnUpgradeByUSB.Location = new System.Drawing.Point(0, 294);
			btnUpgradeByUSB.Name = "btnUpgradeByUSB";
			btnUpgradeByUSB.Size = new System.Drawing.Size(150, 130);
			btnUpgradeByUSB.TabIndex = 23;
			btnUpgradeByUSB.UseVisualStyleBackColor = true;
			btnUpgradeByUSB.Click += new System.EventHandler(this.btnUpgradeByUSB_Click);
			// 
			// openFileDialog1
			// 
			openFileDialog1.Filter = "Upgrade File|*.hex";
			// 
            // tsDevicestatus
            // 
            tsDevicestatus.AutoSize = true;
            tsDevicestatus.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            tsDevicestatus.Location = new System.Drawing.Point(325, 492);
            tsDevicestatus.Name = "tsDevicestatus";
            tsDevicestatus.Size = new System.Drawing.Size(0, 16);
            tsDevicestatus.TabIndex = 24;
            tsDevicestatus.Visible = false;
            tsDevicestatus.TextChanged += new System.EventHandler(this.tsDeviceStatus_TextChanged);
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(0, 461);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(300, 23);
            progressBar1.TabIndex = 25;
            progressBar1.Visible = false;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            label9.Location = new System.Drawing.Point(4, 438);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(91, 16);
            label9.TabIndex = 26;
            label9.Text = "Processing ...";
            label9.Visible = false;
            // 
			// label10
			// 
			label10.AutoSize = true;
			label10.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
			label10.Location = new System.Drawing.Point(365, 203);
			label10.Name = "label10";
			label10.Size = new System.Drawing.Size(73, 16);
			label10.TabIndex = 27;
			label10.Text = "Baud Rate";
            // 
			// cboBaudRate2
			// 
			cboBaudRate2.Font = new System.Drawing.Font("PMingLiU", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            cboBaudRate2.FormattingEnabled = true;
            cboBaudRate2.Items.AddRange(new object[] {
            "9600,n,8,1(Default)",
            "19200,n,8,1"});
            cboBaudRate2.Location = new System.Drawing.Point(456, 200);
            cboBaudRate2.Name = "cboBaudRate2";
            cboBaudRate2.Size = new System.Drawing.Size(320, 24);
            cboBaudRate2.TabIndex = 28;
			// 
			// VFD
			// 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			BackgroundImage = global::VFD.Properties.Resources.Background_01;
			ClientSize = new System.Drawing.Size(801, 600);
			Controls.Add(cboBaudRate2);
			Controls.Add(label10);
			Controls.Add(label9);
            Controls.Add(progressBar1);
            Controls.Add(tsDevicestatus);
			Controls.Add(btnUpgradeByUSB);
			Controls.Add(cboFont);
			Controls.Add(cboCommandMode);
			Controls.Add(btnExit);
			Controls.Add(btnClear);
			Controls.Add(btnSend);
			Controls.Add(txtSendToVFD);
			Controls.Add(txtWelcomeMsg2);
			Controls.Add(txtWelcomeMsg1);
			Controls.Add(label8);
			Controls.Add(label7);
			Controls.Add(label6);
			Controls.Add(label5);
			Controls.Add(label4);
			Controls.Add(panel1);
			Controls.Add(btnSaveToVFD);
			Controls.Add(btnReadFromVFD);
			Controls.Add(btnResetDefault);
			Controls.Add(btnUpgradeByCOMPort);
			Controls.Add(label3);
			Controls.Add(cboBaudRate);
			Controls.Add(cboDevice);
			Controls.Add(label2);
			Controls.Add(label1);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "VFD";
			Text = "VFD";
			Load += new System.EventHandler(this.VFD_Load);
			ResumeLayout(false);
			PerformLayout();

		}
		#endregion

		private void VFD_Load(object sender, System.EventArgs e)
		{
            try
            {
				// Hiding the control box removes the title-bar close button, so the Exit button is
				// the way out. The order of the calls below does not matter, because each one
				// touches different controls.
				this.Text = "VFD (Version 1.1)";
                this.ControlBox = false;

                SetLabelBackColorTransparent();
                SetButtonMouseEvent();
                SetCboBox();
            }
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

        #region "Set Controls Event"
		/// <summary>
		/// Makes the labels transparent so that the form's background image shows behind them.
		/// </summary>
		private void SetLabelBackColorTransparent()
		{
			try
			{
                label1.BackColor = System.Drawing.Color.Transparent;
                label2.BackColor = System.Drawing.Color.Transparent;
                label3.BackColor = System.Drawing.Color.Transparent;
                label4.BackColor = System.Drawing.Color.Transparent;
                label5.BackColor = System.Drawing.Color.Transparent;
                label6.BackColor = System.Drawing.Color.Transparent;
                label7.BackColor = System.Drawing.Color.Transparent;
                label8.BackColor = System.Drawing.Color.Transparent;
                label9.BackColor = System.Drawing.Color.Transparent;
				label10.BackColor = System.Drawing.Color.Transparent;
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

		/// <summary>
		/// Connects each image button to the shared hover handlers. Those handlers use the sender
		/// to pick which image to swap.
		/// </summary>
		private void SetButtonMouseEvent()
		{
			try
			{
                btnUpgradeByCOMPort.MouseEnter += new EventHandler( button_MouseEnter);
                btnUpgradeByCOMPort.MouseLeave += new EventHandler( button_MouseLeave);

				btnUpgradeByUSB.MouseEnter += new EventHandler( button_MouseEnter);
				btnUpgradeByUSB.MouseLeave += new EventHandler( button_MouseLeave);

				btnResetDefault.MouseEnter += new EventHandler( button_MouseEnter);
				btnResetDefault.MouseLeave += new EventHandler( button_MouseLeave);

				btnReadFromVFD.MouseEnter += new EventHandler( button_MouseEnter);
				btnReadFromVFD.MouseLeave += new EventHandler( button_MouseLeave);

				btnSaveToVFD.MouseEnter += new EventHandler( button_MouseEnter);
				btnSaveToVFD.MouseLeave += new EventHandler( button_MouseLeave);

				btnClear.MouseEnter += new EventHandler( button_MouseEnter);
				btnClear.MouseLeave += new EventHandler( button_MouseLeave);

				btnSend.MouseEnter += new EventHandler( button_MouseEnter);
				btnSend.MouseLeave += new EventHandler( button_MouseLeave);

				btnExit.MouseEnter += new EventHandler( button_MouseEnter);
				btnExit.MouseLeave += new EventHandler( button_MouseLeave);
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

		/// <summary>
		/// Puts back each button's "_a" image when the pointer leaves. A sender that matches none
		/// of the buttons changes nothing.
		/// </summary>
		private void button_MouseLeave(object sender, System.EventArgs e)
		{
			try
			{
				if( sender == btnUpgradeByCOMPort)
				{
					btnUpgradeByCOMPort.BackgroundImage = global::VFD.Properties.Resources.Bt_CON_a;
				}
				else if ( sender == btnUpgradeByUSB)
				{
					btnUpgradeByUSB.BackgroundImage = global::VFD.Properties.Resources.Bt_USB_a;
				}
				else if ( sender == btnResetDefault)
				{
					btnResetDefault.BackgroundImage = global::VFD.Properties.Resources.Bt_RD_a;
				}
				else if ( sender == btnReadFromVFD)
				{
					btnReadFromVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_RFV_a;
				}
				else if ( sender == btnSaveToVFD)
				{
					btnSaveToVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_STV_a;
				}
				else if ( sender == btnClear)
				{
					btnClear.BackgroundImage = global::VFD.Properties.Resources.Bt_Clear_a;
				}
				else if ( sender == btnSend)
				{
					btnSend.BackgroundImage = global::VFD.Properties.Resources.Bt_Send_a;
				}
				else if ( sender == btnExit)
				{
					btnExit.BackgroundImage = global::VFD.Properties.Resources.Bt_Exit_a;
				}
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

		/// <summary>
		/// Shows each button's "_b" image while the pointer is over it. It mirrors
		/// button_MouseLeave, branch for branch.
		/// </summary>
		private void button_MouseEnter(object sender, System.EventArgs e)
		{
			try
			{
				if( sender == btnUpgradeByCOMPort)
				{
					btnUpgradeByCOMPort.BackgroundImage = global::VFD.Properties.Resources.Bt_CON_b;
				}
				else if ( sender == btnUpgradeByUSB)
				{
					btnUpgradeByUSB.BackgroundImage = global::VFD.Properties.Resources.Bt_USB_b;
				}
				else if ( sender == btnResetDefault)
				{
					btnResetDefault.BackgroundImage = global::VFD.Properties.Resources.Bt_RD_b;
				}
				else if ( sender == btnReadFromVFD)
				{
					btnReadFromVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_RFV_b;
				}
				else if ( sender == btnSaveToVFD)
				{
					btnSaveToVFD.BackgroundImage = global::VFD.Properties.Resources.Bt_STV_b;
				}
				else if ( sender == btnClear)
				{
					btnClear.BackgroundImage = global::VFD.Properties.Resources.Bt_Clear_b;
				}
				else if ( sender == btnSend)
				{
					btnSend.BackgroundImage = global::VFD.Properties.Resources.Bt_Send_b;
				}
				else if ( sender == btnExit)
				{
					btnExit.BackgroundImage = global::VFD.Properties.Resources.Bt_Exit_b;
				}
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}

		/// <summary>
		/// Runs at load and again each time the port list drops down. If no ports are found, the
		/// list stays empty and deviceFound keeps its earlier value.
		/// </summary>
		private void SetCboBox()
		{
			try
			{
				cboDevice.Items.Clear();
				ports = SerialPort.GetPortNames();

				foreach(string port in ports) 
				{
					cboDevice.Items.Add( port);
				}

				if( cboDevice.Items.Count > 0) 
				{
					// The first listed port is selected on every refresh, so a port picked earlier
					// is replaced by the first one in the list.
					cboDevice.SelectedIndex = 0;
					deviceFound = true;
				}

				// The defaults are set only at start, so refreshing the port list keeps the settings
				// that the user chose.
				if( cboBaudRate.SelectedIndex < 0)
				{
					// Setting cboBaudRate fires cboBaudRate_SelectedIndexChanged, so cboBaudRate2
					// gets index 0 here as well. Command mode index 1 is the "EPSON(Default)"
					// entry.
					cboBaudRate.SelectedIndex = 0;
					cboCommandMode.SelectedIndex = 1;
					cboFont.SelectedIndex = 0;
				}
			}
			catch( Exception ee)
			{
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}
		}
		#endregion 

        #region FUNCTION FOR CONNECT VFD             
		/// <summary>
		/// The text goes out through the port's Encoding setting, which this code never changes.
		/// Any failure is rethrown as a new Exception whose message is the full text of the
		/// original, and the callers' message boxes show that text.
		/// </summary>
		private void WriteString( string msg)
		{
			try
			{
				serial.Write( msg);
			}
			catch( Exception ee)
			{
				throw new Exception(ee.ToString());
			}
		}
		
		private void WriteBytes( byte[] msg)
		{
			try
			{
				serial.Write(  msg,0,msg.Length);
			}
			catch( Exception ee)
			{
				throw new Exception(ee.ToString());
			}
		}

		/// <summary>
		/// Turns a hex string into bytes and writes them. For example, "1BEC" sends 0x1B then 0xEC.
		/// </summary>
		private void WriteHex( string msg)
		{
			try
			{
				byte[] buffer = HexToByte( msg);

				serial.Write(  buffer, 0, buffer.Length);
			}
			catch( Exception ee)
			{
				throw new Exception(ee.ToString());
			}
		}

		/// <summary>
		/// Spaces are removed first, so "1B EC" and "1BEC" give the same two bytes. With an odd
		/// digit count, the last Substring(i, 2) runs past the end and throws, and that exception
		/// is rethrown wrapped.
		/// </summary>
		private byte[] HexToByte( string msg)
		{
			try
			{
				msg = msg.Replace(" ", "");

				byte[] buffer = new byte[ msg.Length / 2];

				for( int i=0; i < msg.Length; i+=2)
				{
					buffer[i/2] = Convert.ToByte( msg.Substring( i, 2), 16);
				}

				return buffer;
			}
			catch( Exception ee)
			{
				throw new Exception(ee.ToString());
			}
		}

		/// <summary>
		/// Waits up to 3000 ms for one byte and returns it as 0–255, putting back the earlier read
		/// timeout afterwards. If nothing arrives, the read throws and the exception is rethrown
		/// wrapped.
		/// </summary>
		private int ReceiveACKFromMCU()
		{
			int iReturnValue;
			byte[] data = new byte[1];

			try
			{
				int oldReadTimeout = serial.ReadTimeout;
				serial.ReadTimeout = 3000;

				serial.Read(data, 0, data.Length);
				iReturnValue = data[0];

				serial.ReadTimeout = oldReadTimeout;
			}
			catch( Exception ee)
			{
				throw new Exception(ee.ToString());
			}
			
			return iReturnValue;
		}
		#endregion

        /// <summary>
        /// Opens the shared port and returns true only when it is left open. isUpgrade chooses
        /// 57600 baud instead of the selected rate. checkDevice sends "1BEC", waits 500 ms, and
        /// accepts the device only if the reply starts with "F". On a bad or empty reply the port
        /// is closed again, and every failure is reported in a message box, never thrown.
        /// </summary>
        private bool MyOpen( bool isUpgrade, bool checkDevice)
        {
            bool bReturnValue = false;

            try
            {
				if( deviceFound == true) 
				{
					string sBaudRate = cboBaudRate.SelectedItem.ToString();

					device = cboDevice.SelectedItem.ToString();
					// The rate is the text before the first comma. For example, "19200,n,8,1"
					// gives 19200. Parity, data bits and stop bits are fixed below and are not
					// read from this text.
					baudRate = int.Parse( sBaudRate.Substring( 0, sBaudRate.IndexOf(",")));

					//INSURE DEVICE IS AVAILABLE
					string[] ports = SerialPort.GetPortNames();
					// The list in cboDevice may be out of date, so the port is looked up again
					// among the names present now before it is opened.
					if( Array.IndexOf(ports, device) >= 0)
					{
						serial.PortName = device;

						if( isUpgrade == true)
						{
							serial.BaudRate = 57600; //NEW BOOTLOADER
						}
						else
						{
							serial.BaudRate = baudRate;
						}

						serial.Parity = Parity.None;
						serial.DataBits = 8;
						serial.StopBits = StopBits.One;
						serial.RtsEnable = true;
                        serial.Open();

						if( checkDevice == true)
						{
							this.WriteHex("1BEC");
							System.Threading.Thread.Sleep( 500);

							// ReadExisting returns whatever arrived during the 500 ms wait. An
							// empty string means the device did not answer in time.
							string readExisting = serial.ReadExisting();                                                     
							if( readExisting.Equals("") == false)
							{
								if( readExisting.Substring(0,1).Equals("F"))
								{
									bReturnValue = true;
								}
								else
								{
									serial.Close();
									MessageBox.Show("Device does not response or is not valmerex LineDisplay.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
								}
							}
							else
							{
								serial.Close();
								if( isUpgrade == true)
								{
									MessageBox.Show("Device Not Found, Please Repower On the VFD", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
								}
								else
								{
									MessageBox.Show("Device does not response or is not valmerex LineDisplay.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
								}
							}
						}
						else
						{
							bReturnValue = true;
						}
					}
					else
					{
						MessageBox.Show("Device Not Found, Please Repower On the VFD", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
					}
				}
				else
				{
					MessageBox.Show("Device Not Found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
				}
			}
			catch( Exception ee)
			{
                MessageBox.Show(ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);				
			}

			return bReturnValue;
		}

		private void btnExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Sends "1BEB" after a successful probe. The finally block closes the port and re-enables
		/// the form even when MyOpen failed.
		/// </summary>
		private void btnClear_Click(object sender, System.EventArgs e)
		{
			try
			{
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				if( MyOpen( false, true) == true)
				{
                    WriteHex("1BEB");
				}
			}
			catch(Exception ee)
			{
                MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

        private void btnSend_Click(object sender, System.EventArgs e)
		{
			try
			{
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				if( MyOpen( false, true) == true)
				{
                    if( ParseMessage("3", txtSendToVFD.Text) == true)
					{
						for( int i =0; i < arrSendToVFD.Count; i++)
						{
							object[] obj = (object[]) arrSendToVFD[i];

							string strWhichType = (string) obj[0];

							if( strWhichType.Equals("txt") == true)
							{
								this.WriteString((string)obj[1]);
							}
							else if( strWhichType.Equals("int") == true)
							{
								this.WriteHex((string)obj[1]);
							}
						}
					}
				}
			}
			catch(Exception ee)
			{
                MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

		/// <summary>
		/// After "1BEF" the device must answer 0x11. Then a full default record is written: setting
		/// 0x01 (baud index 0, command mode 1), font 0x00, separator 00, a 20-character message,
		/// 00, a 40-character message, and 00. That makes 2+1+20+1+40+1 = 65 bytes, the same layout
		/// that the Read handler expects.
		/// </summary>
		private void btnResetDefault_Click(object sender, System.EventArgs e)
		{
			int iResponseACK;
			try
			{
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				if( MyOpen( false, true) == true)
				{
					//RD
                    this.WriteHex("1BEF");
					System.Threading.Thread.Sleep(10);
					iResponseACK = this.ReceiveACKFromMCU();
					if( iResponseACK == 0x11)
					{
						this.WriteHex("0100");
						this.WriteHex("00");

						this.WriteString("VFD Display PL-200F ");
						this.WriteHex("00");
						this.WriteString("* Thank You - Wish You Have A Nice Day *");
						this.WriteHex("00");

						// The controls are updated to match the record just written. Setting
						// cboBaudRate also copies index 0 into cboBaudRate2.
						cboBaudRate.SelectedIndex = 0;
						cboCommandMode.SelectedIndex = 1;
						cboFont.SelectedIndex = 0;
						txtWelcomeMsg1.Text = "VFD Display PL-200F ";
						txtWelcomeMsg2.Text = "* Thank You - Wish You Have A Nice Day *";
						txtSendToVFD.Text = "";

						MessageBox.Show("Reset Ok, Please Power On to Take Effect.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
					{
						MessageBox.Show("Reset ACK Error.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
			catch(Exception ee)
			{
                MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

		private void btnReadFromVFD_Click(object sender, System.EventArgs e)
		{
			try
			{
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				if( MyOpen( false, true) == true)
				{
					this.WriteHex("1BEE");
					System.Threading.Thread.Sleep(500);
					
					// The reply layout mirrors what Save writes: setting byte, font byte, 00, 20
					// bytes of message 1, 00, 40 bytes of message 2, 00. That is 1+1+1+20+1+40+1 =
					// 65. Each Read blocks for one byte, so a short reply fails on the port's read
					// timeout, which is set here as in ReceiveACKFromMCU.
					serial.ReadTimeout = 3000;
					int length = 65;
					byte[] oneByte = new byte[1];
					byte[] readBuffer = new byte[length];
					for( int i=0; i < length; i++)
					{
						serial.Read( oneByte, 0, oneByte.Length);
						readBuffer[i] = oneByte[0];
					}

					// Bit 4 of the setting byte picks the baud entry, and the low four bits pick
					// the command mode. For example, 0x14 gives baud index 1 and mode 4. A mode
					// above 9 or a font above 17 is out of range, so the assignment throws and the
					// catch shows it.
					cboBaudRate.SelectedIndex = (readBuffer[0] & 0x10 ) >> 4;
					cboCommandMode.SelectedIndex = (readBuffer[0] & 0x0F);
					cboFont.SelectedIndex = readBuffer[1];

					oneByte = new byte[20];
					// Bytes 3 to 22 are the 20 bytes of message 1. Bytes 2, 23 and 64 are the 00
					// separators and are skipped.
					for( int i=3, j=0; i <= 22; i++, j++)
					{
						oneByte[j] = readBuffer[i];
					}
					// The font byte selects the code page. For example, font 8 decodes with 932.
					txtWelcomeMsg1.Text = Encoding.GetEncoding(CodePage[readBuffer[1]]).GetString( oneByte);

					oneByte = new byte[40];
					// Bytes 24 to 63 are the 40 bytes of message 2.
					for( int i=24, j=0; i <= 63; i++, j++)
					{
						oneByte[j] = readBuffer[i];
					}

					txtWelcomeMsg2.Text = Encoding.GetEncoding(CodePage[readBuffer[1]]).GetString( oneByte);
				}
			}
			catch(Exception ee)
			{
                MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

		/// <summary>
		/// Both messages are parsed before the port is opened, so nothing is sent if either one is
		/// too long or badly formed. The device must answer 0x11 to "1BEF" before the 65-byte
		/// record is written.
		/// </summary>
		private void btnSaveToVFD_Click(object sender, System.EventArgs e)
		{
			try
			{
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                if (this.ParseMessage("1", this.txtWelcomeMsg1.Text) == true)
				{
					if( this.ParseMessage("2", this.txtWelcomeMsg2.Text) == true)
					{
						if( MyOpen( false, true) == true)
						{
							//RD
                            this.WriteHex("1BEF");
							System.Threading.Thread.Sleep(10);
							int iResponseACK = this.ReceiveACKFromMCU();
							if( iResponseACK == 0x11)
							{
								//Write Setting
								int bit = 0;

								// The stored baud bit comes from cboBaudRate2, not from the port
								// rate in cboBaudRate. For example, cboBaudRate2 index 1 with
								// command mode 4 sends 0x10 + 4 = 0x14, written as "14". The font
								// index, for example 11, goes out as "0B".
								if( this.cboBaudRate2.SelectedIndex == 1) 
								{
									bit += 0x10;
								}
								bit += this.cboCommandMode.SelectedIndex;
								this.WriteHex( bit.ToString("X2"));
								bit = 0;
								bit += this.cboFont.SelectedIndex;
								this.WriteHex( bit.ToString("X2"));

								//Prepare buffer
								//Write Welcome Msg 1 & 2
								this.WriteHex("00");
								// Message 1 is padded to exactly 20 entries of width one, so when
								// each text character is written as one byte, the field is 20
								// bytes long, as the Read layout expects.
								for( int i = 0; i < arrWelcomeMsg1.Count; i++)
								{
									object[] obj = (object[]) arrWelcomeMsg1[i];

									string strWhichType = (string) obj[0];

									if( strWhichType.Equals("txt") == true)
									{
										this.WriteString((string)obj[1]);
									}
									else if( strWhichType.Equals("int") == true)
									{
										this.WriteHex((string)obj[1]);
									}
								}
								this.WriteHex("00");
								for( int i = 0; i < arrWelcomeMsg2.Count; i++)
								{
									object[] obj = (object[]) arrWelcomeMsg2[i];

									string strWhichType = (string) obj[0];

									if( strWhichType.Equals("txt") == true)
									{
										this.WriteString((string)obj[1]);
									}
									else if( strWhichType.Equals("int") == true)
									{
										this.WriteHex((string)obj[1]);
									}
								}
								this.WriteHex("00");
								MessageBox.Show("Save Ok, Please Power On to Take Effect.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
							}
							else
							{
								MessageBox.Show("Download ACK Error.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
				}
			}
			catch(Exception ee)
			{
                MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

		/// <summary>
		/// Splits a message into ("txt", text) and ("int", hex pair) entries. Hex bytes are written
		/// between "0x" and "h". For example, "AB0x4142hC" gives txt "AB", int "41", int "42", txt
		/// "C". Each hex pair counts as one character, so the total is 5. Then spaces are added up
		/// to the limit: 15 more for line 1, whose limit is 20. Lines 2 and 3 have a limit of 40.
		/// The result replaces the stored list only when the total fits. An empty message is read
		/// as one space, so it is stored as a line of spaces.
		/// </summary>
		private bool ParseMessage( string strWhich, string msg)
		{
			bool bReturnValue = true;
			System.Collections.ArrayList arrMsg = new System.Collections.ArrayList();

			try
			{
				// An empty message is treated as one space, so the field is still written as a
				// full line of spaces.
				if( msg.Equals("") == true)
				{
					msg = " ";
				}

				if( msg.Equals("") == false)
				{
					string strMsg = msg;				
					// Finds the first "0x" and the first "h" after it. When there is no "0x", the
					// second search result is never used.
					int pointOfFirstStrHex = strMsg.IndexOf("0x");
					int pointOfStrHAfterFirstStrHex = strMsg.IndexOf( "h", pointOfFirstStrHex+2);
					int totalCharacter = 0;
					int maximumLength = 0;
					arrMsg.Clear();
					bool isGood = true;					

					//Process the msg
					if( pointOfFirstStrHex >= 0)
					{
						if( pointOfStrHAfterFirstStrHex > pointOfFirstStrHex)
						{
							// The text before the first "0x" becomes one text entry and counts one
							// character per char.
							arrMsg.Add( new object[]{ "txt", strMsg.Substring(0, pointOfFirstStrHex)});
							totalCharacter = pointOfFirstStrHex;

							// Each pair of digits between "0x" and "h" becomes one byte entry that
							// counts as one character. For example, "0x4142h" adds "41" and "42",
							// which is 2 characters.
							for( int i = pointOfFirstStrHex+2; i < pointOfStrHAfterFirstStrHex; i += 2)
							{
								arrMsg.Add( new object[]{ "int", strMsg.Substring( i, 2)});
								totalCharacter += 1;
							}
                            
                            // The search starts just after the closing "h". Any text up to the
                            // next "0x", or to the end, becomes a text entry.
                            int pointOfNextStrHex = strMsg.IndexOf("0x", pointOfStrHAfterFirstStrHex+1);
							
                            if( pointOfNextStrHex == -1 )
                            {
                                arrMsg.Add(new object[] { "txt", strMsg.Substring(pointOfStrHAfterFirstStrHex + 1) });
                                totalCharacter += strMsg.Substring(pointOfStrHAfterFirstStrHex + 1).Length;
                            }
                            else
                            {
                                arrMsg.Add(new object[] { "txt", strMsg.Substring(pointOfStrHAfterFirstStrHex + 1, pointOfNextStrHex - pointOfStrHAfterFirstStrHex - 1) });
                                totalCharacter += strMsg.Substring(pointOfStrHAfterFirstStrHex + 1, pointOfNextStrHex - pointOfStrHAfterFirstStrHex - 1).Length;

                                // The rest of the message is re-based so that the next "0x" sits
                                // at index 0. From here on, all positions are relative to strMsg.
                                strMsg = msg.Substring(pointOfNextStrHex);

                                pointOfFirstStrHex = 0;
                                pointOfStrHAfterFirstStrHex = strMsg.IndexOf("h", pointOfFirstStrHex);

                                // Handles each further "0x…h" group the same way until no "0x" is
                                // left, which sets pointOfFirstStrHex to -1. For example,
                                // "A0x41hB0x42h" gives A, 41, B, 42 and an empty text, for a total
                                // of 4.
                                while (pointOfFirstStrHex >= 0)
                                {
                                    if (pointOfStrHAfterFirstStrHex > pointOfFirstStrHex)
                                    {
                                        for (int i = pointOfFirstStrHex + 2; i < pointOfStrHAfterFirstStrHex; i += 2)
                                        {
                                            arrMsg.Add(new object[] { "int", strMsg.Substring(i, 2) });
                                            totalCharacter += 1;
                                        }

                                        pointOfNextStrHex = strMsg.IndexOf("0x", pointOfStrHAfterFirstStrHex + 1);

                                        if (pointOfNextStrHex == -1)
                                        {
                                            arrMsg.Add(new object[] { "txt", strMsg.Substring(pointOfStrHAfterFirstStrHex + 1) });
                                            totalCharacter += strMsg.Substring(pointOfStrHAfterFirstStrHex + 1).Length;
                                            pointOfFirstStrHex = -1;
                                        }
                                        else
                                        {
                                            arrMsg.Add(new object[] { "txt", strMsg.Substring(pointOfStrHAfterFirstStrHex + 1, pointOfNextStrHex - pointOfStrHAfterFirstStrHex - 1) });
                                            totalCharacter += strMsg.Substring(pointOfStrHAfterFirstStrHex + 1, pointOfNextStrHex - pointOfStrHAfterFirstStrHex - 1).Length;

                                            strMsg = strMsg.Substring(pointOfNextStrHex);

                                            pointOfFirstStrHex = 0;
                                            pointOfStrHAfterFirstStrHex = strMsg.IndexOf("h", pointOfFirstStrHex);
                                        }
                                    }
                                    else
                                    {
                                        // A later "0x" with no "h" after it stops the parse. The
                                        // stored list is then left unchanged.
                                        MessageBox.Show("\"0x\" should pair with \"h\"", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        isGood = false;
                                        break;
                                    }
                                }

                            }
                            
						}
						else
						{
							// The first "0x" has no "h" after it. Nothing is stored, and the
							// method returns false.
							MessageBox.Show("\"0x\" should pair with \"h\"", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							isGood = false;
						}
					}
					else
					{
						arrMsg.Add( new object[]{ "txt", strMsg});
						totalCharacter = strMsg.Length;
					}

					if( isGood == true)
					{
						if( strWhich.Equals("1"))
						{
							maximumLength = 20;
						}
						else if( strWhich.Equals("2"))
						{
							maximumLength = 40;
						}
						else if ( strWhich.Equals("3"))
						{
							maximumLength = 40;
						}

						if( totalCharacter <= maximumLength)
						{
							arrMsg.Add( new object[]{ "txt", new string(' ', maximumLength - totalCharacter)});

							if( strWhich.Equals("1"))
							{
								// A copy of the parsed list replaces the stored one, so a failed
								// parse never leaves a half-built list behind.
								arrWelcomeMsg1 = new ArrayList(arrMsg);
							}
							else if( strWhich.Equals("2"))
							{
								arrWelcomeMsg2 = new ArrayList(arrMsg);
							}
							else if ( strWhich.Equals("3"))
							{
								arrSendToVFD = new ArrayList(arrMsg);
							}
						}
						else
						{
							bReturnValue = false;
							if( strWhich.Equals("1"))
							{
								MessageBox.Show("Welcome Message 1 : Total length is over " + maximumLength + " characters", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
							else if( strWhich.Equals("2"))
							{
								MessageBox.Show("Welcome Message 2 : Total length is over " + maximumLength + " characters", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
							else if ( strWhich.Equals("3"))
							{
								MessageBox.Show("Send To VFD : Total length is over " + maximumLength + " characters", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
					else
					{
						bReturnValue = false;
					}
				}
			}
			catch( Exception ee)
			{
				// Any exception during parsing, such as a Substring out of range, is shown in a
				// message box and makes the method return false.
				bReturnValue = false;
				MessageBox.Show( ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			
			return bReturnValue;
		}

		/// <summary>
		/// Upgrades over the serial port. It sends "1BE9" at the normal rate, waits 3 s, and
		/// reopens at 57600 baud. It then needs two 0xFC handshakes, erases the flash range, and
		/// writes the chosen file's raw bytes in 128-byte packets. Each erase and write command
		/// must be answered with 0xFC.
		/// </summary>
		private void btnUpgradeByCOMPort_Click(object sender, System.EventArgs e)
		{
			int PACKET_SIZE = 128;

            int iResponseMsg;
			bool bSendIsSuccessful;
			string errMsg = "";
			string pa, pb, pc, pd;
			byte[] oneByte = new byte[1];

            try
            {
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    this.Enabled = false;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    if (MyOpen(false, false) == true)
                    {
						// The port is closed and then reopened at the upgrade rate, so MyOpen is
						// called again instead of changing the baud rate on the open port.
						this.WriteHex( "1BE9");
						serial.Close();
						System.Threading.Thread.Sleep( 3000);
						if( MyOpen(true, false))
						{
							System.Threading.Thread.Sleep(10);
							iResponseMsg = this.ReceiveACKFromMCU();
							bSendIsSuccessful = true;

							// The device must send 0xFC, and the code must echo "FC" and get 0xFC
							// back before erasing starts. If the first byte is anything else,
							// nothing further happens except the closing 'Q'.
							if( iResponseMsg == 0xFC)
							{
								this.WriteHex("FC");
								System.Threading.Thread.Sleep(10);
								iResponseMsg = this.ReceiveACKFromMCU();
								if( iResponseMsg == 0xFC)
								{
									progressBar1.Visible = true;
									// 0x2B000 is twice the erased span of 0x15800 bytes. The erase
									// loop fills the first half of the bar, in 0x400 steps, and
									// the written packets fill the second half.
									progressBar1.Maximum = 0x2B000;
									progressBar1.Value = 0;
									label9.Visible = true;					
									Application.DoEvents();
									System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

									// This loop runs (0x1F800 - 0xA000) / 0x400 = 86 times. Each
									// erase command is 'E' followed by the address as four
									// big-endian bytes. For example, 0xA000 gives "0000A000",
									// which is sent as 00 00 A0 00.
									for( int i=0xA000; i < 0x1F800; i += 0x400)
									{
										progressBar1.Value += 0x400;
										// The four two-digit pieces are joined back in their
										// original order, so the hex string sent is the same as
										// the X8 text.
										pa = i.ToString("X8");
										pb = pa.Substring(0,2);
										pc = pa.Substring(2,2);
										pd = pa.Substring(4,2);
										pa = pa.Substring(6);

										oneByte[0] = Convert.ToByte('E');
										this.WriteBytes( oneByte);
										this.WriteHex( pb+pc+pd+pa);

										System.Threading.Thread.Sleep(10);
										iResponseMsg = this.ReceiveACKFromMCU();
										if( iResponseMsg != 0xFC)
										{
											bSendIsSuccessful = false;
											errMsg = "Erase ACK Error";
											break;
										}
									}
								}
								else
								{
									bSendIsSuccessful = false;
									errMsg = "Handshake ACK Error";
								}

								if( bSendIsSuccessful == true)
								{
									using( FileStream fs = new FileStream(openFileDialog1.FileName, FileMode.Open, FileAccess.Read))
									{
										using( BinaryReader br = new BinaryReader( fs, new System.Text.ASCIIEncoding()))
										{
											int writeaddress = 0xA000;
											// The file is read 128 bytes at a time from address
											// 0xA000. ReadBytes returns an empty array at end of
											// file, which ends the loop.
											byte[] byteBuffer = br.ReadBytes(PACKET_SIZE);
											while( byteBuffer.Length > 0)
											{
												progressBar1.Value += PACKET_SIZE;

												pa = writeaddress.ToString("X8");
												pb = pa.Substring(0,2);
												pc = pa.Substring(2,2);
												pd = pa.Substring(4,2);
												pa = pa.Substring(6);

												// Each write packet is 'W', a four-byte address, the
												// length byte 0x80, and 128 data bytes.
												oneByte[0] = Convert.ToByte('W');
												this.WriteBytes( oneByte);
												this.WriteHex( pb+pc+pd+pa);
												this.WriteHex( PACKET_SIZE.ToString("X2"));
												// Array.Resize pads a short last chunk with zeros.
												// For example, a 300-byte file goes out at 0xA000,
												// 0xA080 and 0xA100, and the last packet holds 44
												// file bytes followed by 84 zeros.
												Array.Resize( ref byteBuffer, PACKET_SIZE);
												this.WriteBytes( byteBuffer);
			
												System.Threading.Thread.Sleep(10);
												iResponseMsg = this.ReceiveACKFromMCU();
												if( iResponseMsg == 0xFC)
												{
													writeaddress += PACKET_SIZE;
												}
												else
												{
													bSendIsSuccessful = false;
													errMsg = "Write ACK Error : " + writeaddress.ToString("X4") + " : " + byteBuffer.Length.ToString("X4");
													break;
												}											
												byteBuffer = br.ReadBytes(PACKET_SIZE);
											}
										}

										if( bSendIsSuccessful == true)
										{
											progressBar1.Value = progressBar1.Maximum;
											MessageBox.Show("Upgrade OK", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
										}
										else
										{
											MessageBox.Show( errMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
										}
									}
								}
								else
								{
									MessageBox.Show( errMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								}
							}

							// 'Q' is sent once the upgrade-rate port is open, whether or not the
							// handshake, erase and write succeeded.
							oneByte[0] = Convert.ToByte('Q');
							this.WriteBytes( oneByte);
						}
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(" Please chose a firmware file to download!");
                }
            }
			catch(Exception ee)
			{
                MessageBox.Show(ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
                progressBar1.Visible = false;
                label9.Visible = false;
                serial.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
			}
		}

		/// <summary>
		/// Upgrades over USB. It sends "1BED" on the serial port, closes the port, finds and opens
		/// the USB device, detaches it into DFU mode if it came up as the runtime device, finds and
		/// opens it again, and downloads the file. The finally block releases the USB device only
		/// if openDevice succeeded.
		/// </summary>
		private void btnUpgradeByUSB_Click(object sender, System.EventArgs e)
		{
            try
            {
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    filedownloadpath = openFileDialog1.FileName;
                    this.Enabled = false;
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    if (MyOpen(false, false) == true)
                    {
                        WriteHex("1BED");    // Reset Device, Run in DFU mode(bootloader)
                        serial.Close();      // Close the Serial Port
                        System.Threading.Thread.Sleep(1000);
                        Application.DoEvents();
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                        //Initial WinUsb DFU Connection
                        if (devicemanager())
                        {
                            System.Threading.Thread.Sleep(1000);
                            Application.DoEvents();
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

							//Enter DFU mode
                            enterdfu_mode();

                            System.Threading.Thread.Sleep(1000);
                            Application.DoEvents();
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

							//Initial WinUsb DFU Connection
                            if (devicemanager())
                            {
                                //Download firmware to DFU mode
                                blocknum = 0;
                                // Both counters must start at zero, because Download_firmware
                                // continues from blocknum and adds to bytesTransmitted.
                                bytesTransmitted = 0;

                                downloadtask();
                            }
                        }
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(" Please chose a firmware file to download!");
                }
            }
            catch ( Exception ee)
            {
                MessageBox.Show(ee.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                closeDevice();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                this.Enabled = true;
            }
		}

		/// <summary>
		/// Replaces DFU_Device with a fresh instance, then scans for and opens the device through
		/// devicemanager.
		/// </summary>
		private void Startup()
		{
			try
			{
				this.DFU_Device = new WinUsbDevice();
			}
			catch( Exception ee )
			{
				System.Windows.Forms.MessageBox.Show(" Error: " + ee.ToString());
			}
            
            devicemanager();
		}

		/// <summary>
		/// Resets mode, then scans for the device and opens it. It returns true only if both steps
		/// succeed, and each failure is reported in its own message box. On success, byte 23 of the
		/// 50-byte descriptor buffer becomes BLOCK_SIZE.
		/// </summary>
		private bool devicemanager()
		{
            byte[] descriptor = new byte[50];
            uint transferred = 0;
			
            mode = MODE_NONE;

            bool deviceconnected = false;

            // The one-second pauses with DoEvents let the device settle after a reset while the
            // window keeps repainting.
            System.Threading.Thread.Sleep(1000);
            Application.DoEvents();
            if (ScanDevice()) //Scan the device
            {
                System.Threading.Thread.Sleep(1000);
                Application.DoEvents();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                if (openDevice())   //Connect the device
                {
                    deviceconnected = true;             
                    
                    WinUsbDevice.getdescriptor(descriptor, ref transferred,2); 
                    BLOCK_SIZE = descriptor[23];        
                }
				else
				{
					MessageBox.Show(" Error: Device Not Found(openDevice), Please Repower On the VFD");
				}
            }
			else
			{
				MessageBox.Show(" Error: Device Not Found(ScanDevice), Please Repower On the VFD");
			}

			return deviceconnected;
		}

		// Search the device
		private bool ScanDevice()
		{
			// Tries the runtime GUID first and the DFU GUID second. A match fills DevicePathName
			// and sets mode to MODE_APP or MODE_DFU and programstate to ST_DEVICE_FOUND. An
			// exception is shown and counts as not found.
			bool ScanDevice = false;

			try
			{
				DeviceGuid = new Guid(DEVICE_GUID_STRING_RUNTIME);
				ScanDevice = DFU_DeviceManagement.FindDeviceFromGuid(DeviceGuid, ref DevicePathName);//Search onnly device path in the to list of string

				if (ScanDevice == true)
				{
					programstate = ST_DEVICE_FOUND;
					mode = MODE_APP;
				}
				else
				{
					DeviceGuid = new Guid(DEVICE_GUID_STRING_DFU);
					ScanDevice = DFU_DeviceManagement.FindDeviceFromGuid(DeviceGuid, ref DevicePathName);
					if (ScanDevice == true)
					{
						programstate = ST_DEVICE_FOUND;
						mode = MODE_DFU;
					}
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(" Error: " + e.ToString());
			}
			return ScanDevice;
		}

		//Open the device
		private bool openDevice()
		{
			// Gets a handle for DevicePathName and initialises the device. Removal notifications
			// are registered only in MODE_DFU. Success sets ST_DEVICE_OPENED and writes "Device
			// opened" to the hidden status label, which tsDeviceStatus_TextChanged ignores.
			bool deviceopen = false;
			if (DFU_Device.GetDeviceHandle(DevicePathName) == true)  //Connect device with known path of device
			{
                if (mode == MODE_DFU)   // if device in DFU mode
                    DFU_DeviceManagement.RegisterForDeviceNotifications(DevicePathName, this.Handle, DeviceGuid, ref DeviceNotificationHandle);
				if (DFU_Device.InitializeDevice() == true) // Open WinUsb device and get the descriptor
				{
					programstate = ST_DEVICE_OPENED;

					deviceopen = true;
					tsDevicestatus.Text = "Device opened";
				}
				else
				{
					// closeDevice releases only an opened device, so a failed start is released here.
					DFU_Device.CloseDeviceHandle();
					DFU_DeviceManagement.StopReceivingDeviceNotifications(DeviceNotificationHandle);
				}
			}
			else
			{			
				// Without a handle, the state drops back to ST_IDLE, so closeDevice will not try
				// to release anything.
				DFU_Device.CloseDeviceHandle();
				programstate = ST_IDLE;
			}

			return deviceopen;
		}

		// Close the Device
        private void closeDevice()
        {
            // This check lets closeDevice be called more than once, and before any device was
            // opened, because it does nothing below ST_DEVICE_OPENED. Writing "Device Closed." to
            // the status label does not match the removal text, so it does not call back into
            // closeDevice.
            if (programstate >= ST_DEVICE_OPENED) //Device opened
            {
                DFU_Device.CloseDeviceHandle(); //close the HANDLE
                DFU_DeviceManagement.StopReceivingDeviceNotifications(DeviceNotificationHandle); //cancel the device detection for DFU mode 
                tsDevicestatus.Text = "Device Closed.";
                programstate = ST_IDLE;	//When device closed, the program state will go to status ST_IDLE. Set the status back to idle and go back to "Detected device state"
            }
        }

        /// <summary>
        /// Only a device found with the runtime GUID is detached. One already in MODE_DFU needs
        /// nothing here.
        /// </summary>
        private void enterdfu_mode()
        {
            if (mode == MODE_APP)
            {
                WinUsbDevice.Detach_Request();
                System.Threading.Thread.Sleep(1000);
                Application.DoEvents();
            }
        }

        //Download firmware to dfu mode
        private void downloadtask()
        {
            // The whole file is loaded into firmware_down before any transfer. State passes
            // through ST_FILE_OPENED to ST_DOWNLOADING, so a removal during the download is marked
            // as an interruption.
            ReadFile(filedownloadpath, ref firmware_down, ref sizeofdata);

            programstate = ST_FILE_OPENED;
            programstate = ST_DOWNLOADING;

            System.Threading.Thread.Sleep(1000);
            Application.DoEvents();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            int successfuldownload = Download_firmware();

            // 0 means success and puts the state back to ST_DEVICE_OPENED. Any other code leaves
            // ST_DOWNLOADING, which closeDevice still treats as open.
            if (successfuldownload == 0)
            {
                programstate = ST_DEVICE_OPENED;
                MessageBox.Show("Upgrade OK, Please Repower On the VFD", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Download error!");
                System.Threading.Thread.Sleep(500);
                Application.DoEvents();
            }
        }

        //Read file
        private void ReadFile(string filePath, ref byte[] buffer, ref uint length)
        {
            // The length is taken from the stream before reading, so sizeofdata and the buffer
            // cover the whole file. Closing the stream in finally also happens when the read
            // throws.
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            BinaryReader binaryReader = new BinaryReader(fileStream);
            try
            {
                length = (uint)fileStream.Length;

                buffer = binaryReader.ReadBytes((int)length);//Read the file
            }  //Read the firmware to download

            finally
            {
                fileStream.Close();
            }
        }

        /// <summary>
        /// Returns 1 for an empty file and 2 when the device is not in an expected DFU state or a
        /// send fails. It returns 0 once every block and the closing zero-length block have been
        /// sent. The first block is sent before the progress bar is shown, and the loop sends the
        /// rest.
        /// </summary>
        private int Download_firmware()
        {
            byte[] SendData = new byte[BLOCK_SIZE];
            byte[] Devicestate = new byte[BLOCK_SIZE];

            uint sizeofbuffer;
            int timeout;
            uint TransferStatus = 0;

            if (sizeofdata == 0)
            {
                return 1;      //size of data = 0
            }


            WinUsbDevice.Getstate(Devicestate);
            // A device reporting DFU_ERROR has its status cleared, and its state is read again
            // before the idle check.
            if (Devicestate[0] == DFU_ERROR)
            {
                WinUsbDevice.ClrStatus_Request();
                WinUsbDevice.Getstate(Devicestate);
            }

            // Syncrinant of the state from DEVICE to Dowload program
            if (Devicestate[0] != DFU_IDLE && Devicestate[0] != DFU_DNLOAD_IDLE) //Check whether polling the device from idle or status 
            {
                return 2;
            }

            // Size of buffer
            if (sizeofdata < BLOCK_SIZE)
            {
                sizeofbuffer = sizeofdata;
            }
            else
            {
                sizeofbuffer = BLOCK_SIZE;
            }

            //wLength is size of data in case of Downloading. 
            PrepareData(sizeofdata, blocknum, SendData, firmware_down);
            if (WinUsbDevice.Send_data(SendData, (ushort)sizeofbuffer, blocknum) == false) // if the size of the data is less than cell, send what is left
            {
                //check the arrangement of the firmware
                return 2;
            }

            WinUsbDevice.Getstate(Devicestate);

            //Processing the status
            WinUsbDevice.Getstatus(Devicestate);
            // Status bytes 1 to 3 form a little-endian millisecond wait, which is multiplied by 4
            // for the first block. For example, 0x32, 0, 0 gives 50 × 4 = 200 ms.
            timeout = (Devicestate[1] + Devicestate[2] * 0x100 + Devicestate[3] * 0x10000) * 4;

            bytesTransmitted += (int)sizeofbuffer;
            blocknum++;	//Increment to nex block	            

            System.Threading.Thread.Sleep(timeout);
            System.Windows.Forms.Application.DoEvents();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // Polls status until byte 4 reports DFU_DNLOAD_IDLE, giving up after 1000 polls. The
            // Getstate check that follows decides between going on and returning 2.
            while (Devicestate[4] != DFU_DNLOAD_IDLE)
            {
                WinUsbDevice.Getstatus(Devicestate);
                TransferStatus++;

                if (TransferStatus == 1000)//Check the time that status is not idle
                {
                    break;
                }
            }
            TransferStatus = 0;
            WinUsbDevice.Getstate(Devicestate);
            if (Devicestate[0] != DFU_DNLOAD_IDLE)
            {
                return 2;
            }

            progressBar1.Visible = true;
            progressBar1.Maximum = (int)sizeofdata;
            progressBar1.Value = 0;
            label9.Visible = true;
            System.Windows.Forms.Application.DoEvents();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            /*If the device still has data to process, it will do it at this process*/
            while (sizeofdata - blocknum * BLOCK_SIZE > 0)
            {
                if ((sizeofdata - blocknum * BLOCK_SIZE) < BLOCK_SIZE)
                {
                    sizeofbuffer = (uint)(sizeofdata - blocknum * BLOCK_SIZE);
                }
                else
                {
                    sizeofbuffer = BLOCK_SIZE;
                }

                PrepareData(sizeofdata, blocknum, SendData, firmware_down);

                if (WinUsbDevice.Send_data(SendData, (ushort)sizeofbuffer, blocknum) == false) return 2;

                WinUsbDevice.Getstatus(Devicestate);  //Polling the state of the device
                bytesTransmitted += (int)sizeofbuffer;
                progressBar1.Value = bytesTransmitted;					// Progress Bar
                blocknum++;	////Add the frame number

                // In the loop, the same three status bytes are multiplied by 2. For example, 50
                // gives a wait of 100 ms.
                timeout = (Devicestate[1] + Devicestate[2] * 0x100 + Devicestate[3] * 0x10000) * 2; //Waiting time for finish by USB

                System.Threading.Thread.Sleep(timeout);

                System.Windows.Forms.Application.DoEvents();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                while (Devicestate[4] != DFU_DNLOAD_IDLE)  //Poll until device free
                {
                    WinUsbDevice.Getstatus(Devicestate);  //Check that the process of the previous data finish
                    TransferStatus++;
                    if (TransferStatus == 1000)
                    {
                        break;
                    }
                }


                TransferStatus = 0;
                WinUsbDevice.Getstate(Devicestate);

                if (Devicestate[0] != DFU_DNLOAD_IDLE)
                {
                    return 2;
                }
            }

            /*****Check finish here, else go to manifestablished mode and reset*****/
            WinUsbDevice.Send_data(Devicestate, 0, blocknum);
            WinUsbDevice.Getstate(Devicestate);//Device must be in status DFU_MANIFEST_SYNC
            WinUsbDevice.Getstatus(Devicestate);//Device must be in status DFU_MANIFEST_SYNC

            timeout = (Devicestate[1] + Devicestate[2] * 0x100 + Devicestate[3] * 0x10000) * 2; //Waiting time for finish by USB
            System.Threading.Thread.Sleep(timeout);
            System.Windows.Forms.Application.DoEvents();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            WinUsbDevice.Getstatus(Devicestate);
            timeout = (Devicestate[1] + Devicestate[2] * 0x100 + Devicestate[3] * 0x10000) * 2; //Waiting time for finish by USB
            System.Threading.Thread.Sleep(timeout);
            System.Windows.Forms.Application.DoEvents();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            WinUsbDevice.Getstate(Devicestate);
            progressBar1.Visible = false;
            label9.Visible = false;

            return 0;
        }

        /// <summary>
        /// Copies block blocknum of the file into sendData. A last partial block is padded with 0xFF.
        /// For example, 100 bytes with a 64-byte block and blocknum 1 copies 36 bytes and fills 28
        /// with 0xFF.
        /// </summary>
        private void PrepareData(uint sizeofdata, int blocknum, byte[] sendData, byte[] firmware)
        {
            int i;
            // The uint minus int difference is a long, so any block at or before the end of the
            // file is handled without overflow. A block shorter than BLOCK_SIZE takes the padding
            // branch.
            if ((sizeofdata - blocknum * BLOCK_SIZE) >= BLOCK_SIZE)
            {
                for (i = 0; i < BLOCK_SIZE; i++)
                {
                    sendData[i] = firmware[blocknum * BLOCK_SIZE + i];
                }
            }
            else
            {
                for (i = 0; i < (sizeofdata - blocknum * BLOCK_SIZE); i++)
                {
                    sendData[i] = firmware[blocknum * BLOCK_SIZE + i];
                }
                for (i = (int)(sizeofdata - blocknum * BLOCK_SIZE); i < BLOCK_SIZE; i++)
                {
                    sendData[i] = 0xff;
                }
            }
        }

        // Device Messages to Windows
        protected override void WndProc(ref Message m)
        {
            try
            {
                // Device-change messages are examined first and are still passed on to
                // base.WndProc, so normal message handling goes ahead.
                if (m.Msg == WM_DEVICECHANGE) // If m.Msg is a message to the machine
                {
                    DeviceChanging(m);
                }

                base.WndProc(ref m);	

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(" Error:" + e.ToString());
            }

        }

        internal void DeviceChanging(System.Windows.Forms.Message m)
        {
            try
            {
                // The wParam event code picks the status text. A removal is reported only when
                // DeviceNameMatch ties the message to DevicePathName, so unplugging another device
                // does not close this one.
                if (m.WParam.ToInt32() == DBT_DEVICEARRIVAL) //New device attached
                {
                    tsDevicestatus.Text = "Device attached";
                }
                else if (m.WParam.ToInt32() == DBT_DEVNODES_CHANGED)// USB plug-in
                {
                    tsDevicestatus.Text = "Device pluged";
                }
                else if (m.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE) //Device removed
                {
                    if (DFU_DeviceManagement.DeviceNameMatch(m, DevicePathName)) //Verify that reference device is a monited device, while device removed result from device is device monited
                    {
                        tsDevicestatus.Text = "Device removed";
                    }
                }

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(" Error:" + e.ToString());
            }
        }

        /// <summary>
        /// The hidden label carries device events from DeviceChanging to this handler. Only "Device
        /// removed" acts: it marks an interrupted download when one is running and releases the
        /// device.
        /// </summary>
        private void tsDeviceStatus_TextChanged(object sender, EventArgs e)
        { 
        	if (tsDevicestatus.Text == "Device removed")
            {
                if (programstate == ST_DOWNLOADING) //removing device control for download interuption
                {
                    downloadinterrupted = true;
                }
                closeDevice();
            }
		}

        /// <summary>
        /// Rebuilds the port list each time the list is opened. The guard in SetCboBox keeps the
        /// baud, command mode and font choices.
        /// </summary>
        private void cboDevice_DropDown(object sender, EventArgs e)
        {
            SetCboBox();
        }

        /// <summary>
        /// Copies the port rate choice into the stored-setting combo box. cboBaudRate2 can still be
        /// changed on its own before saving.
        /// </summary>
        private void cboBaudRate_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.cboBaudRate2.SelectedIndex = this.cboBaudRate.SelectedIndex;
        }
  
	}
}
