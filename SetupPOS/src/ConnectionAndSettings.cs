using System;
using System.Windows.Forms;
using System.Xml;

namespace SetupPOS
{
	/// <summary>
	/// The device's port and line settings. In "View" FormMain embeds it read-only; in "Add" it is
	/// the last step of a new device: Finish writes the device into the configuration file.
	/// </summary>
	public class ConnectionAndSettings : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cboPortName;
		private System.Windows.Forms.ComboBox cboBaudRate;
		private System.Windows.Forms.ComboBox cboDataBits;
		private System.Windows.Forms.ComboBox cboStopBits;
		private System.Windows.Forms.ComboBox cboParity;
		private System.Windows.Forms.ComboBox cboFlowControl;
		private System.Windows.Forms.Button btnFinish;
		private System.Windows.Forms.Button btnCancel;

		public ConnectionAndSettings()
		{
			InitializeComponent();
			Choose(cboPortName, Global.strAryPortName, Global.iPortName);
			Choose(cboBaudRate, Global.strAryBaudRate, Global.iBaudRate);
			Choose(cboDataBits, Global.strAryDataBits, Global.iDataBits);
			Choose(cboStopBits, Global.strAryStopBits, Global.iStopBits);
			Choose(cboParity, Global.strAryParity, Global.iParity);
			Choose(cboFlowControl, Global.strAryFlowControl, Global.iFlowControl);
			if(Global.strUIState == "View"){
				FormBorderStyle = FormBorderStyle.None;
				btnFinish.Visible = false;
				btnCancel.Visible = false;
			}
		}

		/// <summary>
		/// Fills a list of choices and selects the chosen one, when the list has it.
		/// </summary>
		private static void Choose(ComboBox comboBox, string[] items, int index)
		{
			comboBox.Items.AddRange(items);
			if(index < items.Length){
				comboBox.SelectedIndex = index;
			}
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			try{
				if(cboPortName.SelectedIndex < 0){
					MessageBox.Show("Select a port.");
					return;
				}
				Global.iPortName = cboPortName.SelectedIndex;
				Global.iBaudRate = cboBaudRate.SelectedIndex;
				Global.iDataBits = cboDataBits.SelectedIndex;
				Global.iStopBits = cboStopBits.SelectedIndex;
				Global.iParity = cboParity.SelectedIndex;
				Global.iFlowControl = cboFlowControl.SelectedIndex;
				SaveDevice();
				// FormMain_Activated shows and selects the new device.
				Global.strUIState = "Done";
				DialogResult = DialogResult.OK;
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		/// <summary>
		/// Adds the device from Global under the ServiceObject of its Type and Name, made when
		/// there is none.
		/// </summary>
		private void SaveDevice()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Global.strConfigurationXml);
			string strDevCategory = Global.strAryDevCategory[Global.iDevCategory];
			string strDevName = Global.strAryDevName_LineDisplay[Global.iDevName];

			XmlElement node_ServiceObject = null;
			foreach(XmlElement so in doc.DocumentElement.SelectNodes("ServiceObject")){
				if(so.GetAttribute("Type") == strDevCategory && so.GetAttribute("Name") == strDevName){
					node_ServiceObject = so;
					break;
				}
			}
			if(node_ServiceObject == null){
				node_ServiceObject = doc.CreateElement("ServiceObject");
				node_ServiceObject.SetAttribute("Type", strDevCategory);
				node_ServiceObject.SetAttribute("Name", strDevName);
				doc.DocumentElement.AppendChild(node_ServiceObject);
			}

			XmlElement node_Device = doc.CreateElement("Device");
			node_Device.SetAttribute("HardwarePath", Global.strAryPortName[Global.iPortName]);
			node_ServiceObject.AppendChild(node_Device);
			XmlElement node_LogicalName = doc.CreateElement("LogicalName");
			node_LogicalName.SetAttribute("Name", Global.strLogicalName);
			node_Device.AppendChild(node_LogicalName);
			string[,] properties = {
				{ "Description", Global.strDevDesc },
				{ "Manufacturer", Global.strManufacturer },
				{ "BaudRate", Global.strAryBaudRate[Global.iBaudRate] },
				{ "DataBits", Global.strAryDataBits[Global.iDataBits] },
				{ "StopBits", Global.strAryStopBits[Global.iStopBits] },
				{ "Parity", Global.strAryParity[Global.iParity] },
				{ "FlowControl", Global.strAryFlowControl[Global.iFlowControl] } };
			for(int i=0; i<properties.GetLength(0); i++){
				XmlElement node_Property = doc.CreateElement("Property");
				node_Property.SetAttribute("Name", properties[i, 0]);
				node_Property.SetAttribute("Value", properties[i, 1]);
				node_Device.AppendChild(node_Property);
			}
			doc.Save(Global.strConfigurationXml);
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.cboPortName = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.cboBaudRate = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.cboDataBits = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.cboStopBits = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.cboParity = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.cboFlowControl = new System.Windows.Forms.ComboBox();
			this.btnFinish = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 23);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 20);
			this.label1.Text = "Port";
			// 
			// cboPortName
			// 
			this.cboPortName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboPortName.Location = new System.Drawing.Point(140, 20);
			this.cboPortName.Name = "cboPortName";
			this.cboPortName.Size = new System.Drawing.Size(240, 20);
			this.cboPortName.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(12, 63);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 20);
			this.label2.Text = "Baud Rate";
			// 
			// cboBaudRate
			// 
			this.cboBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboBaudRate.Location = new System.Drawing.Point(140, 60);
			this.cboBaudRate.Name = "cboBaudRate";
			this.cboBaudRate.Size = new System.Drawing.Size(240, 20);
			this.cboBaudRate.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(12, 103);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 20);
			this.label3.Text = "Data Bits";
			// 
			// cboDataBits
			// 
			this.cboDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDataBits.Location = new System.Drawing.Point(140, 100);
			this.cboDataBits.Name = "cboDataBits";
			this.cboDataBits.Size = new System.Drawing.Size(240, 20);
			this.cboDataBits.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(12, 143);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(120, 20);
			this.label4.Text = "Stop Bits";
			// 
			// cboStopBits
			// 
			this.cboStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboStopBits.Location = new System.Drawing.Point(140, 140);
			this.cboStopBits.Name = "cboStopBits";
			this.cboStopBits.Size = new System.Drawing.Size(240, 20);
			this.cboStopBits.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(12, 183);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(120, 20);
			this.label5.Text = "Parity";
			// 
			// cboParity
			// 
			this.cboParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboParity.Location = new System.Drawing.Point(140, 180);
			this.cboParity.Name = "cboParity";
			this.cboParity.Size = new System.Drawing.Size(240, 20);
			this.cboParity.TabIndex = 4;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(12, 223);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(120, 20);
			this.label6.Text = "Flow Control";
			// 
			// cboFlowControl
			// 
			this.cboFlowControl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboFlowControl.Location = new System.Drawing.Point(140, 220);
			this.cboFlowControl.Name = "cboFlowControl";
			this.cboFlowControl.Size = new System.Drawing.Size(240, 20);
			this.cboFlowControl.TabIndex = 5;
			// 
			// btnFinish
			// 
			this.btnFinish.Location = new System.Drawing.Point(224, 380);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(75, 23);
			this.btnFinish.TabIndex = 6;
			this.btnFinish.Text = "Finish";
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(305, 380);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "Cancel";
			// 
			// ConnectionAndSettings
			// 
			this.AcceptButton = this.btnFinish;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(396, 418);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cboPortName);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cboBaudRate);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.cboDataBits);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.cboStopBits);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.cboParity);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.cboFlowControl);
			this.Controls.Add(this.btnFinish);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConnectionAndSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Connection And Settings";
			this.ResumeLayout(false);
		}
	}
}
