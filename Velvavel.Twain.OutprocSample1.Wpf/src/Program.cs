/*
 * Runs a WPF application on an STA thread, showing MainWindow.
 */
using System;
using System.Windows;

namespace Velvavel.Twain.OutprocSample1.Wpf;

internal static class Program {
    [STAThread]
    private static void Main() {
        var app=new Application();
        app.Run(new MainWindow());
    }
}
