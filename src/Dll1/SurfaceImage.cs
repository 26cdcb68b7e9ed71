using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ChizroidM;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.IO;
using SharpDX.Mathematics.Interop;
using Windows.UI.Xaml.Media.Imaging;

namespace Dll1
{
    /// <summary>
    /// The native side of a SurfaceImageSource (windows.ui.xaml.media.dxinterop.h), which SharpDX's
    /// build for this target does not declare.
    /// </summary>
    [ComImport, Guid("f2e9edc1-d307-4525-9886-0fafaa44163c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISurfaceImageSourceNative
    {
        void SetDevice(IntPtr dxgiDevice);
        void BeginDraw(RawRectangle updateRect, out IntPtr surface, out RawPoint offset);
        void EndDraw();
    }

    /// <summary>
    /// The map surface: draws the tiles of the view, ground overlays, tracks, waypoints and the GPS
    /// position with Direct2D, decoding PNG files with WIC. A map pixel is a pixel of the whole
    /// world at a level; (pixCx, pixCy) is shown at the view's centre, cscale is the shown size of
    /// one 256 px tile, and the map is turned by rotationDegree on screen.
    /// </summary>
    public class SurfaceImage : SurfaceImageSource
    {
        private const int TILESIZE = 256;
        /// <summary>
        /// How far from a waypoint's marker, in screen pixels, a tap still finds it.
        /// </summary>
        private const double TAP_RADIUS = 24;

        private readonly int width, height, bmpCacheSize;
        private readonly bool isOpaque;
        private readonly string localFolderPath = App.localFolder.Path;

        private ISurfaceImageSourceNative sisNative;
        private SharpDX.Direct3D11.Device d3dDevice;
        private SharpDX.DXGI.Device dxgiDevice;
        private Factory1 d2dFactory;
        private SharpDX.Direct2D1.Device d2dDevice;
        private DeviceContext context;
        private SharpDX.WIC.ImagingFactory wicFactory;
        private Bitmap1 target;
        private RawPoint offset;

        /// <summary>
        /// Tile bitmaps by cache key, and their keys from least to most recently used. The loader's
        /// thread asks about them while the UI thread draws, so both are used under cacheLock.
        /// </summary>
        private readonly object cacheLock = new object();
        private Dictionary<string, Bitmap1> tiles = new Dictionary<string, Bitmap1>();
        private LinkedList<string> tileOrder = new LinkedList<string>();

        // Positions are kept as map pixels at V4_LEVEL_MAX and scaled down to the drawn level.
        private List<int[][]> tracks = new List<int[][]>();
        private List<Waypoint> waypoints = new List<Waypoint>();
        private List<Overlay> overlays = new List<Overlay>();

        private class Waypoint
        {
            public string fileNo, name, desc, time;
            public int[] pix;
        }

        private class Overlay
        {
            public Bitmap1 bitmap;
            public int[] northWest, southEast;
        }

        /// <summary>
        /// How map pixels at V4_LEVEL_MAX are shown in a view.
        /// </summary>
        private class View
        {
            public double pixCx, pixCy, scale, cos, sin, centerX, centerY, levelDivisor;

            public View(int cvWidth, int cvHeight, int pixCx, int pixCy, int level, int cscale, int rotationDegree)
            {
                this.pixCx = pixCx;
                this.pixCy = pixCy;
                scale = (double)cscale / TILESIZE;
                cos = Math.Cos(rotationDegree * Math.PI / 180);
                sin = Math.Sin(rotationDegree * Math.PI / 180);
                centerX = cvWidth / 2.0;
                centerY = cvHeight / 2.0;
                levelDivisor = Math.Pow(2, CyberJpImageLoader.V4_LEVEL_MAX - level);
            }

            /// <summary>
            /// The offset from the view's centre, in map pixels of the drawn level.
            /// </summary>
            public RawVector2 fromCenter(int[] pixAtMaxLevel)
            {
                return new RawVector2((float)(pixAtMaxLevel[0] / levelDivisor - pixCx), (float)(pixAtMaxLevel[1] / levelDivisor - pixCy));
            }

            public RawVector2 toScreen(int[] pixAtMaxLevel)
            {
                RawVector2 d = fromCenter(pixAtMaxLevel);
                return new RawVector2((float)(centerX + scale * (d.X * cos - d.Y * sin)), (float)(centerY + scale * (d.X * sin + d.Y * cos)));
            }

            /// <summary>
            /// The transform that shows offsets from the centre, in map pixels, on the surface.
            /// </summary>
            public RawMatrix3x2 mapTransform(RawPoint surfaceOffset)
            {
                return new RawMatrix3x2((float)(scale * cos), (float)(scale * sin), (float)(-scale * sin), (float)(scale * cos),
                    (float)(centerX + surfaceOffset.X), (float)(centerY + surfaceOffset.Y));
            }
        }

        public SurfaceImage(int width, int height, bool isOpaque, float cscaleRatioMinLimit, int bmpCacheSize)
            : base(width, height, isOpaque)
        {
            this.width = width;
            this.height = height;
            this.isOpaque = isOpaque;
            this.bmpCacheSize = bmpCacheSize;
            d3dDevice = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware, SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport);
            dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>();
            // Multithreaded: Refresh drops tile bitmaps from a thread-pool thread.
            d2dFactory = new Factory1(FactoryType.MultiThreaded);
            d2dDevice = new SharpDX.Direct2D1.Device(d2dFactory, dxgiDevice);
            context = new DeviceContext(d2dDevice, DeviceContextOptions.None);
            wicFactory = new SharpDX.WIC.ImagingFactory();
            // The cast queries the SurfaceImageSource that this object extends.
            sisNative = (ISurfaceImageSourceNative)(object)this;
            sisNative.SetDevice(dxgiDevice.NativePointer);
        }

        public void BeginDraw()
        {
            IntPtr surfacePointer;
            sisNative.BeginDraw(new RawRectangle(0, 0, width, height), out surfacePointer, out offset);
            using (SharpDX.DXGI.Surface surface = new SharpDX.DXGI.Surface(surfacePointer))
            {
                PixelFormat format = new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, isOpaque ? AlphaMode.Ignore : AlphaMode.Premultiplied);
                target = new Bitmap1(context, surface, new BitmapProperties1(format, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
            }
            context.Target = target;
            context.BeginDraw();
            // The surface may be part of a larger one: draw only inside this image's rectangle.
            context.Transform = new RawMatrix3x2(1, 0, 0, 1, 0, 0);
            context.PushAxisAlignedClip(new RawRectangleF(offset.X, offset.Y, offset.X + width, offset.Y + height), AntialiasMode.Aliased);
        }

        public void Clear(Windows.UI.Color color)
        {
            context.Clear(new RawColor4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f));
        }

        public void EndDraw()
        {
            context.PopAxisAlignedClip();
            context.EndDraw();
            context.Target = null;
            Utilities.Dispose(ref target);
            sisNative.EndDraw();
        }

        /// <summary>
        /// Draws the view and returns the cache keys of the tiles it lacks, comma-separated and the
        /// nearest to the centre last, or "" when every tile was drawn. While doingPinch no tile is
        /// read from disk. gpsXe6, gpsYe6 of 0,0 mean no GPS position.
        /// </summary>
        public string drawScreen(int cvWidth, int cvHeight, int pixCx, int pixCy, int level, int mapType, int cscale, bool doingPinch, int gpsXe6, int gpsYe6, int rotationDegree)
        {
            View view = new View(cvWidth, cvHeight, pixCx, pixCy, level, cscale, rotationDegree);
            // The map pixels that the turned view reaches from its centre, on each axis.
            double reachX = (Math.Abs(cvWidth * view.cos) + Math.Abs(cvHeight * view.sin)) / 2 / view.scale;
            double reachY = (Math.Abs(cvWidth * view.sin) + Math.Abs(cvHeight * view.cos)) / 2 / view.scale;
            int lastTile = (1 << level) - 1;
            int tx0 = Math.Max(0, (int)Math.Floor((pixCx - reachX) / TILESIZE));
            int tx1 = Math.Min(lastTile, (int)Math.Floor((pixCx + reachX) / TILESIZE));
            int ty0 = Math.Max(0, (int)Math.Floor((pixCy - reachY) / TILESIZE));
            int ty1 = Math.Min(lastTile, (int)Math.Floor((pixCy + reachY) / TILESIZE));

            context.Transform = view.mapTransform(offset);
            var missing = new List<KeyValuePair<double, string>>();
            lock (cacheLock)
            {
                for (int ty = ty0; ty <= ty1; ty++)
                {
                    for (int tx = tx0; tx <= tx1; tx++)
                    {
                        string key = CyberJpImageLoader.createDiskCacheFileKey(tx, ty, level, mapType);
                        float left = tx * TILESIZE - pixCx, top = ty * TILESIZE - pixCy;
                        Bitmap1 bitmap = getTile(key, tx, ty, level, mapType, !doingPinch);
                        if (bitmap != null)
                        {
                            context.DrawBitmap(bitmap, new RawRectangleF(left, top, left + TILESIZE, top + TILESIZE), 1, BitmapInterpolationMode.Linear);
                        }
                        else
                        {
                            double distance = Math.Pow(left + TILESIZE / 2, 2) + Math.Pow(top + TILESIZE / 2, 2);
                            missing.Add(new KeyValuePair<double, string>(distance, key));
                        }
                    }
                }
            }
            foreach (Overlay overlay in overlays)
            {
                RawVector2 nw = view.fromCenter(overlay.northWest), se = view.fromCenter(overlay.southEast);
                context.DrawBitmap(overlay.bitmap, new RawRectangleF(nw.X, nw.Y, se.X, se.Y), 1, BitmapInterpolationMode.Linear);
            }

            // Lines and markers keep their size at every scale, so they are placed on screen.
            context.Transform = new RawMatrix3x2(1, 0, 0, 1, offset.X, offset.Y);
            using (SolidColorBrush trackBrush = new SolidColorBrush(context, new RawColor4(0.9f, 0, 0.5f, 0.8f)))
            using (SolidColorBrush markerBrush = new SolidColorBrush(context, new RawColor4(1, 0.5f, 0, 1)))
            using (SolidColorBrush gpsBrush = new SolidColorBrush(context, new RawColor4(0, 0.3f, 1, 1)))
            using (SolidColorBrush edgeBrush = new SolidColorBrush(context, new RawColor4(1, 1, 1, 1)))
            {
                foreach (int[][] track in tracks)
                {
                    using (PathGeometry line = new PathGeometry(d2dFactory))
                    {
                        using (GeometrySink sink = line.Open())
                        {
                            sink.BeginFigure(view.toScreen(track[0]), FigureBegin.Hollow);
                            sink.AddLines(track.Skip(1).Select(view.toScreen).ToArray());
                            sink.EndFigure(FigureEnd.Open);
                            sink.Close();
                        }
                        context.DrawGeometry(line, trackBrush, 3);
                    }
                }
                foreach (Waypoint waypoint in waypoints)
                {
                    drawMarker(view.toScreen(waypoint.pix), 6, markerBrush, edgeBrush);
                }
                if (gpsXe6 != 0 || gpsYe6 != 0)
                {
                    drawMarker(view.toScreen(toMaxLevelPixel(gpsXe6, gpsYe6)), 8, gpsBrush, edgeBrush);
                }
            }
            // The loader fetches the last key first.
            return string.Join(",", missing.OrderByDescending(m => m.Key).Select(m => m.Value));
        }

        private void drawMarker(RawVector2 center, float radius, Brush fill, Brush edge)
        {
            Ellipse ellipse = new Ellipse(center, radius, radius);
            context.FillEllipse(ellipse, fill);
            context.DrawEllipse(ellipse, edge, 2);
        }

        private static int[] toMaxLevelPixel(int xe6, int ye6)
        {
            int[] pix = new int[2];
            CyberJpImageLoader.degreeToPixel(ref pix, xe6, ye6, CyberJpImageLoader.V4_LEVEL_MAX);
            return pix;
        }

        private string tileFilePath(int x, int y, int level, int mapType)
        {
            return localFolderPath + "\\" + CyberJpImageLoader.createDiskCacheFilePath(x, y, level, mapType);
        }

        /// <summary>
        /// The tile from memory, else, when readDisk, decoded from its file and kept, dropping the
        /// least recently used past bmpCacheSize; or null. Called under cacheLock.
        /// </summary>
        private Bitmap1 getTile(string key, int x, int y, int level, int mapType, bool readDisk)
        {
            Bitmap1 bitmap;
            if (tiles.TryGetValue(key, out bitmap))
            {
                tileOrder.Remove(key);
                tileOrder.AddLast(key);
                return bitmap;
            }
            if (!readDisk)
            {
                return null;
            }
            bitmap = loadBitmap(tileFilePath(x, y, level, mapType));
            if (bitmap != null)
            {
                tiles[key] = bitmap;
                tileOrder.AddLast(key);
                while (tileOrder.Count > bmpCacheSize)
                {
                    removeTile(tileOrder.First.Value);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Called under cacheLock.
        /// </summary>
        private void removeTile(string key)
        {
            Bitmap1 bitmap;
            if (tiles.TryGetValue(key, out bitmap))
            {
                tiles.Remove(key);
                tileOrder.Remove(key);
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// The PNG file decoded into a bitmap, or null when it is missing or cannot be read yet.
        /// </summary>
        private Bitmap1 loadBitmap(string path)
        {
            if (!NativeFile.Exists(path))
            {
                return null;
            }
            try
            {
                using (SharpDX.WIC.BitmapDecoder decoder = new SharpDX.WIC.BitmapDecoder(wicFactory, path, SharpDX.WIC.DecodeOptions.CacheOnDemand))
                using (SharpDX.WIC.BitmapFrameDecode frame = decoder.GetFrame(0))
                using (SharpDX.WIC.FormatConverter converter = new SharpDX.WIC.FormatConverter(wicFactory))
                {
                    converter.Initialize(frame, SharpDX.WIC.PixelFormat.Format32bppPBGRA);
                    return Bitmap1.FromWicBitmap(context, converter);
                }
            }
            catch (SharpDXException)
            {
                // A tile still being written by the loader: it is read at a later redraw.
                return null;
            }
        }

        /// <summary>
        /// Whether the tile is in memory or its file exists. Called from the loader's thread.
        /// </summary>
        public bool isCacheFileReady(int x, int y, int level, int mapType)
        {
            lock (cacheLock)
            {
                if (tiles.ContainsKey(CyberJpImageLoader.createDiskCacheFileKey(x, y, level, mapType)))
                {
                    return true;
                }
            }
            return NativeFile.Exists(tileFilePath(x, y, level, mapType));
        }

        public void removeBitmapCache(string key)
        {
            lock (cacheLock)
            {
                removeTile(key);
            }
        }

        /// <summary>
        /// pointTsv lines: seq, xe6, ye6, ele, time, tab-separated.
        /// </summary>
        public void registTrack(string propTsv, string pointTsv)
        {
            int[][] track = pointTsv.Split('\n')
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length >= 3)
                .Select(fields => toMaxLevelPixel(int.Parse(fields[1]), int.Parse(fields[2])))
                .ToArray();
            if (track.Length > 0)
            {
                tracks.Add(track);
            }
        }

        /// <summary>
        /// Records ended by '\b', of the fields name, xe6, ye6, desc, time, fileNo.
        /// </summary>
        public void registWaypoints(string waypointTsv)
        {
            foreach (string record in waypointTsv.Split('\b'))
            {
                string[] fields = record.Split('\t');
                if (fields.Length > 5)
                {
                    waypoints.Add(new Waypoint()
                    {
                        name = fields[0],
                        pix = toMaxLevelPixel(int.Parse(fields[1]), int.Parse(fields[2])),
                        desc = fields[3],
                        time = fields[4],
                        fileNo = fields[5]
                    });
                }
            }
        }

        /// <summary>
        /// Lines of an image path under the local folder, then the north-west (xs, ys) and
        /// south-east (xe, ye) corners in micro-degrees; each image is stretched over its box.
        /// </summary>
        public void registOverlay(string overlayTsv)
        {
            foreach (string line in overlayTsv.Split('\n'))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 5)
                {
                    continue;
                }
                Bitmap1 bitmap = loadBitmap(localFolderPath + "\\" + fields[0]);
                if (bitmap != null)
                {
                    overlays.Add(new Overlay()
                    {
                        bitmap = bitmap,
                        northWest = toMaxLevelPixel(int.Parse(fields[1]), int.Parse(fields[2])),
                        southEast = toMaxLevelPixel(int.Parse(fields[3]), int.Parse(fields[4]))
                    });
                }
            }
        }

        public void resetTrack()
        {
            tracks.Clear();
        }

        public void resetWaypoints()
        {
            waypoints.Clear();
        }

        public void resetOverlay()
        {
            foreach (Overlay overlay in overlays)
            {
                overlay.bitmap.Dispose();
            }
            overlays.Clear();
        }

        /// <summary>
        /// "fileNo\tname\tdesc\ttime" of the waypoint nearest the tapped screen point within
        /// TAP_RADIUS, or "".
        /// </summary>
        public string findWaypoint(int cvWidth, int cvHeight, int pixCx, int pixCy, int level, int cscale, int rotationDegree, int tapX, int tapY)
        {
            View view = new View(cvWidth, cvHeight, pixCx, pixCy, level, cscale, rotationDegree);
            Waypoint nearest = null;
            double nearestDistance = TAP_RADIUS;
            foreach (Waypoint waypoint in waypoints)
            {
                RawVector2 p = view.toScreen(waypoint.pix);
                double distance = Math.Sqrt(Math.Pow(p.X - tapX, 2) + Math.Pow(p.Y - tapY, 2));
                if (distance <= nearestDistance)
                {
                    nearest = waypoint;
                    nearestDistance = distance;
                }
            }
            return nearest == null ? "" : nearest.fileNo + "\t" + nearest.name + "\t" + nearest.desc + "\t" + nearest.time;
        }

        /// <summary>
        /// Frees the devices and every bitmap; the surface is not drawn again.
        /// </summary>
        public void ReleaseDeviceDependentResources()
        {
            resetOverlay();
            lock (cacheLock)
            {
                foreach (string key in tiles.Keys.ToList())
                {
                    removeTile(key);
                }
            }
            Utilities.Dispose(ref context);
            Utilities.Dispose(ref d2dDevice);
            Utilities.Dispose(ref d2dFactory);
            Utilities.Dispose(ref wicFactory);
            Utilities.Dispose(ref dxgiDevice);
            Utilities.Dispose(ref d3dDevice);
        }
    }
}
