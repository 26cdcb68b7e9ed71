/*
 * Imports a KML or KMZ file that the user picked. Its placemark points, lines and gx:Tracks become
 * waypoints and tracks, and its ground overlays become image overlays; all of it is saved to local
 * storage and passed to a callback. The work runs on a thread-pool item, in this order: copy the
 * file into a working file, unzip a KMZ into a folder for a newly reserved file number, parse with
 * SharpKml, then delete the parsed file. A UI-thread step then picks a center coordinate and saves
 * the result. The failure paths remove that file number's saved contents, show a dialog and call
 * the callback with empty data and zero coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.UI.Core;
using SharpKml.Engine;

namespace ChizroidM
{
    class KmlLoader
    {
        private static void log(string mes)
        {
        }

        public class OverlayParams
        {
            public StorageFile imageFile;
            public double xs;
            public double ys;
            public double xe;
            public double ye;
            public string relativeImageFilePath;

            /// <summary>
            /// Fields are in tab order: path, west, north, east, south, each in millionths of a
            /// degree. The int cast truncates toward zero, e.g. 139.7671234 gives 139767123 and
            /// -0.5000005 gives -500000.
            /// </summary>
            public string toTsvString()
            {
                return relativeImageFilePath + "\t" +
                    (int)(xs * 1e6) + "\t" +
                    (int)(ys * 1e6) + "\t" +
                    (int)(xe * 1e6) + "\t" +
                    (int)(ye * 1e6);
            }
        }

        /// <summary>
        /// Returns as soon as the work item is queued, so results arrive only through
        /// finishCallback. cLat and cLon, the current position, are used only when the file has
        /// nothing but overlays.
        /// </summary>
        public static void loadKml(CoreDispatcher cd, StorageFile selectedFile, GpxLoader.onGpxLoaded finishCallback, double cLat, double cLon)
        {
            WorkItemHandler workItemDelegate = async (IAsyncAction workItem) =>
            {
                log("KML load thread start");
                StorageFolder baseDir = App.localFolder;

                string kmlDir = "kml";
                // The kml folder must exist before the working file can be created inside it.
                IStorageItem kmlDirItem = await baseDir.TryGetItemAsync(kmlDir);
                if (kmlDirItem == null)
                {
                    await baseDir.CreateFolderAsync(kmlDir);
                }

                // The working file's name never changes, so each import reuses it and
                // CopyAndReplaceAsync overwrites what an earlier import left there.
                string tmpFileName = kmlDir + "\\" + "tmpfile";
                IStorageItem item = await baseDir.TryGetItemAsync(tmpFileName);
                StorageFile file = item as StorageFile;
                if (file == null)
                {
                    file = await baseDir.CreateFileAsync(tmpFileName);
                }

                log("copy to:" + file.Path);
                await selectedFile.CopyAndReplaceAsync(file);
                log(" ->ok");
                
                // This number keys both the KMZ extraction folder and the saved display contents,
                // so every failure path below deletes what was stored under it.
                int newFileNo = await LocalStorage.findUnusedFileNo();

                StorageFolder kmzBaseDir = null;
                // Lower-casing the name makes the check case-insensitive, so "TRACK.KMZ" is also
                // unzipped.
                if (selectedFile.Name.ToLower().EndsWith(".kmz"))
                {
                    StorageFolder kmzAttachFolder = await LocalStorage.createKmzAttachFileFolderIfNeed(newFileNo);
                    kmzBaseDir = await ZipUtil.unzip(file, kmzAttachFolder);
                    if (kmzBaseDir == null) // en/decode error
                    {
                        await LocalStorage.deleteFileContentsForDisplay(newFileNo);
                        await cd.RunAsync(CoreDispatcherPriority.Normal,
                            async () =>
                            {
                                var dialog = new MessageDialog("KMZファイルの解凍に失敗しました", "エラー");
                                dialog.Commands.Add(new UICommand("閉じる"));
                                await dialog.ShowAsync();

                                // 検索ウィンドウを終了して戻る
                                finishCallback(new TrackAndWaypointTsvData(), 0.0, 0.0);
                            });
                        return;
                    }
                    log("kmzBaseDir:" + kmzBaseDir.Path);
                    IReadOnlyList<StorageFile> allFiles = await kmzBaseDir.GetFilesAsync();
                    // Only files directly in the extracted folder are searched, and Find takes the
                    // first name ending in .kml in listing order, so a KMZ holding several KML
                    // files yields just one.
                    StorageFile kmlFile = allFiles.ToList().Find(f => f.Name.ToLower().EndsWith(".kml"));
                    if (kmlFile == null)
                    {
                        await LocalStorage.deleteFileContentsForDisplay(newFileNo);
                        await cd.RunAsync(CoreDispatcherPriority.Normal,
                            async () =>
                            {
                                var dialog = new MessageDialog("KMZファイルの中にKMLファイルがありません", "エラー");
                                dialog.Commands.Add(new UICommand("閉じる"));
                                await dialog.ShowAsync();

                                // 検索ウィンドウを終了して戻る
                                finishCallback(new TrackAndWaypointTsvData(), 0.0, 0.0);
                            });
                        return;
                    }
                    log("use kml:" + kmlFile.Path);
                    // From here the extracted KML is the file that is read and later deleted.
                    file = kmlFile;
                }
                
                // The whole file is copied into a byte array, because KmlFile.Load reads from a
                // Stream rather than from a StorageFile.
                IBuffer buffer = await FileIO.ReadBufferAsync(file);
                byte[] data = new byte[buffer.Length];
                buffer.CopyTo(data);
                MemoryStream stream = new MemoryStream(data);
                KmlFile kf = null;
                try
                {
                    kf = KmlFile.Load(stream);
                }
                catch (Exception ex)
                {
                    // A file that isn't well-formed, e.g. cut off, gives nothing to show and so
                    // ends at the failure dialog below.
                    log(ex.ToString());
                }
                List<Waypoint> waypointList = new List<Waypoint>();
                List<GpxContents> gcList = new List<GpxContents>();
                List<OverlayParams> opList = new List<OverlayParams>();

                // When the root element is not a kml element, the "as" cast gives null, so nothing
                // is parsed and the empty-lists failure path is taken.
                var kml = (kf == null) ? null : kf.Root as SharpKml.Dom.Kml;
                if (kml != null)
                {
                    await parseKml(kml, waypointList, gcList, kmzBaseDir, opList);
                }
                await file.DeleteAsync();
                log("delete:" + file.Path);

                await cd.RunAsync(CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        log("UI Thread.");
                        double lat;
                        double lon;
                        // The center is chosen in priority order: the first point of the first
                        // track, then the first waypoint, then the overlays. The parsers add only
                        // tracks that have at least one point, so points[0] exists.
                        if (gcList.Count > 0)
                        {
                            lat = gcList[0].points[0].ye6 / 1e6;
                            lon = gcList[0].points[0].xe6 / 1e6;
                        }
                        else if (waypointList.Count > 0)
                        {
                            lat = waypointList[0].ye6 / 1e6;
                            lon = waypointList[0].xe6 / 1e6;
                        }
                        else if (opList.Count > 0)
                        {
                            // The test uses strict inequalities, so a position lying exactly on an
                            // overlay edge does not count. For an overlay with west 139, east 140,
                            // north 36 and south 35, the position (35.5, 139.5) is inside and
                            // becomes the center.
                            bool hasCurrentPosition = opList.Any(op =>
                                Math.Min(op.xs, op.xe) < cLon &&
                                Math.Max(op.xs, op.xe) > cLon &&
                                Math.Min(op.ys, op.ye) < cLat &&
                                Math.Max(op.ys, op.ye) > cLat
                            );
                            if (hasCurrentPosition)
                            {
                                lon = cLon;
                                lat = cLat;
                            }
                            else
                            {
                                // If no overlay holds the position, the first overlay's midpoint
                                // is used, e.g. (139 + 140) / 2 = 139.5 for the longitude.
                                lon = (opList[0].xs + opList[0].xe) / 2;
                                lat = (opList[0].ys + opList[0].ye) / 2;
                            }
                        }
                        else
                        {
                            // This is reached when a KML failed to load, when its root was not a
                            // kml element, or when it held no points, tracks or overlays with
                            // existing images.
                            await LocalStorage.deleteFileContentsForDisplay(newFileNo);

                            var dialog = new MessageDialog("KML/KMZファイルの読み込みに失敗しました", "警告");
                            dialog.Commands.Add(new UICommand("閉じる"));
                            await dialog.ShowAsync();

                            // 検索ウィンドウを終了して戻る
                            finishCallback(new TrackAndWaypointTsvData(), 0.0, 0.0);
                            return;
                        }

                        // local save
                        TrackAndWaypointTsvData tsvData = await LocalStorage.saveTrackForDisplay(newFileNo, selectedFile.Name, lat, lon, gcList, waypointList, opList);

                        // 検索ウィンドウを終了して戻る
                        finishCallback(tsvData, lat, lon);
                    });
            };
            // Dialogs and the callback run inside cd.RunAsync because this work item runs off
            // the UI thread.
            ThreadPool.RunAsync(workItemDelegate);
        }

        /// <summary>
        /// Flatten walks every descendant element. Points, LineStrings and gx:Tracks are looked up
        /// inside each Placemark, so geometries nested in a MultiGeometry are collected too, in
        /// document order.
        /// </summary>
        private static async Task parseKml(SharpKml.Dom.Kml kml, List<Waypoint> waypointList, List<GpxContents> gcList, StorageFolder kmzBaseDir, List<OverlayParams> opList)
        {
            foreach (var placemark in kml.Flatten().OfType<SharpKml.Dom.Placemark>())
            {
                foreach (var point in placemark.Flatten().OfType<SharpKml.Dom.Point>())
                {
                    waypointList.Add(parsePoint(placemark, point));
                }

                foreach (var lineString in placemark.Flatten().OfType<SharpKml.Dom.LineString>())
                {
                    List<GpxContents> gcList2 = parseLineString(placemark, lineString);
                    gcList.AddRange(gcList2);
                }

                foreach (var gxTrack in placemark.Flatten().OfType<SharpKml.Dom.GX.Track>())
                {
                    List<GpxContents> gcList2 = parseGxTrack(placemark, gxTrack);
                    gcList.AddRange(gcList2);
                }
            }

            // An overlay is kept only when its image, named by the href relative to kmzBaseDir,
            // exists as a file there. A plain .kml has no kmzBaseDir, so its overlays are skipped.
            // The href's "/" becomes the "\" of the app's storage paths.
            foreach (var overlay in kml.Flatten().OfType<SharpKml.Dom.GroundOverlay>())
            {
                string href = overlay.Icon.Href.ToString();

                log(overlay.Name + ":" + href);
                IStorageItem item = (kmzBaseDir == null) ? null : await kmzBaseDir.TryGetItemAsync(href.Replace('/', '\\'));
                StorageFile file = item as StorageFile;
                if (file != null)
                {
                    log("exist:" + file.Path);
                    var lb = overlay.Bounds;
                    // The bounds map to corners this way: west and north become the start (xs,
                    // ys), and east and south become the end (xe, ye).
                    double n = (double)lb.North;
                    double s = (double)lb.South;
                    double w = (double)lb.West;
                    double e = (double)lb.East;
                    log("NSWE=" + n + "," + s + "," + w + "," + e);

                    opList.Add(new OverlayParams()
                    {
                        imageFile = file,
                        xs = w,
                        ys = n,
                        xe = e,
                        ye = s
                    });
                }
            }
        }

        /// <summary>
        /// Coordinates are truncated to whole millionths of a degree, as in toTsvString. A missing
        /// description becomes "", while the name is copied as it is.
        /// </summary>
        private static Waypoint parsePoint(SharpKml.Dom.Placemark pm, SharpKml.Dom.Point p)
        {
            Waypoint wp = new Waypoint()
            {
                name = pm.Name,
                desc = (pm.Description == null) ? "" : pm.Description.Text,
                xe6 = (int)(p.Coordinate.Longitude * 1e6),
                ye6 = (int)(p.Coordinate.Latitude * 1e6)
            };

            return wp;
        }

        /// <summary>
        /// Returns either an empty list or a list with one track. A LineString with no coordinates
        /// gives no track. A missing altitude becomes 0, and altitudes are truncated to whole
        /// numbers.
        /// </summary>
        private static List<GpxContents> parseLineString(SharpKml.Dom.Placemark pm, SharpKml.Dom.LineString ls)
        {
            List<GpxContents> result = new List<GpxContents>();

            GpxContents gc = new GpxContents()
            {
                name = pm.Name,
                desc = (pm.Description == null) ? "" : pm.Description.Text
            };

            var cc = ls.Coordinates;
            TrkPoint[] points = cc.Select(pp => new TrkPoint()
            {
                xe6 = (int)(pp.Longitude * 1e6),
                ye6 = (int)(pp.Latitude * 1e6),
                ele = (int)(pp.Altitude ?? 0.0)
            }).ToArray();
            gc.points = points;
            if (points.Length > 0)
            {
                result.Add(gc);
            }

            return result;
        }

        /// <summary>
        /// Each coordinate is paired by index with the When entry at the same position, whose
        /// timestamp text is kept unchanged. If the two counts differ, the whole track is dropped
        /// and an empty list is returned.
        /// </summary>
        private static List<GpxContents> parseGxTrack(SharpKml.Dom.Placemark pm, SharpKml.Dom.GX.Track gxTrack)
        {
            List<GpxContents> result = new List<GpxContents>();

            GpxContents gc = new GpxContents()
            {
                name = pm.Name,
                desc = (pm.Description == null) ? "" : pm.Description.Text
            };

            var cc = gxTrack.Coordinates;
            string[] wlist = gxTrack.When.ToArray();
            if (cc.Count() != wlist.Count())
            {
                return result;
            }
            TrkPoint[] points = cc.Select((v, index) => new TrkPoint()
            {
                xe6 = (int)(v.Longitude * 1e6),
                ye6 = (int)(v.Latitude * 1e6),
                ele = (int)(v.Altitude ?? 0.0),
                time = wlist[index]
            }).ToArray();
            gc.points = points;
            if (points.Length > 0)
            {
                result.Add(gc);
            }

            return result;
        }

    }
}
