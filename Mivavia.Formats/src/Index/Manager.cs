/*
 * Opens an index file by its apiversion and passes every later call to the reader for that
 * version. The constructor checks the tree against a small schema, reads apiversion, and keeps a
 * V1Reader for "v1" or a V2Reader for the v2 string, and the other methods forward to it
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Mivavia.Fio;
using Newtonsoft.Json.Schema;

namespace Mivavia.Formats.Index
{
    public class Manager : IReader
    {
        public const string APIVersionV1 = "v1";
        public const string APIVersionV2 = "mivavia/jalvabex/index/v2";
        /// <summary>
        /// Assigned once in the constructor and used by every forwarding method, so it is set
        /// whenever construction succeeds.
        /// </summary>
        readonly IReader index;
        
        
        public Manager(IFile file)
        {

            
            // Checks nothing but a top-level string apiversion, and other fields are not examined
            // here.
            var schema = JSchema.Parse(@"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }");
           
            file.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                { "version", schema }
            });

            // Validation runs before GetElement so that a missing or non-string apiversion fails
            // with this message instead of reaching the switch.
            bool valid = file.Validator.Validate("version");
            if (!valid)
            {
                throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
            }
            string kind = file.Tree.GetElement("apiversion");
            switch (kind)
            {
                case APIVersionV1:
                    index = new V1Reader(file);
                    break;

                case APIVersionV2:
                    index = new V2Reader(file);
                    break;
                    
                // Any other value ends here, including one that differs only in case such as "V1",
                // because the switch compares exact strings.
                default:
                    throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " index.yaml");
            }
        }
    
        public string GetAPIVersion()
        {
            return index.GetAPIVersion();
        }

        public Dictionary<string, List<DataEntry>> GetEntries()
        {
            return index.GetEntries();
        }

        public bool Validate()
        {
            return index.Validate();
        }
        /// <summary>
        /// Lookup by name, package and version, answered by the reader of the file's version.
        /// </summary>
        public DataEntry GetEntryByNameAndVersion(string name, string package, string version)
        {
           return index.GetEntryByNameAndVersion(name, package, version);
        }
    }
}
