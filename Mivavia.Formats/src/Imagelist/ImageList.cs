/*
 * Reads and writes an image list file. A Writer is always created over the file. For an existing
 * file, the constructor first requires an apiversion string and then accepts only the exact value
 * "v1", which selects V1Reader. When isNewFile is true no reader is created, so the read methods
 * on Manager need an existing file. Writing goes through GetWriter, which sets apiversion and
 * images on the file's tree and saves through the file's own writer.
 */
using Mivavia.Fio;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace Mivavia.Formats.Imagelist
{
    public class Manager : IReader
    {
        public const string APIVersionV1 = "v1";
        private readonly IReader imagelist;
        /// <summary>
        /// Public field holding the same object that GetWriter returns.
        /// </summary>
        public Writer writer;

        /// <summary>
        /// The Writer is created before the version check, but if the check throws, no Manager is
        /// returned.
        /// </summary>
        public Manager(IFile file, bool isNewFile = false)
        {
            
            this.writer = new Writer(file);            
            if (!isNewFile)
            {
                JSchema schemaVersion = JSchema.Parse(@"{
                  'type': 'object',
                  'properties': {
                    'apiversion': {'type':'string'}
                  },
                   'required': ['apiversion']
                }");
                file.Validator.SetSchemata(new Dictionary<string, JSchema>() { { "version", schemaVersion } });
                bool valid = file.Validator.Validate("version");

                if (!valid)
                {
                    throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
                }
                string version = file.Tree.GetElement("apiversion");

                // Only the exact string "v1" is accepted; any other value throws with the
                // imagelist.yaml message.
                switch (version)
                {
                    case APIVersionV1:
                        imagelist = new V1Reader(file);
                        break;
                    default:
                        throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " imagelist.yaml");
                }
            }
            
        }

        public string GetAPIVersion()
        {
            return this.imagelist.GetAPIVersion();
        }


        /// <summary>
        /// Images are keyed by int, as given by the file tree's "images" sub-tree list.
        /// </summary>
        public Dictionary<int, ITree> GetImages()
        {
            return this.imagelist.GetImages();
        }

        public bool Validate()
        {
            return imagelist.Validate();
        }

        public Writer GetWriter()
        {
            return this.writer;
        }
    }

    /// <summary>
    /// Reads straight from the file tree on every call and keeps no copy of its own.
    /// </summary>
    class V1Reader : IReader
    {
        private IFile file;

        public V1Reader(IFile file)
        {
            this.file = file;
        }


        public string GetAPIVersion()
        {
            return this.file.Tree.GetElement("apiversion");
        }

        public Dictionary<int, ITree> GetImages()
        {
            return this.file.Tree.GetSubTreeList("images");
        }

        public bool Validate()
        {
            // No checks beyond the apiversion check done in Manager.
            return true;
        }
    }


    public class Writer
    {
        private IFile file;

        public Writer(IFile file)
        {
            this.file = file;
        }

        public void SetAPIVersion(string APIVersion)
        {
            this.file.Tree.SetElement("apiversion", APIVersion);
        }

        public void SetImages(IList<Object> Images)
        {
            // Writes the whole list under "images" in a single call.
            this.file.Tree.SetList("images", Images);
        }

        public void Save(string filename)
        {
            this.file.Writer.Write(filename);
        }

    }
}
