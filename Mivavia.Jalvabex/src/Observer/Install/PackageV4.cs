/*
 * Runs the installation batch of a v4 package. The plugin, working and config paths and the target
 * namespace go into a property tree, and the batch file named by "installation.batchengine.file"
 * is opened from the package workspace. The batch engine then runs it with the event's values
 * files. Packages of other apiversions are left untouched, and a missing or failing plugin ends
 * OnNext with an exception.
 */
using System;
using Mivavia.Logging;
using Mivavia.Jalvabex.Data;
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;
using System.IO;

namespace Mivavia.Jalvabex.Observer.Install
{
    public class PackageV4 : IObserver<Mivavia.Jalvabex.Data.Install>
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        public void OnCompleted()
        {

        }

        public void OnError(Exception error)
        {

        }

        public void OnNext(Mivavia.Jalvabex.Data.Install value)
        {

            if (value.PackageTree.GetElement("apiversion") == FileDefinition.PACKAGE_V4)
            {

                var properties = new Tree();
                var abspluginpath = value.Config.GetSpecPlugins().FullName;
                properties.SetElement("abspluginpath", abspluginpath);
                var absworkingpath = value.WorkspaceInfo.Path + "/";
                properties.SetElement("absworkingpath", absworkingpath);
                var absconfigpath = value.Config.GetUserDirectory().FullName;
                properties.SetElement("absconfigpath", absconfigpath);
                var absconfigfilepath = value.Config.GetUserDirectory().FullName + "config.yaml";
                properties.SetElement("absconfigfilepath", absconfigfilepath);

                // Plugins receive this as JALVABEX_NAMESPACE; it is the one property this install
                // adds over the v3 install.
                properties.SetElement("namespace", value.Namespacename);

                Log.Debug2(Mivavia.Logging.Manager.channelDefault,"namespace: " + value.Namespacename, false);

                var installationbatchengine = value.PackageTree.GetSubTree("installation.batchengine");

                var file = (string)installationbatchengine.GetElement("file");

                // Housekeeping is on, so the folder that Run unpacks the batch into, under the
                // package workspace, is deleted when Run ends, even after a failure.
                var ws = new Mivavia.Workspace.Manager(value.WorkspaceInfo.Path, true);
                var action = new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, ws, properties);
                action.Run(System.IO.File.OpenRead(value.WorkspaceInfo.Path + "/" + file), value.ListFilestream, value.WorkspaceInfo.Path);


            } // end checking apiversion
        }
    }
}
