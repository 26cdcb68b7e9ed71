// Stand-in for the framework assembly System.Runtime.WindowsRuntime, which .NET for Windows Store
// apps provides on Windows; the Windows project does not use it. It holds the WinRT structs that
// the compiler projects into that assembly, with only the members the app's sources use.
namespace Windows.Foundation
{
    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}
