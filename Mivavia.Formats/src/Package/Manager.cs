/*
 * Reads package descriptions and writes them back in a layout chosen by their apiversion.
 * Manager's constructor checks that the file's tree carries a string apiversion, then picks one
 * reader and one writer for that value. After that, every getter forwards to the reader and every
 * setter and Save to the writer, and both are built on the same IFile. Converter reads a
 * package/v2 file through V2Reader and copies its fields into a fresh in-memory file through
 * V3UserWriter. V1Reader reads name, version, files and containers straight from the tree.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace Mivavia.Formats.Package
{
    /// <summary>
    /// Converts mivavia/jalvabex/package/v2 to mivavia/jalvabex/user/v3
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Copies name, description, version, files, containers and tasks from the v2 input into a
        /// new file, field by field, through a reader and a writer that never share state.
        /// </summary>
        public IFile ConvertV2toV3(IFile convert)
        {
            // Starts empty, and the writer fills it. The same object is returned, so the caller
            // gets the converted content in memory; nothing in this method saves it.
            IFile converted = new File();

            /*
           Reader Content for installed Packages from old Version 2
           */
            V2Reader reader = new V2Reader(convert);

            /*
            Writer Content for new Format version 3
            */
            V3UserWriter writer = new V3UserWriter(converted);
            // The apiversion is set to user/v3 whatever the input says, and the input's own
            // apiversion is not checked before V2Reader reads it.
            writer.SetAPIVersion(Manager.APIVersionV3User);
            writer.SetName(reader.GetName());
            writer.SetDescription(reader.GetDescription());
            writer.SetVersion(reader.GetVersion());
            writer.SetFiles(reader.GetFiles());
            writer.SetContainers(reader.GetContainers());


            // GetTasks returns a whole tree, but only the list under its tasks key is handed to
            // the writer. Any other keys in that tree are not copied.
            ITree tasks = reader.GetTasks();
            writer.SetTasks(tasks.GetList("tasks"));

            return converted;
        }
    }

    /// <summary>
    /// Package Manager for apiversion: mivavia/jalvabex/package/v2 & apiversion: mivavia/kubeops/jalvabex/package/v3 & apiversion: mivavia/jalvabex/user/v3
    /// </summary>
    public class Manager : IReader
    {
        public const String APIVersionV1 = "v1";
        public const String APIVersionV2 = "mivavia/jalvabex/package/v2";

        public const String APIVersionV3 = "mivavia/kubeops/jalvabex/package/v3";
        public const String APIVersionV3User = "mivavia/jalvabex/user/v3";

        /// <summary>
        /// Set exactly once by the constructor's first switch. Every getter and Validate depend on
        /// it.
        /// </summary>
        private readonly IReader package; // For reading a package.yaml File.
        /// <summary>
        /// Public and not readonly, so a caller can replace it after construction; the Set methods
        /// and Save use whatever it holds when they are called.
        /// </summary>
        public IWriter packageWriter; // For Writing a new Version of package.

        /// <summary>
        /// Constructor need to Init.
        /// -> Validated apiVersion.
        /// -> Check if Version is supported.
        /// -> Import Version Reader.
        /// => Package Directory is setted by File Class.
        /// => YamlFile from Package Directory is setted by File Class.
        /// </summary>
        public Manager(IFile file)
        {
            /*
            Specification for apiVersion: mivavia/jalvabex/package/v2 & apiVersion: mivavia/kubeops/jalvabex/package/v3 & apiVersion: mivavia/jalvabex/user/v3
            */
            String yamlSchemainline = @"{
              'type': 'object',
              'properties': {
                'apiversion': {'type':'string'}
              },
               'required': ['apiversion']
            }";

            // The schema only requires apiversion to be present and a string, and it allows any
            // other properties. A file with just a name fails; a file with apiversion "v1" passes
            // here and is rejected by the switch below.
            JSchema schema = JSchema.Parse(yamlSchemainline);

            // Registers the schema under the key "version". The Validate call below looks it up by
            // that same key, so the two strings and this order must stay in step.
            file.Validator.SetSchemata(new Dictionary<string, JSchema>
            {
                {"version", schema}
            });


            // Test if apiversion in yaml exist.
            bool schemaValidation = file.Validator.Validate("version");
            // A failed check stops construction here, before the tree is read. For example, a
            // package.yaml holding only name and version throws the missing-apiversion message.
            if (schemaValidation == false)
            {
                throw new FormatException(ExceptionMessages.MESSAGE_APIVERSION_MISSING);
            }

            // Read Version
            String apiVersion = file.Tree.GetElement("apiversion");


            // Match to Version
            switch (apiVersion)
            {
                // The match is an exact, case-sensitive string compare, so "v1", APIVersionV1, or
                // a value with different casing or extra spaces reaches the default case and
                // throws.
                case APIVersionV2:
                    {
                        package = new V2Reader(file);
                        break;
                    }
                case APIVersionV3:
                    {
                        package = new V3Reader(file);
                        break;
                    }
                case APIVersionV3User:
                    {
                        package = new V3UserReader(file);
                        break;
                    }

                default:
                    {
                        throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " package.yaml");
                    }
            }

            // The second switch picks the writer. A package/v2 file has no writer of its own and is
            // written in the user/v3 layout it converts to (see ConvertV2toV3).
            switch (apiVersion)
            {
                case APIVersionV3:
                    {
                        packageWriter = new V3Writer(file);
                        break;
                    }
                case APIVersionV2:
                case APIVersionV3User:
                    {
                        packageWriter = new V3UserWriter(file);
                        break;
                    }
                default:
                    {
                        throw new FormatException(ExceptionMessages.MESSAGE_INVALIDE_FORMAT + " package.yaml");
                    }
            }
        }

        /// <summary>
        /// Gets the APIVersion.
        /// </summary>
        /// <returns>The APIVersion.</returns>
        public string GetAPIVersion()
        {
            // Each getter from here to GetUninstall forwards to the reader picked in the
            // constructor. What comes back, and whether the call succeeds, depends on that
            // version's reader.
            return package.GetAPIVersion();
        }
        public String GetDescription()
        {
            return package.GetDescription();
        }

        public String GetName()
        {
            return package.GetName();
        }

        public String GetVersion()
        {
            return package.GetVersion();
        }

        public Dictionary<String, String> GetFiles()
        {
            return package.GetFiles();
        }

        public Dictionary<String, Dictionary<String, String>> GetContainers()
        {
            return package.GetContainers();
        }

        public ITree GetTasks()
        {
            return package.GetTasks();
        }

        public ITree GetUpdateTasks()
        {
            return package.GetUpdateTasks();
        }

        public ITree GetUninstallTasks()
        {
            return package.GetUninstallTasks();
        }

        public Dictionary<String, String> GetInstallationFiles()
        {
            return package.GetInstallationFiles();
        }

        public Dictionary<string, String> GetUpdateFiles()
        {
            return package.GetUpdateFiles();
        }

        public Dictionary<string, String> GetUninstallFiles()
        {
            return package.GetUninstallFiles();
        }

        public Dictionary<String, Dictionary<String, String>> GetInstallationContainers()
        {
            return package.GetInstallationContainers();
        }

        public Dictionary<String, Dictionary<String, String>> GetUpdateContainers()
        {
            return package.GetUpdateContainers();
        }

        public Dictionary<String, Dictionary<String, String>> GetUninstallContainers()
        {
            return package.GetUninstallContainers();
        }

        public IList<Object> GetInstallationContainerKeys()
        {
            return package.GetInstallationContainerKeys();
        }

        public IList<Object> GetUninstallFilesKeys()
        {
            return package.GetUninstallFilesKeys();
        }

        public IList<Object> GetUpdateContainerKeys()
        {
            return package.GetUpdateContainerKeys();
        }

        public IList<Object> GetUpdateFilesKeys()
        {
            return package.GetUpdateFilesKeys();
        }

        public IList<Object> GetUninstallContainerKeys()
        {
            return package.GetUninstallContainerKeys();
        }

        public Dictionary<String, String> GetInstallation()
        {
            return package.GetInstallation();
        }

        public Dictionary<String, String> GetUpdate()
        {
            return package.GetUpdate();
        }

        public Dictionary<String, String> GetUninstall()
        {
            return package.GetUninstall();
        }

        /// <summary>
        /// Each setter from here on forwards to packageWriter. For a package/v2 file that writer is
        /// a V3UserWriter, so the data is written in the user/v3 layout.
        /// </summary>
        public void SetAPIVersion(String APIVersion)
        {
            packageWriter.SetAPIVersion(APIVersion);
        }
        public void SetName(String name)
        {
            packageWriter.SetName(name);
        }
        public void SetDescription(String description)
        {
            packageWriter.SetDescription(description);
        }

        public void SetVersion(String version)
        {
            packageWriter.SetVersion(version);
        }

        public void SetContainers(Dictionary<String, Dictionary<String, String>> container)
        {
            packageWriter.SetContainers(container);
        }

        public void SetFiles(Dictionary<String, String> files)
        {
            packageWriter.SetFiles(files);
        }

        /// <summary>
        /// Forwards to the writer's SetInstallationFilesKeys. Likewise SetDeinstallFilesKeys below
        /// forwards to SetUninstallFilesKeys; the Manager's names differ from the writer's.
        /// </summary>
        public void SetInstallationFiles(IList<Object> installation_files)
        {
            packageWriter.SetInstallationFilesKeys(installation_files);
        }

        public void SetInstallationContainerKeys(IList<Object> installation_container)
        {
            packageWriter.SetInstallationContainerKeys(installation_container);
        }

        public void SetUpdateFilesKeys(IList<Object> update_files)
        {
            packageWriter.SetUpdateFilesKeys(update_files);
        }

        public void SetUpdateContainerKeys(IList<Object> update_container)
        {
            packageWriter.SetUpdateContainerKeys(update_container);
        }

        public void SetDeinstallFilesKeys(IList<Object> deinstall_files)
        {
            packageWriter.SetUninstallFilesKeys(deinstall_files);
        }

        public void SetUninstallContainerKeys(IList<Object> deinstall_container)
        {
            packageWriter.SetUninstallContainerKeys(deinstall_container);
        }

        public void SetTasks(IList<Object> tasks)
        {
            packageWriter.SetTasks(tasks);
        }

        public void SetUpdateTasks(IList<Object> update_tasks)
        {
            packageWriter.SetUpdateTasks(update_tasks);
        }

        public void SetUninstallTasks(IList<Object> deinstallation_tasks)
        {
            packageWriter.SetUninstallTasks(deinstallation_tasks);
        }

        /// <summary>
        /// Writes through packageWriter, which wraps the same IFile the reader was built on.
        /// Content read earlier and values set through the setters therefore meet in one file
        /// object.
        /// </summary>
        public void Save(String filename)
        {
            packageWriter.Save(filename);
        }

        /// <summary>
        /// Validation goes through the reader, not the writer, so it applies the rule of the
        /// version that was read.
        /// </summary>
        public Boolean Validate()
        {
            return package.Validate();
        }
    }

    /*
     PackageManager for YAML Version 1
     */
    internal class V1Reader : IReader
    {
        /// <summary>
        /// Every getter reads this file's tree on each call. Nothing is cached, so changes made to
        /// the tree later show up in later reads.
        /// </summary>
        private IFile file;

        public V1Reader(IFile file)
        {
            this.file = file;
        }

        public String GetAPIVersion()
        {
            // Returns the raw value from the tree; this class does not compare it against any
            // version constant.
            return this.file.Tree.GetElement("apiversion");
        }

        public String GetDescription()
        {
            return this.file.Tree.GetElement("description");
        }

        public String GetName()
        {
            return this.file.Tree.GetElement("name");
        }

        public String GetVersion()
        {
            return this.file.Tree.GetElement("version");
        }

        /// <summary>
        /// Builds name to value pairs from every map in includes.files. A key that repeats across
        /// entries makes Add throw to the caller.
        /// </summary>
        public Dictionary<String, String> GetFiles()
        {
            Dictionary<String, String> files = new Dictionary<String, String>();

            // Missing includes.files gives an empty dictionary; a malformed one throws.
            try
            {
                // Each element of includes.files is expected to be a map, and it is read as its
                // own subtree by index below.
                IList<Object> list = this.file.Tree.GetList("includes.files");
                for (int i = 0; i < list.Count; i++)
                {
                    // The path uses the tree's index syntax, so with two entries the loop reads
                    // "includes.files.[0]" and then "includes.files.[1]".
                    ITree t = this.file.Tree.GetSubTree("includes.files.[" + i + "]");
                    IList<String> keys = t.GetAllKeys();
                    foreach (String key in keys)
                    {
                        // All keys of all entries are merged into one flat dictionary. For
                        // example, entries {a: x} and {b: y} give {a: x, b: y}.
                        files.Add(key, (String)t.GetElement(key));
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                // Not all packages contain files.
            }
            return files;
        }

        public Dictionary<String, Dictionary<String, String>> GetContainers()
        {
            Dictionary<String, Dictionary<String, String>> content = new Dictionary<String, Dictionary<String, String>>();

            try
            {
                // Only a KeyNotFoundException is caught below. Other failures, such as a bad cast
                // or a key without a dot, reach the caller.
                IList<Object> list = this.file.Tree.GetList("includes.containers");
                foreach (Object container in list)
                {
                    // Each list entry must be a JObject; any other element type throws
                    // InvalidCastException, which the catch below does not handle.
                    JObject o = (JObject)container;
                    ITree t = new Tree(o);

                    IList<string> keys = t.GetAllKeys();
                    Dictionary<String, String> values = new Dictionary<string, String>();
                    string containerName = "";
                    for (int k = 0; k < keys.Count; k++)
                    {
                        String key = keys[k];

                        // A key without a dot makes splitting[1] throw to the caller.
                        string[] splitting = key.Split('.');
                        // containerName is overwritten for every key, so the values of one entry
                        // are filed under the prefix of its last key. For example, keys
                        // "web.image" and "web.port" give content["web"] = {image, port}.
                        containerName = splitting[0];
                        // Only the second dot-separated part becomes the field name, so
                        // "web.port.tcp" is stored as "port". Two keys in one entry that produce
                        // the same field name make Add throw.
                        values.Add(splitting[1], (String)t.GetElement(key));

                    }
                    // A container name that appears again in a later entry replaces the earlier
                    // one entirely; the two are not merged. An entry with no keys is stored under
                    // the name "".
                    if (content.ContainsKey(containerName))
                    {
                        content.Remove(containerName);
                    }
                    content.Add(containerName, values);
                }
            }
            catch (KeyNotFoundException)
            {
                // Not all packages contain containers.
            }

            return content;
        }

        /// <summary>
        /// This public method returns an ITree. A call through an IReader reference goes to the
        /// explicit IReader.GetInstallation implementation further down, not to this one.
        /// </summary>
        public ITree GetInstallation()
        {
            return this.file.Tree.GetSubTree("installation");
        }

        /// <summary>
        /// Returns the same "installation" subtree as GetInstallation, so in this layout tasks and
        /// installation are one node.
        /// </summary>
        public ITree GetTasks()
        {
            return this.file.Tree.GetSubTree("installation");
        }

        public bool Validate()
        {
            return true;
        }

        public Dictionary<String, String> GetInstallationFiles()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, Dictionary<String, String>> GetInstallationContainers()
        {
            throw new NotImplementedException();
        }

        Dictionary<String, String> IReader.GetInstallation()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, String> GetUpdate()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, String> GetUninstall()
        {
            throw new NotImplementedException();
        }

        public IList<Object> GetInstallationContainerKeys()
        {
            throw new NotImplementedException();
        }

        public IList<Object> GetUninstallFilesKeys()
        {
            throw new NotImplementedException();
        }

        public IList<Object> GetUpdateFilesKeys()
        {
            throw new NotImplementedException();
        }

        public ITree GetUpdateTasks()
        {
            throw new NotImplementedException();
        }

        public ITree GetUninstallTasks()
        {
            throw new NotImplementedException();
        }

        public IList<Object> GetUninstallContainerKeys()
        {
            throw new NotImplementedException();
        }

        public IList<object> GetUpdateContainerKeys()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, Dictionary<String, String>> GetUpdateContainers()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, Dictionary<String, String>> GetUninstallContainers()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, String> GetUpdateFiles()
        {
            throw new NotImplementedException();
        }

        public Dictionary<String, String> GetUninstallFiles()
        {
            throw new NotImplementedException();
        }
    }
}
