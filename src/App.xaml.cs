/*
 * Sets up the application, builds MainPage and holds the shared static state the rest of the app
 * reads: session token, version, layout, dark-mode flag and the cancellation source for web calls.
 * On iOS it records the system theme at start and redraws the layout on resume when the theme has
 * changed.
 */
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroRel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Xamarin.Forms.Application
    {
        public static string token = "";
        public static string status = "";
        public static string version = "22";
        public static Layout layout;
        public static LayoutPage layoutPage = null;
        public static MainPage masterMainPage;
        public static App app;
        public static bool isDark = false;
        /// <summary>
        /// Common passes this token to its web calls, downloads and position requests, so
        /// cancelling it stops them all.
        /// </summary>
        public static CancellationTokenSource cts = new CancellationTokenSource();

        public App()
        {
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("SYNCFUSION_LICENSE_KEY");
            InitializeComponent();
            MainPage = new MainPage();
        }

        protected override void OnStart()
        {
            if (Common.iOS)
                isDark = Xamarin.Forms.Application.Current.RequestedTheme == OSAppTheme.Dark;
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            if (Common.iOS)
            {
                var newisDark = Xamarin.Forms.Application.Current.RequestedTheme == OSAppTheme.Dark;
                // masterMainPage must be assigned by now; SetStdColors runs first so that
                // RefreshLayout picks up the new colors.
                if (newisDark != isDark)
                {
                    isDark = newisDark;
                    Common.SetStdColors();
                    masterMainPage.RefreshLayout();
                }
            }
        }
    }
}
