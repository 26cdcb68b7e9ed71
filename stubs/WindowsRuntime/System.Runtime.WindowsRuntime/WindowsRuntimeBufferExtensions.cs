// Stand-in for the framework assembly System.Runtime.WindowsRuntime, which .NET for Windows Store
// apps provides on Windows; the Windows project does not use it.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Copies the buffer's bytes, as many as destination holds, into destination.
        /// </summary>
        public static void CopyTo(this IBuffer source, byte[] destination)
        {
            using (DataReader reader = DataReader.FromBuffer(source))
            {
                reader.ReadBytes(destination);
            }
        }
    }
}
