/*
 * Declares a write contract for package descriptions: callers pass metadata, containers, files,
 * task lists and per-phase key lists through setters, then call Save with a file name, while the
 * interface itself fixes no call order.
 */
namespace Mivavia.Formats.Package
{
    using System;
    using System.Collections.Generic;

    public interface IWriter
    {
        void SetAPIVersion(string aPIVersion);
        void SetName(string name);
        void SetDescription(string description);
        void SetVersion(string version);
        void SetContainers(Dictionary<string, Dictionary<string, string>> container);
        void SetFiles(Dictionary<string, string> files);
        /// <summary>
        /// The key and task lists take untyped objects, so the interface leaves element types to
        /// each implementation.
        /// </summary>
        void SetInstallationFilesKeys(IList<object> installation_files);
        void SetInstallationContainerKeys(IList<object> container);
        void SetTasks(IList<object> tasks);
        void SetUpdateTasks(IList<object> update_tasks);
        void SetUninstallTasks(IList<object> deinstallation_tasks);
        void Save(String filename);

        void SetUpdateFilesKeys(IList<object> update_files);
        void SetUpdateContainerKeys(IList<object> update_container);
        void SetUninstallContainerKeys(IList<object> deinstall_container);
        void SetUninstallFilesKeys(IList<object> deinstall_files);
    }
}
