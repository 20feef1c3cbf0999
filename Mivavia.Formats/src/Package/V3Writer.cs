/*
 * Builds a package manifest in the tree of an IFile and writes it out through that file's writer.
 * Root scalars (apiversion, name, description, version) sit beside the includes section and three
 * step sections, installation, update and uninstall, each of which holds a batchengine map of
 * scalar entries. Each section setter first creates its missing parent subtrees and then writes
 * dotted paths beneath them, so the setters can run in any order before Save. The tree is the only
 * shared state. The key-list and task-list members of IWriter throw NotSupportedException here, so
 * callers must use the dictionary-based step setters.
 */
using Mivavia.Fio;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Mivavia.Formats.Package
{
    /// <summary>
    /// Manifest writer whose steps are batchengine maps of scalar values instead of key lists and
    /// task lists.
    /// </summary>
    public class V3Writer : IWriter
    {

        /// <summary>
        /// Set once in the constructor; every setter edits file.Tree, and Save passes the target
        /// path to file.Writer.
        /// </summary>
        IFile file;

        public V3Writer(IFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// Stored as a root element at path "apiversion", at the same level as the includes and
        /// step sections.
        /// </summary>
        public void SetAPIVersion(string APIVersion)
        {
            file.Tree.SetElement("apiversion", APIVersion);
        }

        public void SetName(string name)
        {
            file.Tree.SetElement("name", name);
        }

        public void SetDescription(string description)
        {
            file.Tree.SetElement("description", description);
        }

        public void SetVersion(string version)
        {
            file.Tree.SetElement("version", version);
        }

        public void SetFiles(Dictionary<string, string> files)
        {
            // Any existing key containing "includes" counts as present, so the section is created
            // only once.
            if(file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("includes", new Tree());
            }
            // Only keys inside includes are checked, so any existing key there that contains
            // "files", such as "profiles", also skips creating the section.
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == default(string))
            {
                file.Tree.SetSubTree("includes.files", new Tree());
            }
            // Each entry becomes includes.files.<key>; a dot in the key adds a further level.
            foreach (var item in files)
            {
                // Example: key "app" with value "bin/app" gives the element includes.files.app =
                // "bin/app".
                file.Tree.SetElement("includes.files."+item.Key, item.Value);
            }
        }


        /// <summary>
        /// The outer key names a container, and its inner dictionary holds that container's image
        /// entries as scalar pairs.
        /// </summary>
        public void SetContainers(Dictionary<string, Dictionary<string, string>> container)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("includes", new Tree());
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == default(string))
            {
                // Created before the loop, so an empty dictionary still leaves an empty
                // includes.containers section.
                file.Tree.SetSubTree("includes.containers", new Tree());
            }
            // A new image subtree per container key replaces any tree already stored at that path.
            foreach (var item in container)
            {
                ITree images = new Tree();

                foreach (var item2 in item.Value)
                {
                    images.SetElement(item2.Key, item2.Value);
                }

                // Example: key "web" mapped to {"image": "base"} puts image = "base" under
                // includes.containers.web.
                file.Tree.SetSubTree("includes.containers." + item.Key, images);
            }
        }



        /// <summary>
        /// Entries go under installation.batchengine.&lt;key&gt;; the parent sections are created
        /// first so the dotted paths have somewhere to attach.
        /// </summary>
        public void SetInstallation(Dictionary<string, string> files)
        {
            // Any root key containing "installation" counts as present, so the section is created
            // only on the first call that finds none.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == default(string))
            {
                file.Tree.SetSubTree("installation", new Tree());
            }
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == default(string))
            {
                // Created before the loop, so an empty dictionary still produces an empty
                // installation.batchengine section.
                file.Tree.SetSubTree("installation.batchengine", new Tree());
            }
            foreach (var item in files)
            {
                // Example: key "step1" with value "setup.sh" gives installation.batchengine.step1
                // = "setup.sh".
                file.Tree.SetElement("installation.batchengine." + item.Key, item.Value);
            }
        }

  
        /// <summary>
        /// Same layout as installation, under update.batchengine.
        /// </summary>
        public void SetUpdate(Dictionary<string, string> files)
        {
            // Any root key containing "update" counts as an existing update section.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == default(string))
            {
                file.Tree.SetSubTree("update", new Tree());
            }
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == default(string))
            {
                file.Tree.SetSubTree("update.batchengine", new Tree());
            }
            foreach (var item in files)
            {
                // Example: key "migrate" gives update.batchengine.migrate; a dot in the key nests
                // the entry one level deeper.
                file.Tree.SetElement("update.batchengine." + item.Key, item.Value);
            }
        }

        /// <summary>
        /// Same layout as installation, under uninstall.batchengine.
        /// </summary>
        public void SetUninstall(Dictionary<string, string> files)
        {
            // Any root key containing "uninstall" counts as an existing uninstall section.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == default(string))
            {
                file.Tree.SetSubTree("uninstall", new Tree());
            }
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("batchengine")) == default(string))
            {
                file.Tree.SetSubTree("uninstall.batchengine", new Tree());
            }
            foreach (var item in files)
            {
                // Each entry is a scalar at uninstall.batchengine.<key>, in the same shape as the
                // installation entries.
                file.Tree.SetElement("uninstall.batchengine." + item.Key, item.Value);
            }
        }

        /// <summary>
        /// This member and the other list-based step setters below throw, because this format
        /// stores steps only as batchengine maps.
        /// </summary>
        public void SetInstallationFilesKeys(IList<object> installation_files)
        {
            throw new NotSupportedException();
        }

        public void SetInstallationContainerKeys(IList<object> container)
        {
            throw new NotSupportedException();
        }

        public void SetTasks(IList<object> tasks)
        {
            throw new NotSupportedException();
        }

        public void SetUpdateTasks(IList<object> update_tasks)
        {
            throw new NotSupportedException();
        }

        public void SetUninstallTasks(IList<object> deinstallation_tasks)
        {
            throw new NotSupportedException();
        }

        public void SetUpdateFilesKeys(IList<object> update_files)
        {
            throw new NotSupportedException();
        }

        public void SetUpdateContainerKeys(IList<object> update_container)
        {
            throw new NotSupportedException();
        }

        public void SetUninstallContainerKeys(IList<object> deinstall_container)
        {
            throw new NotSupportedException();
        }

        public void SetUninstallFilesKeys(IList<object> deinstall_files)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The path goes to file.Writer, which belongs to the same IFile whose tree the setters
        /// filled.
        /// </summary>
        public void Save(string filename)
        {
            file.Writer.Write(filename);
        }
    }
}
