using Mivavia.Jalvabex.Network;
using Mivavia.Workspace;
using Mivavia.Fio;
using System.Collections.Generic;
using System.IO;

namespace Mivavia.Jalvabex.Data
{
	/// <summary>
	/// Carries what one update command needs to replace packages of a named deployment within a
	/// namespace.
	/// </summary>
	public class Update
	{
		/// <summary>
		/// Holds all configurable data mostly used for keeping track of active workspace/package/app and for user config data.
		/// </summary>
		public readonly Config Config = null;

		/// <summary>
		/// Workspace info
		/// </summary>
		public readonly Mivavia.Workspace.Info WorkspaceInfo = null;

		/// <summary>
		/// Packages
		/// </summary>
		public readonly ITree PackageTree = null;

		/// <summary>
		/// Multiple packages
		/// </summary>
		public readonly List<FileStream> ListFilestream;

		/// <summary>
		/// Desired namespace to update
		/// </summary>
		public readonly string Namespacename;

		/// <summary>
		/// Desired Deployment to update
		/// </summary>
		public readonly string Deploymentname;

		/// <summary>
		/// Whether the package comes from the public hub
		/// </summary>
		public readonly bool isPublic;

		/// <summary>
		/// The list is stored by reference, so adding or removing streams after construction
		/// changes what this instance holds; the streams are neither opened nor disposed here.
		/// </summary>
		public Update(Config config, Workspace.Info workspaceInfo, ITree packageTree, List<FileStream> listFilestream, string namespacename, string deploymentname, bool isPublic)
		{
			Config			= config;
			WorkspaceInfo   = workspaceInfo;
			PackageTree     = packageTree;
			ListFilestream	= listFilestream;
			Namespacename	= namespacename;
			Deploymentname  = deploymentname;
			// The this qualifier is required because the parameter shares the field's name.
			this.isPublic   = isPublic;
		}
	}
}
