/*
 * Writes an index file in the v1 layout from a list of DataEntry objects, building the tree and
 * saving it as YAML in one call.
 */
using Mivavia.Fio;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;


namespace Mivavia.Formats.Index
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0230:Inlineanweisung verwenden", Justification = "<Ausstehend>")]
    public class V1Writer : IWriter
    {
        IFile file;

        public V1Writer(IFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// Always writes apiversion "v1" and the entries passed in, one map of their properties each.
        /// </summary>
        public void WriteWithDataEntry(string absPathSavefile, List<DataEntry> listDataEntry)
        {
            file.Tree.SetElement("apiversion", Manager.APIVersionV1);
            // Each entry becomes a JObject of its properties, cast to object to fit the tree's
            // list. An empty list gives an empty entries list, and a null one makes Select throw.
            var jsonEntries = listDataEntry.Select(entry => (object)JObject.FromObject(entry)).ToList();

            file.Tree.SetList("entries", jsonEntries);
           
            file.Writer.Write(absPathSavefile, file.Tree, "yaml");


        }
    }
}
