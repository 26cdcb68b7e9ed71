/*
 * Stores each numbered drawing file's tracks, waypoints and overlay settings as tab-separated text
 * files inside a folder named "f" plus the number, under the app's local folder, and reads them
 * back for display. saveTrackForDisplay creates that folder, turns the parsed data into text,
 * writes one prop/track file pair per track plus a waypoint file and an overlay file, and returns
 * the same text it wrote. loadTrackForDisplay rebuilds that result by reading the files back.
 * Folder numbers run from 1 to MAX_BASENUM, and findUnusedFileNo, loadAllTrackForDisplay and
 * deleteFileContentsForDisplay work over that range. The name, position and hidden flag for each
 * number live in DrawingFileItem settings, which save and delete update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace ChizroidM
{
    internal class LocalStorage
    {
        /// <summary>
        /// Highest folder number scanned by loadAllTrackForDisplay and findUnusedFileNo, so only
        /// folders f1 through f20 are ever found or handed out.
        /// </summary>
        private const int MAX_BASENUM = 20;
        /// <summary>
        /// File number 3 uses folder f3, and its tracks are stored as prop1/track1, prop2/track2
        /// and so on, with 1-based suffixes built from a 0-based index.
        /// </summary>
        private const string BASEDIR_PREFIX = "f";
        private const string FILEPREFIX_PROP = "prop";
        private const string FILEPREFIX_POINT = "track";
        private const string FILENAME_WAYPOINT = "waypoint";
        private const string FILENAME_OVERLAY_PROP = "overlay_p";

        /// <summary>
        /// Subfolder inside an f folder that holds files attached to KMZ data;
        /// createKmzAttachFileFolderIfNeed creates it when needed.
        /// </summary>
        private const string DIRNAME_KMZ_ATTACHFILES = "kmz_attach";

        private static void log(String mes)
        {
        }

        /// <summary>
        /// Writes every track, the waypoints and the overlays for fileNo, then returns the written
        /// text so the caller can display it without reading the files back. The folder is created
        /// first because every writer below builds its path inside it. Settings are saved with the
        /// hidden flag set to false.
        /// </summary>
        public static async Task<TrackAndWaypointTsvData> saveTrackForDisplay(int fileNo, string fileName, double lat, double lon, List<GpxContents> loadedGcList, List<Waypoint> waypointList, List<KmlLoader.OverlayParams> overlayList)
        {
            log("fileNo=" + fileNo);
            log("Start save track:" + loadedGcList.Count);

            //保存書込先のフォルダ指定
            await createFileFolderIfNeed(fileNo);

            //軌跡(track)を書き込む
            long ticksOf1970 = new DateTime(1970, 1, 1).Ticks;

            List < TrackTsvData > trackTsvDataList = new List<TrackTsvData>();
            DrawingFileItem.SaveToSetting(fileNo, fileName, lat, lon, false);

            // Stays false only when loadedGcList is empty, which triggers the placeholder prop
            // file below.
            bool isTrackRead = false;
            for (int i = 0; i < loadedGcList.Count; i++)
            {
                GpxContents gc = loadedGcList[i];
                log("process[" + i + "]:" + gc.points.Length);
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < gc.points.Length; j++)
                {
                    TrkPoint p = gc.points[j];
                    // Each point line holds the 1-based index, xe6, ye6, elevation and the time in
                    // milliseconds since 1970. Ticks are 100-nanosecond units, so a time one
                    // second after 1970-01-01 (10,000,000 ticks after ticksOf1970) becomes
                    // 10,000,000 / 10000 = 1000.
                    sb.Append(j + 1).Append("\t").Append(p.xe6).Append("\t").Append(p.ye6).Append("\t").Append(p.ele).Append("\t")
                        .Append((p.getParsedTime().Ticks - ticksOf1970) / 10000).Append("\n");
                }
                String pointTsv = sb.ToString();
                await savePointTsv(fileNo, i, pointTsv);
                //プロパティ
                String propTsv = gc.name + "\t" + gc.desc + "\t" + gc.creator;
                // The property line holds name, desc and creator separated by tabs, and is written
                // to prop(i+1) beside track(i+1).
                await saveTrackPropTsv(fileNo, i, propTsv);

                isTrackRead = true;
                TrackTsvData trackTsvData = new TrackTsvData();
                trackTsvData.pointTsv = pointTsv;
                trackTsvData.propTsv = propTsv;
                trackTsvDataList.Add(trackTsvData);
            }

            //Waypoint
            String waypointTsv = "";
            // With no waypoints, no waypoint file is written and waypointTsv in the result stays
            // empty.
            if (waypointList.Count > 0)
            {
                log("process WP:" + waypointList.Count);

                //waypointList
                StringBuilder sbwp = new StringBuilder();
                for (int i = 0; i < waypointList.Count; i++)
                {
                    Waypoint p = waypointList[i];
                    // Each waypoint record holds name, xe6, ye6, desc, time and the file number,
                    // tab-separated, and ends with the \b character rather than a newline.
                    sbwp.Append(p.name).Append("\t")
                        .Append(p.xe6).Append("\t")
                        .Append(p.ye6).Append("\t")
                        .Append(p.desc).Append("\t")
                        .Append(p.time).Append("\t")
                        .Append(fileNo).Append("\b");
                }
                waypointTsv = sbwp.ToString();
                await saveWaypointTsv(fileNo, waypointTsv);
            }
            //軌跡を読み込まなかった場合は、空のプロパティだけ書いて出力
            if (!isTrackRead)
            {
                //プロパティ
                String wrPropTsv = "-\t-\t-";
                // loadTrackForDisplay stops at the first missing or empty prop file. This
                // placeholder prop1 therefore makes the loader return one track entry with these
                // dashes, and with empty point text unless a track1 file is present.
                await saveTrackPropTsv(fileNo, 0, wrPropTsv);
            }

            //Overlay 

            String overlayTsv = "";
            // Overlay lines are written only when overlays exist. Each overlay adds one
            // newline-terminated line, produced after its relative image path has been set.
            if (overlayList.Count > 0)
            {
                String baseDirPath = App.localFolder.Path;
                // Length of the local folder path plus its trailing backslash, used to turn
                // absolute paths into paths relative to the local folder.
                int removeLength = (baseDirPath + @"\").Length;
                for (int i = 0; i < overlayList.Count; i++)
                {
                    KmlLoader.OverlayParams op = overlayList[i];
                    // Gives the image's own relative path, such as f3\kmz_attach\files\old.png, so
                    // the image path stays valid if the absolute local folder path differs.
                    op.relativeImageFilePath = op.imageFile.Path.Substring(removeLength);

                    overlayTsv += op.toTsvString() + "\n";
                    log("BO:" + overlayTsv);

                }

                await saveOverlayPropTsv(fileNo, overlayTsv);
            }

            // The result carries exactly the strings written above, in the same form
            // loadTrackForDisplay reads them back.
            TrackAndWaypointTsvData ret = new TrackAndWaypointTsvData();
            ret.trackTsvDataList = trackTsvDataList;
            ret.waypointTsv = waypointTsv;
            ret.overlayTsv = overlayTsv;
            ret.fileNo = fileNo;
            log("Finish saveTrackForDisplay");
            return ret;
        }

        /// <summary>
        /// Returns the f folder for fileNo, creating it when absent. If an item with that name
        /// exists but is a file, the cast gives null and creation is attempted.
        /// </summary>
        public static async Task<StorageFolder> createFileFolderIfNeed(int fileNo)
        {

            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            //このファイル用のフォルダを準備する。なければmkdiris
            StorageFolder sf = await localFolder.TryGetItemAsync(BASEDIR_PREFIX + fileNo) as StorageFolder;
            if (sf == null)
            {
                sf = await localFolder.CreateFolderAsync(BASEDIR_PREFIX + fileNo);
            }
            return sf;
        }

        /// <summary>
        /// The same get-or-create step one level deeper: it first ensures the f folder exists, then
        /// ensures kmz_attach exists inside it.
        /// </summary>
        public static async Task<StorageFolder> createKmzAttachFileFolderIfNeed(int fileNo)
        {

            //このファイル用のフォルダを準備する。なければmkdiris
            StorageFolder sf = await createFileFolderIfNeed(fileNo);

            //(すでにfを作成してあるフォルダ内のkmz_attachを探す)

            StorageFolder kmzAttach = await sf.TryGetItemAsync(DIRNAME_KMZ_ATTACHFILES) as StorageFolder;
            if (kmzAttach == null)
            {
                kmzAttach = await sf.CreateFolderAsync(DIRNAME_KMZ_ATTACHFILES);
            }
            return kmzAttach;
        }

        /// <summary>
        /// Unlike createKmzAttachFileFolderIfNeed, this still creates the f folder if needed but
        /// returns null when kmz_attach is absent.
        /// </summary>
        public static async Task<StorageFolder> getKmzAttachFileFolder(int fileNo)
        {
            //このファイル用のフォルダを準備する。なければmkdiris
            StorageFolder sf = await createFileFolderIfNeed(fileNo);
            //(すでにfを作成してあるフォルダ内のkmz_attachを探すだけ　作成はしない)
            StorageFolder kmzAttach = await sf.TryGetItemAsync(DIRNAME_KMZ_ATTACHFILES) as StorageFolder;
            return kmzAttach;
        }

        /// <summary>
        /// Writes track(index+1) in the f folder, replacing any existing file; index 0 gives
        /// track1. saveTrackForDisplay creates the folder before calling this.
        /// </summary>
        public static async Task<bool> savePointTsv(int fileNo, int index, String pointTsv)
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            String saveFileName = fileDirectory + @"\" + FILEPREFIX_POINT + (index + 1);

            StorageFile tsvFile = await localFolder.CreateFileAsync(saveFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(tsvFile, pointTsv);

            log("saved:" + tsvFile.Path);
            return true;
        }

        /// <summary>
        /// Writes prop(index+1) in the f folder, replacing any existing file. The loader relies on
        /// these being numbered without gaps.
        /// </summary>
        public static async Task<bool> saveTrackPropTsv(int fileNo, int index, String trackPropTsv)
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            String saveFileName = fileDirectory + @"\" + FILEPREFIX_PROP + (index + 1);

            StorageFile propFile = await localFolder.CreateFileAsync(saveFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(propFile, trackPropTsv);

            log("saved:" + propFile.Path);
            return true;
        }

        /// <summary>
        /// The waypoint file has a fixed name per folder and is replaced on each write.
        /// </summary>
        public static async Task<bool> saveWaypointTsv(int fileNo, String waypointTsv)
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            String saveFileName = fileDirectory + @"\" + FILENAME_WAYPOINT;

            StorageFile tsvFile = await localFolder.CreateFileAsync(saveFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(tsvFile, waypointTsv);

            log("saved:" + tsvFile.Path);
            return true;
        }

        /// <summary>
        /// The overlay settings file has a fixed name per folder and is replaced on each write.
        /// </summary>
        public static async Task<bool> saveOverlayPropTsv(int fileNo, String overlayPropTsv)
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            String saveFileName = fileDirectory + @"\" + FILENAME_OVERLAY_PROP;

            StorageFile tsvFile = await localFolder.CreateFileAsync(saveFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(tsvFile, overlayPropTsv);

            log("saved:" + tsvFile.Path);
            return true;
        }


        /// <summary>
        /// Loads every existing folder from f1 to f20 in order. Gaps are skipped, so if only f2 and
        /// f5 exist, the result has two entries with fileNo 2 and 5.
        /// </summary>
        public static async Task<List<TrackAndWaypointTsvData>> loadAllTrackForDisplay()
        {
            List<TrackAndWaypointTsvData> trackAndWaypointTsvDataList = new List<TrackAndWaypointTsvData>();

            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            //全フォルダスキャン
            for (int i = 1; i <= MAX_BASENUM; i++)
            {
                String fileDirectory = BASEDIR_PREFIX + i;
                IStorageItem sf = await localFolder.TryGetItemAsync(fileDirectory);
                // Items that exist but are files rather than folders are skipped.
                if (sf is IStorageFolder)
                {
                    trackAndWaypointTsvDataList.Add(await loadTrackForDisplay(i));
                }
            }

            return trackAndWaypointTsvDataList;
        }

        /// <summary>
        /// Reads back what saveTrackForDisplay wrote. Because it calls createFileFolderIfNeed,
        /// loading a number that has no folder creates an empty one and returns no tracks.
        /// </summary>
        public static async Task<TrackAndWaypointTsvData> loadTrackForDisplay(int fileNo)
        {
            //保存書込先のフォルダ指定
            await createFileFolderIfNeed(fileNo);

            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            List<TrackTsvData> trackTsvDataList = new List<TrackTsvData>();
            //全トラックファイルスキャン
            for (int i = 0; true; i++)
            {
                String propTsv = "";
                String filepathProp = fileDirectory + @"\" + FILEPREFIX_PROP + (i + 1);
                IStorageItem si = await localFolder.TryGetItemAsync(filepathProp);
                IStorageFile propFile = si as IStorageFile;
                if (propFile != null)
                {
                    propTsv = await FileIO.ReadTextAsync(propFile);
                    log("Loaded:" + propFile.Path);
                }

                if (propTsv == "")
                {
                    break;
                }

                // A missing track file is not an error; that track gets empty point text.
                String pointTsv = "";
                String filepathTrack = fileDirectory + @"\" + FILEPREFIX_POINT + (i + 1);
                si = await localFolder.TryGetItemAsync(filepathTrack);
                IStorageFile trackFile = si as IStorageFile;
                if (trackFile != null)
                {
                    pointTsv = await FileIO.ReadTextAsync(trackFile);
                    log("Loaded:" + trackFile.Path);
                }

                TrackTsvData trackTsvData = new TrackTsvData();
                trackTsvData.pointTsv = pointTsv;
                trackTsvData.propTsv = propTsv;
                trackTsvDataList.Add(trackTsvData);
            }

            //Waypoint
            String waypointTsv = "";
            String filepathWaypoint = fileDirectory + @"\" + FILENAME_WAYPOINT;
            // A missing waypoint file or overlay file gives an empty string.
            IStorageFile waypointFile = await localFolder.TryGetItemAsync(filepathWaypoint) as IStorageFile;
            if (waypointFile != null)
            {
                waypointTsv = await FileIO.ReadTextAsync(waypointFile);
                log("Loaded:" + waypointFile.Path);
            }

            //Overlay
            String overlayTsv = "";
            String filepathOverlay = fileDirectory + @"\" + FILENAME_OVERLAY_PROP;
            IStorageFile overlayFile = await localFolder.TryGetItemAsync(filepathOverlay) as IStorageFile;
            if (overlayFile != null)
            {
                overlayTsv = await FileIO.ReadTextAsync(overlayFile);
                log("Loaded:" + overlayFile.Path);
            }

            TrackAndWaypointTsvData trackAndWaypointTsvData = new TrackAndWaypointTsvData();

            // For a hidden item only fileNo is set, so the result carries no tracks, waypoints or
            // overlays even though the files were read.
            DrawingFileItem item = DrawingFileItem.LoadItemFromSetting(fileNo);
            if (item.isHidden)
            {
                trackAndWaypointTsvData.fileNo = fileNo;
            }
            else
            {
                trackAndWaypointTsvData.trackTsvDataList = trackTsvDataList;
                trackAndWaypointTsvData.waypointTsv = waypointTsv;
                trackAndWaypointTsvData.overlayTsv = overlayTsv;
                trackAndWaypointTsvData.fileNo = fileNo;
            }
            return trackAndWaypointTsvData;
        }


        /// <summary>
        /// Returns the first number from 1 to 20 that has no folder of that name, or -1 when all
        /// twenty exist. A plain file named, say, f4 does not count as in use.
        /// </summary>
        public static async Task<int> findUnusedFileNo()
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            //未使用のフォルダを探す
            for (int i = 1; i <= MAX_BASENUM; i++)
            {
                String fileDirectory = BASEDIR_PREFIX + i;
                IStorageItem sf = await localFolder.TryGetItemAsync(fileDirectory);
                if (sf is IStorageFolder)
                    continue;
                else
                {
                    log("unused:" + i);
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Deletes the whole f folder with all its files and resets the setting to an empty name at
        /// 0,0. It returns true whether or not the folder existed.
        /// </summary>
        public static async Task<bool> deleteFileContentsForDisplay(int fileNo)
        {
            //Current Local Folder
            StorageFolder localFolder = App.localFolder;

            String fileDirectory = BASEDIR_PREFIX + fileNo;
            IStorageFolder folder = await localFolder.TryGetItemAsync(fileDirectory) as IStorageFolder;
            if (folder != null)
            {
                await folder.DeleteAsync();
                log("Delete:" + folder.Path);
                // Settings are reset only when a folder was found and deleted.
                DrawingFileItem.SaveToSetting(fileNo, "", 0, 0, false);
            }
            return true;
        }
    }
}
