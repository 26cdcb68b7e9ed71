/*
 * Drives a draggable panel that shows where a pixel position lies on the map. UpdateDialog
 * converts pixel coordinates at a zoom level into integer millionths of a degree, then writes
 * decimal, DMS, UTM and MGRS text, but only while SetVisible(true) is in effect. The altitude
 * button fetches a height and records the pixel position it belongs to; ResetAltIfMove clears the
 * result and re-enables the button once the position differs.
 */
using System;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace ChizroidM {
    internal class MyLocDialog {
        /// <summary>
        /// Set only by SetVisible and checked by UpdateDialog and ResetAltIfMove, so a hidden panel
        /// is neither refreshed nor reset.
        /// </summary>
        public bool isShowing = false;

        private StackPanel m_panel;
        private TextBox m_txtLatlon10;
        private TextBox m_txtLatlon60;
        private TextBox m_txtUtm;
        private TextBox m_txtMgrs;
        private Button btnMyLocAlt;
        private TextBox txtMyLocAlt;
        private double pixCxForShowingAlt;
        private double pixCyForShowingAlt;
        /// <summary>
        /// Reused buffer for pixelToDegree: index 0 is longitude and index 1 latitude in millionths
        /// of a degree, so 35681236 becomes 35.681236.
        /// </summary>
        private int[] e6xy = new int[2];

        public MyLocDialog(StackPanel panel, TextBox txtLatlon10, TextBox txtLatlon60, TextBox txtUtm, TextBox txtMgrs
            , Button btnMyLocAlt, TextBox txtMyLocAlt) {
            m_panel = panel;
            m_txtLatlon10 = txtLatlon10;
            m_txtLatlon60 = txtLatlon60;
            m_txtUtm = txtUtm;
            m_txtMgrs = txtMgrs;
            this.btnMyLocAlt = btnMyLocAlt;
            this.txtMyLocAlt = txtMyLocAlt;
        }

        public void SetVisible(bool visible) {
            isShowing = visible;
            m_panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void UpdateDialog(double pixCx, double pixCy, int levelV4) {
            if (isShowing) {
                CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, levelV4);
                double lat = e6xy[1] / 1000000.0;
                double lon = e6xy[0] / 1000000.0;
                m_txtLatlon10.Text = lat + "," + lon;
                m_txtLatlon60.Text = GeoUtil.formatDMSSdouble(lat) + "," + GeoUtil.formatDMSSdouble(lon);
                m_txtUtm.Text = UtmConversion.latLon2UTM(lat, lon);
                m_txtMgrs.Text = UtmConversion.latLon2MGRUTM(lat, lon);
            }
        }

        public void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e, FrameworkElement rootImage) {
            var thickness = m_panel.Margin;
            double top = thickness.Top;
            double left;
            top += e.Delta.Translation.Y;
            left = thickness.Left + e.Delta.Translation.X;
            top = Math.Max(0.0, top);
            left = Math.Max(0.0, left);
            // Max is applied before Min, so a panel larger than the image ends with a negative
            // margin rather than zero.
            top = Math.Min(top, rootImage.ActualHeight - m_panel.ActualHeight);
            left = Math.Min(left, rootImage.ActualWidth - m_panel.ActualWidth);
            // Position is carried only by the left and top margins.
            m_panel.Margin = new Thickness(left, top, 0.0, 0.0);
            e.Handled = true;
        }

        public void OnBtnMyLocAlt_Click(object sender, RoutedEventArgs e, double pixCx, double pixCy, int levelV4) {
            // Stays disabled after the query until ResetAltIfMove sees a different position.
            btnMyLocAlt.IsEnabled = false;
            var usePixCx = pixCx;
            var usePixCy = pixCy;
            CyberJpImageLoader.pixelToDegree(ref e6xy, usePixCx, usePixCy, levelV4);
            double lat = e6xy[1] / 1000000.0;
            double lon = e6xy[0] / 1000000.0;
            // The text and the recorded position are updated together on the button's dispatcher.
            CyberJpImageLoader.queryAltitude(lat, lon, async (success, alt) => {
                await btnMyLocAlt.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    () => {
                        txtMyLocAlt.Text = success ? alt.ToString() : "エラー";
                        pixCxForShowingAlt = usePixCx;
                        pixCyForShowingAlt = usePixCy;
                    });
            });
        }

        public void ResetAltIfMove(double pixCx, double pixCy) {
            if (isShowing) {
                // 地図限界位置でも確認できるように負荷の低い pix 座標で確認する
                if (pixCyForShowingAlt != pixCy || pixCxForShowingAlt != pixCx) {
                    btnMyLocAlt.IsEnabled = true;
                    txtMyLocAlt.Text = "";
                }
            }
        }
    }
}
