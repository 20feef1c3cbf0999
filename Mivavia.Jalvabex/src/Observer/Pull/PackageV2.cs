/*
 * Reacts to pull notifications for V2 packages by mirroring each container image listed in the
 * workspace's package.yaml into the target registry with podman. For each image it pulls, tags and
 * pushes, then points the package.yaml entry at the mirrored name. It saves the file and then
 * packs any included files into a package.download archive. All of this happens in OnNext;
 * OnCompleted and OnError do nothing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Mivavia.Jalvabex.Data;

namespace Mivavia.Jalvabex.Observer.Pull
{
    class PackageV2 : IObserver<Mivavia.Jalvabex.Data.Pull>
    {
        Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// Accepts an optional host prefix, made of dot-separated labels with an optional numeric
        /// port and a trailing slash. After it come one or more lowercase path components, joined
        /// inside by '.', '_', '__' or runs of '-'.
        /// </summary>
        private static readonly Regex ImageNamePattern = new Regex(@"\A(?:(?:[a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9])(?:\.(?:[a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9]))*(?::[0-9]+)?/)?[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*(?:/[a-z0-9]+(?:(?:[._]|__|-+)[a-z0-9]+)*)*\z");
        /// <summary>
        /// A tag starts with a letter, digit or underscore and is at most 128 characters long.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z");

        /// <summary>
        /// Both parts must be non-null and match their whole pattern before they are passed into a
        /// podman command line.
        /// </summary>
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
            // Packages with any other apiversion are ignored, so this observer acts only on the V2
            // layout.
            if (value.PackageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V2)
            {
                return;
            }
            string registry = value.Registry;
            // Ensures a single separator, so that "reg" and "reg/" both give the prefix "reg/".
            if (!value.Registry.EndsWith("/"))
            {
                registry += "/";
            }
            string packageConfigPath = $@"{value.WorkspaceInfo.Path}/package.yaml";
            Log.Debug1("pull", "package.yaml registry retag");
            Fio.IFile packageConfig = new Fio.File();
            packageConfig.Reader.Read(packageConfigPath);

            // This matches any key under includes that contains "containers", not only an exact
            // key.
            if (packageConfig.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                Log.Info("pull", "Property 'includes.containers' does not exist.");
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
                // Keys such as "web.image" and "web.tag" both reduce to "web", so each container
                // is handled once.
                string path = containerPathList[x].Split(".")[0];
                if (!containerList.Contains(path)) containerList.Add(path);
            }

            foreach (string containerName in containerList)
            {
                string imageName = containers.GetSubTree(containerName).GetElement("image");
                string tagName = containers.GetSubTree(containerName).GetElement("tag");
                Log.Info("pull", $"from: {imageName}");
                // A colon in the source name becomes an underscore. For example, with registry
                // "reg/", the image "host:5000/app" becomes "reg/host_5000/app".
                string newImageName = registry + imageName.Replace(":", "_");

                if (!IsImageReference(imageName, tagName))
                {
                    Log.Warning("pull", $"Invalid image reference: {imageName}:{tagName}");
                    // Returns at once, so later containers are not processed and the write below
                    // is not reached.
                    return;
                }

                if (podman.CheckPodman())
                {
                    try
                    {
                        string arguments = $"pull {imageName}:{tagName}";
                        Log.Debug1("jalvabex", arguments);
                        // Pull, tag and push run in this order; an exception from any step ends
                        // OnNext through the catch.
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
                // Only the image entry is replaced; the tag is kept and is reused for the mirrored
                // image.
                packageConfig.Tree.SetElement(new string[] { "includes", "containers", containerName, "image" }, newImageName);

            }

            // Written once after the loop, so every container rewritten in this pass is saved
            // together.
            packageConfig.Writer.Write(packageConfigPath, packageConfig.Tree);

            if (packageConfig.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
            {
                Fio.ITree filesTree = packageConfig.Tree.GetSubTree("includes.files");
                System.Collections.Generic.IList<string> fileInclusion = filesTree.GetAllKeys();

                System.Collections.Generic.Dictionary<string, string> fileNames = new System.Collections.Generic.Dictionary<string, string>();
                foreach (string file in fileInclusion)
                {
                    string fileName = filesTree.GetElement(file);
                    // Each entry maps the file name as listed to its full path inside the
                    // workspace.
                    fileNames.Add(fileName, value.WorkspaceInfo.Path + System.IO.Path.DirectorySeparatorChar + fileName);
                }
                // The archive is written into the workspace next to package.yaml.
                Archive.Tgz.Compress(value.WorkspaceInfo.Path + System.IO.Path.DirectorySeparatorChar + "package.download", fileNames);
            }
}   
    }
}
