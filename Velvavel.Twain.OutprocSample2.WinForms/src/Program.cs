/*
 * Starts the app: applies visual and DPI settings, then runs MainForm.
 */
using System;

namespace Velvavel.Twain.OutprocSample2.WinForms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MainForm());
    }
}
