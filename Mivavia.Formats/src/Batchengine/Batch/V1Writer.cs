using System.Collections.Generic;
using System.Linq;
using Mivavia.Fio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivavia.Formats.Batchengine.Batch
{
    /// <summary>
    /// Version 1 writer of the batch.yaml file.
    /// </summary>
    public class V1Writer : IWriter
    {
        /// <summary>
        /// All setters change this shared tree in place; nothing is written to disk until Save is
        /// called.
        /// </summary>
        private IFile file;

        /// <summary>
        /// Use a IFile as datasource
        /// </summary>
        /// <param name="file">IFile</param>
        public V1Writer(IFile file){
            this.file = file;
        }
        /// <summary>
        /// Set the API version of the file
        /// </summary>
        /// <param name="APIVersion">the api version as string</param>
        public void SetAPIVersion(string APIVersion){
            file.Tree.SetElement("apiversion", APIVersion);
        }
        /// <summary>
        /// Set the name of the batch
        /// </summary>
        /// <param name="name">the name of the batch</param>  
        public void SetName(string name){
            file.Tree.SetElement("name", name);
        }
        /// <summary>
        /// Set the description of the batch
        /// </summary>
        /// <param name="description">the description of the batch</param>
        public void SetDescription(string description){
            file.Tree.SetElement("description", description);
        }
        /// <summary>
        /// Set the version of the batch
        /// </summary>
        /// <param name="version">the version of the batch as string</param>
        public void SetVersion(string version){
            file.Tree.SetElement("version",version);
        }
        /// <summary>
        /// Set the import files in a Batch. Use the Tree.cs describe the Dictionary Structure
        /// </summary>
        /// <param name="files">a Dictionary structure - see Glue.cs for more information</param>
        public void SetImportFiles(Dictionary<string,string> files){
            // The section test is a substring match, so any key that contains "import" stops the
            // section from being created.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("import")) == null) // if there ist no key "import" create a new subtree in the tree with the key "import"
            {
                file.Tree.SetSubTree("import", new Tree() );   
            }
            if (file.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null) // if there is no element "files" in the subtree import create one
            {
                // This must run after the "import" step above; without that parent,
                // GetSubTree("import") would have nothing to read.
                file.Tree.SetSubTree("import.files", new Tree() );   
            }
            foreach (KeyValuePair<string,string> pair in files){
                // Every import path gets "../" in front, so "a.txt" is stored as "../a.txt". Keys
                // are joined with dots, so a key that contains a dot ends up nested deeper.
                file.Tree.SetElement("import.files."+pair.Key, "../"+pair.Value); // set the elements. prefix the special location ../
            }   
        }
        /// <summary>
        /// Set the import containers in a Batch. Use the Tree.cs describe the Dictionary Structure
        /// </summary>
        /// <example>
        /// <code>
        /// InDict.add("image", "test");
        /// InDict.add("tag", "more test");
        /// OutDict.add("container_name", InDict); 
        /// Tree.SetImportContainers(OutDict);
        /// </code>
        /// </example>
        /// <param name="container">a Dictionary structure - see Glue.cs for more information</param>
        public void SetImportContainers(Dictionary<string, Dictionary<string,string>> container){
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("import")) == null) // if there ist no key "import" create a new subtree in the tree with the key "import"
            {
                file.Tree.SetSubTree("import", new Tree() );   
            }
            if (file.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null) // if there is no element "containers" in the subtree import create one
            {
                file.Tree.SetSubTree("import.containers", new Tree());
            }
            foreach (KeyValuePair<string, Dictionary<string,string>> Outpair in container) // loop via the outer container dictionary
            {
                ITree ictree = new Tree(); // prepare a new tree 
                foreach (KeyValuePair<string, string> inpair in Outpair.Value) // loop via the inner parameter dictionary
                {
                    ictree.SetElement(inpair.Key, inpair.Value); // add the parameter to the inner tree  
                }
                // Each container gets a fresh subtree, so setting a name that already exists
                // replaces all of its parameters instead of merging them.
                file.Tree.SetSubTree("import.containers."+Outpair.Key,ictree); // set the inner tree to the outer tree 
            }   
        }
        /// <summary>
        /// Set the include files in a Batch. Use the Tree.cs, describe the Dictionary Structure
        /// </summary>
        /// <param name="files">a Dictionary structure - see Glue.cs for more information</param>
        public void SetIncludesFiles(Dictionary<string,string> files){
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null) // if there ist no key "includes" create a new subtree in the tree with the key "includes"
            {
                file.Tree.SetSubTree("includes", new Tree());
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null) // if there is no element "files" in the subtree includes create one
            {
                file.Tree.SetSubTree("includes.files", new Tree());
            }
            foreach (KeyValuePair<string,string> pair in files){
                // Include paths are stored unchanged, so "a.txt" stays "a.txt".
                file.Tree.SetElement("includes.files."+pair.Key, pair.Value); // set the Elements. Don't prefix anything - that is the main difference to import files
            }   
        }
        /// <summary>
        /// Set the include containers in a Batch. Use the Tree.cs describe the Dictionary Structure
        /// </summary>
        /// <example>
        /// <code>
        /// InDict.add("image", "test");
        /// InDict.add("tag", "more test");
        /// OutDict.add("container_name", InDict); 
        /// Tree.SetIncludesContainers(OutDict);
        /// </code>
        /// </example>
        /// <param name="container">a Dictionary structure - see Glue.cs for more information</param>
        public void SetIncludesContainers(Dictionary<string, Dictionary<string,string>> container){
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null) // if there ist no key "includes" create a new subtree in the tree with the key "includes"
            {
                file.Tree.SetSubTree("includes", new Tree());   
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null) // if there is no element "containers" in the subtree includes create one
            {
                file.Tree.SetSubTree("includes.containers",  new Tree());
            }

            foreach (KeyValuePair<string, Dictionary<string,string>> Outpair in container) // loop via the outer container dictionary
            {
                ITree ictree = new Tree(); // prepare a new tree 
                foreach (KeyValuePair<string, string> inpair in Outpair.Value) // loop via the inner parameter dictionary
                {
                    ictree.SetElement(inpair.Key, inpair.Value); // add the parameter to the inner tree  

                }
                // As with import containers, an existing container of the same name is replaced as
                // a whole.
                file.Tree.SetSubTree("includes.containers."+Outpair.Key,ictree); // set the inner tree to the outer tree 
            }   
        }
        
        /// <summary>
        /// Set the run part of batch
        /// </summary>
        /// <param name="tasks">IList<object>, to describe the list the class Tree.cs can be used as helper</param>
        public void SetRun(IList<object> tasks){
            // The whole run list is replaced, not appended to.
            file.Tree.SetList("run", tasks);
        }
        /// <summary>
        /// Save the file
        /// </summary>
        /// <param name="filename">filename relative or absolute to savefile</param>
        public void Save(string filename)
        {
            // Write saves the current tree as it is; it is not checked against the reader's schema
            // first.
            file.Writer.Write(filename);
        }

    }
}
