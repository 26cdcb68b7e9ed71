// Stand-in for the framework assembly System.Runtime.WindowsRuntime.UI.Xaml, which .NET for Windows
// Store apps provides on Windows; the Windows project does not use it. It holds the XAML structs
// that the compiler projects into that assembly, with only the members the app's sources use.
namespace Windows.UI.Xaml
{
    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        private double _pixels;

        public GridLength(double pixels)
        {
            _pixels = pixels;
        }
    }
}
