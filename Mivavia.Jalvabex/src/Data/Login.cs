using Mivavia.Logging;
using Mivavia.Jalvabex.Network;
using Mivavia.Workspace;

namespace Mivavia.Jalvabex.Data
{
	/// <summary>
	/// Carries the checked credentials, config and network handle for one sign-in command; fields
	/// are readonly, so a new instance is needed to change them.
	/// </summary>
	public class Login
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
		/// logging lib
		/// </summary>
		private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

		public readonly string Username = string.Empty;
		public readonly string Password = string.Empty;

		public Login(Config config, string username, string password, Network.Network network)
		{
			// Username must be at least two characters after trimming, so "a" or " a " is
			// rejected; a null username throws on Trim before this check.
			if(username.Trim().Length <= 1){ throw new AppException(99, "login required username"); }
			if(password.Trim().Length == 0){ throw new AppException(99, "login required password"); }

			Config = config;
			this.Username = username;
			// The stored values are the untrimmed input, so surrounding spaces pass validation and
			// are kept.
			this.Password = password;
			Network = network;
		}
	}
}
