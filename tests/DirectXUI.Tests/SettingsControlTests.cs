/*
 * Tests WinForms settings controls by hosting each one in a shown Form, so that its Load handler
 * fills the editors. The tests then read private editor fields through reflection and check how
 * selections write back into the control's public fields. The older control takes a five-part
 * tuple, and the revised control a seven-part tuple built by Revised. The version dialog is
 * checked against the assembly's file version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Velvavel.Twain.DS.DirectX.UI;
using XtraUserControl = Velvavel.Twain.DS.DirectX.UI.XtraUserControl;
using Xunit;

public class SettingsControlTests
{
    /// <summary>
    /// Three sizes stand for the list a camera reports.
    /// </summary>
    private static readonly List<Size> Camera = new List<Size> { new Size(640, 480), new Size(1280, 720), new Size(1920, 1080) };

    /// <summary>Shows the control in a form, so that its Load runs, and returns the named editor.</summary>
    private static T Show<T>(Control control, out Form form, string editor) where T : Control
    {
        form = new Form { Controls = { control } };
        form.Show();
        // DoEvents processes pending messages, so Load has run before the field is read.
        Application.DoEvents();
        // The editor is a private instance field looked up by name; if no such field exists,
        // GetField returns null and the call throws.
        return (T)control.GetType().GetField(editor, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
    }

    /// <summary>
    /// The third and fourth tuple items are always false; the tests vary only the sizes, the
    /// current size, the limit and the two flags.
    /// </summary>
    private static Tuple<List<Size>, Size, bool, bool, string, bool, bool> Revised(List<Size> sizes, Size current, string limit, bool fiveMp, bool testMode) =>
        new Tuple<List<Size>, Size, bool, bool, string, bool, bool>(sizes, current, false, false, limit, fiveMp, testMode);

    [Fact]
    public void XtraUserControl_lists_the_sizes_selects_the_current_one_and_writes_choices_back()
    {
        var control = new XtraUserControl(Tuple.Create(Camera, new Size(1280, 720), true, false, "3"));
        var sizes = Show<ComboBoxEdit>(control, out Form form, "cmbEdRez");
        using (form)
        {
            // Three camera sizes give four items, because "2592X1944" is appended after the
            // camera's own sizes.
            Assert.Equal(4, sizes.Properties.Items.Count);
            Assert.Equal("2592X1944", sizes.Properties.Items[3].ToString());
            // 1280x720 is second in the list, so index 1 is selected.
            Assert.Equal(1, sizes.SelectedIndex);

            // The selection, the toggle and the text each update their public field at once, with
            // no save step in between.
            sizes.SelectedIndex = 2;
            Assert.Equal(new Size(1920, 1080), control._CamRez);
            var saveExit = (ToggleSwitch)typeof(XtraUserControl).GetField("toggleMouseRSavExit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
            saveExit.IsOn = true;
            Assert.True(control._IsMouseRSaveExit);
            var limit = (TextEdit)typeof(XtraUserControl).GetField("textEdCapLimit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
            limit.Text = "7";
            Assert.Equal("7", control._MemoryLimitCapture);
        }
    }

    [Fact]
    public void RevXtraUserControl_offers_the_camera_sizes_and_selects_the_current_one()
    {
        var control = new RevXtraUserControl(Revised(new List<Size>(Camera) { new Size(2560, 1440) }, new Size(1920, 1080), "1200", fiveMp: true, testMode: false));
        var sizes = Show<ComboBoxEdit>(control, out Form form, "cmbEdRez");
        using (form)
        {
            // With fiveMp true, 2560x1440 is listed under its 5M wide label after VGA, HD and FHD;
            // 1920x1080 is third, so index 2 is selected.
            Assert.Equal(new[] { DefGrp.STR_VGA, DefGrp.STR_HD, DefGrp.STR_FHD, DefGrp.STR_5M_WIDE }, Items(sizes));
            Assert.Equal(2, sizes.SelectedIndex);
            sizes.SelectedIndex = 3;
            Assert.Equal(new Size(2560, 1440), control._CamRez);
        }

        // With fiveMp false, 2560x1440 is dropped and only VGA remains.
        var withoutFiveMp = new RevXtraUserControl(Revised(new List<Size> { new Size(640, 480), new Size(2560, 1440) }, new Size(640, 480), "0", fiveMp: false, testMode: false));
        var listed = Show<ComboBoxEdit>(withoutFiveMp, out Form shown, "cmbEdRez");
        using (shown) Assert.Equal(new[] { DefGrp.STR_VGA }, Items(listed));

        // A camera without VGA or 2560 x 1440: the current HD is the item selected, by its label.
        var withoutVga = new RevXtraUserControl(Revised(new List<Size> { new Size(1280, 720), new Size(1920, 1080) }, new Size(1280, 720), "0", fiveMp: true, testMode: false));
        var offered = Show<ComboBoxEdit>(withoutVga, out Form third, "cmbEdRez");
        using (third)
        {
            // Only sizes the camera reports are listed, so HD is the first item.
            Assert.Equal(new[] { DefGrp.STR_HD, DefGrp.STR_FHD }, Items(offered));
            Assert.Equal(DefGrp.STR_HD, offered.SelectedItem.ToString());
            Assert.Equal(new Size(1280, 720), withoutVga._CamRez);
        }
    }

    /// <summary>
    /// Each case gives test mode, the stored limit, the index expected to be selected and the value
    /// each item writes. Test mode adds 600 and 750 before 1050-1350, the last item always writes
    /// "0", and a limit that matches no item, such as "lots", leaves the selection at -1.
    /// </summary>
    [Theory]
    [InlineData(false, "1200", 1, new[] { "1050", "1200", "1350", "0" })]
    [InlineData(true, "900", 2, new[] { "600", "750", "900", "1050", "1200", "1350", "0" })]
    [InlineData(false, "lots", -1, new[] { "1050", "1200", "1350", "0" })]
    public void RevXtraUserControl_maps_each_limit_item_to_its_value(bool testMode, string limit, int selected, string[] values)
    {
        var control = new RevXtraUserControl(Revised(Camera, new Size(640, 480), limit, fiveMp: false, testMode: testMode));
        var limits = Show<ComboBoxEdit>(control, out Form form, "cmbEdLimit");
        using (form)
        {
            Assert.Equal(selected, limits.SelectedIndex);
            Assert.Equal(values.Length, limits.Properties.Items.Count);
            // Selecting each index in turn checks the whole item-to-value mapping, including the
            // final "0".
            for (int i = 0; i < values.Length; i++)
            {
                limits.SelectedIndex = i;
                Assert.Equal(values[i], control._MemoryLimitCapture);
            }
        }
    }

    [Fact]
    public void XtraFrmVer_shows_the_assembly_file_version()
    {
        using var dialog = new XtraFrmVer();
        dialog.Show();
        Application.DoEvents();
        var label = (LabelControl)typeof(XtraFrmVer).GetField("lbVersion", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
        // The label is "Ver " followed by the file version of the assembly that holds XtraFrmVer,
        // and the next assertion pins that version to 1.0.3.0.
        Assert.Equal("Ver " + FileVersionInfo.GetVersionInfo(typeof(XtraFrmVer).Assembly.Location).FileVersion, label.Text);
        Assert.Equal("Ver 1.0.3.0", label.Text);
    }

    /// <summary>
    /// Returns the item labels in list order, so whole lists can be compared with one assertion.
    /// </summary>
    private static string[] Items(ComboBoxEdit box)
    {
        var items = new string[box.Properties.Items.Count];
        for (int i = 0; i < items.Length; i++) items[i] = box.Properties.Items[i].ToString();
        return items;
    }
}
