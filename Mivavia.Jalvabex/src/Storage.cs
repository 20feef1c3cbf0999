/*
 * Keeps the record of deployments in deployment.yaml in the user directory, each stored as
 * data.<name>.package and data.<name>.isprivate. The constructor loads the file once, or starts
 * with an empty data tree when it is absent. Lookups run against that in-memory tree by key
 * prefix. SaveDeployment, UpdateDeployment and DeleteDeployment each write the whole tree back,
 * and public flags from callers are stored inverted as isprivate.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Mivavia.Logging;
using System;
using System.Text;
namespace Mivavia.Jalvabex
{
    public class Storage
    {
        private Config Config;
        private IFile DeploymentFile;

        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        public Storage(Config Config)
        {
            this.Config = Config;
            // Nothing is written here; a missing file is first created on disk by SaveDeployment.
            string pathFromUserDirectory = Config.GetUserDirectory().FullName + "deployment.yaml";

            IFile deploymentfile = new File();
            if (System.IO.File.Exists(pathFromUserDirectory))
            {
                deploymentfile.Reader.Read(pathFromUserDirectory);
            }
            else
            {
                deploymentfile.Tree.SetSubTree("data", new Tree());
            }
            this.DeploymentFile = deploymentfile;
        }

        public bool SaveDeployment ( string deploymentname, string packagename, bool isPublic )
        {
            ITree tree = new Tree();
            // Example: SaveDeployment("web", "nginx", true) stores data.web.package = nginx and
            // data.web.isprivate = false.
            tree.SetElement("package", packagename);
            tree.SetElement("isprivate", !isPublic);

            // The record goes under data.<deploymentname>, and then the whole tree, not just this
            // entry, is written to disk.
            DeploymentFile.Tree.SetSubTree("data." + deploymentname, tree);
            string userDirectoryPath = this.Config.GetUserDirectory().FullName + "deployment.yaml";
            Log.Debug1(Manager.channelDefault, "Writing deployment to " + userDirectoryPath, false);
            DeploymentFile.Writer.Write(userDirectoryPath);
            // Always returns true once Write returns.
            return true;
        }
        public bool UpdateDeployment(string deploymentname, string packagename, bool isPublic)
        {
            // Found only when a key lies under "data.<deploymentname>.".
            string deploymentKey = this.DeploymentFile.Tree.GetAllKeys().FirstOrDefault(s => s.StartsWith("data." + deploymentname + "."));

            // An unknown name changes nothing and writes nothing; callers get false rather than an
            // exception, unlike GetDeploymentByDeploymentname.
            if (deploymentKey == null)
            {
                return false;
            }

            // Both fields are overwritten in place; as in SaveDeployment, isprivate holds the
            // inverse of isPublic.
            this.DeploymentFile.Tree.SetElement("data." + deploymentname + ".package", packagename);
            this.DeploymentFile.Tree.SetElement("data." + deploymentname + ".isprivate", !isPublic);

            string userDirectoryPath = this.Config.GetUserDirectory().FullName + "deployment.yaml";
            DeploymentFile.Writer.Write( userDirectoryPath );

            Log.Debug1(Manager.channelDefault, "Deployment " + deploymentname + " in package " + packagename + "updated. Package is private: " + isPublic, false);
            Log.Debug1(Manager.channelDefault, "File: " + userDirectoryPath + " updated", false);

            return true;
        }

        /// <summary>
        /// Deletion works on a JSON copy of the tree. It removes the deployment under "data" whose
        /// name equals deploymentname, then reloads the file from the serialized JSON and writes it
        /// back.
        /// </summary>
        public bool DeleteDeployment(string deploymentname )
        {
            // Map.ToString must yield JSON text, or JObject.Parse throws.
            JObject parsedData = JObject.Parse(DeploymentFile.Tree.Map.ToString());
            // Only direct children of data are searched, by exact, case-sensitive name; the value
            // of the matching property is kept, or null when none matches.
            var subtree = parsedData["data"].Children().Where(t => t.Type == JTokenType.Property && ((JProperty)t).Name == deploymentname).Select(p => ((JProperty)p).Value).FirstOrDefault();

            if (subtree != null)
            {
                // subtree.Path is the value's path, such as data.web; its Parent is the JProperty,
                // so removing that drops the name and the value together.
                parsedData.SelectToken(subtree.Path).Parent.Remove();
            }
            else
            {
                return false;
            }

            string json = parsedData.ToString();
            IFile file = new File();
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            // The edited JSON is read back as a new File rather than patched into the old tree.
            file.Reader.Read(byteArray);

            // Replacing the field keeps later calls on this instance consistent with what was just
            // written.
            this.DeploymentFile = file;
            string userDirectoryPath = this.Config.GetUserDirectory().FullName + "deployment.yaml";
            DeploymentFile.Writer.Write(userDirectoryPath);

            Log.Debug1(Manager.channelDefault, deploymentname + " removed", false);
            Log.Debug1(Manager.channelDefault, "File: " + userDirectoryPath + " updated", false);

            return true;
        }

        public StorageDataMapper GetDeploymentByDeploymentname(string deploymentname)
        {
            // The same lookup under "data.<deploymentname>." as in UpdateDeployment.
            if (DeploymentFile.Tree.GetAllKeys().FirstOrDefault(s => s.StartsWith("data." + deploymentname + ".")) == null)
            {
                throw new AppException(99, "Deployment Key \"" + deploymentname + "\" in deployment.yaml not found.");
            }

            ITree dataTree = DeploymentFile.Tree.GetSubTree("data." + deploymentname);
            string package = dataTree.GetElement("package");
            // Boolean.Parse throws FormatException for any stored value other than true or false.
            bool isprivate = Boolean.Parse(dataTree.GetElement("isprivate").ToLower());

            var responseStorageDataMapper = new StorageDataMapper(deploymentname, package, isprivate);

            Log.Debug2(Manager.channelDefault, "Property deploymentname: " + deploymentname, false);
            Log.Debug2(Manager.channelDefault, "Property Packagename: " + package, false);
            Log.Debug2(Manager.channelDefault, "Property Private: " + isprivate, false);
            return responseStorageDataMapper;
        }
        public List<StorageDataMapper> GetAllDeployments()
        {
            // Contains matches data anywhere in a key, not only at the top-level data node.
            if (DeploymentFile.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("data")) == null)
            {
                throw new AppException(99, "Key \"data\" in packagestorage.yaml not found.");
            }

            List<StorageDataMapper> responseStorageDataMapper =  new List<StorageDataMapper>();
            // Keys here are relative to data, e.g. web.package and web.isprivate; the first
            // segment before a dot is the deployment name.
            System.Collections.Generic.IList<string> dataList = DeploymentFile.Tree.GetSubTree("data").GetAllKeys();

            IList<string> deploymentList = new List<string>();

            foreach(string item in dataList)
            {
                deploymentList.Add(item.Split(".").First());
                Log.Debug2(Manager.channelDefault, "Added item: " + item.Split(".").First() + " to deploymentList.", false);
            }

            // Each deployment contributes one key per field, so Distinct collapses the repeated
            // web entries into one.
            deploymentList = deploymentList.Distinct().ToList();

            foreach(string deploymentnameItem in deploymentList)
            {
                string package = (string)DeploymentFile.Tree.GetElement("data." + deploymentnameItem + ".package");
                // A stored flag that is not true or false makes Boolean.Parse throw and ends the
                // whole listing.
                bool isprivate = Boolean.Parse(((string)DeploymentFile.Tree.GetElement("data." + deploymentnameItem + ".isprivate")).ToLower());
                var storageDataMapper = new StorageDataMapper( deploymentnameItem, package, isprivate);

                Log.Debug2(Manager.channelDefault, "Property deploymentnameItem: " + deploymentnameItem, false);
                Log.Debug2(Manager.channelDefault, "Property package: " + package, false);
                Log.Debug2(Manager.channelDefault, "Property Private: " + isprivate, false);

                responseStorageDataMapper.Add(storageDataMapper);
            }

            return responseStorageDataMapper;

        }
        /// <summary>
        /// A deployment exists when a key lies under "data.&lt;deploymentname&gt;.".
        /// </summary>
        public bool ExistsDeploymentByDeploymentname(string deploymentname )
        {
            if (DeploymentFile.Tree.GetAllKeys().FirstOrDefault(s => s.StartsWith("data." + deploymentname + ".")) == null)
            {
                return false;
            }
            
            return true;
        }
    }
}
