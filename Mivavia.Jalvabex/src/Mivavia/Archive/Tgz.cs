using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Mivavia.Archive
{
    public static class Tgz
    {
        /// <summary>
        /// Writes a gzip-compressed tar archive; each key is the entry name inside the archive,
        /// each value the file to read.
        /// </summary>
        public static void Compress(string archivePath, Dictionary<string, string> files)
        {
            using FileStream archive = System.IO.File.Create(archivePath);
            using GZipStream zipped = new GZipStream(archive, CompressionLevel.Optimal);
            using TarWriter writer = new TarWriter(zipped, TarEntryFormat.Pax);
            foreach (KeyValuePair<string, string> file in files)
            {
                writer.WriteEntry(file.Value, file.Key);
            }
        }
    }
}
