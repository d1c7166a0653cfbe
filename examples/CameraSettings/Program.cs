/*
 * Puts two settings controls on tabs, with a version button below them, and runs the window until
 * it closes. The same size list goes to both controls. Each control then holds its choices in
 * public fields that the close handler prints. The version dialog opens once on its own when the
 * window first shows, and again modally on each button click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Velvavel.Twain.DS.DirectX.UI;

/// <summary>
/// Shows the camera data source's two settings pages for a camera with VGA, HD and FHD sizes, and its
/// version dialog; prints the choices the pages hold when the window closes.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Both constructor tuples below take this list. The second item of each tuple, 1280x720 or
        // 1920x1080, is one of these sizes.
        var sizes = new List<Size> { new Size(640, 480), new Size(1280, 720), new Size(1920, 1080) };
        var settings = new XtraUserControl(Tuple.Create(sizes, new Size(1280, 720), true, false, "3")) { Dock = DockStyle.Fill };
        var revised = new RevXtraUserControl(new Tuple<List<Size>, Size, bool, bool, string, bool, bool>(sizes, new Size(1920, 1080), true, true, "1200", true, false)) { Dock = DockStyle.Fill };

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("Settings") { Controls = { settings } });
        tabs.TabPages.Add(new TabPage("Revised settings") { Controls = { revised } });
        var version = new Button { Text = "Version...", Dock = DockStyle.Bottom };
        // Each click builds a new dialog, and ShowDialog blocks this handler until the dialog
        // closes.
        version.Click += (_, _) => new XtraFrmVer().ShowDialog();
        var form = new Form { Text = "Camera settings", Width = 720, Height = 600, Controls = { tabs, version } };
        // Shown fires once, so the version dialog appears once without blocking, owned by the main
        // window.
        form.Shown += (_, _) => new XtraFrmVer().Show(form);
        form.FormClosed += (_, _) =>
        {
            // The fields are read after the window has closed, so they hold the last choices made
            // on each page.
            Console.WriteLine($"Settings: capture={settings._IsMouseLCapture}, save-exit={settings._IsMouseRSaveExit}, limit={settings._MemoryLimitCapture}, size={settings._CamRez.Width}x{settings._CamRez.Height}");
            Console.WriteLine($"Revised: capture={revised._IsMouseLCapture}, send={revised._IsMouseRSaveExit}, limit={revised._MemoryLimitCapture}, size={revised._CamRez.Width}x{revised._CamRez.Height}");
        };
        Application.Run(form);
    }
}
