/*
 * Settings flyout for the cache file limit, GPS button visibility and map rotation, each stored as
 * a string in ApplicationData local settings under its own key. The constructor loads the saved
 * values into the controls and starts a background count of cache usage. Each control writes its
 * value back on LostFocus instead of through binding. The static getters read the same keys with
 * fallbacks (10000 files, true, true) and can be called without the flyout, as CacheManage does
 * for the limit.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

// ユーザー コントロールの項目テンプレートについては、http://go.microsoft.com/fwlink/?LinkId=234236 を参照してください

namespace ChizroidM
{
    public sealed partial class CustomSettings : SettingsFlyout
    {
        //設定

        private const string PKEY_CACHE_LIMIT = "CustomSettings:1";
        /// <summary>
        /// Saved values are found only by these key strings; changing one makes its getter fall
        /// back to the default.
        /// </summary>
        private const string PKEY_SHOW_GPSBUTTON = "CustomSettings:2";
        private const string PKEY_ROTATE_MAP_ENABLE = "CustomSettings:3";

        public CustomSettings()
        {
            this.InitializeComponent();

            log("init");

            //設定モード起動時に画面上の値を初期化
            TxtCacheLimit.Text = getCacheLimit().ToString();
            ToggleShowGpsButton.IsOn = getShowGpsButton();
            ToggleRotateMap.IsOn = getMapRotateEnabled();

            //キャッシュ容量などチェック
            updateTxtCacheUsage();
        }

        /// <summary>
        /// Full-width digits are converted first, then the text is saved only if it parses as an
        /// int. For example, "１２０００" becomes "12000" and is stored, while "abc" leaves the previous
        /// setting untouched. The normalized text is stored, not the parsed number.
        /// </summary>
        private void TxtCacheLimit_LostFocus(object sender, RoutedEventArgs e)
        {
            var localSettings = ApplicationData.Current.LocalSettings;

            string limitText = TxtCacheLimit.Text;
            log("v=" + limitText);
            limitText = convNumZenToHan(limitText);

            int requestSize = 0;
            if (int.TryParse(limitText, out requestSize))
            {
                localSettings.Values[PKEY_CACHE_LIMIT] = limitText;
            }

            //コントロールはバインデイングせず、LostFocus時に保存
        }

        private void ToggleShowGpsButton_LostFocus(object sender, RoutedEventArgs e)
        {
            var localSettings = ApplicationData.Current.LocalSettings;
            // Stored as "1" or "0"; the getters treat only "1" as on.
            localSettings.Values[PKEY_SHOW_GPSBUTTON] = this.ToggleShowGpsButton.IsOn ? "1" : "0";
        }

        private void ToggleRotateMap_LostFocus(object sender, RoutedEventArgs e)
        {
            var localSettings = ApplicationData.Current.LocalSettings;
            localSettings.Values[PKEY_ROTATE_MAP_ENABLE] = this.ToggleRotateMap.IsOn ? "1" : "0";
        }

        /// <summary>
        /// キャッシュ容量の表示を更新
        /// 結構時間がかかる
        /// </summary>
        private void updateTxtCacheUsage()
        {
            // Placeholder shown until the thread-pool work posts its result back.
            TxtCacheUsage.Text = "計算中...";

            ThreadPool.RunAsync(async (workItem) =>
            {
                // If counting or the calculation throws, the exception is swallowed and this error
                // text is what gets shown.
                string usageMes = "エラー";

                try
                {
                    int count = await CacheManage.countCacheFiles();
                    // Float division keeps fractions. For example, 2500 files against a limit of
                    // 10000 gives 25, shown as "25%"; a count over the limit shows above 100%.
                    float percent = (float)count / CustomSettings.getCacheLimit() * 100;
                    log("usage=" + percent);
                    usageMes = percent.ToString("F0") + "%";
                }
                catch (Exception)
                {
                }

                // The work runs on a thread-pool thread, so the text is set through the control's
                // dispatcher.
                await this.TxtCacheUsage.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    this.TxtCacheUsage.Text = usageMes;
                });
            });
        }


        /// <summary>
        /// 全角数字→半角数字
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string convNumZenToHan(string str)
        {
            //全角数字は数値に変換できないので先にパーサを通しておく
            if (str != null)
            {
                // Only the ten full-width digits are mapped; all other characters pass through
                // unchanged, and null is returned as is.
                str = str.Replace("０", "0");
                str = str.Replace("１", "1");
                str = str.Replace("２", "2");
                str = str.Replace("３", "3");
                str = str.Replace("４", "4");
                str = str.Replace("５", "5");
                str = str.Replace("６", "6");
                str = str.Replace("７", "7");
                str = str.Replace("８", "8");
                str = str.Replace("９", "9");
            }
            return str;
        }

        public static int getCacheLimit()
        {
            // The default stays in place when the key is missing or the stored text fails
            // int.Parse, since that exception is caught.
            int cacheLimitNum = 10000;

            var localSettings = ApplicationData.Current.LocalSettings;
            try
            {
                if (localSettings.Values.ContainsKey(PKEY_CACHE_LIMIT))
                {
                    cacheLimitNum = int.Parse(localSettings.Values[PKEY_CACHE_LIMIT].ToString());
                }
            }
            catch (Exception)
            {
            }

            return cacheLimitNum;
        }

        public static bool getShowGpsButton()
        {
            bool showGpsButton = true;
            var localSettings = ApplicationData.Current.LocalSettings;
            if (localSettings.Values.ContainsKey(PKEY_SHOW_GPSBUTTON))
            {
                // A missing key leaves the default true; any stored text other than "1" means
                // false.
                showGpsButton = localSettings.Values[PKEY_SHOW_GPSBUTTON].ToString() == "1";
            }
            return showGpsButton;
        }

        public static bool getMapRotateEnabled()
        {
            bool mapRotateEnabled = true;
            var localSettings = ApplicationData.Current.LocalSettings;
            if (localSettings.Values.ContainsKey(PKEY_ROTATE_MAP_ENABLE))
            {
                // Same rule as the GPS setting: missing means true, and only "1" means true when a
                // value is present.
                mapRotateEnabled = localSettings.Values[PKEY_ROTATE_MAP_ENABLE].ToString() == "1";
            }
            return mapRotateEnabled;
        }

        /// <summary>
        /// Empty logging hook, so every message passed here is discarded.
        /// </summary>
        void log(string mes)
        {
        }
    }
}
