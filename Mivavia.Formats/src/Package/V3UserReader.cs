/*
 * Reads a version 3 user package whose content sits in file.Tree, a tree addressed by dotted paths
 * such as "includes.files" or "installation.tasks". The top-level "includes" section maps file
 * keys to values and container names to an image and a tag. The "installation", "update" and
 * "uninstall" sections hold lists of those keys plus a "tasks" list. The section getters look each
 * listed key up in "includes", so those sections depend on the shared "includes" data. Most
 * getters first check each path level and return an empty dictionary, or null for the
 * container-key getters, when a level is missing; Validate checks the whole tree against a JSON
 * schema through file.Validator.
 */
using Mivavia.Fio;
using Mivavia.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivavia.Formats.Package
{
    /// <summary>
    /// Provides support for reading user packages (v3).
    /// </summary>
    internal class V3UserReader : IReader
    {
        #region Private Fields

        /// <summary>
        /// Package file.
        /// </summary>
        private IFile file;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets instance of the logging manager.
        /// </summary>
        public Mivavia.Logging.Manager Log { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="file">Takes file.</param>
        public V3UserReader(IFile file)
        {
            // Every method reads the tree and validator of this file; nothing is read or checked
            // here, so a malformed package only shows up when a getter or Validate runs.
            this.file = file;

            // Log is taken from the shared Manager.Instance rather than created per reader.
            Log = Mivavia.Logging.Manager.Instance;
        }

        /// <summary>
        /// Gets API version.
        /// </summary>
        /// <returns></returns>
        public string GetAPIVersion()
        {
            // Read straight from the top level with no presence check; the schema in Validate
            // lists apiversion, description, name and version as required.
            return file.Tree.GetElement("apiversion");
        }

        /// <summary>
        /// Gets description.
        /// </summary>
        /// <returns></returns>
        public string GetDescription()
        {
            return file.Tree.GetElement("description");
        }

        /// <summary>
        /// Gets name.
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            return file.Tree.GetElement("name");
        }

        /// <summary>
        /// Gets version.
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            return file.Tree.GetElement("version");
        }

        /// <summary>
        /// Gets included files.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, string> GetFiles()
        {
            // Stays empty and is returned as is whenever a guard below fails, so callers get an
            // empty map rather than an exception for a package without included files.
            Dictionary<string, string> files = new Dictionary<string, string>();
            ITree subTree = new Tree();

            // Do it only when required top-level elements exist.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return files;
            // GetAllKeys yields dotted keys such as "files.app", so these guards test by
            // substring: a check passes when any key contains the text anywhere, not only as a
            // whole segment.
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                return files;
            try
            {
                // Reaching the subtree can still throw after the guards pass; any exception here
                // ends the method with the empty result instead of propagating.
                subTree = file.Tree.GetSubTree("includes.files");
            }
            catch
            {
                return files;
            }

            // Keys are read relative to includes.files, so a tree holding "includes.files.app" =
            // "bin/app" gives files["app"] = "bin/app".
            IList<string> keys = subTree.GetAllKeys();
            foreach (var key in keys)
            {
                files.Add(key, subTree.GetElement(key));
            }
            return files;
        }

        /// <summary>
        /// Gets containers.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, Dictionary<string, string>> GetContainers()
        {
            Dictionary<string, Dictionary<string, string>> containers = new Dictionary<string, Dictionary<string, string>>();
            ITree subTree = new Tree();

            // Do it only when required top-level elements exist.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return containers;
            // Same two-level guard as GetFiles, checking for "containers" under "includes" instead
            // of "files".
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return containers;
            try
            {
                // Failure to reach includes.containers returns the empty map, like GetFiles.
                subTree = file.Tree.GetSubTree("includes.containers");
            }
            catch
            {
                return containers;
            }

            IList<string> keys = subTree.GetAllKeys();
            IList<string> objects = new List<string>();

            // Each flattened key ("name.image", "name.tag", ...) gives its object name, the part
            // before the first dot, and each name is kept once whatever the number of fields.
            for (int i = 0; i < keys.Count; i++)
            {
                string[] arrObjects = keys[i].Split('.');
                string obj = arrObjects[0];
                if (!objects.Contains(obj)) objects.Add(obj);
            }
            // For keys "web.image", "web.tag" and "db.image", objects is ["web", "db"], so the
            // loop runs once per container rather than once per field.
            foreach (var obj in objects)
            {
                Dictionary<string, string> container = new Dictionary<string, string>();
                // Only the image and tag fields of each container's subtree are read; any other
                // field under the same name is left out of the result.
                string image = (string)subTree.GetSubTree(obj).GetElement("image");
                string tag = (string)subTree.GetSubTree(obj).GetElement("tag");
                container.Add("image", image);
                container.Add("tag", tag);
                // Names were made distinct above, so this Add cannot meet a duplicate key.
                containers.Add(obj, container);
            }

            return containers;
        }

        /// <summary>
        /// Gets installation files.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, string> GetInstallationFiles()
        {
            // Maps each key listed in installation.includes.files to its value in the top-level
            // includes.files; empty when any level is absent.
            Dictionary<string, string> installationFiles = new Dictionary<string, string>();
            IList<object> files = new List<object>();

            // Do it only when required top-level elements exist.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
                return installationFiles;
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return installationFiles;
            // Three levels are checked in turn (installation, installation.includes, then files
            // under it), each by the substring test described in GetFiles.
            if (file.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                return installationFiles;

            try
            {
                // Any exception from GetList, for instance when the path holds something other
                // than a list, ends the method with the empty map.
                files = file.Tree.GetList("installation.includes.files");
            }
            catch
            {
                return installationFiles;
            }

            foreach (dynamic item in files)
            {
                // List items are typed object and read through dynamic, so an item that is not a
                // string makes this cast fail at run time, outside the try block.
                string key = (string)item;
                // With installation.includes.files = ["app"] and includes.files.app = "bin/app",
                // the result is {"app": "bin/app"}; a key listed twice makes Dictionary.Add throw
                // ArgumentException.
                installationFiles.Add(key, file.Tree.GetElement("includes.files." + key));
            }
            return installationFiles;
        }

        /// <summary>
        /// Gets installation file keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetInstallationFilesKeys()
        {
            // Unlike GetInstallationFiles, no guards run: the list at this path is returned as
            // GetList gives it, with whatever GetList does when the path is missing.
            return file.Tree.GetList("installation.includes.files");
        }

        /// <summary>
        /// Gets update file keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetUpdateFilesKeys()
        {
            // Unguarded like GetInstallationFilesKeys, for the update section.
            return file.Tree.GetList("update.includes.files");
        }

        /// <summary>
        /// Gets uninstall file keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetUninstallFilesKeys()
        {
            // Unguarded like GetInstallationFilesKeys, for the uninstall section.
            return file.Tree.GetList("uninstall.includes.files");
        }

        /// <summary>
        /// Gets installation containers.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, Dictionary<string, string>> GetInstallationContainers()
        {
            // Resolves each container name listed in installation.includes.containers to its image
            // and tag map built by GetContainers.
            Dictionary<string, Dictionary<string, string>> installationContainers = new Dictionary<string, Dictionary<string, string>>();
            IList<object> objects = new List<object>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
                return installationContainers;
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return installationContainers;
            if (file.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return installationContainers;
            // Any exception while reading the name list returns the empty map.
            try
            {
                objects = file.Tree.GetList("installation.includes.containers");
            }
            catch
            {
                return installationContainers;
            }

            // The initial empty dictionary is replaced on the first TryGetValue, which always
            // assigns its out argument.
            Dictionary<string, string> temporaryContainer = new Dictionary<string, string>();

            foreach (dynamic item in objects)
            {
                string key = (string)item;
                // GetContainers rebuilds the whole includes.containers map from the tree on every
                // pass of this loop.
                Dictionary<string, Dictionary<string, string>> containers = GetContainers();
                // A listed name missing from includes.containers leaves temporaryContainer null,
                // so the result holds that name with a null value; a name listed twice makes Add
                // throw.
                containers.TryGetValue(key, out temporaryContainer);
                installationContainers.Add(key, temporaryContainer);
            }
            return installationContainers;
        }

        /// <summary>
        /// Gets update containers.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, Dictionary<string, string>> GetUpdateContainers()
        {
            // Same resolution as GetInstallationContainers, reading the name list from
            // update.includes.containers.
            Dictionary<string, Dictionary<string, string>> updateContainers = new Dictionary<string, Dictionary<string, string>>();
            IList<object> objects = new List<object>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == null)
                return updateContainers;
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return updateContainers;
            if (file.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return updateContainers;

            try
            {
                // Any exception while reading the name list returns the empty map.
                objects = file.Tree.GetList("update.includes.containers");
            }
            catch
            {
                return updateContainers;
            }

            Dictionary<string, string> temporaryContainer = new Dictionary<string, string>();

            foreach (dynamic item in objects)
            {
                string key = (string)item;
                Dictionary<string, Dictionary<string, string>> containers = GetContainers();
                // An unknown name is stored with a null value, as in GetInstallationContainers.
                containers.TryGetValue(key, out temporaryContainer);
                updateContainers.Add(key, temporaryContainer);
            }
            return updateContainers;
        }

        /// <summary>
        /// Gets installation container keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetInstallationContainerKeys()
        {
            // Unlike the container getters, a missing level yields null rather than an empty list,
            // so callers must test for null before iterating.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
                return null;
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return null;
            if (file.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return null;

            // Reached only after all three levels pass the substring checks; GetList's own errors
            // propagate to the caller.
            return file.Tree.GetList("installation.includes.containers");
        }

        /// <summary>
        /// Gets update container keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetUpdateContainerKeys()
        {
            // Same null-on-missing behaviour as GetInstallationContainerKeys, for the update
            // section.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == null)
                return null;
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return null;
            if (file.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return null;

            return file.Tree.GetList("update.includes.containers");
        }

        /// <summary>
        /// Gets uninstall container keys.
        /// </summary>
        /// <returns><see cref="IList{T}"/></returns>
        public IList<object> GetUninstallContainerKeys()
        {
            // Same null-on-missing behaviour as GetInstallationContainerKeys, for the uninstall
            // section.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == null)
                return null;
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return null;
            if (file.Tree.GetSubTree("uninstall.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return null;

            return file.Tree.GetList("uninstall.includes.containers");
        }

        /// <summary>
        /// Gets update files.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, string> GetUpdateFiles()
        {
            // Same lookup as GetInstallationFiles: keys come from update.includes.files and values
            // from the top-level includes.files.
            Dictionary<string, string> updateFiles = new Dictionary<string, string>();
            IList<object> files = new List<object>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == null)
                return updateFiles;
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return updateFiles;
            if (file.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                return updateFiles;

            try
            {
                files = file.Tree.GetList("update.includes.files");
            }
            catch
            {
                return updateFiles;
            }

            foreach (dynamic item in files)
            {
                string key = (string)item;
                // Values come from the shared includes.files, not from the update section, so the
                // same file key gives the same value in every section.
                updateFiles.Add(key, file.Tree.GetElement("includes.files." + key));
            }
            return updateFiles;
        }

        /// <summary>
        /// Gets uninstall files.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, string> GetUninstallFiles()
        {
            // Same lookup as GetInstallationFiles, with keys from uninstall.includes.files.
            Dictionary<string, string> uninstallFiles = new Dictionary<string, string>();
            IList<object> files = new List<object>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == null)
                return uninstallFiles;
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return uninstallFiles;
            if (file.Tree.GetSubTree("uninstall.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                return uninstallFiles;

            try
            {
                files = file.Tree.GetList("uninstall.includes.files");
            }
            catch
            {
                return uninstallFiles;
            }

            foreach (dynamic item in files)
            {
                string key = (string)item;
                // A repeated key in the uninstall list makes Add throw, as in the other file
                // getters.
                uninstallFiles.Add(key, file.Tree.GetElement("includes.files." + key));
            }
            return uninstallFiles;
        }

        /// <summary>
        /// Gets uninstall containers.
        /// </summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/></returns>
        public Dictionary<string, Dictionary<string, string>> GetUninstallContainers()
        {
            // Same resolution as GetInstallationContainers, with names read from
            // uninstall.includes.containers.
            Dictionary<string, Dictionary<string, string>> uninstallContainers = new Dictionary<string, Dictionary<string, string>>();
            IList<object> objects = new List<object>();

            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == null)
                return uninstallContainers;
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
                return uninstallContainers;
            if (file.Tree.GetSubTree("uninstall.includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                return uninstallContainers;

            try
            {
                objects = file.Tree.GetList("uninstall.includes.containers");
            }
            catch
            {
                return uninstallContainers;
            }

            Dictionary<string, string> temporaryContainer = new Dictionary<string, string>();

            foreach (dynamic item in objects)
            {
                string key = (string)item;
                Dictionary<string, Dictionary<string, string>> containers = GetContainers();
                // An unknown name again ends up in the result with a null value.
                containers.TryGetValue(key, out temporaryContainer);
                uninstallContainers.Add(key, temporaryContainer);
            }
            return uninstallContainers;
        }

        /// <summary>
        /// Validates package file.
        /// </summary>
        /// <returns><see cref="bool"/></returns>
        public bool Validate()
        {
            // The schema is parsed again on each call; its required list names four keys, and
            // additionalProperties false rejects any top-level key not declared in the schema's
            // properties object.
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
                        'containers': { 'type': 'object'}
        	        },                                      
       	        },
       	        'installation': {'type': 'object'},
        	        'properties': {
           		        'includes': { 'type': 'object'},
                	        'properties': {
                    	        'files': { 'type': ['object','null']},
                       	        'containers': { 'type': ['object','null']},
                             },
                        'tasks':  { 'type': 'array'},
               	        'required': ['tasks'],
                     },
    	        'update': {'type': 'object'},
        	        'properties': {
           		        'includes': { 'type': 'object'},
                	        'properties': {
                    	        'files': { 'type': ['object','null']},
                       	        'containers': { 'type': ['object','null']},
                             },
                        'tasks':  { 'type': 'array'},
               	        'required': ['tasks'],
                     },
               'uninstall': {'type': 'object'},
                      'properties': {
                          'includes': { 'type': 'object'},
                              'properties': {
                                  'files': { 'type': ['object','null']},
                                  'containers': { 'type': ['object','null']},
                               },
                          'tasks':  { 'type': 'array'},
                          'required': ['tasks'],
                       },
    	
  	        },
            'required' : ['apiversion','description','name','version'],
            'additionalProperties': false
            }
            ");

            // The schema is registered under the name "version" and looked up by that same name on
            // the next line, so the two strings must match.
            file.Validator.SetSchemata(new Dictionary<string, JSchema>() { { "version", schema } });
            // Returns the validator's verdict directly; the getters never call Validate, so
            // reading an unvalidated tree stays possible.
            return file.Validator.Validate("version");
        }

        /// <summary>
        /// Gets installation tasks.
        /// </summary>
        /// <returns><see cref="ITree"/></returns>
        public ITree GetTasks()
        {
            // The list is wrapped in a fresh tree under the key "tasks", so callers read tasks at
            // the same path whichever section they came from.
            ITree task = new Tree();

            // No presence check runs here; whatever GetList does for a missing installation.tasks
            // reaches the caller.
            IList<object> t = file.Tree.GetList("installation.tasks");

            task.SetList("tasks", t);

            return task;
        }

        /// <summary>
        /// Gets update tasks.
        /// </summary>
        /// <returns><see cref="ITree"/></returns>
        public ITree GetUpdateTasks()
        {
            // Same wrapping as GetTasks, taking the list from update.tasks.
            ITree task = new Tree();

            IList<object> t = file.Tree.GetList("update.tasks");

            task.SetList("tasks", t);

            return task;
        }

        /// <summary>
        /// Gets uninstall tasks.
        /// </summary>
        /// <returns><see cref="ITree"/></returns>
        public ITree GetUninstallTasks()
        {

            // Same wrapping as GetTasks, taking the list from uninstall.tasks.
            ITree task = new Tree();

            IList<object> t = file.Tree.GetList("uninstall.tasks");

            task.SetList("tasks", t);

            return task;
        }
        /// <summary>
        /// Always throws NotSupportedException; this reader serves the installation section through
        /// the file, container and task getters above.
        /// </summary>
        public Dictionary<string, string> GetInstallation()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException; the update section is read through GetUpdateFiles,
        /// GetUpdateContainers and GetUpdateTasks.
        /// </summary>
        public Dictionary<string, string> GetUpdate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException; the uninstall section is read through
        /// GetUninstallFiles, GetUninstallContainers and GetUninstallTasks.
        /// </summary>
        public Dictionary<string, string> GetUninstall()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
