/*
 * Edits camera capture settings held in public fields. The tuple constructor seeds the fields,
 * Load copies them into the editors and fills the two combo lists, and each change handler writes
 * the edited value back to its field so the owner can read the result later. Exceptions during
 * Load and resolution parsing are written to debug output instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraEditors.Controls;


namespace Velvavel.Twain.DS.DirectX.UI {


	public partial class XtraUserControl : DevExpress.XtraEditors.XtraUserControl {


		/// <summary>
		/// Each handler below keeps these fields in step with its editor.
		/// </summary>
		public bool _IsMouseLCapture;
		public bool _IsMouseRSaveExit;
		public string _MemoryLimitCapture;
		public Size _CamRez;
		List<Size> _AvaCamRezs;
		public XtraUserControl() {
			InitializeComponent();
			this.Load += this.XtraUserControl_Load;
			this.toggleMouseLCap.Toggled += this.toggleMouseLCap_Toggled;
			this.toggleMouseRSavExit.Toggled += this.toggleMouseRSavExit_Toggled;
			this.textEdCapLimit.EditValueChanged += this.textEdCapLimit_EditValueChanged;
			this.cmbEdRez.SelectedIndexChanged += this.cmbEdRez_SelectedIndexChanged;
			this.cmbEdlimit.SelectedIndexChanged += this.CmbEdlimit_SelectedIndexChanged;
		}

		void CmbEdlimit_SelectedIndexChanged(object sender, EventArgs e) {

		}

		/// <summary>
		/// Tuple items map in order: available resolutions, current resolution, left-click capture
		/// flag, right-click save-and-exit flag, capture limit text.
		/// </summary>
		public XtraUserControl(Tuple<List<Size>, Size, bool, bool, string> tuple) : this() {
			_AvaCamRezs = tuple.Item1;
			_CamRez = tuple.Item2;
			_IsMouseLCapture = tuple.Item3;
			_IsMouseRSaveExit = tuple.Item4;
			_MemoryLimitCapture = tuple.Item5;
		}


		void XtraUserControl_Load(object sender, EventArgs e) {
			try {
				this.toggleMouseLCap.IsOn = _IsMouseLCapture;
				this.toggleMouseRSavExit.IsOn = _IsMouseRSaveExit;
				this.textEdCapLimit.Text = _MemoryLimitCapture;

				// Stays -1 when no listed size equals _CamRez, which leaves the combo with no
				// selection.
				int selectedIndex = -1;

				// An empty list leaves the resolution combo unfilled.
				if(_AvaCamRezs.Count > 0) {
					this.cmbEdRez.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
					DevExpress.XtraEditors.Controls.ComboBoxItemCollection resolutions = this.cmbEdRez.Properties.Items;
					resolutions.BeginUpdate();
					try {
						// Pairs each size with its index; Size equality compares both width and
						// height, so a match gives the item's position.
						foreach(var item in _AvaCamRezs.Select((value, index) => (value, index))) {
							resolutions.Add($"{item.Item1.Width}X{item.Item1.Height}");
							if(item.Item1 == _CamRez) {
								selectedIndex = item.Item2;
							}
						}
						// Appended after the loop, so its index equals the list's count.
						resolutions.Add($"2592X1944");
					} finally {
						resolutions.EndUpdate();
					}
					this.cmbEdRez.SelectedIndex = selectedIndex;
				}

				this.cmbEdlimit.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
				var limits = this.cmbEdlimit.Properties.Items;
				limits.BeginUpdate();
				limits.Add("10%");
				limits.Add("20%");
				limits.Add("30%");
				limits.Add("40%");
				limits.Add("50%");
				limits.Add("60%");
				limits.Add("70%");
				limits.Add("80%");
				limits.EndUpdate();
			} catch (Exception ex) {
				MyWin32.MyOutputDebugString($"{ex}");
			}

		}

		void toggleMouseLCap_Toggled(object sender, EventArgs e) {
			var toggleSwitch = sender as DevExpress.XtraEditors.ToggleSwitch;
			if(toggleSwitch != null) {
				this._IsMouseLCapture = toggleSwitch.IsOn;
			}
		}

		void toggleMouseRSavExit_Toggled(object sender, EventArgs e) {
			var toggleSwitch = sender as DevExpress.XtraEditors.ToggleSwitch;
			if(toggleSwitch != null) {
				this._IsMouseRSaveExit = toggleSwitch.IsOn;
			}
		}

		void textEdCapLimit_EditValueChanged(object sender, EventArgs e) {
			var textEdit = sender as DevExpress.XtraEditors.TextEdit;
			if(textEdit != null) {
				this._MemoryLimitCapture = textEdit.Text;
			}
		}

		void cmbEdRez_SelectedIndexChanged(object sender, EventArgs e) {
			try {
				var comboBoxEdit = sender as DevExpress.XtraEditors.ComboBoxEdit;
				if(comboBoxEdit != null) {
					// The item text follows the same "WidthXHeight" form built in Load, e.g.
					// "640X480" splits into 640 and 480.
					var parts = comboBoxEdit.SelectedItem.ToString().Split('X');
					if(parts != null && parts.Length > 0) {
						var width = int.Parse(parts[0]);
						var height = int.Parse(parts[1]);
						// Only positive sizes replace _CamRez; anything else keeps the previous
						// value.
						if(width > 0 && height > 0) {
							this._CamRez = new System.Drawing.Size(width, height);
						}
					}
				}
			} catch (Exception ex) {
				MyWin32.MyOutputDebugString($"{ex}");
			}
		}

	}

}
