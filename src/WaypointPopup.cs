using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace ChizroidM
{
    /// <summary>
    /// Popups of waypoints over the map column of the page's root grid. Several can be open at once;
    /// each has a close button.
    /// </summary>
    internal class WaypointPopup
    {
        private Grid m_root;
        private List<Border> m_popups = new List<Border>();
        private int m_width = 250;
        private int m_height = 300;

        public WaypointPopup(Grid root)
        {
            m_root = root;
        }

        /// <summary>
        /// Shows name, time and desc at p, moved left as far as needed to stay inside cvWidth, at
        /// most width by height; longer text scrolls.
        /// </summary>
        public void showWaypointPopup(int cvWidth, Point p, int fileNo, string name, string desc, string time, int width, int height)
        {
            m_width = width;
            m_height = height;
            Button close = new Button() { Content = new SymbolIcon(Symbol.Cancel), HorizontalAlignment = HorizontalAlignment.Right };
            // A desc holding HTML, as KML descriptions often do, is shown as text.
            string descText = WaypointItem.isHtml(desc) ? GpxLoader.htmlToPlainText(desc) : desc;
            TextBlock text = new TextBlock()
            {
                Text = name + "\n" + time + "\n" + descText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Colors.Black),
                Margin = new Thickness(8, 0, 8, 8)
            };
            StackPanel panel = new StackPanel();
            panel.Children.Add(close);
            panel.Children.Add(new ScrollViewer() { Content = text, MaxHeight = height - 50 });
            Border popup = new Border()
            {
                Child = panel,
                Tag = fileNo,
                Width = width,
                MaxHeight = height,
                Background = new SolidColorBrush(Colors.Ivory),
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1, 1, 1, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(Math.Max(0, Math.Min(p.X, cvWidth - width)), p.Y, 0, 0)
            };
            close.Click += (sender, e) => remove(popup);
            Grid.SetColumn(popup, 0);
            m_root.Children.Add(popup);
            m_popups.Add(popup);
        }

        /// <summary>
        /// Removes the popup shown last, if any, and shows this one in its place at the same size.
        /// </summary>
        public void replaceLastWaypointPopup(int cvWidth, Point p, int fileNo, string name, string desc, string time)
        {
            if (m_popups.Count > 0)
            {
                remove(m_popups[m_popups.Count - 1]);
            }
            showWaypointPopup(cvWidth, p, fileNo, name, desc, time, m_width, m_height);
        }

        public void deletePopup(int fileNo)
        {
            foreach (Border popup in m_popups.Where(pp => (int)pp.Tag == fileNo).ToList())
            {
                remove(popup);
            }
        }

        private void remove(Border popup)
        {
            m_root.Children.Remove(popup);
            m_popups.Remove(popup);
        }
    }
}
