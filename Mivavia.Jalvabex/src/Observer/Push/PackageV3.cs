/*
 * Pushes a v3 package for the workspace in a Data.Push, and does nothing for any other apiversion
 * in package.yaml. A registry prefix is built from the dispatcher response and the logged-in user,
 * and then prefixed to container image names. It is applied first to batch.yaml inside
 * installation.batch, which is then rebuilt, and then to package.yaml, where each image is pulled
 * if absent, tagged and pushed with podman. Any podman failure returns before the network push.
 * Otherwise either a newly built package.upload or the original push stream is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Mivavia.Jalvabex.Data;
using Mivavia.Workspace;
using Mivavia.Fio;
using Mivavia.Archive;
using Mivavia.Logging;
using Mivavia.Container;

using Mivavia.Jalvabex.Network;
using Mivavia.Project.BatchEngine;

namespace Mivavia.Jalvabex.Observer.Push
{
    /**
    * Push Handling of Jalvabex
    * v3 uses upload and built package
    *
    *
    *
    **/
    class PackageV3 : IObserver<Data.Push> {
		private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

		/// <summary>
		/// Allows letters, digits and . _ / : @ -, but not '-' as the first character and no
		/// whitespace. Values passed in podman command strings must match it.
		/// </summary>
		private static readonly Regex ImageReferencePattern = new Regex(@"^[A-Za-z0-9._/:@][A-Za-z0-9._/:@-]*$");

		/// <summary>
		/// OnCompleted and OnError are empty, so the end of the sequence and errors from the
		/// observable cause no action here.
		/// </summary>
		public void OnCompleted() {
		}

		public void OnError(Exception error) {
		}

		/**
		 * Handels the data pushed by Observable.OnNext(T value)
		 * @param value Data.Push, contains push parameters
		 **/
		public void OnNext(Data.Push value) {
			Log.Debug1("push", "Workspace: batch"+value.PushWorkspaceInfo.Path);

			// Opens and validates package.yaml before anything else; a missing file fails here.
			ITree tree=FileValidator.Validate(System.IO.File.OpenRead(value.PushWorkspaceInfo.Path+"/package.yaml"));

			if(tree.GetElement("apiversion")!=FileDefinition.PACKAGE_V3)
				return;

			string packagePath=value.PushWorkspaceInfo.Path+"/package.yaml";

			//-----Registry	

			ITree dispResponse=value.Network.GetDispatcherResponse();
			// With no dispatcher response no registry name can be read, so the push stops with an
			// AppException.
			if(dispResponse==null)
				throw new AppException(0, "Login Service is currently not available. Please try again later.");
			Mivavia.Jalvabex.Network.AuthenticationID authentication=value.Network.GetAuthenticationID();

			// The prefix is the registry value plus the lowercased username and '/'. For example,
			// a registry value "reg/" and user "User" give "reg/user/".
			string registryPrefix=string.Empty;

			//test, if publicHub and user !=null
			if(authentication!=null && value.PublicHub) {
				// A null authentication always leads to one of these try blocks: the public one
				// only when PublicHub is also set, otherwise the private one. Its Username access
				// then throws NullReferenceException, which becomes the 400 "requires login"
				// error.
				try{
					registryPrefix=dispResponse.GetElement("public_registry");
					registryPrefix+=authentication.Username.ToLower()+"/";
					Log.Info("push", "Push to public Registry "+registryPrefix);
				} catch(NullReferenceException) {
					throw new AppException(400, "Push command requires login.");
				}
			}
			//test, if !publicHub
			else {
				try{
					registryPrefix=dispResponse.GetElement("private_registry");
					registryPrefix+=authentication.Username.ToLower()+"/";
					Log.Info("push", "Push to Private Registry "+registryPrefix);
				} catch(NullReferenceException) {
					throw new AppException(400, "Push command requires login.");
				}
			}

			Log.Debug1("push", "batch.yaml registry retag");
			string installationBatchPath=value.PushWorkspaceInfo.Path+"/installation.batch";
			if(System.IO.File.Exists(installationBatchPath))
			{
				Mivavia.Workspace.Manager batchManager=new Mivavia.Workspace.Manager(value.PushWorkspaceInfo.Path, true);
				// Unpacks the installation.batch archive into an "installbatch" workspace so that
				// its batch.yaml can be edited.
				Mivavia.Workspace.Info batchWorkspace=batchManager.CreateAndExtractTgz("installbatch", System.IO.File.OpenRead(installationBatchPath));
				Log.Debug1("push", "Workspace: batch"+batchWorkspace.Path);
				string fileBatchPath=batchWorkspace.Path+"/batch.yaml";
				Mivavia.Fio.File batchFile=new Mivavia.Fio.File();
				batchFile.Reader.Read(fileBatchPath);
				//rewrite container
				if(batchFile.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s=>s.Contains("containers"))==null)
				{
					Log.Info("jalvabex", "Property 'import.containers' does not exist.");
				}
				else
				{
					Log.Info("jalvabex", "rewrite container includes");
					ITree subTree=batchFile.Tree.GetSubTree("import.containers");
					IList<string> batchContainerKeys=subTree.GetAllKeys();
					IList<string> batchKeys=new List<string>();
					// Each key such as "web.image" or "web.tag" gives its container name, and each
					// name is kept once, whatever the number of keys of its container.
					for (int i = 0; i < batchContainerKeys.Count; i++) {
						string container_name = batchContainerKeys[i].Split('.')[0];
						if (!batchKeys.Contains(container_name)) batchKeys.Add(container_name);
					}
					foreach(string s in batchKeys)
					{
						string imageName=subTree.GetSubTree(s).GetElement("image");
						Log.Info("jalvabex", "from: "+imageName);
						imageName=registryPrefix+imageName;
						Log.Info("jalvabex", "rewrite to: "+imageName);
						//rewrite
						batchFile.Tree.SetElement(new[]{"import", "containers", s, "image"}, imageName);
					}
					// The rewritten batch.yaml is saved before the build below reads it, so the
					// rebuilt batch uses the prefixed image names.
					batchFile.Writer.Write(fileBatchPath, batchFile.Tree);
				}

				Mivavia.Project.BatchEngine.Action buildAction=new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(batchWorkspace.Path, true), new Tree());

				using Stream batchStream = System.IO.File.OpenRead(fileBatchPath);

				// Builds a new installation.batch in the batch workspace from the edited
				// batch.yaml.
				buildAction.Build(batchStream);
				batchStream.Close();

				// Copies the rebuilt archive one directory up from the batch workspace,
				// overwriting any file there, before the temporary workspace is cleaned up.
				System.IO.File.Copy($"{batchWorkspace.Path}/installation.batch", $"{batchWorkspace.Path}/../installation.batch", true);
				batchManager.Cleanup();
			}

			// Set only when an includes.files archive is built. It then selects package.upload
			// instead of the original stream for the network push.
			bool retagPkg=false;
			Log.Debug1("push", "package.yaml registry retag");
			Mivavia.Fio.File packageFile=new Mivavia.Fio.File();
			packageFile.Reader.Read(packagePath);
			//rewrite container
			if(packageFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s=>s.Contains("containers"))==null)
			{
				Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
			}
			else
			{
				Log.Info("jalvabex", "rewrite container includes");
				ITree containers=packageFile.Tree.GetSubTree("includes.containers");
				IList<string> containerKeys=containers.GetAllKeys();
				IList<string> keys=new List<string>();
				// NEW CONTAINERS LIST
				PodmanManager podman=new PodmanManager();
				// As for batch.yaml, each key's part before the first '.' is the container name,
				// kept once.
				for (int i = 0; i < containerKeys.Count; i++) {
					// Keys such as "web.image", "web.tag" and "db.image" give the names ["web",
					// "db"].
					string container_name = containerKeys[i].Split('.')[0];
					if (!keys.Contains(container_name)) keys.Add(container_name);
				}
				// The local image list is read once, before the loop, and checked for each
				// container to decide whether a pull is needed.
				string images = podman.RunProcessString("podman", "images", false);
				Log.Debug1("jalvabex", images);
				string[] image_list = images.Split(Environment.NewLine);
				foreach(string s in keys)
				{
					string imageName=containers.GetSubTree(s).GetElement("image");
					string imageVersion=containers.GetSubTree(s).GetElement("tag");

					Log.Debug1("jalvabex", "from: "+imageName);
					string imageNameNew=registryPrefix+imageName;
					Log.Debug1("jalvabex", "rewrite to: "+imageNameNew);
					// A failing reference stops the whole push. Images already pushed for earlier
					// containers stay pushed, but package.yaml is not rewritten.
					if(!IsSafeImageReference(imageName) || !IsSafeImageReference(imageNameNew) || !IsSafeImageReference(imageVersion))
					{
						Log.Error("jalvabex", "Invalid image reference: "+imageName+":"+imageVersion);
						return;
					}
					if (podman.CheckPodman())
					{
					  // TAG THE CONTAINERS TO THE PRIVATE REGISTRY if the user owns the registry
					  //check if container exist. 
					  try{
						bool isImageAvailable = false;
						// Matches a "podman images" line that starts with the image name, then
						// whitespace, the tag and more whitespace. For example, "web   1.0   abc"
						// matches image "web" with tag "1.0".
						string regex_image = "^("+Regex.Escape(imageName)+")\\s+("+Regex.Escape(imageVersion)+")\\s+.*";
						Regex r = new Regex(regex_image);
						Log.Debug3("jalvabex", $"Regex pattern: {regex_image}");
						foreach (string line in image_list)
						{
							Log.Debug3("jalvabex", "image: " + line);
							Log.Debug3("jalvabex", "regex is match: " + r.IsMatch(line).ToString() + "\n");

							if (r.IsMatch(line))
							{
								// The image is already present locally, so the pull is skipped.
								isImageAvailable = true;
								Log.Debug1("jalvabex","Image "+imageName+":"+imageVersion+" is locally available. Skipping 'podman pull'...");
								break;
							}
						}
						if(!isImageAvailable){
							string pullCommand = "pull " + imageName+":"+imageVersion;
							Log.Debug1("jalvabex", pullCommand);
							string pullOutput = podman.RunProcessString("podman", pullCommand, false);
							// Podman failures are found by searching the command output for this
							// text, not by an exit code.
							Regex pullError = new Regex(@"(?s:.)*(Error: error pulling image)(?s:.)*");
							if (pullError.IsMatch(pullOutput))
							{
								Log.Error("jalvabex", "Pulling image failed! \n" + pullOutput);
								return;
							}
							else
							{
								Log.Debug1("jalvabex", "OutPutPull: " + pullOutput);
							}
						}
						// Tags the source image under the prefixed name with the same tag, such as
						// "web:1.0" to "reg/user/web:1.0".
						string tagCommand = "tag " + imageName + ":" + imageVersion + " " + imageNameNew + ":" + imageVersion;
						Log.Debug1("jalvabex", tagCommand);
						string tagOutput = podman.RunProcessString("podman", tagCommand, false);
						Regex tagError = new Regex(@"(?s:.)*(Error: unable to find)(?s:.)*");
						if (tagError.IsMatch(tagOutput))
						{
							Log.Error("jalvabex", "Tagging image failed! \n" + tagOutput);
							return;
						}
						else
						{
							Log.Debug1("jalvabex", "OutPutTag: " + tagOutput);
						}
						string pushCommand = "push " + imageNameNew + ":" + imageVersion;
						Log.Debug1("jalvabex", pushCommand);
						string pushOutput = podman.RunProcessString("podman", pushCommand, false);
						// Any "Error: " in the push output counts as a failure, such as a refused
						// access or a network error.
						Regex pushError = new Regex(@"(?s:.)*(Error: )(?s:.)*");
						if (pushError.IsMatch(pushOutput))
						{
							Log.Error("jalvabex", "Pushing image failed! \n" + pushOutput);
							return;
						}
						else
						{
							Log.Debug1("jalvabex", "OutPutPush: " + pushOutput);
						}
					  } catch(Exception e) {
						// Any exception from a podman run is rethrown as an AppException with code
						// 0 and the same message.
						throw new AppException(0,e.Message);
					  }
					} else {
						Log.Warning("push", "Podman installation required.");
						return;
					}
					//rewrite
					packageFile.Tree.SetElement(new[]{"includes", "containers", s, "image"}, imageNameNew);
				}
				// package.yaml is saved only when every container has passed, since each failure
				// returns before this point.
				packageFile.Writer.Write(packagePath, packageFile.Tree);

				//Upload Package
				if(packageFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s=>s.Contains("files"))!=null)
				{
					ITree filesTree=packageFile.Tree.GetSubTree("includes.files");
					IList<string> fileKeys=filesTree.GetAllKeys();
					Dictionary<string, string> filesToCompress=new Dictionary<string, string>();
					foreach(string s in fileKeys)
					{
						string fileName=filesTree.GetElement(s);
						// The dictionary key is the file name, so two entries naming the same file
						// make Add throw ArgumentException.
						filesToCompress.Add(fileName, value.PushWorkspaceInfo.Path+Path.DirectorySeparatorChar+fileName);
					}
					Tgz.Compress(value.PushWorkspaceInfo.Path+Path.DirectorySeparatorChar+"package.upload", filesToCompress);
					retagPkg=true;
				}
			}
			//package or new package.upload
			string uploadPath=string.Empty;
			if(retagPkg)
			{
				uploadPath=value.PushWorkspaceInfo.Path+"/package.upload";
				// If package.upload does not exist, nothing is pushed.
				if(System.IO.File.Exists(uploadPath))
				{
                  value.Network.Push(System.IO.File.OpenRead(uploadPath), value.PublicHub);
				}
			}
			//only batch exist
			else
			{
				// Used when package.yaml has no container includes, or has containers but no
				// files, so the stream supplied with the push is sent unchanged.
				value.Network.Push(value.Filestream, value.PublicHub);
			}
		}

		private static bool IsSafeImageReference(string reference)
		{
			// A null reference returns false instead of reaching IsMatch, which would throw on
			// null.
			return reference!=null && ImageReferencePattern.IsMatch(reference);
		}
	}
}
