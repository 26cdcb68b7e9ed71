/*
 * Reads a zip archive fully into memory and recreates each of its entries under a destination
 * folder, opening or creating the entry's folders one level at a time and overwriting any file of
 * the same name. Any exception while reading or writing ends the whole extraction with null, and
 * files already written by then stay where they are.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ChizroidM
{
    /// <summary>
    /// Extracts KMZ archives.
    /// </summary>
    class ZipUtil
    {
        private static void log(string mes)
        {
        }

        /// <summary>
        /// Extracts every entry of the archive into dest, keeping its folders, and returns dest; or
        /// null when the archive cannot be read.
        /// </summary>
        public static async Task<StorageFolder> unzip(StorageFile archive, StorageFolder dest)
        {
            try
            {
                IBuffer buffer = await FileIO.ReadBufferAsync(archive);
                // The buffer is copied into an array so that ZipArchive can read the whole archive
                // from a MemoryStream; the archive's size is bounded by memory.
                byte[] data = new byte[(uint)buffer.Length];
                buffer.CopyTo(data);
                using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // An entry ending in "/" is a folder; its files create it below.
                        if (entry.Name == "")
                        {
                            continue;
                        }
                        // Both separators are accepted, so for "kml/images/a.png" the loop opens
                        // or creates kml, then images inside it, and a.png is written in images.
                        string[] names = entry.FullName.Split('/', '\\');
                        StorageFolder folder = dest;
                        for (int i = 0; i < names.Length - 1; i++)
                        {
                            folder = await folder.CreateFolderAsync(names[i], CreationCollisionOption.OpenIfExists);
                        }
                        // ReplaceExisting means a second entry with the same path overwrites the
                        // first.
                        StorageFile file = await folder.CreateFileAsync(names[names.Length - 1], CreationCollisionOption.ReplaceExisting);
                        using (Stream input = entry.Open())
                        using (MemoryStream output = new MemoryStream())
                        {
                            input.CopyTo(output);
                            await FileIO.WriteBytesAsync(file, output.ToArray());
                        }
                        log("unzip:" + file.Path);
                    }
                }
                return dest;
            }
            catch (Exception e)
            {
                log(e.ToString());
                return null;
            }
        }
    }
}
