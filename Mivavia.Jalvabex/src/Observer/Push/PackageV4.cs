/*
 * Pushes a package whose package.yaml declares the V4 api version: it picks a registry from the
 * dispatcher response and the logged-in user, rewrites container image names in the three batch
 * archives and in package.yaml, then uploads. For each container in package.yaml, podman is used
 * to find the image locally or pull it, tag it under the registry path and push it, and only then
 * is the new name written into the tree. Batch archives are rewritten first, then package.yaml,
 * then the upload happens. When package.yaml also lists includes.files, those files plus docs and
 * logo are packed into package.upload, which is sent instead of the incoming stream.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Mivavia.Fio;
using Mivavia.Project;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;
using Mivavia.Container;

using Mivavia.Jalvabex.Data;
using Mivavia.Jalvabex.Network;

using System.IO;

namespace Mivavia.Jalvabex.Observer.Push
{
    /// <summary>
    /// Observer of push events; OnCompleted and OnError do nothing, so all work happens in OnNext.
    /// </summary>
    public class PackageV4 : IObserver<Data.Push>
    {
        public void OnCompleted(){}
        public void OnError(Exception error){}
        /// <summary>
        /// Shared logging singleton, used with the "push" and "jalvabex" categories below.
        /// </summary>
        private Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// Accepts an empty string, or a word character followed by word characters, dots, hyphens,
        /// slashes, colons or @. Every image, tag and new name must pass before being spliced into
        /// podman arguments and the lookup regex. For example, "host:5000/app" passes, while "app
        /// latest" fails on the space.
        /// </summary>
        private static readonly Regex SafeImageArgument = new Regex(@"^(?:\w[\w.\-/:@]*)?$");

        /// <summary>
        /// Runs the whole push for one event; every failure surfaces as an exception, and the
        /// upload happens only after every container step succeeds.
        /// </summary>
        public void OnNext(Data.Push value)
        {
            Log.Debug1("push", "Workspace: batch" + value.PushWorkspaceInfo.Path);
            // Parsed only to read apiversion; any other version returns here before the network or
            // any file is touched.
            ITree packageTree = FileValidator.Validate(System.IO.File.OpenRead(value.PushWorkspaceInfo.Path + "/package.yaml"));
            if (packageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V4) return;

            string packagePath = value.PushWorkspaceInfo.Path + "/package.yaml";

            Network.Network network = new Network.Network(value.Config.GetUserDirectory(), value.Config.GetSpecHub(), "3", value.AppVersion, value.AppSessionUID);
            // A null response aborts before any batch or package file is rewritten.
            ITree dispatcherResponse = network.GetDispatcherResponse();
            if(dispatcherResponse == null){
                throw new AppException(0, "Login Service is currently not available. Please try again later.");
            }
            
            string registry = string.Empty;
            AuthenticationID authenticationID = network.GetAuthenticationID();
            if(authenticationID == null)   {
                throw new AppException(0, "You must be logged in to push packages");
            }
            // PublicHub picks public_registry, otherwise private_registry; the lowercased username
            // and a slash are appended. For example, "hub/" and user "Alice" give "hub/alice/". A
            // null Username makes ToLower throw, which is reported as AppException 400.
            if(authenticationID != null && value.PublicHub){
                try {
                    registry = dispatcherResponse.GetElement("public_registry");
                    registry = registry + authenticationID.Username.ToLower() + "/";

                    Log.Info("push", "Push to public Registry" + registry);
                } catch ( NullReferenceException ) {
                    throw new AppException(400, "Push command requires login.");
                }
            } else {
                try {
                    registry = dispatcherResponse.GetElement("private_registry");
                    registry = registry + authenticationID.Username.ToLower() + "/";

                    Log.Info("push", "Push to Private Registry" + registry);
                } catch ( NullReferenceException ) {
                    throw new AppException(400, "Push command requires login.");
                }     
            }

            Log.Debug1("push", "batch.yaml registry retag");
            string installationBatch = value.PushWorkspaceInfo.Path + "/installation.batch";
            string updateBatch = value.PushWorkspaceInfo.Path + "/update.batch";
            string deleteBatch = value.PushWorkspaceInfo.Path + "/delete.batch";
            // Runs for all three names; a batch file that does not exist is skipped inside
            // retagBatchYaml. These rewrites reach disk before any container is pushed.
            retagBatchYaml(installationBatch, value, registry);
            retagBatchYaml(updateBatch, value, registry);
            retagBatchYaml(deleteBatch, value, registry);
            
            Log.Debug1("push", "package.yaml registry retag");
            // Reread through Mivavia.Fio so the tree can be edited and written back, separately
            // from the validated tree above.
            IFile packageFile = new Mivavia.Fio.File();
            packageFile.Reader.Read(packagePath);
            var retagPkg = false;
            IList<string> containerNames = new List<string>();
            // Matches any key under includes whose name contains "containers" as a substring.
            if(packageFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null){
                Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
            }else{
                Log.Info("jalvabex", "rewrite container includes");
                ITree containers = packageFile.Tree.GetSubTree("includes.containers");
                IList<string> containerKeys = containers.GetAllKeys();
                // Each key keeps the part before the first dot, once. For example, "web.image" and
                // "web.tag" give the single id "web".
                for (int i=0; i < containerKeys.Count; i++){
                    string containerName = containerKeys[i].Split('.')[0];
                    if (!containerNames.Contains(containerName)) containerNames.Add(containerName);
                }
                PodmanManager manager = new PodmanManager();
                // The image listing is taken once and reused for every container, so an image
                // pulled for one container is not in this list for the next.
                string output = manager.RunProcessString("podman", "images", false);
                Log.Debug1("jalvabex", output);
                string[] outputArray = output.Split(Environment.NewLine);


                foreach (var containerName in containerNames)
                {
                    string imagestring = containers.GetSubTree(containerName).GetElement("image");
                    string tag = containers.GetSubTree(containerName).GetElement("tag");
                    Log.Debug1("jalvabex", "from: " + imagestring);
                    // The colon becomes an underscore, so a registry port in the source name stays
                    // inside the new repository path. For example, registry "hub/alice/" with
                    // image "host:5000/app" gives "hub/alice/host_5000/app".
                    string newImage = registry + imagestring.Replace(":","_");
                    Log.Debug1("jalvabex", "rewrite to: " + newImage);
                    // Checked per container; without podman a plain Exception is thrown, outside
                    // the AppException wrapping below.
                    if(manager.CheckPodman()){
                        try
                        {
                            // Null image or tag counts as empty and passes; validation comes first
                            // because the values go into a regex and a command line.
                            if (!SafeImageArgument.IsMatch(imagestring ?? string.Empty) || !SafeImageArgument.IsMatch(tag ?? string.Empty) || !SafeImageArgument.IsMatch(newImage))
                                throw new Exception("Invalid image reference " + imagestring + ":" + tag);

                            string arguments;
                            string imageOutput;
                            // If image is locally available, just tag and push it to the remote/private registry
                            // If image is NOT locally available:
                            // 1. Pull image
                            // 2. Tag image
                            // 3. Push image
                            var isImageAvailable = false;
                            // Matches a listing row that starts with the image, then whitespace,
                            // then the tag. For image "app" and tag "1.0", the row "app   1.0
                            // abc123 ..." matches, while "app-x   1.0 ..." does not because
                            // whitespace must follow the image.
                            string pattern = "^(" + imagestring + ")\\s+(" + tag + ")\\s+.*";
                            Regex regex = new Regex(pattern);
                            Log.Debug3("jalvabex", "Regex pattern: " + pattern);
                            foreach (var image in outputArray)
                            {
                                Log.Debug3("jalvabex", "image: " + image);
                                Log.Debug3("jalvabex", "regex is match: " + regex.IsMatch(image) + "\n");
                                if (regex.IsMatch(image))
                                {
                                    isImageAvailable = true;
                                    Log.Debug1("jalvabex", "Image " + imagestring + ":" + tag + " is locally available. Skipping 'podman pull'...");
                                    break;
                                }
                            }

                            if (!isImageAvailable)
                            {
                                arguments = "pull " + imagestring + ":" + tag;
                                Log.Debug1("jalvabex", arguments);
                                imageOutput = manager.RunProcessString("podman", arguments, false);
                                Log.Debug1("jalvabex", "OutPutPull: " + imageOutput);

                                // A pull counts as failed only when its output contains "Error:
                                // error pulling image".
                                Regex imageErrorPull = new Regex("(?s:.)*(Error: error pulling image)(?s:.)*");

                                if (imageErrorPull.IsMatch(imageOutput))
                                    throw new Exception("Pulling image " + imagestring +" failed");
                            }

                            // The same tag is kept on the new name. For example,
                            // "host:5000/app:1.0" is tagged as "hub/alice/host_5000/app:1.0".
                            arguments = "tag " + imagestring + ":" + tag + " " + newImage + ":" + tag;
                                Log.Debug1("jalvabex", arguments);
                                imageOutput = manager.RunProcessString("podman", arguments, false);
                                Log.Debug1("jalvabex", "OutPutTag: " + imageOutput);

                                Regex imageErrorTag = new Regex("(?s:.)*(Error: unable to find)(?s:.)*");

                                if (imageErrorTag.IsMatch(imageOutput))
                                    throw new Exception("Tagging image " + imagestring + " to " + newImage + " failed");

                                arguments = "push " + newImage + ":" + tag;
                                Log.Debug1("jalvabex", arguments);
                                imageOutput = manager.RunProcessString("podman", arguments, false);

                                // Any "Error: " in the push output counts as failure, a broader
                                // test than for pull and tag.
                                Regex imageError = new Regex("(?s:.)*(Error: )(?s:.)*");
                                Log.Debug1("jalvabex", "OutPutPush: " + imageOutput);
                                if (imageError.IsMatch(imageOutput))
                                    throw new Exception("Pushing image " + newImage + " failed");
                        }
                        catch (Exception ex)
                        {
                            // Every failure in the try, the validation failure included, becomes
                            // AppException 0 carrying only the message.
                            throw new AppException(0, ex.Message);
                        }
                    } else {
                        throw new Exception("Podman installation required.");
                    }

                    // Only the image element changes, and only after a successful push; the tag
                    // element is left as is.
                    packageFile.Tree.SetElement(new string[]{"includes","containers",containerName,"image"}, newImage);
                }
                // Written once after all containers succeed; if one throws, package.yaml keeps its
                // old content while the batch archives are already rewritten.
                packageFile.Writer.Write(packagePath, packageFile.Tree);
                // Nested inside the containers branch, so a package with files but no containers
                // never builds package.upload.
                if(packageFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null){


                    ITree fileset = packageFile.Tree.GetSubTree("includes.files");

                    IList<string> filelist = fileset.GetAllKeys();

                    Dictionary<string,string> filestocompress = new Dictionary<string, string>();


                    foreach (var fileKey in filelist)
                    {
                        string item = fileset.GetElement(fileKey);

                        Log.Debug1("push", "File to compress " + item);
                        // Key is the path as written in package.yaml, value the full path in the
                        // workspace. Dictionary.Add throws if the same path appears twice, for
                        // example when docs is also listed under files.
                        filestocompress.Add(item , value.PushWorkspaceInfo.Path + Path.DirectorySeparatorChar +  item);
                    }
                    if(packageFile.Tree.GetElement("docs") != null){
                        filestocompress.Add( packageFile.Tree.GetElement("docs") ,
                        value.PushWorkspaceInfo.Path + Path.DirectorySeparatorChar + packageFile.Tree.GetElement("docs") );
                        Log.Debug1( "push",  "File to compress " + packageFile.Tree.GetElement("docs"));
                    }       

                        if(packageFile.Tree.GetElement("logo") != null){
                        filestocompress.Add(  packageFile.Tree.GetElement("logo") ,
                        value.PushWorkspaceInfo.Path + Path.DirectorySeparatorChar + packageFile.Tree.GetElement("logo") );
                        Log.Debug1(  "push" , "File to compress " + packageFile.Tree.GetElement("logo"));
                    }
                    // The archive holds only the listed files, docs and logo; package.yaml goes in
                    // only if it is itself listed.
                    Archive.Tgz.Compress(value.PushWorkspaceInfo.Path + Path.DirectorySeparatorChar + "package.upload", filestocompress);
                    retagPkg = true;
                }

            }

            // Push
            string uploadPath = string.Empty;
            // retagPkg is set only when includes.containers and includes.files both exist. Otherwise
            // the original value.Filestream is uploaded as received.
            if(retagPkg){
                uploadPath = value.PushWorkspaceInfo.Path + "/package.upload";
                // If the archive is missing, nothing is pushed and no error is raised.
                if(System.IO.File.Exists(uploadPath)){
                    network.Push(System.IO.File.OpenRead(uploadPath), value.PublicHub);
                }
            }else{
                network.Push(value.Filestream, value.PublicHub);
            }
        }

        /// <summary>
        /// Extracts one batch archive, prefixes its imported container images with registry,
        /// rebuilds it and copies the result back over the original file in the package workspace.
        /// </summary>
        private void retagBatchYaml(string batch, Data.Push value, string registry){
            string workspaceName = "";
            string name = batch.Split("/").Last();
            // Maps the batch file name to its extraction folder; any other name throws 600,
            // although OnNext passes only these three.
            switch(name){
            case "installation.batch":
                workspaceName = "installbatch";
                break;
            case "update.batch":
                workspaceName = "updatebatch";
                break;
            case "delete.batch":
                workspaceName = "deletebatch";
                break;
            default:
                throw new AppException(600, "Can't find the type of the given batch package: " + batch.Split("/").Last());
            }
            // A missing batch file leaves nothing to rewrite and the method returns silently.
            if (System.IO.File.Exists(batch)){
                // Extracts the archive into a named workspace under the package workspace.
                Mivavia.Workspace.Manager extractor = new Mivavia.Workspace.Manager(value.PushWorkspaceInfo.Path, true);
                Mivavia.Workspace.Info batchWorkspace = extractor.CreateAndExtractTgz(workspaceName, System.IO.File.OpenRead(batch));
                Log.Debug1("push", "Workspace: batch" + batchWorkspace.Path);
                string batchYamlPath = batchWorkspace.Path + "/batch.yaml";

                IFile file = new Mivavia.Fio.File();
                file.Reader.Read(batchYamlPath);
                if(file.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null){
                    Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
                }else{
                    Log.Info("jalvabex", "rewrite container includes");
                    ITree containers = file.Tree.GetSubTree("import.containers");
                    IList<string> containerKeys = containers.GetAllKeys();
                    IList<string> containerNames = new List<string>();
                    // Each container id is kept once, as for the package containers.
                    for (int i=0; i < containerKeys.Count; i++){
                        // Only the part before the first dot is kept, so "db.image" and "db.tag"
                        // give the single id "db".
                        string containerName = containerKeys[i].Split('.')[0];
                        if (!containerNames.Contains(containerName)) containerNames.Add(containerName);
                    }
                    foreach (var containerName in containerNames)
                    {
                        string imagestring = containers.GetSubTree(containerName).GetElement("image");
                        string tag = containers.GetSubTree(containerName).GetElement("tag");
                        Log.Info("jalvabex", "from: " + imagestring);
                        // Prefixed as is, without the colon-to-underscore change used for
                        // package.yaml. For example, "hub/alice/" and "app" give "hub/alice/app".
                        imagestring = registry + imagestring;
                        Log.Info("jalvabex", "rewrite to: " + imagestring);
                        file.Tree.SetElement(new string[]{"import","containers",containerName,"image"}, imagestring);
                    }
                    file.Writer.Write(batchYamlPath, file.Tree);
                }

                // Build action from the new path
                var action = new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Workspace.Manager(batchWorkspace.Path, true), new Tree()); 
                using Stream yaml = System.IO.File.OpenRead(batchYamlPath);
                action.Build(yaml);
                // Closed here, not at the end of scope, so the handle is released before the copy
                // and the cleanup.
                yaml.Close();
                // The file named like the batch inside the workspace is copied one directory up,
                // overwriting the file of that name there.
                System.IO.File.Copy(batchWorkspace.Path + "/" + name, batchWorkspace.Path + "/../" + name , true);
                // Reached only when Build and Copy succeed; if either throws, the extracted
                // workspace is left in place.
                extractor.Cleanup();
            }
        }

    }
}
