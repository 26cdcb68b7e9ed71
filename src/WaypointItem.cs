/*
 * Turns one tab-separated waypoint line into a WaypointItem for display. parseTsvText reads the
 * fields, looks up the track name per file number through a cache shared by the caller, reformats
 * the time, and for HTML descriptions derives plain text and an image URI from the first img tag.
 * The image URI exists only when the file has an attachment folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace ChizroidM
{
    public class WaypointItem
    {
        public string name { get; set; }
        public string desc { get; set; }
        public string time { get; set; }
        public int xe6 { get; set; }
        public int ye6 { get; set; }
        public int fileNo { get; set; }
        public string image { get; set; }
        public string descText { get; set; }
        public string trackName { get; set; }

        /// <summary>
        /// Nothing in parseTsvText sets order, so parsed items keep 0 and report isTrackHeader as
        /// true until a caller assigns it.
        /// </summary>
        public int order { get; set; }      // 0は ヘッダ==trackName
        public bool isTrackHeader { get { return order == 0; } }

        /// <summary>
        /// Only text with "<", ">" and a closing form ("</" or "/>") is treated as HTML.
        /// </summary>
        public static bool isHtml(string desc)
        {
            return desc.Contains("<") && (desc.Contains("</") || desc.Contains("/>")) && desc.Contains(">");
        }

        public static async Task<WaypointItem> parseTsvText(string text, Dictionary<int, string> trackNameCache)
        {
            var array = text.Split('\t');

            // Six or more fields are needed, and extra fields are ignored; a shorter line returns
            // null. A non-numeric coordinate or file number makes int.Parse throw.
            if (array.Length > 5)
            {
                // "name", "xe6", "ye6", "desc", "time", "fileNo",
                var name = array[0];
                var xe6 = int.Parse(array[1]);
                var ye6 = int.Parse(array[2]);

                var desc = array[3];
                var time = array[4];

                var fileNo = int.Parse(array[5]);

                // Each file number is loaded from settings once per cache. A later line with the
                // same fileNo reuses the cached name, and an empty name is stored as "-".
                if (!trackNameCache.ContainsKey(fileNo))
                {
                    var item = DrawingFileItem.LoadItemFromSetting(fileNo);
                    trackNameCache[fileNo] = string.IsNullOrEmpty(item.name) ? "-" : item.name;
                }
                var trackName = trackNameCache[fileNo];

                // 時刻部分
                if (!string.IsNullOrEmpty(time))
                {
                    // 2014-12-05T12:04:24+0000 を
                    // 2014/12/5 15:08 に整形
                    var date = GpxContents.parseGpxTime(time);
                    time = date.ToString("yyyy/M/d H:mm");
                }

                // 説明部: HTMLタグを含んでいた場合は修正する
                string image = null;
                // descText keeps the original desc when isHtml is false, so plain text passes
                // through unchanged.
                var descText = desc;
                // Only HTML text is converted; otherwise descText is the raw desc and image stays
                // null.
                if (isHtml(desc))
                {
                    descText = GpxLoader.htmlToPlainText(desc);

                    // <img src="image_name"> の抽出
                    var regex = new System.Text.RegularExpressions.Regex("<img src=\"(.+?)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var matches = regex.Matches(desc);
                    if (matches.Count > 0)
                    {
                        // Only the first img tag counts, and the lazy group stops at the first
                        // closing quote.
                        var ph = matches[0].Groups[1].Value;

                        // A file with no kmz_attach folder (a plain .kml, a .gpx) gives no image.
                        var folder = await LocalStorage.getKmzAttachFileFolder(fileNo);
                        if (folder != null)
                        {
                            var path = folder.Path + "\\" + ph;

                            // 文書フォルダ以下への path を、app-data への形式に変換
                            var uri = path.Replace(App.localFolder.Path, "ms-appdata:///local").Replace("\\", "/");
                            image = uri;
                        }
                    }
                }

                // Parsing stores both desc and descText, so the raw HTML stays on the item beside
                // its plain-text form.
                return new WaypointItem()
                {
                    trackName = trackName,
                    name = name,
                    desc = desc,
                    time = time,
                    xe6 = xe6,
                    ye6 = ye6,
                    fileNo = fileNo,
                    image = image,
                    descText = descText,
                };
            }

            return null;
        }
    }
}
