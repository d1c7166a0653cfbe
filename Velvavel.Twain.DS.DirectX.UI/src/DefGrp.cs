namespace Velvavel.Twain.DS.DirectX.UI {

	/// <summary>
	/// Labels of the resolution list; RevXtraUserControl adds them and matches the selection against them.
	/// </summary>
	public static class DefGrp {
		public const string STR_VGA = "VGA (640 x 480)";
		public const string STR_HD = "HD (1280 x 720)";
		public const string STR_FHD = "FHD (1920 x 1080)";
		public const string STR_5M_WIDE = "5MP Wide (2560 x 1440)";
	}
}
