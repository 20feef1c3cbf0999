/*
 * Reads an index whose DataEntry lists are grouped under string keys.
 */
using System.Collections.Generic;


namespace Mivavia.Formats.Index
{
    internal interface IReader
    {
        bool Validate();
        string GetAPIVersion();
        Dictionary<string,List<DataEntry>> GetEntries();
        /// <summary>
        /// The lookup takes name, package and version together.
        /// </summary>
        DataEntry GetEntryByNameAndVersion(string name, string package, string version);
    }
}
