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
			if(Global.strUIState == "View"){
				FormBorderStyle = FormBorderStyle.None;
				btnFinish.Visible = false;
				btnCancel.Visible = false;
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

		/// <summary>
		/// A label and a list of choices in the next row, with the chosen index selected.
		/// </summary>
		private ComboBox AddChoice(string text, string[] items, int index)
		{
			int y = 20 + Controls.Count / 2 * 40;
			Label label = new Label();
			label.Location = new System.Drawing.Point(12, y + 3);
			label.Size = new System.Drawing.Size(120, 20);
			label.Text = text;
			ComboBox comboBox = new ComboBox();
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox.Location = new System.Drawing.Point(140, y);
			comboBox.Size = new System.Drawing.Size(240, 20);
			comboBox.TabIndex = Controls.Count / 2;
			comboBox.Items.AddRange(items);
			if(index < items.Length){
				comboBox.SelectedIndex = index;
			}
			Controls.Add(label);
			Controls.Add(comboBox);
			return comboBox;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.cboPortName = AddChoice("Port", Global.strAryPortName, Global.iPortName);
			this.cboBaudRate = AddChoice("Baud Rate", Global.strAryBaudRate, Global.iBaudRate);
			this.cboDataBits = AddChoice("Data Bits", Global.strAryDataBits, Global.iDataBits);
			this.cboStopBits = AddChoice("Stop Bits", Global.strAryStopBits, Global.iStopBits);
			this.cboParity = AddChoice("Parity", Global.strAryParity, Global.iParity);
			this.cboFlowControl = AddChoice("Flow Control", Global.strAryFlowControl, Global.iFlowControl);
			// 
			// btnFinish
			// 
			this.btnFinish = new System.Windows.Forms.Button();
			this.btnFinish.Location = new System.Drawing.Point(224, 380);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(75, 23);
			this.btnFinish.TabIndex = 6;
			this.btnFinish.Text = "Finish";
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// btnCancel
			// 
			this.btnCancel = new System.Windows.Forms.Button();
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
