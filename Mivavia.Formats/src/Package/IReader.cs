/*
 * Reads a package description: validation, API version, name, description and version strings,
 * top-level files, containers and tasks, plus installation, update and uninstall sections with
 * their own files, containers, tasks or key lists.
 */
using Mivavia.Fio;
using System.Collections.Generic;

namespace Mivavia.Formats.Package
{
    internal interface IReader
    {
        bool Validate();
        string GetAPIVersion();
        string GetDescription();
        string GetName();
        string GetVersion();
        Dictionary<string,string> GetFiles();
        /// <summary>
        /// Outer keys map to inner string-to-string dictionaries.
        /// </summary>
        Dictionary <string, Dictionary<string,string>> GetContainers();
        ITree GetTasks();
        Dictionary<string, string> GetInstallationFiles();
        Dictionary<string, string> GetInstallation();
        Dictionary<string, string> GetUpdate();
        Dictionary<string, string> GetUninstall();
        Dictionary<string, Dictionary<string, string>> GetInstallationContainers();
        /// <summary>
        /// Key lists come back as IList&lt;object&gt; rather than typed strings.
        /// </summary>
        IList <object> GetInstallationContainerKeys();
        IList<object> GetUninstallFilesKeys();
        IList<object> GetUpdateFilesKeys();
        /// <summary>
        /// Only update and uninstall expose their own task trees here.
        /// </summary>
        ITree GetUpdateTasks();
        ITree GetUninstallTasks();
        IList<object> GetUninstallContainerKeys();
        IList<object> GetUpdateContainerKeys();
        Dictionary<string, Dictionary<string, string>> GetUpdateContainers();
        Dictionary<string, Dictionary<string, string>> GetUninstallContainers();
        Dictionary<string, string> GetUpdateFiles();
        Dictionary<string, string> GetUninstallFiles();
    }
}
