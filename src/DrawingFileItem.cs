/*
 * Persists each drawing file's name, position and hidden flag as separate string values in the
 * app's local settings, and rebuilds an item from them. SaveToSetting writes all four keys,
 * SaveHiddenToSetting rewrites only the flag, and LoadItemFromSetting treats the name key as the
 * sign that an entry exists.
 */
using Windows.Storage;

namespace ChizroidM
{
    /// <summary>
    /// Settings for one drawing file, stored in LocalSettings under a prefix followed by the file
    /// number, for example "DrawingFileItem.lat3".
    /// </summary>
    public class DrawingFileItem
    {
        private const string SETTINGPREFIX_FILENAME = "DrawingFileItem.name";
        private const string SETTINGPREFIX_LAT = "DrawingFileItem.lat";
        private const string SETTINGPREFIX_LON = "DrawingFileItem.lon";
        private const string SETTINGPREFIX_HIDE = "DrawingFileItem.isHide";

        public string name { get; set; }
        public int fileNo { get; set; }
        /// <summary>
        /// Plain fields rather than properties; they stay 0 and false when no entry was saved.
        /// </summary>
        public double lat;
        public double lon;
        public bool isHidden;

        // 隠れていないか
        public bool isNotHidden { get { return !isHidden; } }

        public static void SaveToSetting(int fileNo, string fileName, double lat, double lon, bool isHidden)
        {
            var localSettings = ApplicationData.Current.LocalSettings;

            // File number 3 gives the key "DrawingFileItem.name3"; saving again under the same
            // number overwrites the earlier values.
            localSettings.Values[SETTINGPREFIX_FILENAME + fileNo] = fileName;
            // Written with ToString and read back with double.Parse, both under the current
            // culture.
            localSettings.Values[SETTINGPREFIX_LAT + fileNo] = lat.ToString();
            localSettings.Values[SETTINGPREFIX_LON + fileNo] = lon.ToString();
            localSettings.Values[SETTINGPREFIX_HIDE + fileNo] = (isHidden ? "1" : "0");
        }
        public static void SaveHiddenToSetting(int fileNo, bool isHidden)
        {
            var localSettings = ApplicationData.Current.LocalSettings;

            // Leaves the name and position keys untouched, so only the flag changes.
            localSettings.Values[SETTINGPREFIX_HIDE + fileNo] = (isHidden ? "1" : "0");
        }

        public static DrawingFileItem LoadItemFromSetting(int fileNo)
        {
            var localSettings = ApplicationData.Current.LocalSettings;

            string fileNameKey = SETTINGPREFIX_FILENAME + fileNo;

            var item = new DrawingFileItem();
            item.fileNo = fileNo;
            item.name = "";

            // Without a name key the item keeps an empty name, 0 for lat and lon and isHidden
            // false; with it, the lat and lon keys are read unconditionally.
            if (localSettings.Values.ContainsKey(fileNameKey))
            {
                item.name = localSettings.Values[fileNameKey].ToString();
                item.lat = double.Parse(localSettings.Values[SETTINGPREFIX_LAT + fileNo].ToString());
                item.lon = double.Parse(localSettings.Values[SETTINGPREFIX_LON + fileNo].ToString());

                // A missing flag key reads as not hidden.
                if (localSettings.Values.ContainsKey(SETTINGPREFIX_HIDE + fileNo))
                {
                    item.isHidden = ("1" == localSettings.Values[SETTINGPREFIX_HIDE + fileNo].ToString());
                }
            }

            return item;
        }

    }
}
