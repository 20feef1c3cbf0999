/*
 * Mirrors a v3 package's container images into a target registry and points the package at the new
 * names. If an installation.batch exists, it is unpacked, the images under its import.containers
 * are renamed, and the batch is rebuilt and copied over the original. Each image under
 * includes.containers in package.yaml is then pulled, tagged and pushed with Podman before its
 * entry is rewritten. After that, package.yaml is saved and any includes.files are packed into
 * package.download.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Mivavia.Jalvabex.Data;
using Mivavia.Workspace;

namespace Mivavia.Jalvabex.Observer.Pull
{
    class PackageV3 : IObserver<Mivavia.Jalvabex.Data.Pull>
    {
        Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// The whole string must match. It may start with a host part (dot-separated labels, an
        /// optional :port, then "/"), followed by lowercase path components joined by ".", "_",
        /// "__" or dashes. "host:5000/team/app" matches, while "App" and "app:1" do not, since
        /// capitals and a colon are allowed only in the host part.
        /// </summary>
        private static readonly Regex ImageNamePattern = new Regex(@"\A(?:(?:[a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9])(?:\.(?:[a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9]))*(?::[0-9]+)?/)?[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*(?:/[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*)*\z");
        /// <summary>
        /// A tag is one to 128 characters, starting with a letter, digit or underscore and then
        /// also allowing dots and dashes.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z");

        private static bool IsImageReference(string imageName, string tagName)
        {
            return imageName != null && tagName != null
                && ImageNamePattern.IsMatch(imageName) && TagPattern.IsMatch(tagName);
        }

        public void OnCompleted()
        {

        }

        public void OnError(Exception error)
        {

        }

        public void OnNext(Mivavia.Jalvabex.Data.Pull value)
        {
            if (value.PackageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V3)
            {
                return;
            }
            string registry = value.Registry;
            // With the slash added once, "reg" and "reg/" both yield "reg/app" for the image
            // "app".
            if (!value.Registry.EndsWith("/"))
            {
                registry += "/";
            }
            string packageConfigPath = $@"{value.WorkspaceInfo.Path}/package.yaml";
            string installationBatchPath = $@"{value.WorkspaceInfo.Path}/installation.batch";
            if (System.IO.File.Exists(installationBatchPath))
            {
                Manager manager = new Manager(value.WorkspaceInfo.Path, true);
                // The extraction closes the stream, which lets the later copy overwrite
                // installation.batch. The archive is unpacked into a new installbatch_<id> folder
                // under the package workspace.
                var batchWorkspace = manager.CreateAndExtractTgz("installbatch", System.IO.File.OpenRead(installationBatchPath));
                Log.Debug1("pull", $"Workspace: batch{batchWorkspace.Path}");
                string batchFilePath = batchWorkspace.Path + "/batch.yaml";
                Fio.IFile batchFile = new Fio.File();
                batchFile.Reader.Read(batchFilePath);

                // Only keys directly under "import" are searched for the text "containers". A
                // batch without them is rebuilt with its images unchanged.
                if (batchFile.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info("pull", "Property 'includes.containers' does not exist.");
                } 
                else 
                {
                    Log.Info("pull", "rewrite container includes");
                    Fio.ITree batchContainers = batchFile.Tree.GetSubTree("import.containers");
                    System.Collections.Generic.IList<string> batchContainerPathList = batchContainers.GetAllKeys();
                    System.Collections.Generic.IList<string> batchContainerList = new System.Collections.Generic.List<string>();
                    // remove additionally attributes
                    for (int x = 0; x < batchContainerPathList.Count; x++)
                    {
                        // Keys are cut at the first dot, so "web.image" and "web.tag" both give
                        // "web", which is kept once.
                        string path = batchContainerPathList[x].Split(".")[0];
                        if (!batchContainerList.Contains(path)) batchContainerList.Add(path);
                    }

                    foreach (string containerName in batchContainerList)
                    {
                        string imageName = batchContainers.GetSubTree(containerName).GetElement("image");
                        string tagName = batchContainers.GetSubTree(containerName).GetElement("tag");
                        Log.Info("pull", $"from: {imageName}");
                        // The colon becomes "_" as in the package.yaml below, so both name the
                        // image that is pushed.
                        string newImageName = registry + imageName.Replace(":", "_");
                        Log.Info("pull", $"rewrite to: {newImageName}");
                        batchFile.Tree.SetElement(new string[] { "import", "containers", containerName, "image" }, newImageName);

                    }

                    batchFile.Writer.Write(batchFilePath, batchFile.Tree);
                }


                // Build writes <name>.batch, using the name inside batch.yaml, into
                // batchWorkspace.Path, the parent of the folder it creates there. The copy below
                // finds it only when that name is "installation".
                Project.BatchEngine.Action action = new Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Manager(batchWorkspace.Path, true), new Fio.Tree());
                using System.IO.FileStream batchStream = System.IO.File.OpenRead(batchFilePath);
                action.Build(batchStream);
                batchStream.Close();
                // The package's original archive is overwritten with the rebuilt one before
                // cleanup deletes the folder that holds it.
                System.IO.File.Copy(batchWorkspace.Path + "/installation.batch", batchWorkspace.Path + "/../installation.batch", true);
                manager.Cleanup();
            }

            Log.Debug1("pull", "package.yaml registry retag");
            Fio.IFile packageConfig = new Fio.File();
            packageConfig.Reader.Read(packageConfigPath);

            // Without container includes the method returns here, so package.yaml is not rewritten
            // and package.download is not built, even when includes.files exists.
            if (packageConfig.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
                return;
            }
            Log.Info("pull", "rewrite container includes");
            Fio.ITree containers = packageConfig.Tree.GetSubTree("includes.containers");
            System.Collections.Generic.IList<string> containerPathList = containers.GetAllKeys();
            System.Collections.Generic.IList<string> containerList = new System.Collections.Generic.List<string>();

            Mivavia.Container.PodmanManager podman = new Mivavia.Container.PodmanManager();
            // remove additionally attributes
            for (int x = 0; x < containerPathList.Count; x++)
            {
                string path = containerPathList[x].Split(".")[0];
                if (!containerList.Contains(path)) containerList.Add(path);
            }

            foreach (string containerName in containerList)
            {
                string imageName = containers.GetSubTree(containerName).GetElement("image");
                string tagName = containers.GetSubTree(containerName).GetElement("tag");
                Log.Info("pull", $"from: {imageName}");
                // The colon of a port becomes "_", so with the registry "reg/" the image
                // "host:5000/app" is renamed "reg/host_5000/app".
                string newImageName = registry + imageName.Replace(":", "_");

                // One invalid entry ends the method. Later containers are skipped, and
                // package.yaml keeps all its old images, even those already pushed.
                if (!IsImageReference(imageName, tagName))
                {
                    Log.Warning("pull", $"Invalid image reference: {imageName}:{tagName}");
                    return;
                }

                // Podman is checked for each container; without it the method returns before any
                // change is written.
                if (podman.CheckPodman())
                {
                    try
                    {
                        // With image "app", tag "1" and registry "reg/", this pulls app:1, tags it
                        // reg/app:1 and pushes that. An exception from any of the three calls ends
                        // the method, as an invalid entry does.
                        string arguments = $"pull {imageName}:{tagName}";
                        Log.Debug1("jalvabex", arguments);
                        string result = podman.RunProcessString("podman", arguments, false);
                        Log.Info("jalvabex", result);
                        arguments = $"tag {imageName}:{tagName} {newImageName}:{tagName}";
                        Log.Debug1("jalvabex", arguments);
                        result = podman.RunProcessString("podman", arguments, false);
                        Log.Info("jalvabex", result);
                        arguments = $"push {newImageName}:{tagName}";
                        Log.Debug1("jalvabex", arguments);
                        result = podman.RunProcessString("podman", arguments, false);
                        Log.Info("jalvabex", result);
                    }
                    catch (System.Exception e)
                    {
                        Log.Error("pull", $"Podman response: {e.Message}");
                        return;
                    }
                }
                else
                {
                    Log.Warning("pull", "Podman installation required.");
                    return;
                }
                Log.Info("pull", "Successfully pushed image " + imageName + ":" + tagName + " to " + value.Registry);

                Log.Info("pull", $"rewrite to: {imageName}");
                // The entry is changed in memory only after pull, tag and push have all returned;
                // the file is written once, after the loop.
                packageConfig.Tree.SetElement(new string[] { "includes", "containers", containerName, "image" }, newImageName);

            }

            packageConfig.Writer.Write(packageConfigPath, packageConfig.Tree);

            // This is reached only when every container was mirrored. The test is a substring
            // match on the keys under includes.
            if (packageConfig.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
            {
                Fio.ITree filesTree = packageConfig.Tree.GetSubTree("includes.files");
                System.Collections.Generic.IList<string> fileInclusion = filesTree.GetAllKeys();

                System.Collections.Generic.Dictionary<string, string> fileNames = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string file in fileInclusion)
                {
                    string fileName = filesTree.GetElement(file);
                    // Each archive entry is named by its relative path and read from the
                    // workspace; a path listed twice makes Dictionary.Add throw.
                    fileNames.Add(fileName, value.WorkspaceInfo.Path + System.IO.Path.DirectorySeparatorChar + fileName);
                }
                // package.download is written into the package workspace root.
                Archive.Tgz.Compress(value.WorkspaceInfo.Path + System.IO.Path.DirectorySeparatorChar + "package.download", fileNames);
            }
        }
    }
}
