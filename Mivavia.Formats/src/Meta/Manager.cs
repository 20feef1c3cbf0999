/*
 * Opens a meta file by its apiversion and passes each getter and Validate to the reader for that
 * version. The constructor checks for a top-level string apiversion, then keeps a V1Reader when
 * the value is exactly "v1". The check runs first, so a missing value throws the
 * missing-apiversion message rather than the format one.
 */
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Formats.Meta
{
    public class Manager : IReader
    {
        public const string APIVersionV1 = "v1";
        /// <summary>
        /// Assigned once in the constructor and the target of every forwarding method below.
        /// </summary>
        readonly IReader meta;

        public Manager(IFile file)
        {
          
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

            bool valid = file.Validator.Validate("version");
            if (!valid) { 
                throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
            }
            string kind = file.Tree.GetElement("apiversion");
            switch (kind)
            {
                case APIVersionV1:
                    meta = new V1Reader(file);
                    break;


                // Only "v1" is accepted here, so any other apiversion, even the index v2 string,
                // is rejected with the meta.yaml message.
                default:
                    throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " meta.yaml");
            }
        }

        public string GetAPIVersion()
        {
            return meta.GetAPIVersion();
        }

        public string GetDescription()
        {
            return meta.GetDescription();
        }

        public string GetName()
        {
            return meta.GetName();
        }

        public string GetPath()
        {
            return meta.GetPath();
        }

        public string GetUser()
        {
            return meta.GetUser();
        }
        public string GetVersion()
        {
            return meta.GetVersion();
        }

        public bool Validate()
        {
            return meta.Validate();
        }
    }
}
