/*
 * Loads GPX track and waypoint files picked by the user and hands the result to callbacks.
 * showDialog opens a file picker and passes the chosen file to startLoad, which sends KML and KMZ
 * files to KmlLoader and reads GPX text on a thread-pool worker. The text goes through convertRte,
 * which rewrites routes as track segments. parseGpxContents, with parseGpxHeader, then builds one
 * GpxContents per segment, and parseGpxAsWpt collects waypoints, all by plain string searching
 * rather than an XML parser. Back on the UI thread through the stored dispatcher, the result is
 * saved with LocalStorage and reported through the finish callback, with a dialog for multi-track
 * files or for failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Popups;

namespace ChizroidM {
/**
 * GPXファイル読み込み処理
*/
class GpxLoader {
    /// <summary>
    /// Called once loading ends; startLat and startLon are the first track point or first waypoint
    /// in degrees, or 0 and 0 with empty data when nothing could be read.
    /// </summary>
    public delegate void onGpxLoaded(TrackAndWaypointTsvData ttData, double startLat, double startLon);
    /// <summary>
    /// Receives the picked file's name before any reading starts.
    /// </summary>
    public delegate void onStartGpxLoading(string trackName);

    /// <summary>
    /// Dispatcher of the UI thread; the worker uses it to get back there, where the dialogs are
    /// shown and LocalStorage is called.
    /// </summary>
    private CoreDispatcher m_cd;

    /// <summary>
    /// The body is empty, so every log call in this class builds its message and then has no
    /// effect.
    /// </summary>
    private static void log(string mes) {
    }

    public GpxLoader(CoreDispatcher cd){
        m_cd = cd;
    }

    /**
     * GPXファイルを探して読み込み開始
    */
    public async void showDialog(onStartGpxLoading startCallBack, onGpxLoaded finishCallback, double cLat, double cLon) {
        // Cancelling the picker yields null and ends without calling either callback; cLat and
        // cLon are only passed along to startLoad.
        FileOpenPicker picker = new FileOpenPicker();
        picker.CommitButtonText = "ファイルを開く";
        picker.SuggestedStartLocation = PickerLocationId.Desktop;
        picker.ViewMode = PickerViewMode.List;
        picker.FileTypeFilter.Add(".gpx");
        picker.FileTypeFilter.Add(".kml");
        picker.FileTypeFilter.Add(".kmz");
        StorageFile selectedFile = await picker.PickSingleFileAsync();
        if (selectedFile == null) {
            log("canceled");
            return;
        }
        log("F=" + selectedFile.Path);
        // The start callback fires here, before reading, and startLoad itself never calls the
        // startCallBack it receives.
        startCallBack(selectedFile.Name);
        this.startLoad(selectedFile, startCallBack, finishCallback, cLat, cLon);
    }

    /**
     * GPXファイルの読み込み処理本体
    */
    public void startLoad(StorageFile selectedFile, onStartGpxLoading startCallBack, onGpxLoaded finishCallback, double cLat, double cLon) {
        // The extension check lowercases the name first, so "TRACK.KMZ" also goes to KmlLoader,
        // the only consumer of cLat and cLon; the GPX path below does not use them.
        if (selectedFile.Name.ToLower().EndsWith(".kml") || selectedFile.Name.ToLower().EndsWith(".kmz")) {
            KmlLoader.loadKml(m_cd, selectedFile, finishCallback, cLat, cLon);
            return;
        }
        // The returned action is not awaited, so startLoad returns before the file is read and
        // results arrive only through finishCallback.
        ThreadPool.RunAsync(async (IAsyncAction workItem) => {
            log("GPX load thread start");
            // reading is slow so use thread
            string gpxContents = "";
            try {
                gpxContents = await FileIO.ReadTextAsync(selectedFile);
            } catch (Exception ex) {
                // A file that can't be read as text, e.g. in an encoding the reader rejects, goes
                // on as empty text and so ends at the failure dialog below.
                log(ex.ToString());
            }
            // Routes must become track segments first, since parseGpxContents only looks for trkpt
            // and trkseg tags.
            gpxContents = convertRte(gpxContents);

            List<GpxContents> loadedGcList;
            List<Waypoint> waypointList;
            // Always false here, so splitting into segments is decided only by how many "<trkseg>"
            // tags the text holds.
            bool forceSingleSeg = false;
            try {
                loadedGcList = parseGpxContents(gpxContents, forceSingleSeg, selectedFile.Name);
                waypointList = parseGpxAsWpt(gpxContents);
            } catch (GpxFileException ex) {
                log(ex.ToString());
                loadedGcList = new List<GpxContents>();
                waypointList = new List<Waypoint>();
            }

            // call saveTrackforDisplay on UI thread (get directory)
            await m_cd.RunAsync(CoreDispatcherPriority.Normal, async () => {
                log("UI Thread. gcsize=" + loadedGcList.Count);
                // trackNo is fetched before the branches and passed to saveTrackForDisplay in each
                // of the three saving cases.
                int trackNo = await LocalStorage.findUnusedFileNo();

                // Every GpxContents from parseGpxContents holds at least two points, so points[0]
                // below exists. With three segments the user chooses between three tracks named
                // like "Hike(1)" to "Hike(3)" and one joined track.
                if (loadedGcList.Count > 1) {
                    int count = loadedGcList.Count;
                    MessageDialog m = new MessageDialog("複数トラック(" + count + "本)のデータです．分割してそれぞれを別のトラックとして取り込みますか？", "確認");
                    String btn0 = "分割する";
                    String btn1 = "1本に連結する";
                    m.Commands.Add(new UICommand(btn0));
                    m.Commands.Add(new UICommand(btn1));
                    IUICommand result = await m.ShowAsync();
                    if (result.Label == btn1) {
                        // Joining leaves a single element, so lat and lon below come from the
                        // first point of the first segment in either case.
                        loadedGcList = new List<GpxContents> { unionGpxList(loadedGcList) };
                    }
                    // ye6 and xe6 are integer micro-degrees; dividing by 1e6 restores degrees,
                    // e.g. 35681234 gives 35.681234.
                    double lat = loadedGcList[0].points[0].ye6 / 1e6;
                    double lon = loadedGcList[0].points[0].xe6 / 1e6;
                    TrackAndWaypointTsvData ttData = await LocalStorage.saveTrackForDisplay(trackNo, selectedFile.Name, lat, lon, loadedGcList, waypointList, new List<KmlLoader.OverlayParams>());
                    finishCallback(ttData, lat, lon);
                } else if (loadedGcList.Count == 1) {
                    double lat = loadedGcList[0].points[0].ye6 / 1e6;
                    double lon = loadedGcList[0].points[0].xe6 / 1e6;
                    TrackAndWaypointTsvData ttData = await LocalStorage.saveTrackForDisplay(trackNo, selectedFile.Name, lat, lon, loadedGcList, waypointList, new List<KmlLoader.OverlayParams>());
                    finishCallback(ttData, lat, lon);
                } else if (waypointList.Count > 0) {
                    double lat = waypointList[0].ye6 / 1e6;
                    double lon = waypointList[0].xe6 / 1e6;
                    TrackAndWaypointTsvData ttData = await LocalStorage.saveTrackForDisplay(trackNo, selectedFile.Name, lat, lon, loadedGcList, waypointList, new List<KmlLoader.OverlayParams>());
                    finishCallback(ttData, lat, lon);
                } else {
                    // Reached when there is no segment of two or more points and no waypoint,
                    // including after a read or parse failure above.
                    MessageDialog m = new MessageDialog("GPXファイルの読み込みに失敗しました", "警告");
                    m.Commands.Add(new UICommand("閉じる"));
                    await m.ShowAsync();
                    // finishCallback still runs on failure, with empty data and coordinates 0, 0.
                    finishCallback(new TrackAndWaypointTsvData(), 0, 0);
                }
            });
        });
    }

    /**
     * waypointの読み込み
     */
    private static List<Waypoint> parseGpxAsWpt(string r) {
        // Scans r from p for each "<wpt ", reads lat and lon from its start tag and name, desc,
        // time and ele from the text before "</wpt>", then moves p past that closing tag. An
        // unclosed wpt or an unparsable number throws GpxFileException, which aborts the whole
        // file in startLoad.
        List<Waypoint> tlist = new List<Waypoint>();
        bool bFinish = false;
        int p = 0;
        while (!bFinish && p < r.Length) {
            int pos = r.IndexOf("<wpt ", p);
            if (pos >= 0) {
                Waypoint wp = new Waypoint();

                int gtPos = r.IndexOf(">", pos);
                // IndexOf of ">" after a match of "<wpt " returns a larger index whenever a ">"
                // exists; a start tag cut off before its ">" throws, as an unclosed wpt does.
                if (gtPos > pos) {
                    int wptEndPos = r.IndexOf("</wpt>", gtPos + ">".Length);
                    if (wptEndPos < 0) {
                        throw new GpxFileException("wpt not closed");
                    }
                    // wptAttr begins just after "<wpt " and ends before "</wpt>", so it holds the
                    // rest of the start tag followed by the child elements.
                    string wptAttr = r.substringJ(pos + "<wpt ".Length, wptEndPos);

                    // lat, lon
                    string wLat = null;
                    string wLon = null;
                    // Only the start tag's attributes are searched for lat and lon: with pos 100
                    // and gtPos 140, 140 - 100 - 5 keeps the first 35 characters, those between
                    // "<wpt " and ">".
                    string wptAttrStart = wptAttr.substringJ(0, gtPos - pos - "<wpt ".Length);
                    int latPos = wptAttrStart.IndexOf("lat=\"");
                    if (latPos >= 0) {
                        // The value is the text between lat=" and the next double quote, e.g.
                        // lat="35.5" gives "35.5".
                        int latPos2 = wptAttrStart.IndexOf("\"", latPos + "lat=\"".Length);
                        if (latPos2 > latPos) {
                            wLat = wptAttrStart.substringJ(latPos + "lat=\"".Length, latPos2);
                        }
                    }
                    // latPos and latPos2 are reused for the lon attribute.
                    latPos = wptAttrStart.IndexOf("lon=\"");
                    if (latPos >= 0) {
                        int latPos2 = wptAttrStart.IndexOf("\"", latPos + "lon=\"".Length);
                        if (latPos2 > latPos) {
                            wLon = wptAttrStart.substringJ(latPos + "lon=\"".Length, latPos2);
                        }
                    }
                    // Without both attributes the waypoint is still added, with ye6 and xe6 left
                    // as a new Waypoint has them.
                    if (wLat != null && wLon != null) {
                        try {
                            // Degrees are scaled to integer micro-degrees; the cast truncates
                            // toward zero. GPX numbers have a decimal point whatever the culture.
                            wp.ye6 = (int)(double.Parse(wLat, CultureInfo.InvariantCulture) * 1e6);
                            // For example lon "139.7671249" scales to 139767124.9 and is stored as
                            // 139767124; a string double.Parse rejects is rethrown as
                            // GpxFileException carrying both values.
                            wp.xe6 = (int)(double.Parse(wLon, CultureInfo.InvariantCulture) * 1e6);
                        }
                        catch (Exception ex) {
                            throw new GpxFileException("lat=" + wLat + ",lon=" + wLon, ex);
                        }
                    }

                    // name
                    pos = wptAttr.IndexOf("<name>", 0);
                    // pos and gtPos now index into wptAttr, not r; the first <name> inside this
                    // waypoint is used.
                    if (pos >= 0) {
                        gtPos = wptAttr.IndexOf("</name>", pos);
                        if (gtPos > pos) {
                            string wpName = wptAttr.substringJ(pos + "<name>".Length, gtPos);
                            // CDATA markers are removed and parseCdata then decodes entities, so
                            // "<![CDATA[A &amp; B]]>" becomes "A & B"; tabs then become spaces and
                            // backspaces are dropped.
                            wpName = wpName.Replace("<![CDATA[", "").Replace("]]>", "");
                            wpName = parseCdata(wpName);
                            wpName = wpName.Replace("\t", " ").Replace("\b", "").Trim();
                            wp.name = wpName;
                        }
                    }

                    // description
                    pos = wptAttr.IndexOf("<desc>", 0);
                    if (pos >= 0) {
                        gtPos = wptAttr.IndexOf("</desc>", pos);
                        if (gtPos > pos) {
                            string wpDesc = wptAttr.substringJ(pos + "<desc>".Length, gtPos);
                            // Same cleanup as the name.
                            wpDesc = wpDesc.Replace("<![CDATA[", "").Replace("]]>", "");
                            wpDesc = parseCdata(wpDesc);
                            wpDesc = wpDesc.Replace("\t", " ").Replace("\b", "").Trim();
                            wp.desc = wpDesc;
                        }
                    }

                    // time
                    pos = wptAttr.IndexOf("<time>", 0);
                    if (pos >= 0) {
                        gtPos = wptAttr.IndexOf("</time>", pos);
                        if (gtPos > pos) {
                            // Time is kept as trimmed text and not parsed here.
                            string wpTime = wptAttr.substringJ(pos + "<time>".Length, gtPos).Trim();
                            wp.time = wpTime;
                        }
                    }

                    // ele
                    pos = wptAttr.IndexOf("<ele>", 0);
                    if (pos >= 0) {
                        gtPos = wptAttr.IndexOf("</ele>", pos);
                        if (gtPos > pos) {
                            string eleText = wptAttr.substringJ(pos + "<ele>".Length, gtPos).Trim();
                            try {
                                // Elevation keeps whole units, truncated toward zero: "123.9"
                                // gives 123 and "-0.5" gives 0.
                                wp.ele = (int)(double.Parse(eleText, CultureInfo.InvariantCulture));
                            }
                            catch (Exception ex) {
                                throw new GpxFileException("ele=" + eleText, ex);
                            }
                        }
                    }

                    // The loop always moves forward past "</wpt>" and ends when no further "<wpt "
                    // is found.
                    p = wptEndPos + "</wpt>".Length;
                    tlist.Add(wp);
                }
                else {
                    throw new GpxFileException("wpt not closed");
                }

            }
            else {
                bFinish = true;
            }
        }
        return tlist;
    }

    /**
     * trk/trkptの読み込み
     */
    private static List<GpxContents> parseGpxContents(string r, bool forceSingleSeg, string fileName) {
        // The header fields become the template copied into every segment built below.
        GpxContents gc = parseGpxHeader(r, fileName);

        bool multiSegMode = false;
        // GaiaGPSだと</trkseg>がgpxファイルの最初の行TrackManagerで生成したGPXも</trkseg>がrteの0行目に来ていた．
        if (!forceSingleSeg && r.Contains("<trkseg>") && r.IndexOf("<trkseg>") != r.LastIndexOf("<trkseg>")) {
            multiSegMode = true;
        }
        log("multiSegMode=" + multiSegMode);
        List<List<TrkPoint>> plistList = new List<List<TrkPoint>>();
        // The capacity only presizes the list; a segment may hold any number of points.
        List<TrkPoint> plist = new List<TrkPoint>(5000);

        bool bFinish = false;
        int p = 0;
        while (!bFinish && p < r.Length) {
            int pos = r.IndexOf("<trkpt ", p);

            // check segment ended
            if (multiSegMode && pos >= 0 && r.indexOfWithLimitJ("</trkseg>", p, pos) >= 0) {
                log("set plistList:" + plist.Count);
                if (plist.Count > 1) {
                    plistList.Add(plist);
                }
                else {
                    log(" ->SKIP");
                }
                plist = new List<TrkPoint>(5000);
            }

            if (pos >= 0) {
                TrkPoint trkPoint = new TrkPoint();
                int gtPos = r.IndexOf(">", pos);
                if (gtPos > pos) {
                    int trkptEndPos = r.IndexOf("</trkpt>", gtPos + ">".Length);
                    if (trkptEndPos < 0) {
                        throw new GpxFileException("trkpt not closed");
                    }
                    // As with waypoints, trkptAttr holds the rest of the start tag plus the child
                    // elements up to "</trkpt>".
                    string trkptAttr = r.substringJ(pos + "<trkpt ".Length, trkptEndPos);

                    // lat, lon
                    string tLat = null;
                    string tLon = null;
                    // Restricts the lat and lon search to the start tag, measured from just after
                    // "<trkpt " to its ">".
                    string trkptAttrStart = trkptAttr.substringJ(0, gtPos - pos - "<trkpt ".Length);
                    int latPos = trkptAttrStart.IndexOf("lat=\"");
                    if (latPos >= 0) {
                        int latPos2 = trkptAttrStart.IndexOf("\"", latPos + "lat=\"".Length);
                        if (latPos2 > latPos) {
                            tLat = trkptAttrStart.substringJ(latPos + "lat=\"".Length, latPos2);
                        }
                    }
                    latPos = trkptAttrStart.IndexOf("lon=\"");
                    if (latPos >= 0) {
                        int latPos2 = trkptAttrStart.IndexOf("\"", latPos + "lon=\"".Length);
                        if (latPos2 > latPos) {
                            tLon = trkptAttrStart.substringJ(latPos + "lon=\"".Length, latPos2);
                        }
                    }
                    if (tLat != null && tLon != null) {
                        try {
                            trkPoint.ye6 = (int)(double.Parse(tLat, CultureInfo.InvariantCulture) * 1e6);
                            trkPoint.xe6 = (int)(double.Parse(tLon, CultureInfo.InvariantCulture) * 1e6);
                        }
                        catch (Exception ex) {
                            throw new GpxFileException("lat=" + tLat + ",lon=" + tLon, ex);
                        }
                    }
                    // time
                    pos = trkptAttr.IndexOf("<time>", 0);
                    if (pos >= 0) {
                        gtPos = trkptAttr.IndexOf("</time>", pos);
                        if (gtPos > pos) {
                            string tpTime = trkptAttr.substringJ(pos + "<time>".Length, gtPos).Trim();
                            // Biwako350 2004-12-09T01:09:09+0900Z
                            if (tpTime.EndsWith("+0900Z")) {
                                tpTime = tpTime.Replace("+0900Z", "+09:00");
                            }
                            trkPoint.time = tpTime;
                        }
                    }

                    // ele

                    pos = trkptAttr.IndexOf("<ele>", 0);
                    if (pos >= 0) {
                        gtPos = trkptAttr.IndexOf("</ele>", pos);
                        if (gtPos > pos) {
                            string eleText = trkptAttr.substringJ(pos + "<ele>".Length, gtPos).Trim();
                            try {
                                trkPoint.ele = (int)(double.Parse(eleText, CultureInfo.InvariantCulture));
                            }
                            catch (Exception ex) {
                                throw new GpxFileException("ele=" + eleText, ex);
                            }
                        }
                    }

                    // p moves past "</trkpt>", so the next segment check sees only the text
                    // between this point and the next one.
                    p = trkptEndPos + "</trkpt>".Length;
                    plist.Add(trkPoint);
                } else {
                    throw new GpxFileException("trkpt not closed");
                }
            } else {
                bFinish = true;
            }
        }
        // The last segment has no later "<trkpt " to trigger the check above, so it is flushed
        // here under the same two-point rule.
        if (plist.Count > 0) {
            log("set plistList:" + plist.Count);
            if (plist.Count > 1) {
                plistList.Add(plist);
            }
            else {
                log(" ->SKIP");
            }
        }

        List<GpxContents> gcList = new List<GpxContents>();

        for (int i = 0; i < plistList.Count; i++) {
            // The copy takes the header fields from gc; points are then set for each segment.
            GpxContents gcb = new GpxContents(gc);
            // The 1-based suffix is added only when there are several segments; unionGpxList
            // strips the "(1)" again when they are joined.
            if (plistList.Count > 1) {
                gcb.name = gcb.name + "(" + (i + 1) + ")";
            }
            plist = plistList[i];
            gcb.points = plist.ToArray();

            // 時刻が逆順だったら逆順に並び替える
            TrkPoint[] pArray = gcb.points;
            if (pArray.Length > 1) {
                // Only the first and last times are compared; if the first is later the whole
                // array is reversed so times run forward.
                long t1 = pArray[0].getParsedTime().Ticks;
                long t2 = pArray[pArray.Length - 1].getParsedTime().Ticks;
                if (t1 > t2) {
                    log("reverse GPX points for GPSies");
                    gcb.points = pArray.Reverse().ToArray();
                }
            }

            gcList.Add(gcb);
        }

        return gcList;
    }

    /**
     * trkタグ直前までの要素を取得する。
     * 取得しそびれているかもしれない。
     */
    private static GpxContents parseGpxHeader(string r, string defaultName) {
        // Each field comes from its first occurrence anywhere in r, so a <name> inside a track or
        // waypoint is used when the header has none.
        GpxContents gc = new GpxContents();

        // creator
        int pp = r.IndexOf("creator=\"");
        if (pp >= 0) {
            int gt = r.IndexOf("\"", pp + "creator=\"".Length);
            // pp > 0 ignores a match at the very start of the text, and gt > pp requires a closing
            // quote; an empty creator value is accepted.
            if (pp > 0 && gt > pp) {
                string nam = r.substringJ(pp + "creator=\"".Length, gt);
                nam = nam.Replace("\t", " ");
                gc.creator = nam;
                log("creator='" + nam + "'");
            }
        }

        // name
        pp = r.IndexOf("<name>");
        if (pp >= 0) {
            int gt = r.IndexOf("</name>", pp);
            // The end must lie beyond the opening tag, so an empty "<name></name>" is skipped and
            // the name stays as constructed.
            if (pp > 0 && gt > pp + "<name>".Length) {
                string nam = r.substringJ(pp + "<name>".Length, gt);
                nam = nam.Replace("<![CDATA[", "").Replace("]]>", "");
                nam = parseCdata(nam);
                nam = nam.Replace("\t", " ").Trim();
                gc.name = nam;
                log("name='" + nam + "'");
            }
        }

        // desc
        pp = r.IndexOf("<desc>");
        if (pp >= 0) {
            int gt = r.IndexOf("</desc>", pp);
            if (pp > 0 && gt > pp + "<desc>".Length) {
                string dsc = r.substringJ(pp + "<desc>".Length, gt);
                dsc = dsc.Replace("<![CDATA[", "").Replace("]]>", "");
                dsc = parseCdata(dsc);
                dsc = dsc.Replace("\t", " ").Trim();
                gc.desc = dsc;
                log("desc='" + dsc + "'");
            }
        }

        // An empty name, including one emptied by trimming, is replaced by the file name passed
        // in.
        if (gc.name == "") {
            gc.name = defaultName;
        }

        return gc;
    }

    /**
     * rte要素をtrk/trksegに置換する．(GaiaGPSに一つのファイルにrte要素が大量に入っているのがあった）
     */
    private static string convertRte(string r) {
        log("start rte check.");
        if (!r.Contains("<rte>")) {
            log("rte skip");
            return r;
        }

        log("start rte process.");
        // rte要素をtrk/trksegに置換
        // rteptをtrkptに置換
        // こんな文章だがrteptもまだ生きていた．
        // Riese und Schloesser: Sudliches Frankische/sueds_franken_radroute.gpx
        r = r.Replace("<rte>", "<trk><trkseg>");
        r = r.Replace("</rte>", "</trkseg></trk>");
        // The open tag is replaced without its ">" so attributes are kept: "<rtept lat=" becomes
        // "<trkpt lat=".
        r = r.Replace("<rtept", "<trkpt");
        r = r.Replace("</rtept>", "</trkpt>");
        log("finish");
        return r;
    }

    /// <summary>
    /// With one element that same object is returned; otherwise the first element's header is
    /// copied and all point arrays are joined in list order.
    /// </summary>
    private static GpxContents unionGpxList(List<GpxContents> gpxList) {
        if (gpxList.Count == 1) {
            return gpxList[0];
        }
        GpxContents gcU = new GpxContents(gpxList[0]);
        gcU.points = gpxList[0].points;
        for (int i = 1; i < gpxList.Count; i++) {
            GpxContents gc = gpxList[i];
            // A new array is built for each added segment: 100 points plus 50 gives 150, with the
            // second segment after the first.
            TrkPoint[] pnt = new TrkPoint[gcU.points.Length + gc.points.Length];
            Array.Copy(gcU.points, 0, pnt, 0, gcU.points.Length);
            Array.Copy(gc.points, 0, pnt, gcU.points.Length, gc.points.Length);
            gcU.points = pnt;
        }
        // Removes the three-character "(1)" that parseGpxContents gave the first segment, e.g.
        // "Hike(1)" becomes "Hike".
        if (gcU.name.EndsWith("(1)")) {
            log("name:" + gcU.name);
            gcU.name = gcU.name.substringJ(0, gcU.name.Length - 3);
            log(" ->:" + gcU.name);
        }
        return gcU;
    }

    public static string parseCdata(string str) {
        // Null passes through; any other string only has entities decoded, while the callers above
        // strip the CDATA markers themselves.
        if (str == null) {
            return null;
        }
        return decodeHtmlEntity(str);
    }

    /**
     * &quot;などの文字参照をデコードする．
     */
    public static string decodeHtmlEntity(string str) {
        // &amp; is decoded last so an escaped entity stays literal: "&amp;lt;" becomes "&lt;", not
        // "<". &minus; becomes a full-width minus sign, and entities not listed are left as they
        // are.
        return str.Replace("&nbsp;", " ")
            .Replace("&quot;", "\"")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&minus;", "－")
            .Replace("&amp;", "&");
    }

    /**
     * HTMLをプレーンテキストに変換する．
     */
    public static string htmlToPlainText(string str) {
        // Head and script blocks are removed before the generic tag strip so that their contents
        // do not survive as text. Singleline lets ".+?" cross the line breaks inside them.
        str = Regex.Replace(str, "<head.+?<\\/head.*?>", "", RegexOptions.Singleline);
        str = Regex.Replace(str, "<script.+?<\\/script.*?>", "", RegexOptions.Singleline);
        // Paragraph and line-break tags become newlines before all other tags are stripped, e.g.
        // "a<br/>b<p>c" gives "a\nb\nc"; runs of newlines then collapse to one.
        str = Regex.Replace(str, "<p[^>]*>", "\n");
        str = Regex.Replace(str, "<br[^>]*>", "\n");
        str = Regex.Replace(str, "<[^>]+>", "");
        str = Regex.Replace(str, "\n\n+", "\n");
        // Entities are decoded after the tag strip, so an escaped "&lt;b&gt;" survives as literal
        // text instead of being removed as a tag.
        str = decodeHtmlEntity(str);
        return str;
    }

}
}
