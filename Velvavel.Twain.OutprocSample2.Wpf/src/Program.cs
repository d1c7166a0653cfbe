/*
 * Starts the WPF application on an STA thread with MainWindow as its main window.
 */
using System;
using System.Windows;

namespace Velvavel.Twain.OutprocSample2.Wpf;

internal static class Program {
    [STAThread]
    private static void Main() => new Application().Run(new MainWindow());
}
