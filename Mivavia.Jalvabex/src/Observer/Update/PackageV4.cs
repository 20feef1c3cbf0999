/*
 * Runs a package's update through the BatchEngine when the package declares apiversion V4. OnNext
 * skips other versions and requires a deployment name. It then collects host variables into a
 * Tree: the plugin, working, config and config-file paths plus the namespace. Finally it reads the
 * instruction file named under update.batchengine and runs it from the workspace with the update's
 * file streams.
 */
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Project.BatchEngine;
using Mivavia.Jalvabex.Data;
using System;

namespace Mivavia.Jalvabex.Observer.Update
{
    public class PackageV4 : IObserver<Data.Update>
    {
        private Manager Log = Manager.Instance;
        public void OnCompleted()
        {
        }

        public void OnError(System.Exception error)
        {
        }

        public void OnNext(Data.Update value)
        {
            // Check if apiversion is supported for this update
            if (value.PackageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V4)
            {
                // Other versions are left to other observers without error; APIChecker already
                // rejects non-V4 updates.
                return;
            }

            // Only null is rejected; an empty name passes.
            if (value.Deploymentname == null)
            {
                throw new AppException(0, "Package cannot be updated because of missing required option --dname");
            }
            // Path of the package.yaml of the package to update

            string packageFile = value.WorkspaceInfo.Path + "/package.yaml";
            Log.Debug2(Manager.channelDefault, "readPackageFile: " + packageFile, false);
            // Setting hostvariables for the action
            Tree properties = new Tree();

            string abspluginpath = value.Config.GetSpecPlugins().FullName;
            Log.Debug2(Manager.channelDefault, "getSpecPlugin: " + abspluginpath, false);
            properties.SetElement("abspluginpath", abspluginpath);

            // Ends with a slash, unlike the workspace path used for the instruction file below.
            string absworkingpath = value.WorkspaceInfo.Path + "/";
            properties.SetElement("absworkingpath", absworkingpath);
            Log.Debug2(Manager.channelDefault, "workspace: " + absworkingpath, false);

            string absconfigpath = value.Config.GetUserDirectory().FullName;
            properties.SetElement("absconfigpath", absconfigpath);
            Log.Debug2(Manager.channelDefault, "userDirectoryPath: " + absconfigpath, false);

            // Plain concatenation, so the user directory's FullName must end with a separator, as
            // Storage also assumes for deployment.yaml.
            string absconfigfilepath = value.Config.GetUserDirectory().FullName + "config.yaml";
            properties.SetElement("absconfigfilepath", absconfigfilepath);
            Log.Debug2(Manager.channelDefault, "configfile: " + absconfigfilepath, false);

            properties.SetElement("namespace", value.Namespacename);
            Log.Debug2(Manager.channelDefault, "namespace: " + value.Namespacename, false);

            // Setting up BatchEngine
            ITree instructions = value.PackageTree.GetSubTree("update.batchengine");

            String file = (string)instructions.GetElement("file");
            Log.Debug2(Manager.channelDefault, "file: " + file, false);

            Project.BatchEngine.Action batchEngine = new Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(value.WorkspaceInfo.Path, true), properties);

            // The opened stream is handed to Run together with the streams carried by the update
            // and the workspace path.
            batchEngine.Run(System.IO.File.OpenRead (value.WorkspaceInfo.Path + "/" + file), value.ListFilestream, value.WorkspaceInfo.Path);
        }
    }
}
