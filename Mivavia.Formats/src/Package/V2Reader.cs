/*
 * Reads package metadata out of a parsed file tree by fixed dotted paths such as "name" or
 * "includes.files". Scalar getters return top-level elements, GetFiles flattens a list of maps
 * into one dictionary, GetContainers groups dotted keys by container name into image and tag
 * pairs, and GetTasks hands back the raw installation subtree. Validate registers a JSON schema
 * with the file's validator and runs it. The constructor does not call Validate, so a caller that
 * wants schema checks must call it before reading. Most per-phase getters throw
 * NotSupportedException.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace Mivavia.Formats.Package
{
    internal class V2Reader : IReader
    {
        /// <summary>
        /// The file whose Tree every getter reads and whose Validator Validate uses; it is assigned
        /// once in the constructor and never replaced.
        /// </summary>
        private IFile file;

        public V2Reader(IFile file)
        {
            this.file = file;
        }
        public string GetAPIVersion()
        {
            return file.Tree.GetElement("apiversion");
        }
        public string GetDescription()
        {
            return file.Tree.GetElement("description");
        }

        public string GetName()
        {
            return file.Tree.GetElement("name");
        }
        public string GetVersion()
        {
            return file.Tree.GetElement("version");
        }

        public Dictionary<string, string> GetFiles()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();

            try
            {
                // A KeyNotFoundException raised anywhere in this block lands in the catch, which
                // returns whatever was added so far; that is an empty dictionary when the
                // "includes.files" list itself is absent.
                IList<object> fileList = file.Tree.GetList("includes.files");

                // Elements are addressed by a bracketed index in the path, so i = 0 reads the
                // subtree at "includes.files.[0]", i = 1 reads "includes.files.[1]", and so on up
                // to Count - 1.
                for (int i = 0; i < fileList.Count; i++)
                {
                    // Each array element is a map, and all its keys are merged into one
                    // dictionary. A file key repeated across elements makes Add throw to the
                    // caller.
                    var fileItem = file.Tree.GetSubTree("includes.files.[" + i + "]");
                    var fileItemKeys = fileItem.GetAllKeys();
                    foreach (var fileItemKey in fileItemKeys)
                    {
                        files.Add(fileItemKey, fileItem.GetElement(fileItemKey));
                    }
                }
            }
            catch(KeyNotFoundException)
            {
                //No files? that is okay..
            }

            return files;
        }

        public Dictionary<string, Dictionary<string, string>> GetContainers()
        {
            Dictionary<string, Dictionary<string, string>> containers = new Dictionary<string, Dictionary<string, string>>();

            try
            {
                // As in GetFiles, a KeyNotFoundException here or in the loop below ends the read,
                // and the catch returns the containers collected before it.
                var containersTree = file.Tree.GetSubTree("includes.containers");

                // Keys come as "name.image", "name.tag", ...; each container name is kept once,
                // however many leaf keys its container has.
                IList<string> keys = containersTree.GetAllKeys(); //may "inehrit" images and tags
                IList<string> containerNames  = new List<string>();
                //AllKeys
                for (int i = 0; i < keys.Count; i++)
                {
                    // Only the first dotted segment names the container, so "web.image" and
                    // "web.tag" both yield "web".
                    string[] key = keys[i].Split('.');
                    string containerName = key[0];
                    if (!containerNames.Contains(containerName)) containerNames.Add(containerName);
                }

                foreach (var containerName in containerNames)
                {
                    Dictionary<string, string> container = new Dictionary<string, string>();

                    // Each container gets exactly the two entries image and tag, and any other
                    // leaf keys under the same name are not copied.
                    string image = containersTree.GetSubTree(containerName).GetElement("image");
                    string tag = containersTree.GetSubTree(containerName).GetElement("tag");

                    container.Add("image", image);
                    container.Add("tag", tag);

                    containers.Add(containerName, container);
                }
            }
            catch (KeyNotFoundException)
            {
                //No containers? That is okay..
            }

            return containers;
        }

        /// <summary>
        /// Returns the installation subtree as is and leaves walking its tasks to the caller.
        /// </summary>
        public ITree GetTasks()
        {
            return file.Tree.GetSubTree("installation");
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can be reached only through an
        /// IReader reference, and it throws like the other per-phase getters.
        /// </summary>
        Dictionary<string, string> IReader.GetInstallation()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This getter and every later one except Validate throw NotSupportedException, so callers
        /// must not request update, uninstall or per-phase file and container data from this
        /// reader.
        /// </summary>
        public Dictionary<string, string> GetUpdate()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetUninstall()
        {
            throw new NotSupportedException();
        }

        public bool Validate()
        {
            // The schema requires apiversion, description, name, version and includes. Inside
            // includes it requires files, whose value must be an array or null, and it accepts
            // installation only as an object.
            JSchema schema = JSchema.Parse(@"
            {'type': 'object',
              'properties': {
                'apiversion': {'type':'string'},
                'description': {'type': 'string'},
                'name': {'type': 'string'},
                'version': {'type': 'string'},
                'includes': {'type': 'object',
                            'properties': {
                                'files': { 'type': ['array', 'null']},
                      
                            },'required': ['files'],
              
                       },
                'installation': {'type': 'object'},
                'installation.tasks': { 'type': 'array'}
              },
                  'required': ['apiversion','description','name','version','includes']
            }
            ");

            // The schema is registered under the name "version", and the next line validates
            // against that same name, so the two strings must stay equal.
            file.Validator.SetSchemata(new Dictionary<string, JSchema> { { "version", schema } });
            return file.Validator.Validate("version");
        }

        public Dictionary<string, string> GetInstallationFiles()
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
