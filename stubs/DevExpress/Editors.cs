// Stand-in for the DevExpress WinForms controls that the camera data source UI
// (Velvavel.Twain.DS.DirectX.UI) draws with (no registry serves the suite): thin WinForms controls
// with the members that its files call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils
{
    public sealed class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseBackColor { get; set; }
    }

    /// <summary>Font and back colour of a control; each applies when it is set.</summary>
    public sealed class AppearanceObject
    {
        private readonly Control _owner;
        private Font _font;
        private Color _backColor;

        public AppearanceObject(Control owner) => _owner = owner;

        public AppearanceOptions Options { get; } = new AppearanceOptions();

        public Font Font
        {
            get => _font ?? _owner?.Font;
            set
            {
                // The font reaches the owner at once and Options.UseFont is left as it was.
                // DevExpress differs: setting Appearance.Font there also turns UseFont on.
                _font = value;
                if (_owner != null) _owner.Font = value;
            }
        }

        public Color BackColor
        {
            get => _backColor;
            set
            {
                _backColor = value;
                if (_owner != null) _owner.BackColor = value;
            }
        }
    }
}

namespace DevExpress.LookAndFeel
{
    public sealed class UserLookAndFeel
    {
        public string SkinName { get; set; }
        public bool UseDefaultLookAndFeel { get; set; } = true;
    }
}

namespace DevExpress.XtraEditors
{
    public class XtraUserControl : UserControl
    {
        public XtraUserControl() => Appearance = new DevExpress.Utils.AppearanceObject(this);

        public DevExpress.Utils.AppearanceObject Appearance { get; }
    }

    public class XtraForm : Form
    {
        public XtraForm() => IconOptions = new FormIconOptions(this);

        public DevExpress.LookAndFeel.UserLookAndFeel LookAndFeel { get; } = new DevExpress.LookAndFeel.UserLookAndFeel();
        public FormIconOptions IconOptions { get; }

        public sealed class FormIconOptions
        {
            private readonly Form _form;
            internal FormIconOptions(Form form) => _form = form;
            public bool ShowIcon { get => _form.ShowIcon; set => _form.ShowIcon = value; }
        }
    }

    public class LabelControl : Label
    {
        public LabelControl()
        {
            AutoSize = true;
            Appearance = new DevExpress.Utils.AppearanceObject(this);
        }

        public DevExpress.Utils.AppearanceObject Appearance { get; }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        public PanelControl() => BorderStyle = BorderStyle.FixedSingle;
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class XtraScrollableControl : Panel
    {
        public XtraScrollableControl() => AutoScroll = true;
    }

    /// <summary>A drop-down list of Properties.Items.</summary>
    public class ComboBoxEdit : Control
    {
        private readonly ComboBox _box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };

        public ComboBoxEdit()
        {
            Properties = new RepositoryItemComboBox();
            Properties.Items.Changed += SyncItems;
            Properties.TextEditStyleChanged += () => _box.DropDownStyle = Properties.TextEditStyle == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            _box.SelectedIndexChanged += (sender, e) => SelectedIndexChanged?.Invoke(this, e);
            Controls.Add(_box);
        }

        public RepositoryItemComboBox Properties { get; }
        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get => _box.SelectedIndex;
            set => _box.SelectedIndex = value;
        }

        public object SelectedItem => _box.SelectedIndex < 0 ? null : Properties.Items[_box.SelectedIndex];

        private void SyncItems()
        {
            int selected = _box.SelectedIndex;
            _box.BeginUpdate();
            _box.Items.Clear();
            for (int i = 0; i < Properties.Items.Count; i++) _box.Items.Add(Properties.Items[i].ToString());
            _box.EndUpdate();
            if (selected < _box.Items.Count) _box.SelectedIndex = selected;
        }
    }

    public class CheckEdit : Control
    {
        private readonly CheckBox _box = new CheckBox { Dock = DockStyle.Fill };

        public CheckEdit()
        {
            Properties = new RepositoryItemCheckEdit(_box);
            _box.CheckedChanged += (sender, e) => CheckedChanged?.Invoke(this, e);
            Controls.Add(_box);
        }

        public RepositoryItemCheckEdit Properties { get; }
        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get => _box.Checked;
            set => _box.Checked = value;
        }
    }

    /// <summary>A push-button switch that shows OnText or OffText.</summary>
    public class ToggleSwitch : Control
    {
        private readonly CheckBox _box = new CheckBox { Dock = DockStyle.Fill, Appearance = System.Windows.Forms.Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };

        public ToggleSwitch()
        {
            Properties = new RepositoryItemToggleSwitch();
            Properties.Changed += ShowState;
            _box.CheckedChanged += (sender, e) =>
            {
                ShowState();
                Toggled?.Invoke(this, e);
            };
            Controls.Add(_box);
            ShowState();
        }

        public RepositoryItemToggleSwitch Properties { get; }
        public event EventHandler Toggled;

        public bool IsOn
        {
            get => _box.Checked;
            set => _box.Checked = value;
        }

        private void ShowState() => _box.Text = IsOn ? Properties.OnText : Properties.OffText;
    }

    public class TextEdit : Control
    {
        private readonly TextBox _box = new TextBox { Dock = DockStyle.Fill };

        public TextEdit()
        {
            _box.TextChanged += (sender, e) => EditValueChanged?.Invoke(this, e);
            Controls.Add(_box);
        }

        public RepositoryItemTextEdit Properties { get; } = new RepositoryItemTextEdit();
        public event EventHandler EditValueChanged;

        public object EditValue
        {
            get => _box.Text;
            set => _box.Text = value?.ToString() ?? string.Empty;
        }

        public override string Text
        {
            get => _box.Text;
            set => _box.Text = value ?? string.Empty;
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines { Combo, Ellipsis, Glyph }

    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }

    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind) => Kind = kind;
        public ButtonPredefines Kind { get; }
    }

    public sealed class EditorButtonCollection : List<EditorButton> { }

    public class ComboBoxItem
    {
        public ComboBoxItem(object value) => Value = value;
        public object Value { get; }
        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    /// <summary>The items of a combo box; a change is shown once the outermost update ends.</summary>
    public class ComboBoxItemCollection
    {
        private readonly List<object> _items = new List<object>();
        private int _updates;

        internal event Action Changed;

        public int Count => _items.Count;
        public object this[int index] => _items[index];

        public int Add(object item)
        {
            _items.Add(item);
            Notify();
            return _items.Count - 1;
        }

        public void BeginUpdate() => _updates++;

        public void EndUpdate()
        {
            _updates = Math.Max(0, _updates - 1);
            Notify();
        }

        private void Notify()
        {
            if (_updates == 0) Changed?.Invoke();
        }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RepositoryItemTextEdit : RepositoryItem { }

    public class RepositoryItemComboBox : RepositoryItemTextEdit
    {
        private TextEditStyles _textEditStyle;

        internal event Action TextEditStyleChanged;

        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();

        public TextEditStyles TextEditStyle
        {
            get => _textEditStyle;
            set
            {
                _textEditStyle = value;
                TextEditStyleChanged?.Invoke();
            }
        }

        public void BeginUpdate() => Items.BeginUpdate();
        public void EndUpdate() => Items.EndUpdate();
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private readonly CheckBox _box;

        internal RepositoryItemCheckEdit(CheckBox box)
        {
            _box = box;
            Appearance = new DevExpress.Utils.AppearanceObject(box);
        }

        public DevExpress.Utils.AppearanceObject Appearance { get; }

        public string Caption
        {
            get => _box.Text;
            set => _box.Text = value;
        }
    }

    public class RepositoryItemToggleSwitch : RepositoryItem
    {
        private string _onText = "On", _offText = "Off";

        internal event Action Changed;

        public string OnText
        {
            get => _onText;
            set
            {
                _onText = value;
                Changed?.Invoke();
            }
        }

        public string OffText
        {
            get => _offText;
            set
            {
                _offText = value;
                Changed?.Invoke();
            }
        }
    }
}
