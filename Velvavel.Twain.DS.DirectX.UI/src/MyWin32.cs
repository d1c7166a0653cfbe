using System;
using System.Runtime.InteropServices;

namespace Velvavel.Twain.DS.DirectX.UI {

	/// <summary>
	/// Debug output: OutputDebugString of kernel32 on Windows, the trace output elsewhere.
	/// </summary>
	public static class MyWin32 {

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern void OutputDebugString(string message);

		public static void MyOutputDebugString(string message) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				OutputDebugString(message);
			} else {
				System.Diagnostics.Trace.WriteLine(message);
			}
		}
	}
}
