/*
 * Checks that a batch file declares an apiversion string, then builds a reader and a writer for
 * that version over the same IFile. Every getter forwards to the reader, and every setter and Save
 * forward to the writer. The version check sets the file validator's schemata to a single schema
 * under the key "version" and then validates against that key. Construction either yields both a
 * reader and a writer or throws FormatException, so no Manager exists for an unknown or missing
 * version.
 */
using Mivavia.Fio;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace Mivavia.Formats.Batchengine.Batch
{
    /// <summary>
    /// Picks the batch reader and writer from the declared apiversion; only the full value
    /// "mivavia/batchengine/batch/v1" is accepted.
    /// </summary>
    public class Manager : IReader
    {
        private readonly IReader batch;
        private IWriter batchWriter;
        public const string APIVersionV1 = "mivavia/batchengine/batch/v1";

        public Manager(IFile file)
        {
            // The schema only requires that apiversion is present and is a string; no other key of
            // the file is checked here.
            JSchema schemaVersion = JSchema.Parse(@"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }");
            // The schema is registered under the key "version", which is the name Validate looks
            // up on the next line, so the two strings must stay equal.
            file.Validator.SetSchemata(new Dictionary<string, JSchema>() { { "version", schemaVersion } });
            bool valid = file.Validator.Validate("version");

            if (!valid)
            {
                // A missing or non-string apiversion stops construction before any reader or
                // writer is created.
                throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
            }
            string version = file.Tree.GetElement("apiversion");

            // The match is exact and case-sensitive: "mivavia/batchengine/batch/V1" or a bare "v1"
            // falls into default and throws.
            switch (version)
            {
                case APIVersionV1:
                    batch = new V1Reader(file);
                    break;
                default:
                    throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " batch.yaml");
            }

            // This switch runs only with a version the first switch accepted, so the writer's
            // version always matches the reader's.
            switch (version)
            {
                case APIVersionV1:
                    batchWriter = new V1Writer(file);
                    break;
                default:
                    throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " package.yaml");
            }
        }

       

        /// <summary>
        /// The read accessors below return whatever the version-specific reader produces; Manager
        /// adds no logic of its own.
        /// </summary>
        public string GetAPIVersion()
        {
            return batch.GetAPIVersion();
        }

        public string GetDescription()
        {
            return batch.GetDescription();
        }

        public ITree GetImport()
        {
            return batch.GetImport();
        }

        public Dictionary<string, Dictionary<string, string>> GetImportContainers()
        {
            return batch.GetImportContainers();
        }

        public Dictionary<string, string> GetImportFiles()
        {
            return batch.GetImportFiles();
        }

        public Dictionary<string, Dictionary<string, string>> GetIncludeContainers()
        {
            return batch.GetIncludeContainers();
        }

        public Dictionary<string, string> GetIncludeFiles()
        {
            return batch.GetIncludeFiles();
        }

        public ITree GetIncludes()
        {
            return batch.GetIncludes();
        }

        public string GetName()
        {
            return batch.GetName();
        }

        public ITree GetRun()
        {
            return batch.GetRun();
        }

        public string GetVersion()
        {
            return batch.GetVersion();
        }

        public bool Validate()
        {
            return batch.Validate();
        }




        /// <summary>
        /// The setters below forward to the writer, which was built over the same IFile as the
        /// reader.
        /// </summary>
        public void SetAPIVersion(string APIVersion)
        {
            batchWriter.SetAPIVersion(APIVersion);
        }

        public void SetName(string name)
        {
            batchWriter.SetName(name);
        }
        public void SetDescription(string description)
        {
            batchWriter.SetDescription(description);
        }
        public void SetVersion(string version)
        {
            batchWriter.SetVersion(version);
        }
        public void SetImportFiles(Dictionary<string, string> files)
        {
            batchWriter.SetImportFiles(files);
        }
        public void SetImportContainers(Dictionary<string, Dictionary<string, string>> container)
        {
            batchWriter.SetImportContainers(container);
        }
        public void SetIncludesFiles(Dictionary<string, string> files)
        {
            batchWriter.SetIncludesFiles(files);
        }
        public void SetIncludesContainers(Dictionary<string, Dictionary<string, string>> container)
        {
            batchWriter.SetIncludesContainers(container);
        }
        public void SetRun(IList<Object> plugins)
        {
            batchWriter.SetRun(plugins);
        }
        /// <summary>
        /// Writing is delegated to the version-specific writer with the given target filename.
        /// </summary>
        public void Save(string filename)
        {
            batchWriter.Save(filename);
        }
    }
}
