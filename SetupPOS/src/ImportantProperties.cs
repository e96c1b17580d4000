using System;
using System.Windows.Forms;

namespace SetupPOS
{
	/// <summary>
	/// The device's category, device name, logical name and description. In "View" FormMain embeds
	/// it read-only; in "Add" it is the first step of a new device, followed by ConnectionAndSettings.
	/// </summary>
	public class ImportantProperties : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox cboDevCategory;
		private System.Windows.Forms.ComboBox cboDevName;
		private System.Windows.Forms.TextBox txtLogicalName;
		private System.Windows.Forms.TextBox txtDevDesc;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnCancel;

		public ImportantProperties()
		{
			InitializeComponent();
			cboDevCategory.Items.AddRange(Global.strAryDevCategory);
			cboDevCategory.SelectedIndex = Global.iDevCategory;
			if(cboDevName.Items.Count > Global.iDevName){
				cboDevName.SelectedIndex = Global.iDevName;
			}
			txtLogicalName.Text = Global.strLogicalName;
			txtDevDesc.Text = Global.strDevDesc;
			if(Global.strUIState == "View"){
				FormBorderStyle = FormBorderStyle.None;
				btnNext.Visible = false;
				btnCancel.Visible = false;
			}
		}

		private void cboDevCategory_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Only LineDisplay has a service object of this product.
			cboDevName.Items.Clear();
			if(cboDevCategory.SelectedIndex == 1){
				cboDevName.Items.AddRange(Global.strAryDevName_LineDisplay);
				cboDevName.SelectedIndex = 0;
			}
		}

		private void btnNext_Click(object sender, System.EventArgs e)
		{
			try{
				if(cboDevName.SelectedIndex < 0){
					MessageBox.Show("Select a device name.");
					return;
				}
				if(txtLogicalName.Text.Trim().Length == 0){
					MessageBox.Show("Enter a logical name.");
					return;
				}
				Global.iDevCategory = cboDevCategory.SelectedIndex;
				Global.iDevName = cboDevName.SelectedIndex;
				Global.strLogicalName = txtLogicalName.Text.Trim();
				Global.strDevDesc = txtDevDesc.Text;

				ConnectionAndSettings conAndSet = new ConnectionAndSettings();
				if(conAndSet.ShowDialog() == DialogResult.OK){
					DialogResult = DialogResult.OK;
				}
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.cboDevCategory = new System.Windows.Forms.ComboBox();
			this.cboDevName = new System.Windows.Forms.ComboBox();
			this.txtLogicalName = new System.Windows.Forms.TextBox();
			this.txtDevDesc = new System.Windows.Forms.TextBox();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 20);
			this.label1.Text = "Device Category";
			// 
			// cboDevCategory
			// 
			this.cboDevCategory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDevCategory.Location = new System.Drawing.Point(140, 17);
			this.cboDevCategory.Name = "cboDevCategory";
			this.cboDevCategory.Size = new System.Drawing.Size(240, 20);
			this.cboDevCategory.TabIndex = 0;
			this.cboDevCategory.SelectedIndexChanged += new System.EventHandler(this.cboDevCategory_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(12, 60);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 20);
			this.label2.Text = "Device Name";
			// 
			// cboDevName
			// 
			this.cboDevName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDevName.Location = new System.Drawing.Point(140, 57);
			this.cboDevName.Name = "cboDevName";
			this.cboDevName.Size = new System.Drawing.Size(240, 20);
			this.cboDevName.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(12, 100);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 20);
			this.label3.Text = "Logical Name";
			// 
			// txtLogicalName
			// 
			this.txtLogicalName.Location = new System.Drawing.Point(140, 97);
			this.txtLogicalName.Name = "txtLogicalName";
			this.txtLogicalName.Size = new System.Drawing.Size(240, 20);
			this.txtLogicalName.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(12, 140);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(120, 20);
			this.label4.Text = "Description";
			// 
			// txtDevDesc
			// 
			this.txtDevDesc.Location = new System.Drawing.Point(140, 137);
			this.txtDevDesc.Name = "txtDevDesc";
			this.txtDevDesc.Size = new System.Drawing.Size(240, 20);
			this.txtDevDesc.TabIndex = 3;
			// 
			// btnNext
			// 
			this.btnNext.Location = new System.Drawing.Point(224, 380);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(75, 23);
			this.btnNext.TabIndex = 4;
			this.btnNext.Text = "Next >";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(305, 380);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			// 
			// ImportantProperties
			// 
			this.AcceptButton = this.btnNext;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(396, 418);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cboDevCategory);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cboDevName);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.txtLogicalName);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.txtDevDesc);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ImportantProperties";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Important Properties";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
