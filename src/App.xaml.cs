/*
 * Both activation paths go through showMapPage, which keeps one Frame as the window's content
 * showing MapPage and returns that page. A file activation then hands its arguments to the page's
 * startOpenFile. OnWindowCreated hooks the settings pane, whose handler adds four commands each
 * time the pane asks. localFolder and Geolocator are static, so any class reaches them through
 * App.
 */
using Windows.ApplicationModel.Activation;
using Windows.Devices.Geolocation;
using Windows.Storage;
using Windows.UI.ApplicationSettings;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ChizroidM
{
    /// <summary>
    /// The app's start: opens MapPage, hands it a file opened from Explorer, and fills the
    /// settings pane.
    /// </summary>
    sealed partial class App : Application
    {
        /// <summary>
        /// Read once, when App's static fields are set up; SurfaceImage takes its Path to find tile
        /// and overlay files.
        /// </summary>
        public static StorageFolder localFolder = ApplicationData.Current.LocalFolder;

        /// <summary>
        /// Null while the GPS is off; MapPage.doGps sets and clears it.
        /// </summary>
        public static Geolocator Geolocator;

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            showMapPage();
        }

        /// <summary>
        /// A .gpx, .kml or .kmz opened from Explorer.
        /// </summary>
        protected override void OnFileActivated(FileActivatedEventArgs args)
        {
            showMapPage().startOpenFile(args);
        }

        private MapPage showMapPage()
        {
            Frame rootFrame = Window.Current.Content as Frame;
            // A window that already has a Frame, as when a file is opened while the app runs,
            // keeps it, so the MapPage on screen is reused rather than replaced.
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }
            if (rootFrame.Content == null)
            {
                rootFrame.Navigate(typeof(MapPage));
            }
            Window.Current.Activate();
            return (MapPage)rootFrame.Content;
        }

        protected override void OnWindowCreated(WindowCreatedEventArgs args)
        {
            // Registered once per window; the pane raises CommandsRequested each time it opens, so
            // the commands are added anew each time.
            SettingsPane.GetForCurrentView().CommandsRequested += onSettingsCommandsRequested;
        }

        private void onSettingsCommandsRequested(SettingsPane sender, SettingsPaneCommandsRequestedEventArgs args)
        {
            args.Request.ApplicationCommands.Add(new SettingsCommand("settings", "設定", command => new CustomSettings().Show()));
            args.Request.ApplicationCommands.Add(new SettingsCommand("about", "バージョン情報", command => DeployUtil.showAboutDialog()));
            args.Request.ApplicationCommands.Add(new SettingsCommand("credit", "クレジット", command => DeployUtil.showCreditDialog()));
            args.Request.ApplicationCommands.Add(new SettingsCommand("license", "地図の利用規約", command => CyberJpImageLoader.showLicenseDialog()));
        }
    }
}
