/*
 * Holds the map page's bindable state: a collection of drawing-file items and a collection of
 * waypoint items, each set through SetProperty from BindableBase.
 */
using System.Collections.ObjectModel;
using ChizroidM.Common;

namespace ChizroidM {
    public class MapPageDataBind : BindableBase {
        private ObservableCollection<DrawingFileItem> drawingFileItems;
        /// <summary>
        /// このページに配置される項目のコレクション。
        /// </summary>
        public ObservableCollection<DrawingFileItem> DrawingFileItems {
            get { return this.drawingFileItems; }
            // The literal name passed here has to be kept equal to the property name if either is
            // renamed.
            set { this.SetProperty(ref this.drawingFileItems, value, "DrawingFileItems"); }
        }

        private ObservableCollection<WaypointItem> waypointItems;
        /// <summary>
        /// ウェイポイント
        /// </summary>
        public ObservableCollection<WaypointItem> WaypointItems {
            get { return this.waypointItems; }
            // Assigning a new collection replaces the whole instance; adding to the existing one
            // does not pass through this setter.
            set { this.SetProperty(ref this.waypointItems, value, "WaypointItems"); }
        }
    }
}
