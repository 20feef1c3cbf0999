using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Mivavia.Archive;
using System;
using System.IO;
using Mivavia.Logging;
using Mivavia.Workspace;
using Mivavia.Jalvabex.Network;


namespace Mivavia.Jalvabex.Data
{
	/// <summary>
	/// Carries what one push command needs: the package stream, target hub choice, workspace info,
	/// app version and session UID.
	/// </summary>
	public class Push
	{
		/// <summary>
		/// Holds all configurable data mostly used for keeping track of active workspace/package/app and for user config data.
		/// </summary>
		public readonly Config Config = null;

		/// <summary>
		/// Holds logic for all network related functions.
		/// </summary>
		public readonly Network.Network Network = null;

		/// <summary>
		/// Push to the public hub
		/// </summary>
		public readonly bool PublicHub = false;

		/// <summary>
		/// File to push
		/// </summary>
		public readonly FileStream Filestream = null;

		/// <summary>
		/// Workspace info of the pushed package
		/// </summary>
		public readonly Workspace.Info PushWorkspaceInfo = null;
		
		/// <summary>
		/// App Version
		/// </summary>
		public readonly string AppVersion = null;

		/// <summary>
		/// Session UID
		/// </summary>
		public readonly string AppSessionUID = null;

		/// <summary>
		/// The FileStream is stored as passed, not opened or disposed here, so the caller controls
		/// its lifetime and position.
		/// </summary>
		public Push(Config config, Network.Network network, bool publicHub, FileStream filestream, Workspace.Info pushWorkspaceInfo, string appversion, string appsessionuid)
		{
			Config		 		= config;
			Network     		= network;
			// When false, the push targets something other than the public hub.
			PublicHub	 		= publicHub;
			Filestream			= filestream;
			PushWorkspaceInfo	= pushWorkspaceInfo;
			AppVersion			= appversion;
			AppSessionUID		= appsessionuid;
		}
	}
}
