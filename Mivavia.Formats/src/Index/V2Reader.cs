/*
 * Reads version 2 of an index file, where each entry has a user path and a "data" list of
 * packages. GetEntries rebuilds a dictionary from the tree on every call, keyed by entry path, and
 * turns each package into a DataEntry with an install command and a download path derived from it.
 * GetEntryByNameAndVersion scans that result case-insensitively. Validate always returns true, so
 * the constructor always reads the "entries" list.
 */
using Mivavia.Fio;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivavia.Formats.Index
{
    class V2Reader : IReader
    {
        private IFile file;

        public V2Reader(IFile file)
        {
            this.file = file;
            if (this.Validate())
            {
                var entries = this.file.Tree.GetList("entries");
                entries.Count();
            }
        }

        public string GetAPIVersion()
        {
            return this.file.Tree.GetElement("apiversion");
        }

        /// <summary>
        /// Nothing is cached, so each call walks the whole tree again and returns new objects.
        /// </summary>
        public Dictionary<string, List<DataEntry>> GetEntries()
        {
            Dictionary<string, List<DataEntry>> list = new Dictionary<string, List<DataEntry>>();

            var userEntries = this.file.Tree.GetSubTreeList("entries");
            {
                foreach (KeyValuePair<int, ITree> entry in userEntries)
                {
                    string path = entry.Value.GetElement("path");
                    Dictionary<int, ITree> entries = entry.Value.GetSubTreeList("data");
                    List<DataEntry> data_entries = new List<DataEntry>();
                    foreach (KeyValuePair<int, ITree> package in entries)
                    {
                        DataEntry e = new DataEntry()
                        {
                            User = path,
                            Description = package.Value.GetElement("description"),
                            Name = package.Value.GetElement("name"),
                            Path = package.Value.GetElement("path"),
                            Version = package.Value.GetElement("version"),
                        };
                        // Derived strings: with User "team", Name "tool", Version "1.2" and Path
                        // "pkg/tool.zip", the install command is "team/tool:1.2" and the download
                        // path is "team/pkg/tool.zip".
                        e.InstallCommand = e.User + "/" + e.Name + ":" + e.Version;
                        e.Download = e.User + "/" + e.Path;
                        data_entries.Add(e);
                    }
                    // Dictionary.Add throws ArgumentException if two entries share the same path.
                    list.Add(path, data_entries);
                }
            }

            return list;
        }

        /// <summary>
        /// name is compared with User, which is the entry's path, and package is compared with
        /// Name. Both sides are lowercased, and the first match in dictionary enumeration order is
        /// returned.
        /// </summary>
        public DataEntry GetEntryByNameAndVersion(string name, string package, string version)
        {
            Dictionary<string, List<DataEntry>> entries = this.GetEntries();
            foreach (KeyValuePair<string, List<DataEntry>> entry in entries)
            {
                List<DataEntry> data_entries = entry.Value;

                foreach (DataEntry data_entry in data_entries)
                {
                    if (data_entry.User.ToLower().Equals(name.ToLower()) && 
                        data_entry.Name.ToLower().Equals(package.ToLower())
                        && data_entry.Version.ToLower().Equals(version.ToLower()))
                    {
                        return data_entry;
                    }
                }
            }
            // Null when no user, package and version triple matches.
            return null;
        }


        public bool Validate()
        {
            return true;
        }
    }
}
