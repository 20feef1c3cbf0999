/*
 * Reads package metadata for a layout where files and containers are maps and installation, update
 * and uninstall each carry a batchengine map. The constructor validates against a JSON schema at
 * once and throws if that fails. Each dictionary getter first probes the tree's key list by
 * substring to see whether its section exists, returning an empty dictionary if not. It then
 * copies each key the section lists together with its element value. Failures during the copy are
 * rethrown as a plain Exception that carries the original message.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivavia.Formats.Package
{
    internal class V3Reader : IReader
    {
        /// <summary>
        /// Read by every getter and by Validate, so it must be assigned before the constructor
        /// calls Validate.
        /// </summary>
        private IFile file;
        public V3Reader(IFile file)
        {
            this.file = file;

            // Validation runs during construction, so a schema failure surfaces as a plain
            // Exception from the constructor and no reader is returned.
            var result = Validate();
            if (!result)
            {
                throw new Exception("package_v3.yaml is not valid");
            }
        }

        public string GetAPIVersion()
        {
            return file.Tree.GetElement("apiversion");
        }

        public string GetName()
        {
            return file.Tree.GetElement("name");
        }

        public string GetDescription()
        {
            return file.Tree.GetElement("description");
        }

        public string GetVersion()
        {
            return file.Tree.GetElement("version");
        }

        public Dictionary<string, string> GetFiles()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
           
            // Presence is tested by substring over all keys of the tree, so any key containing
            // "includes" passes. If none does, the empty dictionary is returned without reading
            // the subtree.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return files;


            // This second probe looks for the files section inside includes, using the same
            // substring test.
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                return files;

            try
            {
                ITree subtree = file.Tree.GetSubTree("includes.files");

                IList<string> keys = subtree.GetAllKeys();

                foreach (var key in keys)
                {
                    // Each key is re-read from the root by prefixing its full path: key "app"
                    // reads "includes.files.app" and is stored as files["app"].
                    string path = file.Tree.GetElement("includes.files." + key);
                    // Add throws on a key already present, and the catch below turns that, like
                    // any other failure, into a plain Exception with the same message.
                    files.Add(key,path);
                }
                return files;
            }
            catch (Exception e)
            {
                // The new Exception keeps the message but not the original exception type, so
                // callers cannot catch KeyNotFoundException from this method.
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Returns containers as dictionaries in a dictionary. dict[containerName][imageOrTagKey] = actualValue;
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetContainers()
        {
            Dictionary<string, Dictionary<string, string>> containers = new Dictionary<string, Dictionary<string, string>>();

            // This is the same two-step substring probe as in GetFiles, checking for includes and
            // then for containers.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return containers;


            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return containers;

            try
            {
                ITree subtree = file.Tree.GetSubTree("includes.containers");

                IList<string> keys = subtree.GetAllKeys();
                // Keys arrive as "name.image", "name.tag" per container, and each container name
                // is kept once. For example, keys a.image, a.tag, b.image give names a and b.
                IList<string> containerNames = new List<string>(); //may "inehrit" images and tags

                //AllKeys
                for (int i = 0; i < keys.Count; i++)
                {
                    string[] key = keys[i].Split('.');
                    string containerName = key[0];
                    if (!containerNames.Contains(containerName)) containerNames.Add(containerName);
                }

                foreach (var containerName in containerNames)
                {
                    Dictionary<string, string> container = new Dictionary<string, string>();

                    // Both values come from the container's own subtree, and each result entry
                    // holds exactly image and tag; other keys under that name are not copied.
                    string image = subtree.GetSubTree(containerName).GetElement("image");
                    string tag = subtree.GetSubTree(containerName).GetElement("tag");

                    container.Add("image", image);
                    container.Add("tag", tag);

                    containers.Add(containerName, container);
                }

                return containers;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Collects installation.batchengine as key-to-value pairs, using the same probe, copy and
        /// rethrow steps as GetFiles. The probe is still needed because installation is optional,
        /// even though the schema requires batchengine whenever installation is present.
        /// </summary>
        public Dictionary<string, string> GetInstallation()
        {
            Dictionary<string, string> installation = new Dictionary<string, string>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
            {
                return installation;
            }

            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == null)
            {
                return installation;
            }

            try
            {
                ITree subtree = file.Tree.GetSubTree("installation.batchengine");

                IList<string> keys = subtree.GetAllKeys();

                foreach (var key in keys)
                {
                    string path = file.Tree.GetElement("installation.batchengine." + key);
                    installation.Add(key, path);
                }
                return installation;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Same shape as GetInstallation, but over update.batchengine; the first probe matches any
        /// key containing "update".
        /// </summary>
        public Dictionary<string, string> GetUpdate()
        {
            Dictionary<string, string> update = new Dictionary<string, string>();
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == null)
            {
                return update;
            }

            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == null)
            {
                return update;
            }

            try
            {
                ITree subtree = file.Tree.GetSubTree("update.batchengine");

                IList<string> keys = subtree.GetAllKeys();

                foreach (var key in keys)
                {
                    string path = file.Tree.GetElement("update.batchengine." + key);
                    update.Add(key, path);
                }
                return update;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Same shape as GetInstallation, but over uninstall.batchengine.
        /// </summary>
        public Dictionary<string, string> GetUninstall()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == null)
            {
                return result;
            }

            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == null)
            {
                return result;
            }

            try
            {
                ITree subtree = file.Tree.GetSubTree("uninstall.batchengine");

                IList<string> keys = subtree.GetAllKeys();

                foreach (var key in keys)
                {
                    string path = file.Tree.GetElement("uninstall.batchengine." + key);
                    result.Add(key, path);
                }
                return result;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

        }

        public bool Validate()
        {

            // The schema requires apiversion, name, description, version and includes. When files
            // and containers are present they must be objects. Installation, update and uninstall
            // are optional objects, and each of them must hold a batchengine object.
            JSchema schema = JSchema.Parse(@"
            {'type': 'object',
              'properties': {
                'apiversion': {'type':'string'},
                'description': {'type': 'string'},
                'name': {'type': 'string'},
                'version': {'type': 'string'},
                'includes': {'type': 'object',
                            'properties': {
                                'files': { 'type': 'object'},
                                'containers': { 'type': 'object'},
                            },
                       },
                'installation': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'update': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                'uninstall': {'type': 'object',
                                'properties': {
                                    'batchengine': { 'type': 'object'},
                                },'required': ['batchengine'],
                        },
                
              },
                  'required': ['apiversion', 'name', 'description', 'version', 'includes']
            }
            ");

            // The schema is registered under "packageV3" and validated by that same name, so the
            // strings must match. Each call to Validate parses and registers the schema again.
            file.Validator.SetSchemata(new Dictionary<string, JSchema> { { "packageV3", schema } });
            return file.Validator.Validate("packageV3");

        }

        /// <summary>
        /// This getter and every one after it throw NotSupportedException. Installation, update and
        /// uninstall data are available only as the batchengine dictionaries above.
        /// </summary>
        public Dictionary<string, string> GetInstallationFiles()
        {
            throw new NotSupportedException();
        }

        public ITree GetTasks()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, Dictionary<string, string>> GetInstallationContainers()
        {
            throw new NotSupportedException();
        }

        public IList<object> GetInstallationContainerKeys()
        {
            throw new NotSupportedException();
        }

        public IList<object> GetUninstallFilesKeys()
        {
            throw new NotSupportedException();
        }

        public IList<object> GetUpdateFilesKeys()
        {
            throw new NotSupportedException();
        }

        public ITree GetUpdateTasks()
        {
            throw new NotSupportedException();
        }

        public ITree GetUninstallTasks()
        {
            throw new NotSupportedException();
        }

        public IList<object> GetUninstallContainerKeys()
        {
            throw new NotSupportedException();
        }

        public IList<object> GetUpdateContainerKeys()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, Dictionary<string, string>> GetUpdateContainers()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, Dictionary<string, string>> GetUninstallContainers()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetUpdateFiles()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetUninstallFiles()
        {
            throw new NotSupportedException();
        }
    }
}
