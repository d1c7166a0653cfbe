using System;
using System.Reflection;

namespace Velvavel.Twain.DS.DirectX.UI {

    public partial class XtraFrmVer : DevExpress.XtraEditors.XtraForm {

        public XtraFrmVer() {
            // Any failure here, including the skin lookup, is only logged, so the form still
            // opens, possibly unstyled.
            try {
                InitializeComponent();
                this.LookAndFeel.SkinName = "Visual Studio 2013 Dark";
                // Turning off the default look and feel is what makes the SkinName above apply to
                // this form instead of the application-wide skin.
                this.LookAndFeel.UseDefaultLookAndFeel = false;
                this.Load += this.XtraFrmVer_Load;
            } catch (Exception e) {
                MyWin32.MyOutputDebugString($"{e}");
            }
        }

        private void XtraFrmVer_Load(object sender, EventArgs e) {
            MyWin32.MyOutputDebugString($"...XtraFrmVer::XtraFrmVer_Load");
            try {
                Assembly ass = Assembly.GetExecutingAssembly();
                // Each lookup checks IsDefined first because GetCustomAttribute returns null for a
                // missing attribute, and reading from the cast result would then throw.
                if(ass.IsDefined(typeof(AssemblyTitleAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyTitleAttribute), false);
                    string title = ((AssemblyTitleAttribute)attr).Title;
                    if(!string.IsNullOrEmpty(title)) {
                        MyWin32.MyOutputDebugString($"......Title: [{title}]");
                    }
                }
                if(ass.IsDefined(typeof(AssemblyCompanyAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyCompanyAttribute));
                    string company = ((AssemblyCompanyAttribute)attr).Company;
                    if(!string.IsNullOrEmpty(company)) {
                        MyWin32.MyOutputDebugString($"......Company: [{company}]");
                    }
                }
                if(ass.IsDefined(typeof(AssemblyProductAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyProductAttribute));
                    string product = ((AssemblyProductAttribute)attr).Product;
                    if(!string.IsNullOrEmpty(product)) {
                        MyWin32.MyOutputDebugString($"......ProductName: [{product}]");
                    }
                }

                if(ass.IsDefined(typeof(AssemblyCopyrightAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyCopyrightAttribute));
                    string Copyright = ((AssemblyCopyrightAttribute)attr).Copyright;
                    if(!string.IsNullOrEmpty(Copyright)) {
                        this.lbCopyright.Text = Copyright;
                        MyWin32.MyOutputDebugString($"......Copyright: [{Copyright}]");
                    }
                }

                // Set before the lookup so a missing or empty file version shows this instead of
                // the designer placeholder.
                this.lbVersion.Text = "Ver UnKnown";

                if(ass.IsDefined(typeof(AssemblyFileVersionAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyFileVersionAttribute));
                    string version = ((AssemblyFileVersionAttribute)attr).Version;
                    if(!string.IsNullOrEmpty(version)) {
                        MyWin32.MyOutputDebugString($"......FileVersion: [{version}]");
                        this.lbVersion.Text = $"Ver {version}";
                    }
                }
                if(ass.IsDefined(typeof(AssemblyDescriptionAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyDescriptionAttribute));
                    AssemblyDescriptionAttribute aInfoVersion = (AssemblyDescriptionAttribute)attr;
                    string InformationalVersion = aInfoVersion.Description;
                    if(!string.IsNullOrEmpty(InformationalVersion)) {
                        MyWin32.MyOutputDebugString($"......Description: {InformationalVersion} ");
                    }
                }
                if(ass.IsDefined(typeof(AssemblyConfigurationAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyConfigurationAttribute));
                    AssemblyConfigurationAttribute aInfoVersion = (AssemblyConfigurationAttribute)attr;
                    string InformationalVersion = aInfoVersion.Configuration;
                    if(!string.IsNullOrEmpty(InformationalVersion)) {
                        MyWin32.MyOutputDebugString($"......Configuration: {InformationalVersion} ");
                    }
                }
                if(ass.IsDefined(typeof(AssemblyTrademarkAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyTrademarkAttribute));
                    AssemblyTrademarkAttribute aInfoVersion = (AssemblyTrademarkAttribute)attr;
                    string InformationalVersion = aInfoVersion.Trademark;
                    if(!string.IsNullOrEmpty(InformationalVersion)) {
                        MyWin32.MyOutputDebugString($"......TradeMmakr: {InformationalVersion}");
                    }
                }
                if(ass.IsDefined(typeof(AssemblyCultureAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(ass, typeof(AssemblyCultureAttribute));
                    AssemblyCultureAttribute aInfoVersion = (AssemblyCultureAttribute)attr;
                    string InformationalVersion = aInfoVersion.Culture;
                    if(!string.IsNullOrEmpty(InformationalVersion)) {
                        MyWin32.MyOutputDebugString($"......Culture: {InformationalVersion}");
                    }
                }
            } catch (Exception ex) {
                // An exception stops the remaining lookups, but labels already set keep their
                // values.
                MyWin32.MyOutputDebugString($"{ex}");
            }
        }
    }
}
