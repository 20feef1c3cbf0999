using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Mivavia.Archive;
using System;
using System.IO;
using Mivavia.Logging;
using Mivavia.Workspace;
using Mivavia.Jalvabex.Network;
using Mivavia.Fio;

namespace Mivavia.Jalvabex.Data
{
	/// <summary>
	/// Carries what one pull command needs to fetch a package from a registry into a folder; all
	/// fields are set once here and never changed.
	/// </summary>
	public class Pull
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
		/// Registry hostname
		/// </summary>
		public readonly string Registry;
		
		/// <summary>
		/// Package Filename and Version
		/// </summary>
		public readonly string Filename;

		/// <summary>
		/// File path to save location.
		/// </summary>
		public readonly DirectoryInfo SaveLocation;

		/// <summary>
		/// No argument is checked, so null values are stored as given and surface only where they
		/// are used.
		/// </summary>
		public Pull(Config config, Mivavia.Workspace.Info workspaceInfo, ITree packageTree, string registry, string filename, DirectoryInfo saveLocation)
		{
			Config		 		= config;
			WorkspaceInfo	 	= workspaceInfo;
			PackageTree	 	 	= packageTree;
			Registry			= registry;
			// Filename carries both the package name and its version in one string.
			Filename		    = filename;
			SaveLocation		= saveLocation;
		}
	}
}
