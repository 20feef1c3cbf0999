using Mivavia.Fio;
using System.Collections.Generic;
using System.Linq;

namespace Mivavia.Formats.Index
{
    /// <summary>
    /// Reads the version 1 layout of the package index, as V1Writer writes it: one flat list of
    /// entries, each a map of the DataEntry properties.
    /// </summary>
    class V1Reader : IReader
    {
        private IFile file;

        public V1Reader(IFile file)
        {
            this.file = file;
        }

        public string GetAPIVersion()
        {
            return this.file.Tree.GetElement("apiversion");
        }

        /// <summary>
        /// The entries grouped by their user, in index order.
        /// </summary>
        public Dictionary<string, List<DataEntry>> GetEntries()
        {
            Dictionary<string, List<DataEntry>> list = new Dictionary<string, List<DataEntry>>();
            foreach (ITree entry in this.file.Tree.GetSubTreeList("entries").Values)
            {
                DataEntry e = entry.Map.ToObject<DataEntry>();
                if (!list.ContainsKey(e.User))
                {
                    list.Add(e.User, new List<DataEntry>());
                }
                list[e.User].Add(e);
            }
            return list;
        }

        /// <summary>
        /// Matches user, package name and version ignoring case, as the v2 reader does.
        /// </summary>
        public DataEntry GetEntryByNameAndVersion(string name, string package, string version)
        {
            return this.GetEntries().Values.SelectMany(entries => entries).FirstOrDefault(e =>
                e.User.ToLower().Equals(name.ToLower()) && e.Name.ToLower().Equals(package.ToLower()) && e.Version.ToLower().Equals(version.ToLower()));
        }

        public bool Validate()
        {
            return true;
        }
    }
}
