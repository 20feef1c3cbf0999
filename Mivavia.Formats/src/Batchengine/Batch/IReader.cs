using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Formats.Batchengine.Batch
{
    /// <summary>
    /// IReader define all methods a reader for a batch.yaml file has to implemented
    /// </summary>
    public interface IReader
    {
        /// <summary>
        /// Get the API version of the file
        /// </summary>
        /// <returns>the api version as string</returns>
        string GetAPIVersion();

        /// <summary>
        /// Get the name of the batch
        /// </summary>
        /// <returns>the name of the batch</returns>
        string GetName();
        /// <summary>
        /// Get the description of the batch
        /// </summary>
        /// <returns>the description of the batch</returns>
        string GetDescription();
        /// <summary>
        /// Get the version of the bath
        /// </summary>
        /// <returns>the version of the batch</returns>
        string GetVersion();

        /// <summary>
        /// Get the import part as subtree
        /// </summary>
        /// <returns>import subtree</returns>
        ITree GetImport();

        /// <summary>
        /// Get the import files as Dictionary<string, string>
        /// </summary>
        /// <returns>a dictionary with all import files</returns>
        Dictionary<string, string> GetImportFiles();

        /// <summary>
        /// Get the import containers as Dictionary<string, Dictionary<string, string>>
        /// </summary>
        /// <returns>a dictionary with all import containers</returns>
        Dictionary<string,Dictionary<string,string>> GetImportContainers();

        /// <summary>
        /// Get the includes part as subtree
        /// </summary>
        /// <returns>the include subtree</returns>
        ITree GetIncludes();
        /// <summary>
        /// Get the include files as Dictionary<string, string>
        /// </summary>
        /// <returns>a dictionary with all include files</returns>
        Dictionary<string, string> GetIncludeFiles();
        /// <summary>
        /// Get the include containers as Dictionary<string, Dictionary<string,string>>
        /// </summary>
        /// <returns>a dictionary with all include containers</returns>
        Dictionary<string,Dictionary<string,string>> GetIncludeContainers();
        /// <summary>
        /// Get the run as ITree
        /// </summary>
        /// <returns>ITree (is synonymous for IList<object> in this case)</returns>
        ITree GetRun();

        /// <summary>
        /// The V1 implementation throws when the schema check fails, rather than returning false.
        /// </summary>
        bool Validate();
    }
}
