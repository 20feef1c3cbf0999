using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Mivavia.Workspace
{
    /// <summary>
    /// Makes working folders directly under one root and, with housekeeping on, removes them again.
    /// </summary>
    public class Manager
    {
        private readonly string root;
        private readonly bool housekeeping;
        private readonly List<Info> created = new List<Info>();

        public Manager(string root, bool housekeeping)
        {
            this.root = Path.GetFullPath(root);
            this.housekeeping = housekeeping;
        }

        /// <summary>
        /// Every call gets a new, empty folder of its own, named after name.
        /// </summary>
        public Info Create(string name)
        {
            string id = Guid.NewGuid().ToString("N");
            Info info = new Info(name, Directory.CreateDirectory(Path.Combine(root, name + "_" + id)).FullName, id);
            created.Add(info);
            return info;
        }

        /// <summary>
        /// Unpacks a gzip-compressed tar archive into a new folder and closes the stream, so that
        /// the archive can be replaced afterwards; a stream that is no such archive throws.
        /// </summary>
        public Info CreateAndExtractTgz(string name, Stream stream)
        {
            Info info = Create(name);
            using GZipStream unzipped = new GZipStream(stream, CompressionMode.Decompress);
            TarFile.ExtractToDirectory(unzipped, info.Path, true);
            return info;
        }

        public void Cleanup()
        {
            if (!housekeeping)
            {
                return;
            }
            foreach (Info info in created)
            {
                if (Directory.Exists(info.Path))
                {
                    Directory.Delete(info.Path, true);
                }
            }
            created.Clear();
        }
    }

    public class Info
    {
        public readonly string Name;
        public readonly string Path;
        public readonly string Id;

        public Info(string name, string path, string id)
        {
            Name = name;
            Path = path;
            Id = id;
        }
    }
}
