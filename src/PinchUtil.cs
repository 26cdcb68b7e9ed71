using System;

using Windows.Foundation;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Input;

using System.Collections.Generic;
using System.Linq;

namespace ChizroidM {
    // 2 pointer event pending 
    class PinchUtil {

        /// <summary>
        /// Converts radians to degrees, so a half turn of π radians gives 180.
        /// </summary>
        private const double DEGREE_PER_RAD = 180.00 / Math.PI;

        /// <summary>
        /// Angle of the finger-to-finger line at the last report, not at touch-down; each move
        /// moves it forward.
        /// </summary>
        private double pinchStartAngleRad;
        private double pinchAngleRad;

        private static void log(string mes) {
        }

        public void pointerPressed(object sender, PointerRoutedEventArgs e) {
            PointerPoint p = e.GetCurrentPoint((UIElement)sender);
            uint pid = p.PointerId;
            log("pressed:" + pid);
            // activePid keeps press order; with more than two fingers the oldest is dropped so
            // only the two newest count.
            activePid.AddLast(pid);
            // 指を3本以上使ってるバカが来たら古い方から捨てる
            if (activePid.Count > 2) {
                activePid.RemoveFirst();
            }
            // A pointer id already in the map is overwritten in place instead of throwing out of
            // the handler.
            try {
                pointMap.Add(pid, p);
            }
            catch (ArgumentException) {
                pointMap[pid] = p;
            }
            // Fires whenever a press leaves two fingers, so a third finger that replaces the
            // oldest restarts the start angle for the new pair.
            if (activePid.Count == 2) {
                startPinch(sender, e);
            }
        }
        public bool pointerReleased(object sender, PointerRoutedEventArgs e) {
            PointerPoint p = e.GetCurrentPoint((UIElement)sender);
            uint pid = p.PointerId;
            log("released:" + pid);
            int c = activePid.Count;
            activePid.Remove(pid);
            pointMap.Remove(pid);
            // Reports the end of a pinch only when one of the two fingers of the pair is lifted,
            // not a third finger that was already dropped.
            if (c == 2 && activePid.Count == 1) {
                finish();
                return true;
            }
            return false;
        }
        public double pointerMovedAndGetAngle(object sender, PointerRoutedEventArgs e) {
            PointerPoint p = e.GetCurrentPoint((UIElement)sender);
            uint pid = p.PointerId;
            // Stores the new position first so the angle below uses the current point of the
            // moving finger.
            pointMap[pid] = p;
            if (activePid.Count > 1) {
                pinchAngleRad = calcPinchAngle(sender, e);
                // Returns only the change since the last move, so callers add it up; a step from
                // 0.1 to 0.3 rad gives about 11.5 degrees.
                double step = pinchAngleRad - pinchStartAngleRad;
                // Atan2 jumps between π and -π; a step across that line is taken the short way.
                if (step > Math.PI) {
                    step -= 2 * Math.PI;
                }
                else if (step < -Math.PI) {
                    step += 2 * Math.PI;
                }
                double deg = DEGREE_PER_RAD * step;
                pinchStartAngleRad = pinchAngleRad;
                return deg;
            }
            else {
                return 0.0;
            }
        }
        private double calcPinchAngle(object sender, PointerRoutedEventArgs e) {
            if (activePid.Count > 1) {
                uint pid1 = activePid.ElementAt(0);
                uint pid2 = activePid.ElementAt(1);
                Point p1 = pointMap[pid1].Position;
                Point p2 = pointMap[pid2].Position;
                // ラジアン角を求める 原点からの点の座標を求める（X座標、Y座標をそれぞれ求める）
                double x = p1.X - p2.X;
                double y = p1.Y - p2.Y;
                double r = Math.Atan2(y, x);
                return r;
            }
            else {
                return 0.0;
            }
        }
        private bool startPinch(object sender, PointerRoutedEventArgs e) {
            log("startPinch");
            // 起点となる角度を求める
            pinchStartAngleRad = calcPinchAngle(sender, e);
            return false;
        }
        private void finish() {
            log("finish");
            // DO NOTHING
        }

        private LinkedList<uint> activePid = new LinkedList<uint>();
        private Dictionary<uint, PointerPoint> pointMap = new Dictionary<uint, PointerPoint>();
    }
}
