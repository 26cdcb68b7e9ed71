/*
 * Downloads map tiles in the background, keeps them in an on-disk cache, and converts between
 * Mercator pixels and microdegrees. Callers push comma-separated tile keys through
 * putRawDisplayRequest into a bounded list that is shared under a lock. The worker launched by
 * start takes the newest key and skips tiles that are already cached or not at the current level.
 * It then fetches the PNG over HTTP, replaces the cache file and invokes the redraw callback.
 * setSurface must be called before any tile is fetched, and setLevel chooses which level is
 * fetched; stop ends the loop after the current job.
 */
using System;
using System.Linq;

namespace ChizroidM
{
    class CyberJpImageLoader
    {
        public static int MAPTYPE_NORMAL = 0;
        public static int MAPTYPE_RELIEF = 1;
        public const string DIRNAME_PREFIX = "C";

        public const string LICENSE_MAP_NORMAL = "[国土地理院標準地図]";
        public const string LICENSE_MAP_NORMAL_8 = "[国土地理院標準地図] 海上保安庁許可第222510号（水路業務法第25条に基づく類似刊行物）";
        public const string LICENSE_DIALOG_NORMAL = "国土地理院標準地図．ズームレベル5,6,7,8は海上保安庁許可第222510号（水路業務法第25条に基づく類似刊行物）";
        public static int V4_LEVEL_18000 = 15;
        public static int V4_LEVEL_9000 = 16;
        public static int V4_LEVEL_RELIEF_LIMIT = 15;
        public static int V4_LEVEL_MAX = 18;

        /// <summary>
        /// Zoom levels from 18 down to 5, 14 entries in all; the first entry also sizes pow2ary.
        /// </summary>
        public static int[] levelArray = { 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5 };

        public static int maxLevelIndex = levelArray.Length - 1;

        private const string USER_AGENT = "Chizroid Mini for Windows";

        /// <summary>
        /// Pending tile keys shared between callers and the worker thread, always accessed under
        /// the collection's SyncRoot lock.
        /// </summary>
        private System.Collections.Generic.LinkedList<string> m_jobs = new System.Collections.Generic.LinkedList<string>();

        /// <summary>
        /// Volatile so the worker thread sees the flag set by stop without caching a stale value.
        /// </summary>
        private volatile bool doStop;

        private int m_cvWidth, m_cvHeight, m_redrawNotifySize;
        private ImageLoadedCallback m_callback;
        private Dll1.SurfaceImage m_surface;
        private int m_levelFileKey;

        private const int INT_1E6 = 1000000;
        /// <summary>
        /// 256 / (2π), the number of level-0 pixels per radian in a 256-pixel-wide world; R_2 is
        /// half of it.
        /// </summary>
        private const float R0 = 40.743664f;
        private const float R_2 = 20.371832f;
        private const float RD = (float)(180.0 / System.Math.PI);
        private const float RD_1E6 = (float)(RD*INT_1E6);
        public delegate void ImageLoadedCallback();
        public delegate void AltitudeFinished(bool success, double alt);
        private Windows.Foundation.IAsyncAction asyncAction;
        private static int[] pow2ary;

        private static void log(string mes)
        {
        }

        public CyberJpImageLoader(int canvasWidth, int canvasHeight, int redrawNotifySize, ImageLoadedCallback callback)
        {
            this.m_cvWidth = canvasWidth;
            this.m_cvHeight = canvasHeight;
            this.m_redrawNotifySize = redrawNotifySize;
            this.m_callback = callback;
        }

        private static void initPow2Ary()
        {
            // Holds 2^0 to 2^18, so zoom arguments to the pixel conversions must lie in 0..18.
            pow2ary = new int[levelArray[0] + 1];
            for (int i = 0; i < pow2ary.Length; i++)
            {
                pow2ary[i] = (int)System.Math.Pow(2, i);
            }
        }

        public void setLevel(int levelFk)
        {
            m_levelFileKey = levelFk;
        }

        public void setSurface(Dll1.SurfaceImage surface)
        {
            m_surface = surface;
        }

        public void putRawDisplayRequest(string noImageCacheKeys) {
			// Each comma-separated part must be a key in the createDiskCacheFileKey form for the
			// worker to use it.
			var disp = noImageCacheKeys.Split(',');
			bool taken = false;
			try {
				System.Threading.Monitor.Enter(((System.Collections.ICollection)m_jobs).SyncRoot, ref taken);
				foreach (string s in disp) {
					m_jobs.AddLast(s);
					// Keeps at most m_redrawNotifySize keys by dropping the oldest one; with a
					// limit of 3, adding a,b,c,d leaves b,c,d.
					if (m_jobs.Count > m_redrawNotifySize) {
						m_jobs.RemoveFirst();
						log("Queue size over");
					}
				}
			} finally {
				if (taken)
					System.Threading.Monitor.Exit(((System.Collections.ICollection)m_jobs).SyncRoot);
			}
		}

        /**
         * get disk cache file key 
         * used by Image Loader (background task)
         * 
         * @return fileKey
         */
        public static string createDiskCacheFileKey(int v8x, int v8y, int level, int mapType)
        {
            // The worker splits this key on '-' back into its four numbers, so the field order
            // here must match.
            return v8x + "-" + v8y + "-" + level + "-" + mapType;
        }

        public static string createDiskCacheFilePath(int v8x, int v8y, int level, int mapType)
        {
            // Spreads files over up to 100 subfolders by the last two digits of v8x, e.g.
            // v8x=58213, v8y=25801, level 16, type 0 gives "C13\58213-25801-16-0".
            string baseDir = DIRNAME_PREFIX + (v8x % 100).ToString("D2");
            return baseDir + "\\" + createDiskCacheFileKey(v8x, v8y, level, mapType);
        }

        public async System.Threading.Tasks.Task<Windows.Storage.StorageFile> createDiskCacheFileAsync(int v8x, int v8y, int level, int mapType)
        {
			Windows.Storage.StorageFolder folder = App.localFolder;
			string baseDir = DIRNAME_PREFIX + (v8x % 100).ToString("D2");
			// The subfolder has to exist before a file can be created inside it.
			var item = await folder.TryGetItemAsync(baseDir);
			if (item == null) {
				await folder.CreateFolderAsync(baseDir);
			}
			string fn = createDiskCacheFilePath(v8x, v8y, level, mapType);
			log("fnC=" + fn);
			// Uses the default collision option, which fails if the file exists, so the worker
			// deletes any old file first.
			Windows.Storage.StorageFile file = await folder.CreateFileAsync(fn);
			return file;
		}

        /**
         * NOT thread safe
         * 
         * @return NULLable
         */
        public async System.Threading.Tasks.Task<Windows.Storage.StorageFile> getDiskCacheFileAsync(int v8x, int v8y, int level, int mapType)
        {
			Windows.Storage.StorageFolder folder = App.localFolder;
			string fn = createDiskCacheFilePath(v8x, v8y, level, mapType);
			log("fnG=" + fn);
			var item = await folder.TryGetItemAsync(fn);
			// Null when nothing exists at the path or when the item found is a folder.
			var file = item as Windows.Storage.StorageFile;
			return file;
        }


        public async System.Threading.Tasks.Task<bool> isDiskCacheFileExistAsync(int v8x, int v8y, int level, int mapType)
        {
			Windows.Storage.StorageFolder folder = App.localFolder;
			string fn = createDiskCacheFilePath(v8x, v8y, level, mapType);
			var item = await folder.TryGetItemAsync(fn);
			// A folder with the same name counts as not existing.
			var file = item as Windows.Storage.IStorageFile;
			return file!=null;
		}

        public void start()
        {
			asyncAction = Windows.System.Threading.ThreadPool.RunAsync(
			   new Windows.System.Threading.WorkItemHandler(
				 async (workItem) => {
					 log("Thread start");
					 bool wait = false;
					 // The flag is checked only here, so stop takes effect after the current
					 // download finishes.
					 while (!doStop) {
						 if (wait)
							 await System.Threading.Tasks.Task.Delay(1000);
						 wait = false;
						 bool taken = false;
						 string jobKey;
						 try {
							 System.Threading.Monitor.Enter(((System.Collections.ICollection)m_jobs).SyncRoot, ref taken);
							 if (m_jobs.Count == 0) {
								 // Sleeps one second on the next pass instead of spinning on an
								 // empty list.
								 wait = true;
								 continue;
							 }
							 // Takes from the end, so the most recently requested tile is fetched
							 // first.
							 jobKey = m_jobs.Last();
							 m_jobs.RemoveLast();
						 } finally {
							 if (taken)
								 System.Threading.Monitor.Exit(((System.Collections.ICollection)m_jobs).SyncRoot);
						 }
						 log("JOB:" + jobKey);
						 var kv = jobKey.Split('-');
						 if (!(kv.Length >= 4))
							 continue;
						 int v8x, v8y, level, mapType;
						 v8x = int.Parse(kv[0]);
						 v8y = int.Parse(kv[1]);
						 level = int.Parse(kv[2]);
						 mapType = int.Parse(kv[3]);
						 // Jobs that arrive before setSurface is called are dropped, not kept for
						 // later.
						 if (m_surface == null)
							 continue;
						 bool isCached = m_surface.isCacheFileReady(v8x, v8y, level, mapType);
						 // Fetches only tiles at the current level, except relief tiles at level
						 // 15, which are allowed at any level; with level 16 current, a relief job
						 // at 15 is fetched while a normal job at 15 is skipped.
						 if (isCached || (level != m_levelFileKey && !(mapType == MAPTYPE_RELIEF && level == V4_LEVEL_RELIEF_LIMIT)))
							 continue;
						 var client = new Windows.Web.Http.HttpClient();
						 Windows.Web.Http.Headers.HttpRequestHeaderCollection headers = client.DefaultRequestHeaders;
						 headers.UserAgent.ParseAdd(USER_AGENT);
						 Windows.Web.Http.HttpResponseMessage response = new Windows.Web.Http.HttpResponseMessage();
						 string url = createImageUrl(v8x, v8y, level, mapType);
						 log(url);
						 try {
							 Windows.Storage.Streams.IBuffer buff;
							 System.Uri uri;
							 System.Uri.TryCreate(url, UriKind.Absolute, out uri);
							 response = await client.GetAsync(uri);
							 response.EnsureSuccessStatusCode();
							 buff = await response.Content.ReadAsBufferAsync();
							 // An empty body leaves any existing cache file untouched, but the
							 // callback below still runs.
							 if (buff.Length > 0) {
								 var file = await getDiskCacheFileAsync(v8x, v8y, level, mapType);
								 if (file != null) {
									 // Delete before create, because creating over an existing
									 // file would fail.
									 await file.DeleteAsync();
									 log(" deleted:" + file.Path);
								 }
								 file = await this.createDiskCacheFileAsync(v8x, v8y, level, mapType);
								 await Windows.Storage.FileIO.WriteBufferAsync(file, buff);
							 }
							 // Runs on this worker thread, not the UI thread.
							 this.m_callback();
						 } catch (Exception e) {
							 // On a failed request or write the job is not requeued; it is only
							 // logged and dropped.
							 log(e.ToString());
						 }
					 }
					 log("Thread stopped");
				 }
			   )
            );
        }

        /**
         * call from UI thread
         */
        public void stop()
        {
			doStop = true;
        }

        private static string createImageUrl(int x, int y, int z, int mapType)
        {
            if (mapType == MAPTYPE_NORMAL) {
                return "http://cyberjapandata.gsi.go.jp/xyz/std/" + z + "/" + x + "/" + y + ".png";
            }
            if (mapType == MAPTYPE_RELIEF) {
                return "http://cyberjapandata.gsi.go.jp/xyz/relief/" + z + "/" + x + "/" + y + ".png";
            }
            throw new System.ArgumentException("mapType=" + mapType);
        }

        public static string createLicenseString(int z, int mapType)
        {
            string s;
            if (mapType == MAPTYPE_NORMAL) {
                // Levels 8 and below carry the extra permit notice that LICENSE_MAP_NORMAL_8 adds.
                if (z > 8)
                    s = LICENSE_MAP_NORMAL;
                else
                    s = LICENSE_MAP_NORMAL_8;
            } else if (mapType == MAPTYPE_RELIEF) {
                s = "[国土地理院色別標高図] 海域部は海上保安庁海洋情報部の資料を使用して作成";
            } else {
                throw new System.ArgumentException("mapType=" + mapType);
            }
            return s;
        }

        public static async void showLicenseDialog()
        {
			Uri uri = new Uri("http://www.gsi.go.jp/kikakuchousei/kikakuchousei40182.html");
			await Windows.System.Launcher.LaunchUriAsync(uri);
		}

        public static void pixelToDegree(ref int[] rxyE6, double px, double py, int zoom)
        {
            if (pow2ary == null)
                initPow2Ary();
            // Scales a world pixel at this zoom back to level 0, where the world is 256 pixels
            // wide with its centre at (128,128).
            double x = px / pow2ary[zoom];
            double y = py / pow2ary[zoom];
            // Inverse Mercator: latitude = atan(sinh((128 − y)/R0)); y=128 gives 0, and smaller y
            // lies further north.
            float degY = (float)System.Math.Atan(System.Math.Sinh((128 - y) / R0));
            // At zoom 0, x=256 gives 256/R0 − π = π, i.e. 180 degrees, and x=128 gives 0.
            float degX = (float)((x / R0) - System.Math.PI);
            // Converts radians to millionths of a degree and rounds by adding 0.5 before
            // truncation.
            rxyE6[0] = (int)(degX * RD_1E6 + 0.5);
            rxyE6[1] = (int)(degY * RD_1E6 + 0.5);
		}

        public static void degreeToPixel(ref int[] rxy, int degXe6, int degYe6, int zoom)
        {
            if (pow2ary == null)
                initPow2Ary();
            double degX = degXe6 / RD_1E6;
            double degY = degYe6 / RD_1E6;
			float x = (float)(R0 * (degX + System.Math.PI));
            // Forward Mercator, −R0/2·ln((1+sin φ)/(1−sin φ)) + 128; latitude 0 gives 128.
            float y = (float)(-R_2 * System.Math.Log((1 + System.Math.Sin(degY)) / (1 - System.Math.Sin(degY))) + 128);
            // Scales the level-0 pixel up to the zoom; at zoom 1, (0,0) microdegrees maps to
            // (256,256).
            rxy[0] = (int)(x * pow2ary[zoom] + 0.5);
            rxy[1] = (int)(y * pow2ary[zoom] + 0.5);
        }

        /// <summary>
        /// Runs as async void: the result and every failure reach the caller only through callback.
        /// </summary>
        public static async void queryAltitude(double lat, double lon, AltitudeFinished callback)
        {
            var client = new Windows.Web.Http.HttpClient();
            Windows.Web.Http.Headers.HttpRequestHeaderCollection headers = client.DefaultRequestHeaders;
            headers.UserAgent.ParseAdd(USER_AGENT);
            Windows.Web.Http.HttpResponseMessage response = new Windows.Web.Http.HttpResponseMessage();
            // Invariant culture keeps a decimal point in the coordinates, so a comma-decimal
            // locale cannot produce a malformed query.
            string url = "http://cyberjapandata2.gsi.go.jp/general/dem/scripts/getelevation.php?lon=" + lon.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&lat=" + lat.ToString(System.Globalization.CultureInfo.InvariantCulture);
            log(url);
            try
            {
                System.Uri uri;
                System.Uri.TryCreate(url, UriKind.Absolute, out uri);
                response = await client.GetAsync(uri);
                response.EnsureSuccessStatusCode();
                string str = await response.Content.ReadAsStringAsync();
                log(str);
                // Takes the first run of digits, dots or backslashes after "elevation", with the
                // minus sign of a place below sea level. A non-numeric value such as an error
                // marker in the response makes the match fail and reports false.
                var re = new System.Text.RegularExpressions.Regex(@"elevation.+?(-?[0-9\\\.]+)");
                var m = re.Match(str);
                if (m.Success)
                {
                    string s = m.Groups[1].Value;
                    log(s);
                    // The service writes a decimal point whatever the device's culture.
                    double alt = double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                    callback(true, alt);
                }
                else
                {
                    callback(false, 0.0);
                }
            }
            catch (Exception e)
            {
                log(e.ToString());
                // Any network, HTTP status or parse error reports failure with altitude 0.
                callback(false, 0.0);
            }
        }
    }
}
