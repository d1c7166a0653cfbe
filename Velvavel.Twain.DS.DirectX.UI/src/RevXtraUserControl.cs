/*
 * A DevExpress settings panel for camera capture options: a resolution list, two mouse-button
 * check boxes and a memory-limit list. The tuple constructor stores the starting values in fields,
 * and the Load handler later builds the lists from them and selects the matching entries. After
 * that, each control's change handler writes the user's choice back into the same fields, so the
 * fields always hold the current settings. A test-mode flag switches the memory-limit list between
 * seven entries and four, and it also switches the index-to-value mapping used by the matching
 * handler.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using System;
using System.Collections.Generic;

namespace Velvavel.Twain.DS.DirectX.UI
{
    public class RevXtraUserControl : DevExpress.XtraEditors.XtraUserControl
    {
        public bool _IsMouseLCapture;
        public bool _IsMouseRSaveExit;
        public string _MemoryLimitCapture;
        public System.Drawing.Size _CamRez;
        /// <summary>
        /// Filled only from the tuple's first item. The parameterless constructor leaves it null,
        /// so InitCmbRez throws on its first Find, the catch logs it, and no resolutions are
        /// listed.
        /// </summary>
        List<System.Drawing.Size> _AvaCamRezs;
        /// <summary>
        /// Must be true, together with the camera offering 2560 × 1440, for that resolution to be
        /// listed.
        /// </summary>
        bool _Ava5MPCapture;
        /// <summary>
        /// Chooses the seven-entry memory-limit list and mapping when true and the four-entry ones
        /// when false. InitCmbLimit and CmbEdLimit_SelectedIndexChanged both read it, so it must
        /// not change between Load and user edits.
        /// </summary>
        bool _ModeTestSendImg;
        public string _IsVwMode;
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.PanelControl panelCtrl;
        private DevExpress.XtraEditors.XtraScrollableControl xtraScrollCtrl;
        private DevExpress.XtraEditors.CheckEdit chkEdR;
        private DevExpress.XtraEditors.CheckEdit chkEdL;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEdRez;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEdLimit;
        private DevExpress.Utils.Behaviors.BehaviorManager behaviorManager1;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        /// <summary>
        /// Handlers are attached only after InitializeComponent, because the controls do not exist
        /// before it. Any exception is logged and swallowed, which can leave the control partly
        /// wired.
        /// </summary>
        public RevXtraUserControl()
        {
            try
            {
                InitializeComponent();

                Load += RevXtraUserControl_Load;
                cmbEdLimit.SelectedIndexChanged += CmbEdLimit_SelectedIndexChanged;
                cmbEdRez.SelectedIndexChanged += CmbEdRez_SelectedIndexChanged;
                chkEdL.CheckedChanged += ChkEdL_CheckedChanged;
                chkEdR.CheckedChanged += ChkEdR_CheckedChanged;
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Runs this() first, so the handlers and Load are already attached before the fields are
        /// set. Load fires later, when the control is created, so it sees these values. Item order
        /// is: available sizes, current size, left-click flag, right-click flag, memory-limit
        /// string, 5MP flag, test-mode flag.
        /// </summary>
        public RevXtraUserControl(System.Tuple<
            System.Collections.Generic.List<System.Drawing.Size>, System.Drawing.Size, bool,
            bool, string, bool, bool
            > tuple) : this()
        {
            try
            {
                // Cam Available Realsoution List
                _AvaCamRezs = tuple.Item1;
                // Settting Realsolution
                _CamRez = tuple.Item2;
                // Setting Mouse Button - Left
                _IsMouseLCapture = tuple.Item3;
                // Setting Mouse Button - Right (Save, Exit)
                _IsMouseRSaveExit = tuple.Item4;
                // Setting Memory Limit
                _MemoryLimitCapture = tuple.Item5;
                // Setting 5MP
                _Ava5MPCapture = tuple.Item6;
                // true Send Image... MemLimit Fixed Item Set
                _ModeTestSendImg = tuple.Item7;
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }

        /// <summary>
        /// Builds the resolution list before setting the check boxes and the limit list. Setting
        /// Checked raises the CheckedChanged handlers, which copy the same value back into the
        /// fields, so they stay unchanged.
        /// </summary>
        void RevXtraUserControl_Load(object sender, System.EventArgs e)
        {
 
            try
            {
                // Selecting an entry here raises CmbEdRez_SelectedIndexChanged, which rewrites
                // _CamRez from the chosen label. If the FHD or 2560 × 1440 fallback picks HD,
                // _CamRez becomes 1280 × 720.
                InitCmbRez();

                chkEdL.Checked = _IsMouseLCapture;
                chkEdR.Checked = _IsMouseRSaveExit;

                // Setting SelectedIndex inside raises CmbEdLimit_SelectedIndexChanged, which maps
                // the index back to a string. For example, "1200" in normal mode selects index 1,
                // and index 1 maps back to "1200".
                InitCmbLimit();
 
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }

        void ChkEdR_CheckedChanged(object sender, System.EventArgs e)
        {
            _IsMouseRSaveExit = chkEdR.Checked;
        }

        void ChkEdL_CheckedChanged(object sender, System.EventArgs e)
        {
            _IsMouseLCapture = chkEdL.Checked;
        }

        /// <summary>
        /// Turns the chosen label back into a size. For example, the FHD label yields 1920 × 1080.
        /// </summary>
        void CmbEdRez_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                DevExpress.XtraEditors.ComboBoxEdit cb = sender as DevExpress.XtraEditors.ComboBoxEdit;
                if (cb != null)
                {
                    // Starts as 0 × 0, so a label matching none of the four branches stores 0 × 0
                    // in _CamRez.
                    System.Drawing.Size sz = new System.Drawing.Size();
                    if (cb.SelectedItem.ToString().Equals(DefGrp.STR_5M_WIDE))
                    {
                        sz.Width = 2560;
                        sz.Height = 1440;
                    }
                    else if (cb.SelectedItem.ToString().Equals(DefGrp.STR_FHD))
                    {
                        sz.Width = 1920;
                        sz.Height = 1080;
                    }
                    else if (cb.SelectedItem.ToString().Equals(DefGrp.STR_HD))
                    {
                        sz.Width = 1280;
                        sz.Height = 720;
                    }
                    else if (cb.SelectedItem.ToString().Equals(DefGrp.STR_VGA))
                    {
                        sz.Width = 640;
                        sz.Height = 480;
                    }
                    _CamRez = sz;
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Test-mode mapping. Indexes 0–6 follow the seven entries added by
        /// InitCmbLimitTestMemLimit, running from 600 up to 1350 in steps of 150, and the last
        /// entry, "Disable", maps to "0".
        /// </summary>
        void CmbEdLimit_SelIndexChanged(object sender, System.EventArgs e)
        {
            MyWin32.MyOutputDebugString("...RevXtraUserControl::CmbEdLimit_SelIndexChanged");
            try
            {
                DevExpress.XtraEditors.ComboBoxEdit cb = sender as DevExpress.XtraEditors.ComboBoxEdit;
                if (cb != null)
                {
                    // Preset so that an index outside 0–6, such as -1 for no selection, leaves
                    // "0".
                    _MemoryLimitCapture = "0";
                    switch (cb.SelectedIndex)
                    {
                        case 0:
                            _MemoryLimitCapture = "600";
                            break;
                        case 1:
                            _MemoryLimitCapture = "750";
                            break;
                        case 2:
                            _MemoryLimitCapture = "900";
                            break;
                        case 3:
                            _MemoryLimitCapture = "1050";
                            break;
                        case 4:
                            _MemoryLimitCapture = "1200";
                            break;
                        case 5:
                            _MemoryLimitCapture = "1350";
                            break;
                        case 6:
                            _MemoryLimitCapture = "0";
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Handles the limit list in both modes. It forwards to the seven-entry mapping in test
        /// mode; otherwise it maps the four entries from InitCmbLimit.
        /// </summary>
        private void CmbEdLimit_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            MyWin32.MyOutputDebugString("...RevXtraUserControl::CmbEdLimit_SelectedIndexChanged");
            try
            {
                // TEST에서는 7가지를 사용하도록 제어한다.
                if (_ModeTestSendImg)
                {
                    CmbEdLimit_SelIndexChanged(sender, e);
                    return;
                }
                // 메모리 제한은 50% 60%를 사용하지 않는다.
                DevExpress.XtraEditors.ComboBoxEdit cb = sender as DevExpress.XtraEditors.ComboBoxEdit;
                if (cb != null)
                {
                    // Any index other than 0–3, including -1, leaves "0".
                    _MemoryLimitCapture = "0";
                    switch (cb.SelectedIndex)
                    {
                        case 0:
                            _MemoryLimitCapture = "1050";
                            break;
                        case 1:
                            _MemoryLimitCapture = "1200";
                            break;
                        case 2:
                            _MemoryLimitCapture = "1350";
                            break;
                        case 3:
                            _MemoryLimitCapture = "0";
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Items are added in the fixed order VGA, HD, FHD, 2560 x 1440, each only when offered, so
        /// the selection code below finds items by their label, not their position.
        /// </summary>
        void InitCmbRez()
        {
            MyWin32.MyOutputDebugString("...RevXtraUserControl::InitCmbRez");
            try
            {
                System.Drawing.Size szVGA = new System.Drawing.Size(640, 480);
                System.Drawing.Size szHD = new System.Drawing.Size(1280, 720);
                System.Drawing.Size szFHD = new System.Drawing.Size(1920, 1080);
                System.Drawing.Size sz5MP_WIDE = new System.Drawing.Size(2560, 1440);
                DevExpress.XtraEditors.Repository.RepositoryItemComboBox cbItems = cmbEdRez.Properties;
                // Paired with EndUpdate so the list redraws once after all items are added.
                cbItems.BeginUpdate();
                // VGA(640 × 480) 지원 시 출력
                System.Drawing.Size sz = _AvaCamRezs.Find(x => x.Width.Equals(szVGA.Width) && x.Height.Equals(szVGA.Height));
                if (sz.Width > 0 && sz.Height > 0)
                    cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(DefGrp.STR_VGA));
                // HD(1280 × 720) 지원 시 출력
                sz = _AvaCamRezs.Find(x => x.Width.Equals(szHD.Width) && x.Height.Equals(szHD.Height));
                if (sz.Width > 0 && sz.Height > 0)
                    cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(DefGrp.STR_HD));
                // FHD(1920 × 1080) 지원 시 출력
                sz = _AvaCamRezs.Find(x => x.Width.Equals(szFHD.Width) && x.Height.Equals(szFHD.Height));
                if (sz.Width > 0 && sz.Height > 0)
                    cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(DefGrp.STR_FHD));

                // 2560 × 1440 해상도는 5MP 설정이 있는 경우에만 출력
                sz = _AvaCamRezs.Find(x => x.Width.Equals(sz5MP_WIDE.Width) && x.Height.Equals(sz5MP_WIDE.Height));
                // Both checks must pass: the camera lists 2560 × 1440 and the 5MP flag is set.
                // With the flag false, the size is left out even when the camera offers it.
                if (sz.Width > 0 && sz.Height > 0)
                {
                    if (_Ava5MPCapture)
                        cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(DefGrp.STR_5M_WIDE));
                }
                cbItems.EndUpdate();
                // Clears the selection so that a _CamRez matching none of the four sizes below
                // leaves nothing selected.
                cmbEdRez.SelectedIndex = -1;
                // The position of a label in the list, or -1 when it was not added.
                int IndexOf(string label)
                {
                    for (int i = 0; i < cbItems.Items.Count; i++)
                        if (cbItems.Items[i].ToString().Equals(label))
                            return i;
                    return -1;
                }

                // Entries are looked up by label because absent sizes shift positions. Example: a
                // camera offering only VGA and HD, with _CamRez at 1920 × 1080, gives the list
                // [VGA, HD]. FHD's index is then -1, so the selection falls back to HD at index 1.
                if ((_CamRez.Width.Equals(szVGA.Width) && _CamRez.Height.Equals(szVGA.Height))) // VGA 일 경우
                {
                    cmbEdRez.SelectedIndex = IndexOf(DefGrp.STR_VGA);
                }
                else if ((_CamRez.Width.Equals(szHD.Width) && _CamRez.Height.Equals(szHD.Height))) // HD <- 720p (1280 × 720)
                {
                    cmbEdRez.SelectedIndex = IndexOf(DefGrp.STR_HD);
                }
                else if ((_CamRez.Width.Equals(szFHD.Width) && _CamRez.Height.Equals(szFHD.Height))) // FHD <- 1080p (1920 × 1080)
                {
                    // Falls back to HD when FHD is not listed.
                    int fhd = IndexOf(DefGrp.STR_FHD);
                    cmbEdRez.SelectedIndex = fhd >= 0 ? fhd : IndexOf(DefGrp.STR_HD);
                }
                else if ((_CamRez.Width.Equals(sz5MP_WIDE.Width) && _CamRez.Height.Equals(sz5MP_WIDE.Height))) // 5mp : 1440p
                {
                    int wide = IndexOf(DefGrp.STR_5M_WIDE);
                    // When the 5MP flag is false the wide entry is never added, so a stored 2560 ×
                    // 1440 selects HD. If HD is also absent, the index is -1.
                    cmbEdRez.SelectedIndex = wide >= 0 ? wide : IndexOf(DefGrp.STR_HD); // 최소한 HD 선택하도록 처리
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Fills the seven-entry test list and selects the entry for the stored value. Positions
        /// must match the switch in CmbEdLimit_SelIndexChanged.
        /// </summary>
        void InitCmbLimitTestMemLimit()
        {
            try
            {
                DevExpress.XtraEditors.Repository.RepositoryItemComboBox cbItems = cmbEdLimit.Properties;
                cbItems.Items.BeginUpdate();
                // cmbEdLimit.SelectedIndex 와 순서대로 처리
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 60 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 50 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 40 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 30 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 20 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 10 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem("Disable"));
                cbItems.Items.EndUpdate();

                // A null or empty value leaves nothing selected and skips parsing.
                if (!string.IsNullOrEmpty(_MemoryLimitCapture))
                {
                    // A non-numeric string makes Int32.Parse throw; the catch logs it and no entry
                    // is selected.
                    switch (System.Int32.Parse(_MemoryLimitCapture))
                    {
                        case 600:
                            cmbEdLimit.SelectedIndex = 0; // 메모리 사용 제한 600MB
                            break;
                        case 750:
                            cmbEdLimit.SelectedIndex = 1; // 메모리 사용 제한 750MB
                            break;
                        case 900:
                            cmbEdLimit.SelectedIndex = 2; // 메모리 사용 제한 900MB
                            break;
                        case 1050:
                            cmbEdLimit.SelectedIndex = 3; // 메모리 사용 제한 1050MB
                            break;
                        case 1200:
                            cmbEdLimit.SelectedIndex = 4; // 메모리 사용 제한 1200MB
                            break;
                        case 1350:
                            cmbEdLimit.SelectedIndex = 5; // 메모리 사용 제한 1350MB
                            break;
                        case 0:
                            cmbEdLimit.SelectedIndex = 6; // 메모리 사용 제한 해제
                            break;
                        default:
                            // Values outside the seven listed ones, for example 500, clear the
                            // selection.
                            cmbEdLimit.SelectedIndex = -1;
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }
        /// <summary>
        /// Fills the normal four-entry list, unless test mode hands off to the seven-entry version.
        /// Positions must match the switch in CmbEdLimit_SelectedIndexChanged.
        /// </summary>
        void InitCmbLimit()
        {
            try
            {
                // TEST에서는 7가지를 사용하도록 제어한다.
                if (_ModeTestSendImg)
                {
                    InitCmbLimitTestMemLimit();
                    return;
                }
                DevExpress.XtraEditors.Repository.RepositoryItemComboBox cbItems = cmbEdLimit.Properties;
                cbItems.Items.BeginUpdate();
                // cmbEdLimit.SelectedIndex 와 순서대로 처리
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 30 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 20 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem(" 10 %"));
                cbItems.Items.Add(new DevExpress.XtraEditors.Controls.ComboBoxItem("Disable"));
                cbItems.Items.EndUpdate();

                if (!string.IsNullOrEmpty(_MemoryLimitCapture))
                {
                    // Only 1050, 1200, 1350 and 0 have entries here. A value such as 600, which
                    // the test list accepts, falls to the default case and selects nothing.
                    switch (System.Int32.Parse(_MemoryLimitCapture))
                    {
                        case 1050:
                            cmbEdLimit.SelectedIndex = 0; // 메모리 사용 제한 1050
                            break;
                        case 1200:
                            cmbEdLimit.SelectedIndex = 1; // 메모리 사용 제한 1200
                            break;
                        case 1350:
                            cmbEdLimit.SelectedIndex = 2; // 메모리 사용 제한 1350
                            break;
                        case 0:
                            cmbEdLimit.SelectedIndex = 3; // 메모리 사용 제한 해제
                            break;
                        default:
                            cmbEdLimit.SelectedIndex = -1;
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                MyWin32.MyOutputDebugString($"{exc}");
            }
        }

        /// <summary>
        /// behaviorManager1 is created with the components container, so disposing components also
        /// disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the labels, check boxes and two empty combo boxes. The lists are filled only at
        /// Load. Each BeginInit or SuspendLayout is paired with an EndInit or ResumeLayout at the
        /// end, so changes to the layout should keep those pairs together.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelCtrl = new DevExpress.XtraEditors.PanelControl();
            this.xtraScrollCtrl = new DevExpress.XtraEditors.XtraScrollableControl();
            this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
            this.cmbEdLimit = new DevExpress.XtraEditors.ComboBoxEdit();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            this.chkEdR = new DevExpress.XtraEditors.CheckEdit();
            this.chkEdL = new DevExpress.XtraEditors.CheckEdit();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.cmbEdRez = new DevExpress.XtraEditors.ComboBoxEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.behaviorManager1 = new DevExpress.Utils.Behaviors.BehaviorManager(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.panelCtrl)).BeginInit();
            this.panelCtrl.SuspendLayout();
            this.xtraScrollCtrl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEdLimit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEdR.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEdL.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEdRez.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.behaviorManager1)).BeginInit();
            this.SuspendLayout();
            // 
            // panelCtrl
            // 
            this.panelCtrl.Controls.Add(this.xtraScrollCtrl);
            this.panelCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelCtrl.Location = new System.Drawing.Point(0, 0);
            this.panelCtrl.Name = "panelCtrl";
            this.panelCtrl.Size = new System.Drawing.Size(640, 480);
            this.panelCtrl.TabIndex = 0;
            // 
            // xtraScrollCtrl
            // 
            this.xtraScrollCtrl.Controls.Add(this.labelControl4);
            this.xtraScrollCtrl.Controls.Add(this.cmbEdLimit);
            this.xtraScrollCtrl.Controls.Add(this.labelControl3);
            this.xtraScrollCtrl.Controls.Add(this.chkEdR);
            this.xtraScrollCtrl.Controls.Add(this.chkEdL);
            this.xtraScrollCtrl.Controls.Add(this.labelControl2);
            this.xtraScrollCtrl.Controls.Add(this.cmbEdRez);
            this.xtraScrollCtrl.Controls.Add(this.labelControl1);
            this.xtraScrollCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.xtraScrollCtrl.Location = new System.Drawing.Point(2, 2);
            this.xtraScrollCtrl.Name = "xtraScrollCtrl";
            this.xtraScrollCtrl.Size = new System.Drawing.Size(636, 476);
            this.xtraScrollCtrl.TabIndex = 0;
            // 
            // labelControl4
            // 
            this.labelControl4.Appearance.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl4.Appearance.Options.UseFont = true;
            this.labelControl4.Location = new System.Drawing.Point(17, 286);
            this.labelControl4.Name = "labelControl4";
            this.labelControl4.Size = new System.Drawing.Size(448, 23);
            this.labelControl4.TabIndex = 8;
            this.labelControl4.Text = "Limit capture to the following percentage of memory:";
            // 
            // cmbEdLimit
            // 
            this.cmbEdLimit.Location = new System.Drawing.Point(17, 322);
            this.cmbEdLimit.Name = "cmbEdLimit";
            this.cmbEdLimit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbEdLimit.Size = new System.Drawing.Size(188, 20);
            this.cmbEdLimit.TabIndex = 7;
            // 
            // labelControl3
            // 
            this.labelControl3.Appearance.Font = new System.Drawing.Font("Tahoma", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl3.Appearance.Options.UseFont = true;
            this.labelControl3.Location = new System.Drawing.Point(17, 247);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size(313, 33);
            this.labelControl3.TabIndex = 6;
            this.labelControl3.Text = "Image Capture Limitations";
            // 
            // chkEdR
            // 
            this.chkEdR.Location = new System.Drawing.Point(17, 197);
            this.chkEdR.Name = "chkEdR";
            this.chkEdR.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 15F);
            this.chkEdR.Properties.Appearance.Options.UseFont = true;
            this.chkEdR.Properties.Caption = " Send to Viewer by right - clicking";
            this.chkEdR.Size = new System.Drawing.Size(441, 28);
            this.chkEdR.TabIndex = 4;
            // 
            // chkEdL
            // 
            this.chkEdL.Location = new System.Drawing.Point(17, 153);
            this.chkEdL.Name = "chkEdL";
            this.chkEdL.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 15F);
            this.chkEdL.Properties.Appearance.Options.UseFont = true;
            this.chkEdL.Properties.Caption = " Capture by clicking the Left Mouse button";
            this.chkEdL.Size = new System.Drawing.Size(532, 28);
            this.chkEdL.TabIndex = 3;
            // 
            // labelControl2
            // 
            this.labelControl2.Appearance.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl2.Appearance.Options.UseFont = true;
            this.labelControl2.Location = new System.Drawing.Point(17, 74);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(169, 23);
            this.labelControl2.TabIndex = 2;
            this.labelControl2.Text = "Choose a resolution.";
            // 
            // cmbEdRez
            // 
            this.cmbEdRez.Location = new System.Drawing.Point(17, 112);
            this.cmbEdRez.Name = "cmbEdRez";
            this.cmbEdRez.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbEdRez.Size = new System.Drawing.Size(188, 20);
            this.cmbEdRez.TabIndex = 1;
            // 
            // labelControl1
            // 
            this.labelControl1.Appearance.Font = new System.Drawing.Font("Tahoma", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelControl1.Appearance.Options.UseFont = true;
            this.labelControl1.Location = new System.Drawing.Point(17, 26);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(83, 33);
            this.labelControl1.TabIndex = 0;
            this.labelControl1.Text = "Setting";
            // 
            // RevXtraUserControl
            // 
            this.Controls.Add(this.panelCtrl);
            this.Name = "RevXtraUserControl";
            this.Size = new System.Drawing.Size(640, 480);
            ((System.ComponentModel.ISupportInitialize)(this.panelCtrl)).EndInit();
            this.panelCtrl.ResumeLayout(false);
            this.xtraScrollCtrl.ResumeLayout(false);
            this.xtraScrollCtrl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEdLimit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEdR.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkEdL.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEdRez.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.behaviorManager1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
