using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Formats.Batchengine.Batch
{
    /// <summary>
    /// IWriter define all methods a writer for a batch.yaml file has to implemented
    /// </summary>
    public interface IWriter
    {
        /// <summary>
        /// Set the API version of the file
        /// </summary>
        /// <param name="aPIVersion">the api version as string</param>
        void SetAPIVersion(string aPIVersion);
        /// <summary>
        /// Set the name of the batch
        /// </summary>
        /// <param name="name">the name of the batch</param>  
        void SetName(string name);
        /// <summary>
        /// Set the description of the batch
        /// </summary>
        /// <param name="description">the description of the batch</param>
        void SetDescription(string description);
        /// <summary>
        /// Set the version of the batch
        /// </summary>
        /// <param name="version">the version of the batch as string</param>
        void SetVersion(string version);
        /// <summary>
        /// Set the import files in a Batch. Use the Tree.cs describe the Dictionary Structure
        /// </summary>

        /// <param name="files">a Dictionary structure - see Glue.cs for more information</param>
        void SetImportFiles(Dictionary<string, string> files);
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
        /// <param name="container"> a Dictionary structure - see Glue.cs for more information</param>
        void SetImportContainers(Dictionary<string, Dictionary<string,string>> container);
        /// <summary>
        /// Set the include files in a Batch. Use the Tree.cs, describe the Dictionary Structure
        /// </summary>
        /// <param name="files">a Dictionary structure - see Glue.cs for more information</param>
        void SetIncludesFiles(Dictionary<string, string> files);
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
        /// <param name="container"> a Dictionary structure - see Glue.cs for more information</param>
        void SetIncludesContainers(Dictionary<string, Dictionary<string,string>> container);
        /// <summary>
        /// Set the run part of batch
        /// </summary>
        /// <param name="plugins">IList<object>, to describe the list the class Tree.cs can be used as helper</param>
        void SetRun(IList<object> plugins);
        /// <summary>
        /// Save the file
        /// </summary>
        /// <param name="filename">filename relative or absolute to savefile</param>
        void Save(string filename);
    }
}
