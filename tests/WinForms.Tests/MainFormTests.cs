/*
 * Runs MainForm on its own STA thread with a message loop and drives it from the test thread only
 * through Invoke. The test finds the source combo box, waits for sources to load, clicks Acquire,
 * waits for the preview image and checks the status text. It then closes the form and waits for
 * the UI thread to end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Velvavel.Twain.OutprocSample2.WinForms;
using Xunit;

public class MainFormTests
{
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child as T is T found && match(found) ? found : Find(child, match)).FirstOrDefault(found => found != null);

    private static T WaitFor<T>(MainForm form, Func<T> read, Func<T, bool> done, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            // Every read goes through Invoke so controls are touched only on the UI thread, and
            // the 100 ms sleep keeps the poll from spinning.
            T value = (T)form.Invoke(read);
            if (done(value)) return value;
        }
        throw new TimeoutException("The form did not get there in time.");
    }

    [Fact]
    public void The_form_connects_lists_sources_and_shows_an_acquired_page()
    {
        _ = VirtualSources.Root;
        MainForm form = null;
        var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            form = new MainForm();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(30000));

        // The sources combo box is told apart only by its 360-pixel width.
        var sources = (ComboBox)form.Invoke(new Func<ComboBox>(() => Find<ComboBox>(form, combo => combo.Width == 360)));
        int count = WaitFor(form, () => sources.Items.Count, items => items > 0);
        Assert.Equal(4, count);
        Assert.Equal("Alpha Scanner [x86]", (string)form.Invoke(new Func<string>(() => (string)sources.SelectedItem)));

        form.Invoke(new Action(() => Find<Button>(form, button => button.Text == "Acquire").PerformClick()));
        var preview = (PictureBox)form.Invoke(new Func<PictureBox>(() => Find<PictureBox>(form, _ => true)));
        var image = WaitFor(form, () => preview.Image, value => value != null);
        Assert.Equal(VirtualSources.Width, image.Width);
        string status = (string)form.Invoke(new Func<string>(() => ((StatusStrip)Find<StatusStrip>(form, _ => true)).Items[0].Text));
        Assert.Equal("Completed; mode=Native; pages=1", status);

        form.Invoke(new Action(form.Close));
        // Closing the form ends Application.Run, so the UI thread should exit within the 30
        // seconds given to Join.
        Assert.True(ui.Join(30000));
    }
}
