/*
 * Builds a package description tree piece by piece and saves it. Each setter writes into the
 * shared file tree at a dotted path, first creating any missing parent subtree such as includes,
 * installation, update or uninstall, so the setters can be called in any order. Top-level scalars
 * go under their own keys, container and file maps go under includes, and per-phase key lists and
 * tasks go under installation, update and uninstall. Save writes whatever has been set so far.
 */
using Mivavia.Fio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mivavia.Formats.Package
{
    public class V3UserWriter : IWriter
    {
        IFile file;

        public V3UserWriter(IFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// Sets the top-level apiversion and stores whatever string is passed, with no check
        /// against known versions.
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

        /// <summary>
        /// Maps each container name to its own subtree of string settings. For example, {"app":
        /// {"image": "img:1"}} sets includes.containers.app.image to "img:1".
        /// </summary>
        public void SetContainers(Dictionary<string, Dictionary<string, string>> container)
        {
            // A key counts as present when it contains the text, and the subtree is created only
            // when no key does.
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("includes", new Tree());
            }
            // This runs after the outer step so that GetSubTree("includes") is called only once
            // includes exists.
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == default(string))
            {
                file.Tree.SetSubTree("includes.containers", new Tree());
            }
            foreach (var item in container)
            {
                // A fresh Tree is made for each container, so settings from one container never
                // carry into the next.
                ITree images = new Tree();

                foreach (var item2 in item.Value)
                {
                    images.SetElement(item2.Key, item2.Value);
                }

                // Places the built tree at a path ending in the container name.
                file.Tree.SetSubTree("includes.containers." + item.Key, images);
            }
        }

        /// <summary>
        /// Each pair becomes one string element under includes.files. For example, {"cfg":
        /// "a.conf"} gives includes.files.cfg = "a.conf".
        /// </summary>
        public void SetFiles(Dictionary<string, string> files)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("includes", new Tree());
            }
            if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == default(string))
            {
                file.Tree.SetSubTree("includes.files", new Tree());
            }
            foreach (var item in files)
            {
                file.Tree.SetElement("includes.files." + item.Key, item.Value);
            }
        }

        /// <summary>
        /// Stores the list as given under installation.includes.files. This includes level sits
        /// inside installation and is separate from the top-level includes filled by SetFiles.
        /// </summary>
        public void SetInstallationFilesKeys(IList<object> installation_files)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == default(string))
            {
                file.Tree.SetSubTree("installation", new Tree());
            }
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("installation.includes", new Tree());
            }

            file.Tree.SetList("installation.includes.files", installation_files);
        }

        /// <summary>
        /// Same layout as the files variant, but the list goes to installation.includes.containers.
        /// </summary>
        public void SetInstallationContainerKeys(IList<object> installation_container)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == default(string))
            {
                file.Tree.SetSubTree("installation", new Tree());
            }
            if (file.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("installation.includes", new Tree());
            }
            file.Tree.SetList("installation.includes.containers", installation_container);

        }

        /// <summary>
        /// Mirrors the installation setters under the update key.
        /// </summary>
        public void SetUpdateFilesKeys(IList<object> update_files)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == default(string))
            {
                file.Tree.SetSubTree("update", new Tree());
            }
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("update.includes", new Tree());
            }

            file.Tree.SetList("update.includes.files", update_files);
        }

        public void SetUpdateContainerKeys(IList<object> update_container)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == default(string))
            {
                file.Tree.SetSubTree("update", new Tree());
            }
            if (file.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("update.includes", new Tree());
            }
            file.Tree.SetList("update.includes.containers", update_container);
        }



        /// <summary>
        /// Uninstall counterpart of the files setters, writing to uninstall.includes.files.
        /// </summary>
        public void SetUninstallFilesKeys(IList<object> deinstall_files)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == default(string))
            {
                file.Tree.SetSubTree("uninstall", new Tree());
            }
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("uninstall.includes", new Tree());
            }

            file.Tree.SetList("uninstall.includes.files", deinstall_files);
        }

        /// <summary>
        /// Only the phase subtree is ensured here, because tasks sit directly under installation
        /// and need no includes level.
        /// </summary>
        public void SetTasks(IList<object> tasks)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == default(string))
            {
                file.Tree.SetSubTree("installation", new Tree());
            }
            file.Tree.SetList("installation.tasks", tasks);
        }

        /// <summary>
        /// Same as SetTasks, for the update phase.
        /// </summary>
        public void SetUpdateTasks(IList<object> update_tasks)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == default(string))
            {
                file.Tree.SetSubTree("update", new Tree());
            }
            file.Tree.SetList("update.tasks", update_tasks);
        }

        /// <summary>
        /// Same as SetTasks, for the uninstall phase.
        /// </summary>
        public void SetUninstallTasks(IList<object> deinstallation_tasks)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == default(string))
            {
                file.Tree.SetSubTree("uninstall", new Tree());
            }
            file.Tree.SetList("uninstall.tasks", deinstallation_tasks);
        }


        /// <summary>
        /// Hands only the file name to the file's writer. The tree built by the setters is not
        /// passed in, unlike V1Writer's call.
        /// </summary>
        public void Save(string filename)
        {
            file.Writer.Write(filename);
        }

        /// <summary>
        /// Uninstall counterpart of SetUninstallFilesKeys, writing the list to
        /// uninstall.includes.containers.
        /// </summary>
        public void SetUninstallContainerKeys(IList<object> deinstall_container)
        {
            if (file.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("uninstall")) == default(string))
            {
                file.Tree.SetSubTree("uninstall", new Tree());
            }
            if (file.Tree.GetSubTree("uninstall").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == default(string))
            {
                file.Tree.SetSubTree("uninstall.includes", new Tree());
            }

            file.Tree.SetList("uninstall.includes.containers", deinstall_container);
        }
    }
}
