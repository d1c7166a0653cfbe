namespace Velvavel.Twain.DS.DirectX.UI {

    partial class XtraFrmVer {

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.lbVersion = new DevExpress.XtraEditors.LabelControl();
            this.lbCopyright = new DevExpress.XtraEditors.LabelControl();
            this.SuspendLayout();
            // 
            // lbVersion
            // 
            this.lbVersion.Appearance.Font = new System.Drawing.Font("Tahoma", 15F);
            this.lbVersion.Appearance.Options.UseFont = true;
            this.lbVersion.Location = new System.Drawing.Point(12, 12);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(102, 24);
            this.lbVersion.TabIndex = 0;
            this.lbVersion.Text = "Ver X.X.X.X";
            // 
            // lbCopyright
            // 
            this.lbCopyright.Appearance.Font = new System.Drawing.Font("Tahoma", 15F);
            this.lbCopyright.Appearance.Options.UseFont = true;
            this.lbCopyright.Location = new System.Drawing.Point(12, 60);
            this.lbCopyright.Name = "lbCopyright";
            this.lbCopyright.Size = new System.Drawing.Size(337, 24);
            this.lbCopyright.TabIndex = 1;
            this.lbCopyright.Text = "ⓒ 2022. (GalteVan) all right reserved.";
            // 
            // XtraFrmVer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(481, 125);
            this.Controls.Add(this.lbCopyright);
            this.Controls.Add(this.lbVersion);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.IconOptions.ShowIcon = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "XtraFrmVer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraEditors.LabelControl lbVersion;
        private DevExpress.XtraEditors.LabelControl lbCopyright;
    }
}
