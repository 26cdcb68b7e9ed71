/*
 * Shows a tiled map that the user can pan, pinch, rotate and zoom with buttons, the mouse wheel or
 * keys, and draws each frame onto a surface. The map centre is held twice: degCx/degCy in
 * millionths of a degree, and pixCx/pixCy in pixels at levelV4. pixelToDegree and degreeToPixel
 * convert between the two when the level changes, when the page recentres and when state is saved.
 * Every frame goes through redraw: it applies a drag offset, asks the surface to draw, and passes
 * the keys of missing tiles to the image loader, whose completion callback calls redraw again on
 * the UI dispatcher. Tracks, waypoints and overlays from local storage or a GPX file are
 * registered on the surface and mirrored in the bound waypoint and file lists.
 */
using ChizroidM.Common;
using Dll1;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Devices.Geolocation;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace ChizroidM
{
    public sealed partial class MapPage : Page
    {
        private NavigationHelper navigationHelper;
        private ObservableDictionary defaultViewModel = new ObservableDictionary();
        /// <summary>
        /// Recreated by attachScreen on every root size change, so anything registered on it must
        /// be registered again afterwards.
        /// </summary>
        private SurfaceImage surface;

        private int degCx, degCy;// 国土地理院形式単位
        private double pixCx, pixCy;// Pixel単位
        /// <summary>
        /// Index of levelV4 in CyberJpImageLoader.levelArray, recomputed with Array.IndexOf
        /// whenever the level is set; Array.IndexOf gives -1 for a level not in the array.
        /// </summary>
        private int levelIndex;
        /// <summary>
        /// Current map level. The clamping in updateZoomLevelByCscale treats levelArray[0] as the
        /// largest allowed value and levelArray[maxLevelIndex] as the smallest; a level one higher
        /// draws the same area at twice the pixel size.
        /// </summary>
        private int levelV4;
        /// <summary>
        /// Canvas size in whole pixels, taken from GridRoot's actual size in attachScreen; zero
        /// until the first layout.
        /// </summary>
        private int cvWidth, cvHeight;

        private ScaleBar m_scaleBar;
        private MyLocDialog m_myloc;
        private WaypointPopup m_wpopup;
        /// <summary>
        /// Last GPS fix, null until the first fix arrives after GPS is started; redraw passes 0,0
        /// as the position when it is null.
        /// </summary>
        private Geoposition m_gps;

        /// <summary>
        /// Dispatcher of the core window, captured in the constructor; GPS, GPX and cache-expiry
        /// work use it to get back to the UI thread.
        /// </summary>
        private Windows.UI.Core.CoreDispatcher _cd;

        private CyberJpImageLoader imageLoader;
        private CacheManage cacheManage;

        /// <summary>
        /// Pinches multiply this value and the zoom buttons step it; updateZoomLevelByCscale folds
        /// powers of two back into levelV4, and the value never stays below TILESIZE * 0.97 =
        /// 248.32.
        /// </summary>
        private double cscale;// 256=X1, Smaller is toward big
        private PinchUtil pinch;
        /// <summary>
        /// Kept in [0, 360) by the wrap in Image1_PointerMoved and snapped back to 0 on release
        /// when within 10 degrees of it.
        /// </summary>
        private double rotationDegree;
        private bool rotateEnabled;

        private MapPageDataBind dataBind = new MapPageDataBind();

        /// <summary>
        /// Reentry guards: each handler returns early while its own flag is set, so overlapping
        /// events are dropped rather than queued.
        /// </summary>
        private bool rootSizeChanging;
        private bool manipuProcessing;
        /// <summary>
        /// doingPinch is set by any scale change and passed to drawScreen; doingLongPinch marks a
        /// large scale step and blocks rotation until the manipulation completes.
        /// </summary>
        private bool doingPinch;
        private bool doingLongPinch;
        private bool pointerProcessing;
        private bool zoomProcessing;

        private const int INT_1E6 = 1000000;
        private const int TILESIZE = 256;
        /// <summary>
        /// Smallest allowed cscale/TILESIZE ratio; at or below it the level steps down, and it also
        /// enlarges the bitmap cache estimate.
        /// </summary>
        private const float CSCALE_RATIO_MIN_LIMIT = 0.97f;
        /// <summary>
        /// Animated recentring is used only when both pixel offsets are under this limit; larger
        /// moves jump directly.
        /// </summary>
        private const int MOVING_SCROLL_PIXEL_LIMIT = 600;
        /// <summary>
        /// Shared scratch buffer that pixelToDegree fills with {lon, lat} in millionths; several
        /// methods reuse it, so read it right after the call.
        /// </summary>
        private int[] e6xy = new int[2];

        private async void GridRoot_SizeChanged(object sender, Windows.UI.Xaml.SizeChangedEventArgs e)
        {
            // Size events that arrive while the awaited reload below is pending are dropped, not
            // queued.
            if (rootSizeChanging) return;
            rootSizeChanging = true;
            log("GridRoot_SizeChanged");

            // The new surface starts empty, so the bound waypoint list is cleared and every stored
            // track, waypoint set and overlay is registered again before the first redraw.
            bool dynOk = attachScreen();
            if (dynOk)
            {
                resetWaypointList();
                await loadDisplayObject();
            }

            updateScreenByZoomLevel();
            redraw(0, 0);
            this.rootSizeChanging = false;
        }

        /// <summary>
        /// Stops and discards the old surface and loader, then builds new ones sized to GridRoot.
        /// The loader queue holds one entry per tile that can touch the canvas: for 1080x1920,
        /// (1080/256+1)*(1920/256+1) = 5*8 = 40 in integer division.
        /// </summary>
        private bool attachScreen()
        {
            if (this.surface != null)
            {
                this.surface.ReleaseDeviceDependentResources();
                this.surface = null;
            }
            if (this.imageLoader != null)
            {
                this.imageLoader.stop();
                this.imageLoader = null;
            }
            this.cvWidth = (int)GridRoot.ActualWidth;
            this.cvHeight = (int)GridRoot.ActualHeight;
            int queueSize = ((this.cvWidth / TILESIZE + 1) * (this.cvHeight / TILESIZE + 1));
            log("queueSize=" + queueSize);
            // The loader's callback queues onImageLoaded on Image1's dispatcher at low priority,
            // so the redraw that shows new tiles runs on the UI thread.
            this.imageLoader = new CyberJpImageLoader(cvWidth, cvHeight, queueSize, async () => {
                await this.Image1.Dispatcher.RunAsync(CoreDispatcherPriority.Low, onImageLoaded);
            });
            // The level is set before start so the first requests use the current level.
            this.imageLoader.setLevel(levelV4);
            this.imageLoader.start();
            int bmpCacheSize = calcOptimalBmpCacheSize();
            log("bmpCacheSize=" + bmpCacheSize);
            this.surface = new SurfaceImage(cvWidth, cvHeight, true, CSCALE_RATIO_MIN_LIMIT, bmpCacheSize);
            Image1.Source = this.surface;
            imageLoader.setSurface(this.surface);
            // The waypoint list fills the canvas height minus the close image's height and its top
            // and bottom margins.
            this.ListWaypointList.Height = cvHeight - this.ImgWaypointListClose.Height - this.ImgWaypointListClose.Margin.Top - this.ImgWaypointListClose.Margin.Bottom;
            return true;
        }

        /// <summary>
        /// Reads every stored file and registers its tracks, waypoints and overlays on the current
        /// surface, skipping entries whose text is empty. Tracks are registered only when their
        /// property text is non-empty.
        /// </summary>
        private async Task<bool> loadDisplayObject()
        {
            var dskTdList = await LocalStorage.loadAllTrackForDisplay();
            bool hasWaypoints = false;
            foreach (var ttData in dskTdList)
            {
                foreach (var trackTsvData in ttData.trackTsvDataList)
                {
                    if (trackTsvData.propTsv != "")
                    {
                        log("start registTrack");
                        this.surface.registTrack(trackTsvData.propTsv, trackTsvData.pointTsv);
                        log("finish registTrack");
                    }
                }
                if (ttData.waypointTsv != "")
                {
                    log("start registWaypoints");
                    this.surface.registWaypoints(ttData.waypointTsv);
                    log("finish registWaypoints");
                    // Appends this file's waypoints to the bound list; the sorting in
                    // showWaypointList keeps the items grouped by file.
                    await showWaypointList(ttData.waypointTsv);
                    hasWaypoints = true;
                }
                if (ttData.overlayTsv != "")
                {
                    log("start registOverlay");
                    this.surface.registOverlay(ttData.overlayTsv);
                    log("finish registOverlay");
                }
            }
            // VisibleWaypointList(false) reopens the list only if the user had not collapsed it;
            // with no waypoints, the list and its show button are both hidden.
            if (hasWaypoints)
            {
                VisibleWaypointList(false);
            }
            else
            {
                HideWaypointList();
            }
            return true;
        }

        private void Image1_ManipulationDelta(object sender, Windows.UI.Xaml.Input.ManipulationDeltaRoutedEventArgs e)
        {
            if (manipuProcessing)
            {
                e.Handled = true;
                return;
            }
            manipuProcessing = true;

            // Delta.Scale is the ratio since the previous event, and 1 or 0 means no pinch; for
            // example, cscale 256 and a step of 1.1 give 281.6. The level itself is adjusted only
            // in ManipulationCompleted.
            double scl = e.Delta.Scale;
            if (scl != 0 && scl != 1)
            {
                cscale *= scl;
                doingPinch = true;

                // A single step beyond 5% either way marks a long pinch, which makes
                // Image1_PointerMoved ignore rotation until the manipulation completes.
                if (scl > 1.05 || scl < 0.95)
                {
                    doingLongPinch = true;
                }
            }

            double dx, dy;
            // Screen translation becomes map pixels at the current level and is negated, because
            // dragging the content right moves the centre left: a 100 px drag right with cscale
            // 512 gives dx = -100*256/512 = -50.
            dx = -e.Delta.Translation.X * TILESIZE / cscale;
            dy = -e.Delta.Translation.Y * TILESIZE / cscale;
            redraw(dx, dy);
            manipuProcessing = false;
            e.Handled = true;
        }

        /// <summary>
        /// Only after a pinch, folds the accumulated cscale into the level without a forced redraw,
        /// because ManipulationDelta has already drawn the final frame.
        /// </summary>
        private void Image1_ManipulationCompleted(object sender, Windows.UI.Xaml.Input.ManipulationCompletedRoutedEventArgs e)
        {
            log("ManuComp");
            if (!doingPinch) return;
            doingPinch = false;
            doingLongPinch = false;

            updateZoomLevelByCscale(false);
        }

        private void Image1_PointerPressed(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            pinch.pointerPressed(sender, e);
        }

        /// <summary>
        /// Accumulates the rotation angle reported by PinchUtil, wrapping it into [0, 360): 355 +
        /// 10 gives 5. No redraw happens here; the new angle shows at the next redraw, such as the
        /// one ManipulationDelta performs.
        /// </summary>
        private void Image1_PointerMoved(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (pointerProcessing) return;
            if (doingLongPinch) return;
            pointerProcessing = true;
            if (rotateEnabled)
            {
                double degree = this.pinch.pointerMovedAndGetAngle(sender, e);
                if (degree != 0)
                {
                    rotationDegree += degree;
                    if (rotationDegree >= 360)
                    {
                        rotationDegree -= 360;
                    }
                    else if (rotationDegree < 0)
                    {
                        rotationDegree += 360;
                    }
                }
            }
            pointerProcessing = false;
        }

        /// <summary>
        /// When PinchUtil reports the end of a gesture, angles within 10 degrees of north snap to 0
        /// (355 and 8 both become 0) and the map is redrawn upright.
        /// </summary>
        private void doPointerRelease(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (pinch.pointerReleased(sender, e))
            {
                if (rotationDegree < 10 || rotationDegree > 350)
                {
                    rotationDegree = 0;
                    redraw(0, 0);
                }
            }
        }

        private void Image1_PointerReleased(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            doPointerRelease(sender, e);
        }
        private void Image1_PointerCanceled(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            doPointerRelease(sender, e);
        }
        private void Image1_PointerCaptureLost(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            doPointerRelease(sender, e);
        }

        private void Image1_PointerWheelChanged(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Only mouse wheels zoom, one animated step per event; the sign of the wheel delta
            // picks the direction, and zero does nothing.
            if (e.Pointer.PointerDeviceType == Windows.Devices.Input.PointerDeviceType.Mouse)
            {
                Windows.UI.Input.PointerPoint pointerPoint = e.GetCurrentPoint((UIElement)sender);
                int click = pointerPoint.Properties.MouseWheelDelta;
                if (click > 0)
                {
                    doZoomIn();
                }
                else if (click < 0)
                {
                    doZoomOut();
                }
            }
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            doZoomIn();
        }

        /// <summary>
        /// Raises cscale by half in three equal increments 10 ms apart, letting
        /// updateZoomLevelByCscale redraw and adjust the level after each one. From 256, the
        /// increment is (384-256)/3 = 42.67, giving 298.67, 341.33 and 384. Requests that arrive
        /// during the animation are dropped.
        /// </summary>
        private async void doZoomIn()
        {
            if (zoomProcessing) return;
            zoomProcessing = true;

            double endcs = cscale * 1.5;
            double kousa = (endcs - cscale)/3;
            for (int indj = 0; indj < 3; indj++)
            {
                if (indj > 0)
                {
                    await Task.Delay(10);
                }
                cscale += kousa;
                updateZoomLevelByCscale(true);
            }
            zoomProcessing = false;
        }


        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            doZoomOut();
        }

        /// <summary>
        /// Divides cscale by 1.5 in three equal steps, with the end value held at the 248.32 floor:
        /// from 300, the end of 200 becomes 248.32 and each step adds -17.23.
        /// </summary>
        private async void doZoomOut()
        {
            if (zoomProcessing) return;
            zoomProcessing = true;
            float cscale_lower_limit = TILESIZE * CSCALE_RATIO_MIN_LIMIT;
            double endcs = cscale / 1.5;
            if (endcs < cscale_lower_limit)
            {
                endcs = cscale_lower_limit;
            }
            double kousa = (endcs - cscale) / 3;
            for (int indj = 0; indj < 3; indj++)
            {
                if (indj > 0)
                {
                    await Task.Delay(10);
                }
                cscale += kousa;
                updateZoomLevelByCscale(true);
            }
            zoomProcessing = false;
        }

        /// <summary>
        /// Maps the ratio cscale/256 to a level change: at or below 0.2 gives -3, at or below 0.4
        /// gives -2, at or below 0.97 gives -1; at or above 8 gives +3, at or above 4 gives +2, at
        /// or above 2 gives +1, except at V4_LEVEL_MAX. The new level is clamped to the levelArray
        /// range, and cscale is rescaled so the on-screen scale stays continuous.
        /// </summary>
        private void updateZoomLevelByCscale(bool forceRedraw)
        {
            float cscale_lower_limit = TILESIZE * CSCALE_RATIO_MIN_LIMIT;
            bool moved = false;
            int z = 0;
            float rat = (float)cscale / TILESIZE;
            log("ratio=" + rat);
            if (rat <= CSCALE_RATIO_MIN_LIMIT)
            {
                if (rat <= 0.2)
                {
                    z = -3;
                }
                else if (rat <= 0.4)
                {
                    z = -2;
                }
                else
                {
                    z = -1;
                }
            }
            else if (rat >= 2 && levelV4 != CyberJpImageLoader.V4_LEVEL_MAX)
            {
                if (rat >= 8)
                {
                    z = +3;
                }
                else if (rat >= 4)
                {
                    z = +2;
                }
                else
                {
                    z = +1;
                }
            }
            if (z != 0)
            {
                int nlev = levelV4 + z;
                if (nlev < CyberJpImageLoader.levelArray[CyberJpImageLoader.maxLevelIndex])
                {
                    // Level limit, too small
                    nlev = CyberJpImageLoader.levelArray[CyberJpImageLoader.maxLevelIndex];
                }
                else if (nlev > CyberJpImageLoader.levelArray[0])
                {
                    // Level limit, too big
                    nlev = CyberJpImageLoader.levelArray[0];
                }
                // The centre is converted to degrees at the old level before levelV4 changes, so
                // updatePixCenter can reproject the same geographic point at the new level.
                CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, levelV4);
                degCx = e6xy[0];
                degCy = e6xy[1];
                // cscale is multiplied by 2^(old-new): ratio 2.5 (cscale 640) gives z=+1, d=0.5
                // and cscale 320; ratio 0.78 (cscale 200) gives z=-1, d=2 and cscale 400.
                if (nlev != levelV4)
                {
                    // the level is changed

                    double d = Math.Pow(2, levelV4 - nlev);
                    log("d=" + d);
                    cscale *= d;

                    if (cscale < cscale_lower_limit)
                    {
                        cscale = cscale_lower_limit;
                    }
                }
                log("newLevel=" + nlev);
                levelV4 = nlev;
                levelIndex = Array.IndexOf(CyberJpImageLoader.levelArray, nlev);
                updatePixCenter(nlev);
                imageLoader.setLevel(nlev);
                redraw(0, 0);
                moved = true;
            }
            // This also catches cases where the level could not move further. For example, at the
            // smallest level a pinch to ratio 0.5 asks for -2, the clamp keeps the level and no
            // rescale happens, so cscale is raised here to 248.32.
            if (cscale < cscale_lower_limit)
            {
                cscale = cscale_lower_limit;
                redraw(0, 0);
                moved = true;
            }

            // When neither branch has redrawn, forceRedraw decides: the zoom animations pass true
            // so each step is shown.
            if (!moved)
            {
                if (forceRedraw)
                {
                    redraw(0, 0);
                }
            }
            updateScreenByZoomLevel();
        }

        /// <summary>
        /// The single drawing path. It applies a pan offset in map pixels, draws the visible area
        /// at levelV4 and cscale with the current rotation, and passes missing tile keys to the
        /// loader so a later callback can redraw.
        /// </summary>
        private void redraw(double dx, double dy)
        {
            int level = levelV4;

            if (dx != 0 || dy != 0)
            {
                // On a rotated map the drag vector is rotated by -rotationDegree, so the map
                // follows the finger on screen. At 90 degrees, dx=10, dy=0 becomes dx=0, dy=-10;
                // results are truncated to whole pixels.
                if (rotationDegree != 0)
                {
                    double theta = (float)Math.Atan2(dy, dx);
                    double r = Math.Sqrt(dx * dx + dy * dy);
                    theta -= Math.PI * rotationDegree / 180; //angle of drag corrected by rotation angle
                    dx = (int)(r * Math.Cos(theta));
                    dy = (int)(r * Math.Sin(theta));
                }

                pixCx += dx;
                pixCy += dy;
            }
            // The offset is applied even before a surface exists, so the pan position is kept.
            if (this.surface == null) return;

            ResetMyLocAltIfMove();

          // Adding 0.5 before truncating rounds non-negative centres to the nearest pixel.
          int wpixCx = (int)(pixCx + 0.5);
            int wpixCy = (int)(pixCy + 0.5);
            String noImageCacheKeys = "";

            this.surface.BeginDraw();
            this.surface.Clear(Windows.UI.Colors.Bisque);
            int px = 0, py = 0;
            if (this.m_gps != null)
            {
                BasicGeoposition p = this.m_gps.Coordinate.Point.Position;
                px = (int)(INT_1E6 * p.Longitude);
                py = (int)(INT_1E6 * p.Latitude);
            }
            // drawScreen returns the cache keys of tiles it could not draw, or an empty string
            // when every tile was present.
            noImageCacheKeys = this.surface.drawScreen(this.cvWidth, this.cvHeight, wpixCx, wpixCy, level, CyberJpImageLoader.MAPTYPE_NORMAL, (int)cscale, doingPinch, px, py, (int)rotationDegree);
            this.surface.EndDraw();
            if (noImageCacheKeys != "")
            {
                this.imageLoader.putRawDisplayRequest(noImageCacheKeys);
            }
            // The location dialog is refreshed with the centre on every frame.
            m_myloc.UpdateDialog(pixCx, pixCy, levelV4);
        }

        /// <summary>
        /// Converts the tap's offset from the canvas centre into map pixels by 256/cscale (100 px
        /// right at cscale 512 is 50 map pixels), turns it into degrees, then zooms in and
        /// recentres there. doZoomIn returns at its first delay, so setMapCenter runs after the
        /// first zoom step and uses the level at that moment.
        /// </summary>
        private void Image1_DoubleTapped(object sender, Windows.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            Point p = e.GetPosition(null);
            int vx = (int)(p.X - this.cvWidth / 2), vy = (int)(p.Y - this.cvHeight / 2);
            double cscaleRat = TILESIZE / cscale;
            int wpixCx = (int)(pixCx + vx * cscaleRat + 0.5), wpixCy = (int)(pixCy + vy * cscaleRat + 0.5);
            CyberJpImageLoader.pixelToDegree(ref e6xy, wpixCx, wpixCy, levelV4);
            double lon = e6xy[0] / 1e6;
            double lat = e6xy[1] / 1e6;
            doZoomIn();
            setMapCenter(lon, lat, true);
        }

        /// <summary>
        /// Converts the target to pixels at the current level and measures its offset from the
        /// centre. Small moves scroll in TILESIZE/64 = 4 steps 10 ms apart, and integer division
        /// drops the remainder: pdx 203 moves 4*50 = 200. Other moves set the degree centre and
        /// reproject it.
        /// </summary>
        public async void setMapCenter(double lon, double lat, bool useAnim)
        {
            int[] digPoint = new int[2];
            int level = levelV4;
            CyberJpImageLoader.degreeToPixel(ref digPoint, (int)(INT_1E6 * lon), (int)(INT_1E6 * lat), level);
            int pdx = (int)(digPoint[0] - this.pixCx);
            int pdy = (int)(digPoint[1] - this.pixCy);

            log("pdx,pdy=" + pdx + "," + pdy);

            if (useAnim && Math.Abs(pdx) < MOVING_SCROLL_PIXEL_LIMIT && Math.Abs(pdy) < MOVING_SCROLL_PIXEL_LIMIT)
            {
                int kousax = pdx / (TILESIZE / 64), kousay = pdy / (TILESIZE / 64);
                for (int indj = 0; indj < TILESIZE / 64; indj++)
                {
                    if (indj > 0)
                    {
                        await Task.Delay(10);
                    }
                    redraw(kousax, kousay);
                }
            }
            else
            {
                this.degCx = (int)(INT_1E6 * lon);
                this.degCy = (int)(INT_1E6 * lat);
                updatePixCenter(levelV4);
                redraw(0, 0);
            }
            updateScreenByZoomLevel();
        }

        /// <summary>
        /// Reprojects degCx/degCy into the pixel centre at the given level; it must follow any
        /// change to the degree centre or to the level.
        /// </summary>
        private void updatePixCenter(int level)
        {
            int[] digPoint = new int[2];
            CyberJpImageLoader.degreeToPixel(ref digPoint, degCx, degCy, level);
            pixCx = digPoint[0];
            pixCy = digPoint[1];
        }

        private void updateScreenByZoomLevel() {
            this.TxtLicense.Text = CyberJpImageLoader.createLicenseString(levelV4, CyberJpImageLoader.MAPTYPE_NORMAL);
            this.TxtLevel.Text = levelV4.ToString();
            // The scale bar is skipped until the canvas has a size, which happens when LoadState
            // runs before the first layout.
            if (cvWidth > 0 && cvHeight > 0)
            {
                m_scaleBar.setupCyberJpWithZoomRatio(degCx, degCy, cvWidth/2, cvHeight/2, levelV4, cvWidth, (float)cscale / TILESIZE);
                m_scaleBar.draw(TxtScaleBar1, TxtScaleBar2, RectScaleBar);
            }
        }

        /// <summary>
        /// Tiles needed across the canvas at the smallest allowed scale, plus a border of two, with
        /// 30% headroom. For 1080x1920: (4/0.97+2)*(7/0.97+2) = 6.12*9.22 = 56, then 56*1.3 = 72.8
        /// truncated to 72; the width and height are divided by 256 as integers first.
        /// </summary>
        private int calcOptimalBmpCacheSize()
        {
            int tileCount = (int)((cvWidth / TILESIZE / CSCALE_RATIO_MIN_LIMIT + 2) * ((cvHeight / TILESIZE / CSCALE_RATIO_MIN_LIMIT) + 2));
            int cacheSize = (int)(tileCount * 1.3);
            log("OPT1=" + cacheSize);
            return cacheSize;
        }

        /// <summary>
        /// This can be changed to a strongly typed view model.
        /// </summary>
        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }
        /// <summary>
        /// NavigationHelper is used on each page to aid in navigation and 
        /// process lifetime management
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        /// <summary>
        /// On first run the page starts at a fixed centre, level V4_LEVEL_18000 and scale 256;
        /// after that it restores what SaveState stored under cx, cy, cl and cs, parsing each value
        /// from its string form.
        /// </summary>
        private void navigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            log("LoadState");
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings;
            if( !settings.Values.ContainsKey("cx")){
                log(" ->init");
                this.degCx = 138730880;
                this.degCy = 35362858;
                levelV4 = CyberJpImageLoader.V4_LEVEL_18000;
                cscale = TILESIZE;
            }
            else{
                log(" ->recycle");
                this.degCx = int.Parse(settings.Values["cx"].ToString());
                this.degCy = int.Parse(settings.Values["cy"].ToString());
                levelV4 = int.Parse(settings.Values["cl"].ToString());
                this.cscale = double.Parse(settings.Values["cs"].ToString());
            }
            // Rotation is not saved, so the map always opens north-up; the rotate setting is
            // reread on each load.
            this.rotationDegree = 0;
            this.rotateEnabled = CustomSettings.getMapRotateEnabled();
            levelIndex = Array.IndexOf(CyberJpImageLoader.levelArray, levelV4);
            // Reprojects the restored degree centre at the restored level; if the surface does not
            // exist yet, redraw only updates the offset.
            this.setMapCenter(this.degCx / 1e6, this.degCy / 1e6, false);
            this.BtnGps.Visibility = CustomSettings.getShowGpsButton() ? Visibility.Visible : Visibility.Collapsed;
            // The cache manager is created once, while its old-file deletion is started on every
            // load.
            if (cacheManage == null) {
                cacheManage = new CacheManage();
            }
            cacheManage.startOldFileDeleteProcess();
        }

        /// <summary>
        /// Saves the centre as degrees, taken from the pixel centre at the current level, so it
        /// does not depend on the level; the level and scale are stored alongside it.
        /// </summary>
        private void navigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
            log("SaveState");
            CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, levelV4);
            this.degCx = e6xy[0];
            this.degCy = e6xy[1];
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings;
            settings.Values["cx"] = this.degCx;
            settings.Values["cy"] = this.degCy;
            settings.Values["cl"] = levelV4;
            settings.Values["cs"] = this.cscale;
        }

        #region NavigationHelper-Registration

        /// <summary>
        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// <para>
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="NavigationHelper.LoadState"/>
        /// and <see cref="NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.
        /// </para>
        /// </summary>
        /// <param name="e">Provides data for navigation methods and event
        /// handlers that cannot cancel the navigation request.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        #endregion

        /// <summary>
        /// Debug.Write adds no newline, so consecutive messages run together in the output.
        /// </summary>
        private static void log(string mes)
        {
            Debug.Write(mes);
        }

        /// <summary>
        /// Runs on the UI dispatcher through the loader callback; a full redraw picks up the tiles
        /// that have just arrived.
        /// </summary>
        private void onImageLoaded()
        {
            redraw(0, 0);
        }

        public MapPage()
        {
            InitializeComponent();

            this.navigationHelper = new ChizroidM.Common.NavigationHelper(this);
            this.navigationHelper.LoadState += navigationHelper_LoadState;
            this.navigationHelper.SaveState += navigationHelper_SaveState;

            // Keys are handled on the core window, so they reach the map whichever control has
            // focus.
            Windows.UI.Xaml.Window.Current.CoreWindow.KeyDown += doKeydown;
            _cd = Windows.UI.Xaml.Window.Current.CoreWindow.Dispatcher;

            m_scaleBar = new ScaleBar();
            m_myloc = new MyLocDialog(this.PopMyLoc, this.TxtMyLocLatlon10, this.TxtMyLocLatlon60, this.TxtMyLocUtm, this.TxtMyLocMgrs, this.BtnMyLocAlt, this.TxtMyLocAlt);
            m_wpopup = new WaypointPopup(this.GridRoot);
            pinch = new PinchUtil();

            DataContext = dataBind;
        }

        /// <summary>
        /// Loads only the first activated file, passing the current centre as the starting latitude
        /// and longitude; note that the loader takes latitude before longitude.
        /// </summary>
        public void startOpenFile(FileActivatedEventArgs openingFileInfo)
        {
            StorageFile file = openingFileInfo.Files[0] as StorageFile;

            var gpx = new GpxLoader(_cd);
            CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, levelV4);
            var initLon = e6xy[0] / 1e6;
            var initLat = e6xy[1] / 1e6;

            gpx.startLoad(file, onFileLoading, onFileLoaded, initLat, initLon);
        }

        private void ResetMyLocAltIfMove()
        {
            m_myloc.ResetAltIfMove(pixCx, pixCy);
        }

        /// <summary>
        /// Runs the update on the captured dispatcher because it touches page state and the UI;
        /// each fix is stored for drawing and recentres the map, scrolling for small moves and
        /// jumping for larger ones.
        /// </summary>
        private async void geo_PositionChanged(Geolocator sender, PositionChangedEventArgs e)
        {
            await _cd.RunAsync(CoreDispatcherPriority.Normal, delegate
            {
                var p = e.Position;
                this.m_gps = p;
                var pp = p.Coordinate.Point.Position;
                setMapCenter(pp.Longitude, pp.Latitude, true);
            });
        }

        private void BtnMyLoc_Click(object sender, RoutedEventArgs e)
        {
            switchMyLocShowing();
        }

        private void ImgMyLocClose_Tapped(object sender, TappedRoutedEventArgs e)
        {
            switchMyLocShowing();
        }

        /// <summary>
        /// Toggles the location dialog and fills it with the current centre straight away.
        /// </summary>
        private void switchMyLocShowing()
        {
            m_myloc.SetVisible(!m_myloc.isShowing);
            m_myloc.UpdateDialog(pixCx, pixCy, levelV4);
        }
        private void PopMyLoc_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            m_myloc.OnManipulationDelta(sender, e, Image1);
        }

        private void BtnGps_Click(object sender, RoutedEventArgs e)
        {
            doGps();
        }

        private void doGps()
        {
            if (App.Geolocator == null)// App.Geolocatorはnullの場合はGPS未起動、非nullの場合はGPS起動中
            {
                App.Geolocator = new Geolocator();
                log("GPS start");
                // The previous fix is cleared, so no position is drawn until the new geolocator
                // reports one.
                this.m_gps = null;
                App.Geolocator.DesiredAccuracy = PositionAccuracy.High;
                App.Geolocator.MovementThreshold = 1;
                App.Geolocator.PositionChanged += geo_PositionChanged;
                redraw(0, 0);
            }
            else
            {
                log("GPS stop");
                App.Geolocator.PositionChanged -= geo_PositionChanged;
                App.Geolocator = null;
            }
        }

        /// <summary>
        /// Unchecks the toggle button, then expires the tiles covering the current view at the
        /// current level and scale.
        /// </summary>
        private void AppBarBtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.AppBarBtnRefresh.IsChecked = false;
            expireCache(this.cvWidth, this.cvHeight, (int)(this.pixCx + 0.5), (int)(this.pixCy + 0.5), this.levelV4,
                CyberJpImageLoader.MAPTYPE_NORMAL, (int)this.cscale);
        }

        /// <summary>
        /// On a thread-pool work item, converts the canvas to map pixels by dividing by cscale/256
        /// (1080 px at scale 512 spans 540), then removes every tile in the inclusive range from
        /// both caches. A centre at pixel 10000 spans 9730 to 10270, which is tiles 38 to 40. The
        /// parameters shadow the fields of the same names, so the reassignments change only these
        /// copies.
        /// </summary>
        private void expireCache(int cvWidth, int cvHeight, int cmpx, int cmpy, int level, int mapType, int tileSize)
        {
            ThreadPool.RunAsync(async (workItem) =>
            {
                log("Expire thread start");
                int resetCount = 0;
                float cscaleRat = (float)tileSize / TILESIZE;
                cvWidth = (int)(cvWidth / cscaleRat);
                cvHeight = (int)(cvHeight / cscaleRat);

                int px0 = cmpx - cvWidth / 2;
                int py0 = cmpy - cvHeight / 2;
                int px1 = px0 + cvWidth;
                int py1 = py0 + cvHeight;
                int tx0 = px0 / TILESIZE;
                int ty0 = py0 / TILESIZE;
                int tx1 = px1 / TILESIZE;
                int ty1 = py1 / TILESIZE;
                for (int ty = ty0; ty <= ty1; ty++)
                {
                    for (int tx = tx0; tx <= tx1; tx++)
                    {
                        // ディスク、メモリ両キャッシュ削除
                        String cacheKey = CyberJpImageLoader.createDiskCacheFileKey(tx, ty, level, mapType);
                        this.surface.removeBitmapCache(cacheKey);
                        StorageFile file = await this.imageLoader.getDiskCacheFileAsync(tx, ty, level, mapType);
                        if (file != null)
                        {
                            await file.DeleteAsync();
                            log(" deleted:" + file.Path);
                            resetCount++;
                        }
                    }
                }
                log("Expire thread finish:" + resetCount + " files.");
                // Closing the command bar and redrawing must run on the UI thread; the redraw
                // requests fresh copies of the deleted tiles.
                await this._cd.RunAsync(
                    CoreDispatcherPriority.Normal, delegate
                {
                    this.CmdBar.IsOpen = false;
                    this.redraw(0, 0);
                }
                    );
            });
        }

        private void doKeydown(CoreWindow sender, KeyEventArgs args)
        {
            log("KD:" + args.VirtualKey);
            if (args.VirtualKey == Windows.System.VirtualKey.Left)
            {
                redraw(-10, 0);
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.Right)
            {
                redraw(10, 0);
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.Up)
            {
                redraw(0, -10);
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.Down)
            {
                redraw(0, 10);
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.Z || args.VirtualKey == Windows.System.VirtualKey.Add)
            {
                doZoomIn();
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.X || args.VirtualKey == Windows.System.VirtualKey.Subtract)
            {
                doZoomOut();
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.G)
            {
                doGps();
            }
            else if (args.VirtualKey == Windows.System.VirtualKey.I)
            {
                switchMyLocShowing();
            }
        }

        /// <summary>
        /// Unchecks the button and opens the GPX picker, passing the current centre as the starting
        /// latitude and longitude.
        /// </summary>
        private void AppBarBtnOpenGpx_Click(object sender, RoutedEventArgs e)
        {
            var gpx = new GpxLoader(_cd);
            this.AppBarBtnOpenGpx.IsChecked = false;
            CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, levelV4);
            var initLon = e6xy[0] / 1e6;
            var initLat = e6xy[1] / 1e6;

            gpx.showDialog(onFileLoading, onFileLoaded, initLat, initLon);
        }

        private void onFileLoading(string trackName)
        {
            this.TxtProgress1.Text = trackName + " を読み込み中です...";
            this.TxtProgress1.Visibility = Windows.UI.Xaml.Visibility.Visible;
            this.Progress1.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Adds the loaded file to what the surface already shows. A track is registered only when
        /// its point text is non-empty; waypoints are appended to the list, which is shown unless
        /// the user collapsed it. If anything throws, the stored contents for this file number are
        /// deleted.
        /// </summary>
        private async void onFileLoaded(TrackAndWaypointTsvData ttData, double startLat, double startLon)
        {
            this.TxtProgress1.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            this.Progress1.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            log("Gpx opened callback");
            try
            {
                foreach (var trackTsvData in ttData.trackTsvDataList)
                {
                    if (trackTsvData.pointTsv != "")
                    {
                        log("registTrack start");
                        this.surface.registTrack(trackTsvData.propTsv, trackTsvData.pointTsv);
                        log("registTrack end");
                    }
                }
                if (ttData.overlayTsv != "")
                {
                    log("registOverlay start");
                    this.surface.registOverlay(ttData.overlayTsv);
                    log("registOverlay end");
                }
                if (ttData.waypointTsv != "")
                {
                    log("registWaypoints start");
                    this.surface.registWaypoints(ttData.waypointTsv);
                    log("registWaypoints end");
                    await showWaypointList(ttData.waypointTsv);
                    VisibleWaypointList(false);
                }
                // A start of exactly 0,0 is taken to mean that there is no start point, so the map
                // stays where it is.
                if (startLat != 0 || startLon != 0)
                {
                    setMapCenter(startLon, startLat, true);
                }
                // The file list is opened after a load so the new file can be seen, unless it is
                // already visible.
                if (this.PopDrawingFileList.Visibility != Windows.UI.Xaml.Visibility.Visible)
                {
                    await showDrawingFileListDialog();
                }
            }
            catch (Exception e)
            {
                log("Failed." + e.ToString());
                LocalStorage.deleteFileContentsForDisplay(ttData.fileNo);
            }
        }

        /// <summary>
        /// Toggles the drawn-file popup and closes the command bar either way.
        /// </summary>
        private async void AppBarBtnHideGpx_Click(object sender, RoutedEventArgs e)
        {
            this.AppBarBtnHideGpx.IsChecked = false;
            if (this.PopDrawingFileList.Visibility == Windows.UI.Xaml.Visibility.Visible)
            {
                this.PopDrawingFileList.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                await showDrawingFileListDialog();
            }
            this.CmdBar.IsOpen = false;
        }

        /// <summary>
        /// Rebuilds the file list from storage, reading each item's settings by file number and
        /// showing empty names as "-". The collection is replaced as a whole; with no files the
        /// popup is hidden and false is returned.
        /// </summary>
        private async Task<bool> showDrawingFileListDialog()
        {
            var drawingFileList = await LocalStorage.loadAllTrackForDisplay();
            if (drawingFileList.Count == 0)
            {
                this.PopDrawingFileList.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                return false;
            }
            ObservableCollection<DrawingFileItem> drawingFileItems = new ObservableCollection<DrawingFileItem>();
            foreach (TrackAndWaypointTsvData trackAndWaypoint in drawingFileList)
            {
                int fileNo = trackAndWaypoint.fileNo;
                DrawingFileItem item = DrawingFileItem.LoadItemFromSetting(fileNo);
                if (item.name == "")
                {
                    item.name = "-";
                }
                drawingFileItems.Add(item);
            }
            dataBind.DrawingFileItems = drawingFileItems;
            this.PopDrawingFileList.Visibility = Windows.UI.Xaml.Visibility.Visible;
            return true;
        }
        private void ImgFileListClose_Tapped(object sender, TappedRoutedEventArgs e)
        {
            this.PopDrawingFileList.Visibility = Visibility.Collapsed;
        }

        private void ListFileList_ItemClick(object sender, ItemClickEventArgs e)
        {
            var m = (DrawingFileItem)e.ClickedItem;
            var lat = m.lat;
            var lon = m.lon;
            this.setMapCenter(lon, lat, true);
        }

        /// <summary>
        /// The switch's Tag holds the file number, and On means shown. The code acts only when the
        /// switch state equals the stored hidden flag, which is the case where the two disagree. It
        /// saves the opposite flag, clears every surface layer and the waypoint list, reloads from
        /// storage, redraws and rebuilds the file list.
        /// </summary>
        private async void BtnFileListHide_Toggled(object sender, RoutedEventArgs e)
        {
            var st = (Windows.UI.Xaml.Controls.ToggleSwitch)sender;
            int fileNo = (int)st.Tag; 
            var item = DrawingFileItem.LoadItemFromSetting(fileNo);
            if (st.IsOn == item.isHidden )
            {
                if (st.IsOn)
                {
                    DrawingFileItem.SaveHiddenToSetting(fileNo, false);
                }
                else
                {
                    DrawingFileItem.SaveHiddenToSetting(fileNo, true);
                }
                this.surface.resetTrack();
                this.surface.resetWaypoints();
                this.surface.resetOverlay();
                resetWaypointList();
                await loadDisplayObject();
                redraw(0, 0);
                await showDrawingFileListDialog();
            }
        }

        /// <summary>
        /// The popup for this file is removed and the stored contents are deleted before the
        /// reload, so the deleted file is not registered again.
        /// </summary>
        private async void BtnFileListDelete_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Windows.UI.Xaml.FrameworkElement)sender;
            int fileNo = (int)btn.Tag;
            m_wpopup.deletePopup(fileNo);
            this.surface.resetTrack();
            this.surface.resetWaypoints();
            this.surface.resetOverlay();
            resetWaypointList();
            await LocalStorage.deleteFileContentsForDisplay(fileNo);
            await loadDisplayObject();
            redraw(0, 0);
            await showDrawingFileListDialog();
        }

        private void BtnMyLocAlt_Click(object sender, RoutedEventArgs e)
        {
            m_myloc.OnBtnMyLocAlt_Click(sender, e, pixCx, pixCy, levelV4);
        }
        /// <summary>
        /// Hit-tests waypoints at the tap using the current centre, scale and rotation. A hit comes
        /// back as tab-separated text: field 0 is the file number, field 1 the name, field 2 the
        /// description, and field 3 is passed on as the fourth popup argument; an empty string
        /// means no hit.
        /// </summary>
        private void Image1_Tapped(object sender, TappedRoutedEventArgs e)
        {
            var p = e.GetPosition(null);
            log("TAPPED:" + p.X + "," + p.Y);
            int level = levelV4;
            int px = (int)(pixCx + 0.5);
            int py = (int)(pixCy + 0.5);
            String text = this.surface.findWaypoint(cvWidth, cvHeight, px, py, level, (int)cscale, (int)rotationDegree, (int)p.X, (int)p.Y);

            if (text != "")
            {
                string[] fields = text.Split('\t');
                log("fno="+fields[0]+",name="+fields[1]+",desc="+fields[2]);
                this.m_wpopup.showWaypointPopup(cvWidth, p, int.Parse(fields[0]), fields[1], fields[2], fields[3],250, 300);
                if (this.WaypointList.Visibility == Visibility.Visible)
                {
                    // The list entry is matched on both name and file number, because names can
                    // repeat across files.
                    int cursel = dataBind.WaypointItems.ToList().FindIndex(wp => wp.name.Equals(fields[1]) && wp.fileNo == int.Parse(fields[0]));
                    this.ListWaypointList.ScrollIntoView(this.dataBind.WaypointItems[cursel], ScrollIntoViewAlignment.Leading);
                }
            }
        }

        /// <summary>
        /// Merges the existing items with the records parsed from this text, which are separated by
        /// '\b'; records that parse to null are skipped. Order numbers restart at 0 on each call,
        /// and sorting by file number then order keeps each file's records in their original
        /// sequence. The result is assigned as a new collection.
        /// </summary>
        private async Task<bool> showWaypointList(string waypointTsv)
        {
            var wpList = new ObservableCollection<WaypointItem>();
            if (this.dataBind.WaypointItems != null)
            {
                foreach (var wp in this.dataBind.WaypointItems)
                {
                    wpList.Add(wp);
                }
            }
            var files = new Dictionary<int, String>();
            int order = 0;
            var spl = waypointTsv.Split('\b');

            foreach (var wpTsv in spl)
            {
                var wp = await WaypointItem.parseTsvText(wpTsv, files);
                if (wp != null)
                {
                    wp.order = order++;
                    wpList.Add(wp);
                }
            }

            this.dataBind.WaypointItems = new ObservableCollection<WaypointItem>();
            if (wpList.Count > 0)
            {
                var sortedItems = wpList.OrderBy(wp => wp.fileNo).ThenBy(wp => wp.order).ToList();
                foreach (var wpItem in sortedItems)
                {
                    this.dataBind.WaypointItems.Add(wpItem);
                }
            }
            return true;
        }

        private void resetWaypointList()
        {
            if (this.dataBind.WaypointItems != null)
            {
                this.dataBind.WaypointItems.Clear();
            }
        }

        private void ListWaypointList_ItemClick(object sender, ItemClickEventArgs e)
        {
            var m = (WaypointItem)e.ClickedItem;
            // Waypoint coordinates are stored in millionths of a degree.
            var lat = m.ye6 / 1e6f;
            var lon = m.xe6 / 1e6f;
            var fno = m.fileNo;
            var name = m.name;
            var desc = m.desc;
            var time = m.time;
            // When scrolling, setMapCenter returns at its first delay, so the popup is placed at
            // the canvas centre while the map is still moving to the waypoint.
            this.setMapCenter(lon, lat, true);
            {
                Point p = new Point();
                p.X = this.cvWidth / 2;
                p.Y = this.cvHeight / 2;
                this.m_wpopup.replaceLastWaypointPopup(this.cvWidth, p, fno, name, desc, time);
            }
        }

        private void ImgWaypointListClose_Tapped(object sender, TappedRoutedEventArgs e)
        {
            HideWaypointList();
        }

        private void ImgWaypointListShow_Tapped(object sender, TappedRoutedEventArgs e)
        {
            VisibleWaypointList(true);
        }

        /// <summary>
        /// When not called from the show button, the list stays collapsed if the show button is
        /// visible, meaning the user closed it. Opening the list widens grid column 1 to 250.
        /// </summary>
        private void VisibleWaypointList(bool visibleButtonPushed = false)
        {
            if (!visibleButtonPushed && this.ImgWaypointListShow.Visibility == Windows.UI.Xaml.Visibility.Visible) return;

            if (this.WaypointList.Visibility == Windows.UI.Xaml.Visibility.Collapsed)
            {
                this.ImgWaypointListShow.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                this.WaypointList.Visibility = Windows.UI.Xaml.Visibility.Visible;
                this.GridRoot.ColumnDefinitions[1].Width = new GridLength(250);
            }
        }

        private void HideWaypointList()
        {
            {
                // The show button is offered only when there are waypoints to show; column 1
                // collapses to zero width either way.
                if (this.dataBind.WaypointItems != null && this.dataBind.WaypointItems.Count > 0)
                {
                    this.ImgWaypointListShow.Visibility = Windows.UI.Xaml.Visibility.Visible;
                }
                this.WaypointList.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
                this.GridRoot.ColumnDefinitions[1].Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Drags the popup by its margin and keeps it inside GridRoot's height and column 0's
        /// width. A right-aligned popup is first converted to a left offset and switched to left
        /// alignment: column width 800, right margin 20 and popup width 300 give left 480.
        /// </summary>
        private void PopDrawingFileList_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            FrameworkElement fe = (FrameworkElement)sender;
            Thickness mr = fe.Margin;
            double top, left;
            if (fe.HorizontalAlignment == HorizontalAlignment.Right)
            {
                top = mr.Top + e.Delta.Translation.Y;
                left = this.GridRoot.ColumnDefinitions[0].ActualWidth - mr.Right - fe.ActualWidth + e.Delta.Translation.X;
                fe.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                top = mr.Top + e.Delta.Translation.Y;
                left = mr.Left + e.Delta.Translation.X;
            }
            top = Math.Max(0, top);
            left = Math.Max(0, left);
            top = Math.Min(top, this.GridRoot.ActualHeight - fe.ActualHeight);
            left = Math.Min(left, this.GridRoot.ColumnDefinitions[0].ActualWidth - fe.ActualWidth);
            fe.Margin = new Thickness(left, top, 0, 0);
            e.Handled = true;
        }
    }
}
