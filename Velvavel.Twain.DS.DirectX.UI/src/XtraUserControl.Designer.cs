namespace Velvavel.Twain.DS.DirectX.UI {

	partial class XtraUserControl {

		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.tablePanel1 = new DevExpress.Utils.Layout.TablePanel();
			this.panelCtrl = new DevExpress.XtraEditors.PanelControl();
			this.cmbEdlimit = new DevExpress.XtraEditors.ComboBoxEdit();
			this.toggleMouseRSavExit = new DevExpress.XtraEditors.ToggleSwitch();
			this.labelControl5 = new DevExpress.XtraEditors.LabelControl();
			this.labelControl6 = new DevExpress.XtraEditors.LabelControl();
			this.toggleMouseLCap = new DevExpress.XtraEditors.ToggleSwitch();
			this.textEdCapLimit = new DevExpress.XtraEditors.TextEdit();
			this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
			this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
			this.cmbEdRez = new DevExpress.XtraEditors.ComboBoxEdit();
			((System.ComponentModel.ISupportInitialize)(this.tablePanel1)).BeginInit();
			this.tablePanel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelCtrl)).BeginInit();
			this.panelCtrl.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbEdlimit.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.toggleMouseRSavExit.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.toggleMouseLCap.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.textEdCapLimit.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.cmbEdRez.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// tablePanel1
			// 
			this.tablePanel1.Columns.AddRange(new DevExpress.Utils.Layout.TablePanelColumn[] {
				new DevExpress.Utils.Layout.TablePanelColumn(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 40F),
				new DevExpress.Utils.Layout.TablePanelColumn(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 60F)});
			this.tablePanel1.Controls.Add(this.panelCtrl);
			this.tablePanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tablePanel1.Location = new System.Drawing.Point(0, 0);
			this.tablePanel1.Name = "tablePanel1";
			this.tablePanel1.Rows.AddRange(new DevExpress.Utils.Layout.TablePanelRow[] {
				new DevExpress.Utils.Layout.TablePanelRow(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 25F),
				new DevExpress.Utils.Layout.TablePanelRow(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 25F),
				new DevExpress.Utils.Layout.TablePanelRow(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 25F),
				new DevExpress.Utils.Layout.TablePanelRow(DevExpress.Utils.Layout.TablePanelEntityStyle.Relative, 25F)});
			this.tablePanel1.Size = new System.Drawing.Size(1280, 720);
			this.tablePanel1.TabIndex = 0;
			// 
			// panelCtrl
			// 
			this.tablePanel1.SetColumn(this.panelCtrl, 0);
			this.tablePanel1.SetColumnSpan(this.panelCtrl, 2);
			this.panelCtrl.Controls.Add(this.cmbEdlimit);
			this.panelCtrl.Controls.Add(this.toggleMouseRSavExit);
			this.panelCtrl.Controls.Add(this.labelControl5);
			this.panelCtrl.Controls.Add(this.labelControl6);
			this.panelCtrl.Controls.Add(this.toggleMouseLCap);
			this.panelCtrl.Controls.Add(this.textEdCapLimit);
			this.panelCtrl.Controls.Add(this.labelControl4);
			this.panelCtrl.Controls.Add(this.labelControl2);
			this.panelCtrl.Controls.Add(this.cmbEdRez);
			this.panelCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelCtrl.Location = new System.Drawing.Point(3, 3);
			this.panelCtrl.Name = "panelCtrl";
			this.tablePanel1.SetRow(this.panelCtrl, 0);
			this.tablePanel1.SetRowSpan(this.panelCtrl, 4);
			this.panelCtrl.Size = new System.Drawing.Size(1274, 714);
			this.panelCtrl.TabIndex = 0;
			// 
			// cmbEdlimit
			// 
			this.cmbEdlimit.Location = new System.Drawing.Point(105, 254);
			this.cmbEdlimit.Name = "cmbEdlimit";
			this.cmbEdlimit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
				new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
			this.cmbEdlimit.Size = new System.Drawing.Size(100, 20);
			this.cmbEdlimit.TabIndex = 33;
			// 
			// toggleMouseRSavExit
			// 
			this.toggleMouseRSavExit.Location = new System.Drawing.Point(105, 159);
			this.toggleMouseRSavExit.Name = "toggleMouseRSavExit";
			this.toggleMouseRSavExit.Properties.OffText = "Off";
			this.toggleMouseRSavExit.Properties.OnText = "On";
			this.toggleMouseRSavExit.Size = new System.Drawing.Size(100, 25);
			this.toggleMouseRSavExit.TabIndex = 32;
			// 
			// labelControl5
			// 
			this.labelControl5.Location = new System.Drawing.Point(29, 142);
			this.labelControl5.Name = "labelControl5";
			this.labelControl5.Size = new System.Drawing.Size(127, 14);
			this.labelControl5.TabIndex = 31;
			this.labelControl5.Text = "Mouse R Btn - SaveExit";
			// 
			// labelControl6
			// 
			this.labelControl6.Location = new System.Drawing.Point(29, 73);
			this.labelControl6.Name = "labelControl6";
			this.labelControl6.Size = new System.Drawing.Size(123, 14);
			this.labelControl6.TabIndex = 30;
			this.labelControl6.Text = "Mouse L Btn - Capture";
			// 
			// toggleMouseLCap
			// 
			this.toggleMouseLCap.Location = new System.Drawing.Point(105, 93);
			this.toggleMouseLCap.Name = "toggleMouseLCap";
			this.toggleMouseLCap.Properties.OffText = "Off";
			this.toggleMouseLCap.Properties.OnText = "On";
			this.toggleMouseLCap.Size = new System.Drawing.Size(100, 25);
			this.toggleMouseLCap.TabIndex = 29;
			// 
			// textEdCapLimit
			// 
			this.textEdCapLimit.EditValue = "0";
			this.textEdCapLimit.Location = new System.Drawing.Point(105, 215);
			this.textEdCapLimit.Name = "textEdCapLimit";
			this.textEdCapLimit.Size = new System.Drawing.Size(100, 20);
			this.textEdCapLimit.TabIndex = 28;
			// 
			// labelControl4
			// 
			this.labelControl4.Location = new System.Drawing.Point(29, 196);
			this.labelControl4.Name = "labelControl4";
			this.labelControl4.Size = new System.Drawing.Size(72, 14);
			this.labelControl4.TabIndex = 27;
			this.labelControl4.Text = "Capture Limit";
			// 
			// labelControl2
			// 
			this.labelControl2.Location = new System.Drawing.Point(29, 30);
			this.labelControl2.Name = "labelControl2";
			this.labelControl2.Size = new System.Drawing.Size(56, 14);
			this.labelControl2.TabIndex = 26;
			this.labelControl2.Text = "Resolution";
			// 
			// cmbEdRez
			// 
			this.cmbEdRez.Location = new System.Drawing.Point(105, 27);
			this.cmbEdRez.Name = "cmbEdRez";
			this.cmbEdRez.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
				new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
			this.cmbEdRez.Size = new System.Drawing.Size(100, 20);
			this.cmbEdRez.TabIndex = 25;
			// 
			// XtraUserControl
			// 
			this.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
			this.Appearance.Options.UseBackColor = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
			this.Controls.Add(this.tablePanel1);
			this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			this.Name = "XtraUserControl";
			this.Size = new System.Drawing.Size(1280, 720);
			((System.ComponentModel.ISupportInitialize)(this.tablePanel1)).EndInit();
			this.tablePanel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelCtrl)).EndInit();
			this.panelCtrl.ResumeLayout(false);
			this.panelCtrl.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbEdlimit.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.toggleMouseRSavExit.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.toggleMouseLCap.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.textEdCapLimit.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.cmbEdRez.Properties)).EndInit();
			this.ResumeLayout(false);
		}

		private DevExpress.Utils.Layout.TablePanel tablePanel1;
		private DevExpress.XtraEditors.PanelControl panelCtrl;
		private DevExpress.XtraEditors.ToggleSwitch toggleMouseRSavExit;
		private DevExpress.XtraEditors.LabelControl labelControl5;
		private DevExpress.XtraEditors.LabelControl labelControl6;
		private DevExpress.XtraEditors.ToggleSwitch toggleMouseLCap;
		private DevExpress.XtraEditors.LabelControl labelControl4;
		private DevExpress.XtraEditors.LabelControl labelControl2;
		private DevExpress.XtraEditors.ComboBoxEdit cmbEdRez;
		private DevExpress.XtraEditors.TextEdit textEdCapLimit;
		private DevExpress.XtraEditors.ComboBoxEdit cmbEdlimit;
	}
}
