/*
 * Reads and writes task-runner files that list the plugins to run. Manager first checks that the
 * file has a string apiversion and then accepts only the taskrunner/v1 value, for which V1Reader
 * reads the "run" entries as subtrees. Writer builds a new file in memory from a list of run
 * entries and stamps the v1 apiversion on it when it saves.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace Mivavia.Formats.Task
{
    /// <summary>
    /// Task Manager for apiVersion: mivavia/jalvabex/taskrunner/v1
    /// </summary>
    public class Manager : IReader
    {
        public const String APIVersionV1 = "mivavia/jalvabex/taskrunner/v1";

        private readonly IReader config;

        public Manager(IFile file)
        {
            String yamlSchemainlineV1 = @"{
                    'type': 'object',
                    'properties': {
                    'apiversion': {'type':'string'}
                    },
                    'required': ['apiversion']
                }";

            JSchema schema = JSchema.Parse(yamlSchemainlineV1);

            file.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"version", schema}
            });


            // Validate looks up the schema registered just above by the key "version", so it must
            // run after SetSchemata.
            bool schemaValidation = file.Validator.Validate("version");
            if (schemaValidation == false)
            {
                throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
            }

            String apiVersion = file.Tree.GetElement("apiversion");
            // Only the exact taskrunner/v1 string is accepted; any other value throws, even though
            // it passed the schema check.
            switch (apiVersion)
            {
                case APIVersionV1:
                    {
                        config = new V1Reader(file);
                        break;
                    }
                default:
                    {
                        throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + "task.yaml");
                    }
            }
        }

        public String GetAPIVersion()
        {
            return config.GetAPIVersion();
        }

        public Dictionary<int, ITree> GetRunPlugin()
        {
            return config.GetRunPlugin();
        }

        public bool Validate()
        {
            return config.Validate();
        }

    }


    internal class V1Reader : IReader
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

        public Dictionary<int, ITree> GetRunPlugin()
        {
            return this.file.Tree.GetSubTreeList("run");
        }

        public bool Validate()
        {
            bool valid = true;

            // Manager builds this reader only when apiversion already equals this constant. So
            // right after construction this returns true, and it turns false only if the tree's
            // apiversion changes later.
            if ((string)this.file.Tree.GetElement("apiversion") != Manager.APIVersionV1)
            {
                valid = false;
            }
            return valid;
        }
    }

    public class Writer : IWriter
    {
        private IFile file;

        public Writer()
        {
            // Each Writer starts from its own empty file. Nothing is read from disk here.
            this.file = new File();
        }

        public void AddRunPlugins(IList<object> elements)
        {
            this.file.Tree.SetList("run", elements);
        }

        public string Save(string absPath)
        {
            // The apiversion is written at save time, so it is always the v1 value even if the
            // tree held another one. AddRunPlugins can be called before this in any order.
            this.file.Tree.SetElement("apiversion", Manager.APIVersionV1);
            this.file.Writer.Write(absPath);
            // The return value is null on every path, so callers get no path or status from Save.
            return null;
        }
    }
}
