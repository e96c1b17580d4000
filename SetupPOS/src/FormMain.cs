/*
 * Shows the devices in a point-of-service configuration XML file as a tree, and lets the user
 * view, add and delete them. The XML file is created with only a root element if it is missing,
 * then loaded into the shared doc field by treeView1Refresh. Selecting a device node looks up its
 * Device element, copies its settings into Global fields as string values and array indexes, and
 * embeds two read-only forms in the tabs. Add and Delete hand data to other forms or rewrite the
 * file through Global state. The Activated handler rebuilds the tree when Global.strUIState is
 * "Done".
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace SetupPOS
{
	public class FormMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;

		/// <summary>
		/// Holds the configuration last loaded from Global.strConfigurationXml; treeView1Refresh
		/// replaces its contents, and the select and delete handlers query it, so it matches the
		/// tree only after a refresh.
		/// </summary>
		private XmlDocument doc = new XmlDocument();
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Any exception during setup is shown in a message box instead of being thrown, so the
		/// form still opens.
		/// </summary>
		public FormMain()
		{
			try
			{
				//
				// Windows フォーム デザイナ サポートに必要です。
				//
				InitializeComponent();

				if(File.Exists(Global.strConfigurationXml) == false){
					//ファイルが存在しない場合は、最低限の内容で作成する
					XmlDocument newDoc = new XmlDocument();
					//XmlDeclarationを作成し、その他のXmlNodeとは別々に追加する
					XmlNode xmlDeclaration = newDoc.CreateXmlDeclaration("1.0", null, null);
					newDoc.AppendChild(xmlDeclaration);
					//Xmlのルートノードを作成
					XmlNode rootNode = newDoc.CreateNode(XmlNodeType.Element, "PointOfServiceConfig", null);
					// The Version attribute is created as a node and attached before its value is
					// set through the indexer, giving a root of PointOfServiceConfig with
					// Version="1.0".
					XmlNode newAttribute = newDoc.CreateNode(XmlNodeType.Attribute, "Version", null);
					rootNode.Attributes.SetNamedItem(newAttribute);
					rootNode.Attributes["Version"].Value = "1.0";

					newDoc.AppendChild(rootNode);
					newDoc.Save(Global.strConfigurationXml);
				}

				// These handlers are attached after InitializeComponent, because the controls they
				// refer to do not exist before that call.
				Activated += new System.EventHandler(this.FormMain_Activated);
				btnAdd.GotFocus += new System.EventHandler(this.btnAdd_GotFocus);
				treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);

				CenterToScreen();

				// The first refresh runs after the file is known to exist, because
				// treeView1Refresh loads it from disk.
				treeView1Refresh();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}

		private void FormMain_Activated(object sender, System.EventArgs e)
		{
			try{
				//treeViewを再描画した後、ユーザが選択したデバイスを選択状態にする
				if(Global.strUIState != null){
					if(Global.strUIState.Equals("Done")){
						treeView1Refresh();
						myTreeViewFind(Global.strLogicalName);
					}
				}
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		/// <summary>
		/// Whenever the Add button receives focus, focus moves to the tree, so keyboard focus does
		/// not stay on the button; mouse clicks still reach btnAdd_Click.
		/// </summary>
		private void btnAdd_GotFocus(object sender, System.EventArgs e)
		{
			try{
				//btnAdd -> treeView1
				this.ActiveControl = this.treeView1;
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		private void treeView1_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try{
				// The forms that the last selection put in the tabs are disposed, not only removed.
				while(tabPage1.Controls.Count > 0) tabPage1.Controls[0].Dispose();
				while(tabPage2.Controls.Count > 0) tabPage2.Controls[0].Dispose();

				// Only device nodes whose Manufacturer matched Global.strManufacturer carry a Tag;
				// the root, category nodes and "(?)" nodes leave Delete and the tabs disabled.
				if(treeView1.SelectedNode.Tag == null){
					btnDelete.Enabled = false;
					tabControl1.Enabled = false;

				}else{
					btnDelete.Enabled = true;
					tabControl1.Enabled = true;
					// The node text is quoted with ToXPathLiteral, so logical names containing
					// apostrophes still form a valid expression.
					string xpath = "/PointOfServiceConfig/ServiceObject/Device/LogicalName" + 
						"[@Name=" + ToXPathLiteral(treeView1.SelectedNode.Text) + "]";
					XmlNode node_Device = doc.SelectSingleNode(xpath).ParentNode;
					XmlNode node_ServiceObject = doc.SelectSingleNode(xpath).ParentNode.ParentNode;
					string strdevCategory = node_ServiceObject.Attributes.GetNamedItem("Type").Value;
					string strdevName = node_ServiceObject.Attributes.GetNamedItem("Name").Value;
					Global.strLogicalName = treeView1.SelectedNode.Text;

					int i = 0;
					// The loop does not break, so if several entries are equal the last matching
					// index is kept; with no match the index keeps its earlier value.
					for(i=0; i<Global.strAryDevCategory.Length; i++){
						if(Global.strAryDevCategory[i].Equals(strdevCategory)){
							Global.iDevCategory = i;
						}
					}

					// Only LineDisplay also maps the ServiceObject Name to Global.iDevName; the
					// other categories set no name index.
					switch(Global.iDevCategory){
						case 0:		//PosPrinter
							break;

						case 1:		//LineDisplay
							i = 0;
							for(i=0; i<Global.strAryDevName_LineDisplay.Length; i++){
								if(Global.strAryDevName_LineDisplay[i].Equals(strdevName)){
									Global.iDevName = i;
								}
							}
							break;

						case 2:		//CashDrawer
							break;

						case 3:		//Micr
							break;

						case 4:		//CheckScanner
							break;

						case 5:		//ElectronicJournal
							break;
					}
					// Reads the Value attribute of the Property element whose Name is Description
					// under the selected Device.
					Global.strDevDesc = node_Device.SelectSingleNode("Property[@Name='Description']").Attributes.GetNamedItem("Value").Value;


					string strPortName_tmp;
					strPortName_tmp = node_Device.Attributes.GetNamedItem("HardwarePath").Value;
					// Text from the first "(" onward is dropped only when "(" is past position 0;
					// for example "ABC(x)" becomes "ABC", while "(x)" is kept whole.
					if(strPortName_tmp.IndexOf("(") > 0){
						strPortName_tmp = strPortName_tmp.Substring(0, strPortName_tmp.IndexOf("("));
					}
					// The same last-match search maps each serial setting string from the XML to
					// its index in the matching Global array.
					for(i=0; i<Global.strAryPortName.Length; i++){
						if(Global.strAryPortName[i].Equals(strPortName_tmp)){
							Global.iPortName = i;
						}
					}

					i = 0;
					for(i=0; i<Global.strAryBaudRate.Length; i++){
						if(Global.strAryBaudRate[i].Equals(node_Device.SelectSingleNode("Property[@Name='BaudRate']").Attributes.GetNamedItem("Value").Value)){
							Global.iBaudRate = i;
						}
					}

					i = 0;
					for(i=0; i<Global.strAryDataBits.Length; i++){
						if(Global.strAryDataBits[i].Equals(node_Device.SelectSingleNode("Property[@Name='DataBits']").Attributes.GetNamedItem("Value").Value)){
							Global.iDataBits = i;
						}
					}

					i = 0;
					for(i=0; i<Global.strAryStopBits.Length; i++){
						if(Global.strAryStopBits[i].Equals(node_Device.SelectSingleNode("Property[@Name='StopBits']").Attributes.GetNamedItem("Value").Value)){
							Global.iStopBits = i;
						}
					}

					i = 0;
					for(i=0; i<Global.strAryParity.Length; i++){
						if(Global.strAryParity[i].Equals(node_Device.SelectSingleNode("Property[@Name='Parity']").Attributes.GetNamedItem("Value").Value)){
							Global.iParity = i;
						}
					}

					i = 0;
					for(i=0; i<Global.strAryFlowControl.Length; i++){
						if(Global.strAryFlowControl[i].Equals(node_Device.SelectSingleNode("Property[@Name='FlowControl']").Attributes.GetNamedItem("Value").Value)){
							Global.iFlowControl = i;
						}
					}

					// Set only after every Global field above is filled, and before the two forms
					// are created.
					Global.strUIState = "View";



					ImportantProperties impP = new ImportantProperties();
					// A Form must have TopLevel false before it can be added to another control's
					// Controls collection.
					impP.TopLevel = false;
					tabPage1.Controls.Add(impP);
					impP.Show();
					// Disabling every control in the tab leaves the embedded form view-only.
					foreach (Control c in tabPage1.Controls){
						c.Enabled = false;
					}


					ConnectionAndSettings conAndSet = new ConnectionAndSettings();
					conAndSet.TopLevel = false;
					tabPage2.Controls.Add(conAndSet);
					conAndSet.Show();
					foreach (Control c in tabPage2.Controls){
						c.Enabled = false;
					}
				}
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			try{
				// Global fields are reset before the state is set to "Add", so the dialog starts
				// from cleared values, not from the last selected device.
				Global.Global_init();
				Global.strUIState = "Add";
				ImportantProperties impP = new ImportantProperties();
				impP.ShowDialog();
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			try{

				// Top-level nodes have no Parent, so the root cannot be deleted; Delete is enabled
				// only for tagged device nodes.
				if(treeView1.SelectedNode.Parent != null){
					string xpath = "/PointOfServiceConfig/ServiceObject/Device/LogicalName" + 
						"[@Name=" + ToXPathLiteral(treeView1.SelectedNode.Text) + "]";
					DialogResult dr = MessageBox.Show("Delete " + treeView1.SelectedNode.Text + " ?", "Confirm", MessageBoxButtons.YesNo);
					if(dr == DialogResult.Yes){


						XmlNode node_Device = doc.SelectSingleNode(xpath).ParentNode;
						XmlNode node_ServiceObject = doc.SelectSingleNode(xpath).ParentNode.ParentNode;
						//ノードを削除
						node_Device.ParentNode.RemoveChild(node_Device);
						// A ServiceObject is removed together with its last Device, so no empty
						// ServiceObject element stays in the file.
						if(node_ServiceObject.ChildNodes.Count == 0){
							node_ServiceObject.ParentNode.RemoveChild(node_ServiceObject);
						}

						// Saving before the refresh matters because treeView1Refresh reloads doc
						// from the file.
						doc.Save(Global.strConfigurationXml);
						treeView1Refresh();
					}
				}
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		/// <summary>
		/// XPath式で使える文字列リテラルを作成する
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			// A null value becomes '' because concatenating null yields an empty string.
			if(value == null || value.IndexOf("'") < 0){
				return "'" + value + "'";
			}
			// For O'Neil the Replace gives O',"'",'Neil, so the result is concat('O',"'",'Neil'),
			// which XPath evaluates back to O'Neil.
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// treeView1を再描画する
		/// </summary>
		private void treeView1Refresh()
		{
			try{
				// The tree is rebuilt from scratch: root node, one category node per recognised
				// Type, then one node per Device.
				treeView1.Nodes.Clear();		//一旦クリアして

				TreeNode tnOPOSDev = new TreeNode("OPOS Device");		//tree再生成
				treeView1.Nodes.Add(tnOPOSDev);
				TreeNode tn_PosPrinter = null;
				TreeNode tn_LineDisplay = null;
				TreeNode tn_CashDrawer = null;
				TreeNode tn_Micr = null;
				TreeNode tn_CheckScanner = null;
				TreeNode tn_ElectronicJournal = null;

				// Reloading discards any unsaved changes in doc and picks up changes saved by
				// other forms.
				doc.Load(Global.strConfigurationXml);		//xml読み込み
				TreeNode tnLogicalName;

				XmlNodeList ServiceObject = doc.GetElementsByTagName("ServiceObject");
				for (int i=0; i<ServiceObject.Count; i++){
					// A category node is created the first time its Type is seen; ServiceObjects
					// with any other Type get no node, and their devices are skipped below.
					string devCategory = ServiceObject[i].Attributes.GetNamedItem("Type").InnerXml;
					if(devCategory.Equals("PosPrinter")){
						if(tn_PosPrinter == null){
							tn_PosPrinter = new TreeNode("PosPrinter");
							tnOPOSDev.Nodes.Add(tn_PosPrinter);
						}
					}else if(devCategory.Equals("LineDisplay")){
						if(tn_LineDisplay == null){
							tn_LineDisplay = new TreeNode("LineDisplay");
							tnOPOSDev.Nodes.Add(tn_LineDisplay);
						}
					}else if(devCategory.Equals("CashDrawer")){
						if(tn_CashDrawer == null){
							tn_CashDrawer = new TreeNode("CashDrawer");
							tnOPOSDev.Nodes.Add(tn_CashDrawer);
						}
					}else if(devCategory.Equals("Micr")){
						if(tn_Micr == null){
							tn_Micr = new TreeNode("Micr");
							tnOPOSDev.Nodes.Add(tn_Micr);
						}
					}else if(devCategory.Equals("CheckScanner")){
						if(tn_CheckScanner == null){
							tn_CheckScanner = new TreeNode("CheckScanner");
							tnOPOSDev.Nodes.Add(tn_CheckScanner);
						}
					}else if(devCategory.Equals("ElectronicJournal")){
						if(tn_ElectronicJournal == null){
							tn_ElectronicJournal = new TreeNode("ElectronicJournal");
							tnOPOSDev.Nodes.Add(tn_ElectronicJournal);
						}
					}

					// Devices are selected by both Type and Name of the current ServiceObject.
					string xpath = "/PointOfServiceConfig/ServiceObject[@Type=" + ToXPathLiteral(devCategory) + " and @Name=" + ToXPathLiteral(ServiceObject[i].Attributes.GetNamedItem("Name").InnerXml) + "]" + "/" + "Device";
					XmlNodeList Device = doc.SelectNodes(xpath);
					for (int j=0; j<Device.Count; j++){
						//Tree
						if(Device[j].SelectSingleNode("Property[@Name='Manufacturer']") != null){
							if(Device[j].SelectSingleNode("Property[@Name='Manufacturer']").Attributes.GetNamedItem("Value").Value.Equals(Global.strManufacturer)){
								tnLogicalName = new TreeNode(Device[j].SelectSingleNode("LogicalName").Attributes.GetNamedItem("Name").Value);
								tnLogicalName.Tag = Global.strManufacturer;
							}else{
								tnLogicalName = new TreeNode(Device[j].SelectSingleNode("LogicalName").Attributes.GetNamedItem("Name").Value + "(?)");
							}
						}else{
							tnLogicalName = new TreeNode(Device[j].SelectSingleNode("LogicalName").Attributes.GetNamedItem("Name").Value + "(?)");
						}

						if(devCategory.Equals("PosPrinter")){
							tn_PosPrinter.Nodes.Add(tnLogicalName);
						}else if(devCategory.Equals("LineDisplay")){
							tn_LineDisplay.Nodes.Add(tnLogicalName);
						}else if(devCategory.Equals("CashDrawer")){
							tn_CashDrawer.Nodes.Add(tnLogicalName);
						}else if(devCategory.Equals("Micr")){
							tn_Micr.Nodes.Add(tnLogicalName);
						}else if(devCategory.Equals("CheckScanner")){
							tn_CheckScanner.Nodes.Add(tnLogicalName);
						}else if(devCategory.Equals("ElectronicJournal")){
							tn_ElectronicJournal.Nodes.Add(tnLogicalName);
						}
					}
				}
				treeView1.ExpandAll();

				//treeView1再描画後
				while(tabPage1.Controls.Count > 0) tabPage1.Controls[0].Dispose();
				while(tabPage2.Controls.Count > 0) tabPage2.Controls[0].Dispose();
				// After a rebuild no device is selected, so the tabs are emptied and both Delete
				// and the tabs are disabled until AfterSelect enables them.
				tabControl1.SelectedTab = tabPage1;
				btnDelete.Enabled = false;
				tabControl1.Enabled = false;

			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}//end of treeView1Refresh

		/// <summary>
		/// Searches root, category and logical-name levels in order and selects the first node
		/// whose text equals logicalName exactly; names shown with "(?)" never match a plain
		/// logical name.
		/// </summary>
		private void myTreeViewFind(string logicalName)
		{
			// The flag carries the match out of the two outer loops, since break leaves only the
			// innermost one.
			bool fin = false;

			foreach(TreeNode tnOPOSDev in treeView1.Nodes){
				foreach(TreeNode tn_ServiceObject in tnOPOSDev.Nodes){
					foreach(TreeNode tn_LogicalName in tn_ServiceObject.Nodes){
						if(tn_LogicalName.Text.Equals(logicalName)){
							treeView1.SelectedNode = tn_LogicalName;
							fin = true;
							break;
						}
					}
					if(fin){
						break;
					}
				}
				if(fin){
					break;
				}
			}
		}


		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabControl1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(183, 12);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(75, 23);
            this.btnDelete.TabIndex = 0;
            this.btnDelete.Text = "Delete";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(102, 12);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 1;
            this.btnAdd.Text = "Add";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // treeView1
            // 
            this.treeView1.Location = new System.Drawing.Point(12, 41);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(246, 417);
            this.treeView1.TabIndex = 2;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(278, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(410, 450);
            this.tabControl1.TabIndex = 3;
            // 
            // tabPage1
            // 
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(402, 424);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Important Properties";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(402, 424);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Connection And Settings";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(700, 478);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnDelete);
            this.Name = "FormMain";
            this.Text = "SetupPOS for OPOS.NET";
            this.tabControl1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
