/*
 * Handles a delete notification for packages whose apiversion equals the V4 constant and ignores
 * all others. It requires a deployment name and gathers the absolute plugin, workspace and
 * user-config paths plus the namespace into a property tree. It then runs the batch file named
 * under delete.batchengine, opened from the workspace. The deployment record is removed from
 * storage only after that batch run returns.
 */
using System;
using System.IO;

using Mivavia.Logging;
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;

namespace Mivavia.Jalvabex.Observer.Delete
{
	public class PackageV4 : System.IObserver<Mivavia.Jalvabex.Data.Delete>
	{
		private Manager Log = Manager.Instance;

		/// <summary>
		/// Completion and error signals are ignored, so all work happens in OnNext.
		/// </summary>
		public void OnCompleted ()
		{

		}

		public void OnError (Exception error)
		{

		}

		public void OnNext(Mivavia.Jalvabex.Data.Delete value)
		{
			// Non-V4 packages return here before any storage or file access.
			if (value.PackageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V4)
			{
				return;
			}

			if (value.Deploymentname == null)
			{
				throw new AppException(0, "Package cannot be deleted because of missing required option --dname");
			}

			string packagefilepath = value.WorkspaceInfo.Path + "/package.yaml";
			Log.Debug2 (Manager.channelDefault, "readPackageFile: " + packagefilepath);

			// Keys set on this tree are handed to the batch Action below as its properties.
			ITree properties = new Tree();

			Storage storage = new Storage(value.Config);
			storage.GetDeploymentByDeploymentname(value.Deploymentname);

			string pluginDirectoryPath = value.Config.GetSpecPlugins().FullName;
			Log.Debug2 (Manager.channelDefault, "getSpecPlugin: " + pluginDirectoryPath);
			properties.SetElement("abspluginpath", pluginDirectoryPath);

			string pluginworkspace = value.WorkspaceInfo.Path + "/" ;
			properties.SetElement("absworkingpath", pluginworkspace);
			Log.Debug2(Manager.channelDefault, "workspace: " + pluginworkspace);

			string userDirectoryPath = value.Config.GetUserDirectory().FullName;
			properties.SetElement("absconfigpath", userDirectoryPath);
			Log.Debug2 (Manager.channelDefault, "userDirectoryPath: " + userDirectoryPath);

			// The file name is appended to the directory's FullName with no separator added.
			string configfilepath = value.Config.GetUserDirectory().FullName + "config.yaml";
			properties.SetElement("absconfigfilepath", configfilepath);
			Log.Debug2 (Manager.channelDefault, "configfile: " + configfilepath);

			properties.SetElement("namespace", value.Namespacename);
			Log.Debug2 (Manager.channelDefault, "namespace: " + value.Namespacename);

			// The file name read here is opened relative to the workspace path when the action
			// runs.
			ITree delete = value.PackageTree.GetSubTree("delete.batchengine");
			string file = delete.GetElement("file");
			Log.Debug2 (Manager.channelDefault, "file: " + file);

			Mivavia.Project.BatchEngine.Action action = new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(value.WorkspaceInfo.Path, true), properties);
			action.Run (
				System.IO.File.OpenRead(value.WorkspaceInfo.Path + "/" + file),
				value.ListFilestream,
				value.WorkspaceInfo.Path
			);

			// Reached only when action.Run returns; if it throws, the exception propagates and the
			// stored deployment is kept.
			storage.DeleteDeployment (value.Deploymentname);

			Log.Debug1(Manager.channelDefault, value.Deploymentname + " removed");
		}
	}
}
