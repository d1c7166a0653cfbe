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
                // The handler is attached last, so if an earlier statement throws, Load never runs
                // and the labels keep their designer text.
                this.Load += this.XtraFrmVer_Load;
            } catch (Exception e) {
                // Interpolating the exception writes its full ToString text, stack trace included,
                // to the debug output.
                MyWin32.MyOutputDebugString($"{e}");
            }
        }

        /// <summary>
        /// Runs on the form's first load and is the only place the labels are filled. Lookups run
        /// in a fixed order inside one try block, so their order decides which labels are already
        /// set if one of them throws.
        /// </summary>
        private void XtraFrmVer_Load(object sender, EventArgs e) {
            MyWin32.MyOutputDebugString($"...XtraFrmVer::XtraFrmVer_Load");
            try {
                // GetExecutingAssembly returns the assembly holding this form, so the values shown
                // are this UI library's attributes and not the host program's.
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Each lookup checks IsDefined first because GetCustomAttribute returns null for a
                // missing attribute, and reading from the cast result would then throw.
                if(assembly.IsDefined(typeof(AssemblyTitleAttribute), false)) {
                    // The inherit flag has no effect for assemblies, so this call and the
                    // two-argument calls below behave the same.
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute), false);
                    string title = ((AssemblyTitleAttribute)attr).Title;
                    if(!string.IsNullOrEmpty(title)) {
                        MyWin32.MyOutputDebugString($"......Title: [{title}]");
                    }
                }
                if(assembly.IsDefined(typeof(AssemblyCompanyAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
                    string company = ((AssemblyCompanyAttribute)attr).Company;
                    if(!string.IsNullOrEmpty(company)) {
                        MyWin32.MyOutputDebugString($"......Company: [{company}]");
                    }
                }
                if(assembly.IsDefined(typeof(AssemblyProductAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
                    string product = ((AssemblyProductAttribute)attr).Product;
                    if(!string.IsNullOrEmpty(product)) {
                        MyWin32.MyOutputDebugString($"......ProductName: [{product}]");
                    }
                }

                if(assembly.IsDefined(typeof(AssemblyCopyrightAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
                    string copyright = ((AssemblyCopyrightAttribute)attr).Copyright;
                    if(!string.IsNullOrEmpty(copyright)) {
                        this.lbCopyright.Text = copyright;
                        MyWin32.MyOutputDebugString($"......Copyright: [{copyright}]");
                    }
                }

                // Set before the lookup so a missing or empty file version shows this instead of
                // the designer placeholder.
                this.lbVersion.Text = "Ver UnKnown";

                if(assembly.IsDefined(typeof(AssemblyFileVersionAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute));
                    string version = ((AssemblyFileVersionAttribute)attr).Version;
                    if(!string.IsNullOrEmpty(version)) {
                        MyWin32.MyOutputDebugString($"......FileVersion: [{version}]");
                        this.lbVersion.Text = $"Ver {version}";
                    }
                }
                // From here on each value is only logged, and no control on the form changes.
                if(assembly.IsDefined(typeof(AssemblyDescriptionAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute));
                    string description = ((AssemblyDescriptionAttribute)attr).Description;
                    if(!string.IsNullOrEmpty(description)) {
                        MyWin32.MyOutputDebugString($"......Description: {description} ");
                    }
                }
                if(assembly.IsDefined(typeof(AssemblyConfigurationAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyConfigurationAttribute));
                    string configuration = ((AssemblyConfigurationAttribute)attr).Configuration;
                    if(!string.IsNullOrEmpty(configuration)) {
                        MyWin32.MyOutputDebugString($"......Configuration: {configuration} ");
                    }
                }
                if(assembly.IsDefined(typeof(AssemblyTrademarkAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyTrademarkAttribute));
                    string trademark = ((AssemblyTrademarkAttribute)attr).Trademark;
                    if(!string.IsNullOrEmpty(trademark)) {
                        MyWin32.MyOutputDebugString($"......TradeMmakr: {trademark}");
                    }
                }
                if(assembly.IsDefined(typeof(AssemblyCultureAttribute), false)) {
                    Attribute attr = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCultureAttribute));
                    string culture = ((AssemblyCultureAttribute)attr).Culture;
                    if(!string.IsNullOrEmpty(culture)) {
                        MyWin32.MyOutputDebugString($"......Culture: {culture}");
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
