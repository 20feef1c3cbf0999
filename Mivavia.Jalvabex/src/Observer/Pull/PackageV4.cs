/*
 * Handles each pull notification for packages whose apiversion equals FileDefinition.PACKAGE_V4
 * and prepares the package workspace from it. The optional install, update and delete batch
 * archives are each extracted into their own workspace. In each, the container images in
 * batch.yaml get the registry prefix before the batch is built, and the produced batch file is
 * copied one folder up. For package.yaml, every container image is pulled, retagged under the
 * registry and pushed with podman, and then rewritten in the file. Listed files, docs and logo are
 * then packed into package.download. Two static helpers check image arguments and keep archived
 * paths inside the workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using Mivavia.Jalvabex.Data;
using Mivavia.Container;
using Mivavia.Logging;

using Mivavia.Archive;
using Mivavia.Workspace;

namespace Mivavia.Jalvabex.Observer.Pull
{
    public class PackageV4 : IObserver<Mivavia.Jalvabex.Data.Pull>
    {
        /// <summary>
        /// Shared logger singleton, so all observers write through the same manager.
        /// </summary>
        private Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// Nothing to finish at the end of the sequence, because each pull is fully handled inside
        /// OnNext.
        /// </summary>
        public void OnCompleted()
        {
        }

        /// <summary>
        /// Only the message is logged; the observer keeps no per-pull state that would need
        /// resetting.
        /// </summary>
        public void OnError(Exception error)
        {
            Log.Error(group: "pull", data: "Pullv4 Observer Error: " + error.Message);
        }

        /// <summary>
        /// Runs in this order: version check, batch extraction, rewrite and build of each batch,
        /// copy of the batch outputs, workspace cleanup, then podman retagging of package.yaml and
        /// the files archive. A failure in the podman phase returns early, and everything after it
        /// is skipped.
        /// </summary>
        public void OnNext(Mivavia.Jalvabex.Data.Pull value)
        {
            // Any other apiversion returns before any file is read or written, so several package
            // observers can receive the same pull.
            if (value.PackageTree.GetElement("apiversion") != FileDefinition.PACKAGE_V4)
            {
                Log.Debug1(group: "pull", data: "Pullv4 Observer does not match with package");
                return;
            }

            // Guarantees exactly one slash before the image name, e.g. "myreg" and "myreg/" both
            // give "myreg/", so "app/web" later becomes "myreg/app/web".
            string registry = value.Registry;
            if (!value.Registry.EndsWith("/"))
            {
                registry += "/";
            }

            #region Variables

            // All four paths sit directly in the pulled package workspace, and the three batch
            // names are fixed.
            string packagePath = value.WorkspaceInfo.Path + "/package.yaml";
            string installationBatchPath = value.WorkspaceInfo.Path + "/installation.batch";
            string updateBatchPath = value.WorkspaceInfo.Path + "/update.batch";
            string deleteBatchPath = value.WorkspaceInfo.Path + "/delete.batch";
            #endregion Variables
            #region Worker
            // This manager creates the three batch subworkspaces below, and its Cleanup runs once
            // all batch work is done.
            Workspace.Manager ws = new Workspace.Manager(value.WorkspaceInfo.Path, true);
            // Placeholders only; each is replaced by the extracted workspace when its batch file
            // exists, and its Path is read only under the matching flag.
            Workspace.Info createBatchSpace = new Workspace.Info("installBatch", "", "");
            Workspace.Info updateBatchSpace = new Workspace.Info("updateBatch", "", "");
            Workspace.Info deleteBatchSpace = new Workspace.Info("deleteBatch", "", "");

            // The flags are set once from file existence, and every later batch step (extract,
            // rewrite, build, copy) checks the same flag.
            bool create = false;
            bool update = false;
            bool delete = false;
            if (File.Exists(installationBatchPath))
            {
                create = true;
            }
            if (File.Exists(updateBatchPath))
            {
                update = true;
            }
            if (File.Exists(deleteBatchPath))
            {
                delete = true;
            }

            // All present archives are extracted before any batch is rewritten or built.
            if( create == true)
            {
                createBatchSpace = ws.CreateAndExtractTgz("installbatch", File.OpenRead(installationBatchPath));
            }
            else
            {
                Log.Debug1(group: "pull", data: "no install batch file");
            }
            if(update == true)
            {
                updateBatchSpace = ws.CreateAndExtractTgz("updateBatch", File.OpenRead(updateBatchPath));
            }
            else
            {
                Log.Debug1(group: "pull", data: "no update batch file");
            }
            if (delete == true)
            {
                deleteBatchSpace = ws.CreateAndExtractTgz("deleteBatch", File.OpenRead(deleteBatchPath));
            }
            else
            {
                Log.Debug1(group: "pull", data: "no delete batch file");
            }
            if (create == true)
            {
                Log.Debug1(group: "pull", data: "Workspace: batch" + createBatchSpace.Path);
                // batch.yaml is expected at the top of the extracted archive; reading it fails if
                // the archive lacks it.
                string batchpath = createBatchSpace.Path + "/batch.yaml";

                #region Rewrite includes
                Fio.IFile fileBatch = new Fio.File();
                fileBatch.Reader.Read(batchpath);

                // Passes when any key under import contains the text "containers", not only an
                // exact "containers" key.
                if (fileBatch.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info(group: "pull", data: "Property 'includes.containers' does not exist.");
                }
                else
                {
                    Log.Info(group: "pull", data: "rewrite container includes");
                    // Keys of this subtree come back as dotted paths, e.g. "web.image", "web.tag",
                    // "db.image", which the loop below reduces to "web" and "db".
                    Fio.ITree containers = fileBatch.Tree.GetSubTree("import.containers");
                    IList<string> listOfKeys = containers.GetAllKeys();
                    IList<string> listOfContainers = new List<string>();
                    // Every key is cut at the first dot to get the container name, and each name is
                    // kept once, whatever the number of keys of its container.
                    for (int i = 0; i < listOfKeys.Count; i++)
                    {
                        string name = listOfKeys[i].Split('.')[0];                        
                        if (!listOfContainers.Contains(name)) listOfContainers.Add(name);
                    }

                    foreach (string containerName in listOfContainers)
                    {
                        //Image
                        string imageToRetag = containers.GetSubTree(containerName).GetElement("image");
                        //tag
                        string imageTagToRetag = containers.GetSubTree(containerName).GetElement("tag");
                        Log.Info(group: "pull", data: "from: " + imageToRetag);

                        // Only the image gets the registry prefix; the tag is left as it is in
                        // batch.yaml.
                        imageToRetag = registry + imageToRetag;

                        Log.Info(group: "pull", data: "rewrite to: " + imageToRetag);
                        fileBatch.Tree.SetElement(new string[] { "import", "containers", containerName, "image" }, imageToRetag);
                    }
                    // Written back before the build below opens the file, so the build sees the
                    // prefixed images.
                    fileBatch.Writer.Write(batchpath, fileBatch.Tree);
                }
                #endregion Rewrite includes

                // Each build gets the spec plugins location from the pull's config, a manager
                // rooted at the extracted batch workspace and a fresh empty tree.
                Project.BatchEngine.Action buildAction = new Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Workspace.Manager(createBatchSpace.Path, true), new Fio.Tree());
                using FileStream filestream = System.IO.File.OpenRead(batchpath);
                // Reads the rewritten batch.yaml from the stream.
                buildAction.Build(filestream);
                // The using declaration disposes the stream again at the end of the block, after
                // this explicit Close.
                filestream.Close();
            }
            // Same extract-rewrite-build steps as the install batch, on the update workspace.
            if(update == true)
            {
                Log.Debug1(group: "pull", data: "Workspace: batch" + updateBatchSpace.Path);
                string batchpath = updateBatchSpace.Path + "/batch.yaml";

                #region Rewrite includes
                Fio.IFile fileBatch = new Fio.File();
                fileBatch.Reader.Read(batchpath);

                if (fileBatch.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info(group: "pull", data: "Property 'includes.containers' does not exist.");
                }
                else
                {
                    Log.Info(group: "pull", data: "rewrite container includes");
                    Fio.ITree containers = fileBatch.Tree.GetSubTree("import.containers");
                    IList<string> listOfKeys = containers.GetAllKeys();
                    IList<string> listOfContainers = new List<string>();
                    // Each container name kept once, as for the install batch.
                    for (int i = 0; i < listOfKeys.Count; i++)
                    {
                        string name = listOfKeys[i].Split('.')[0];
                        if (!listOfContainers.Contains(name)) listOfContainers.Add(name);
                    }

                    foreach (string containerName in listOfContainers)
                    {
                        //Image
                        string imageToRetag = containers.GetSubTree(containerName).GetElement("image");
                        //tag
                        string imageTagToRetag = containers.GetSubTree(containerName).GetElement("tag");
                        Log.Info(group: "pull", data: "from: " + imageToRetag);

                        imageToRetag = registry + imageToRetag;

                        Log.Info(group: "pull", data: "rewrite to: " + imageToRetag);
                        fileBatch.Tree.SetElement(new string[] { "import", "containers", containerName, "image" }, imageToRetag);
                    }
                    fileBatch.Writer.Write(batchpath, fileBatch.Tree);
                }
                #endregion Rewrite includes

                Project.BatchEngine.Action buildAction = new Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Workspace.Manager(updateBatchSpace.Path, true), new Fio.Tree());
                {
                    using FileStream filestream = System.IO.File.OpenRead(batchpath);
                    buildAction.Build(filestream);
                    filestream.Close();
                }
            }
            // Same steps again for the delete batch; the three builds run in the order install,
            // update, delete.
            if (delete == true)
            {
                Log.Debug1(group: "pull", data: "Workspace: batch" + deleteBatchSpace.Path);
                string batchpath = deleteBatchSpace.Path + "/batch.yaml";

                #region Rewrite includes
                Fio.IFile fileBatch = new Fio.File();
                fileBatch.Reader.Read(batchpath);

                if (fileBatch.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info(group: "pull", data: "Property 'includes.containers' does not exist.");
                }
                else
                {
                    Log.Info(group: "pull", data: "rewrite container includes");
                    Fio.ITree containers = fileBatch.Tree.GetSubTree("import.containers");
                    IList<string> listOfKeys = containers.GetAllKeys();
                    IList<string> listOfContainers = new List<string>();
                    // Each container name kept once, as for the install batch.
                    for (int i = 0; i < listOfKeys.Count; i++)
                    {
                        string name = listOfKeys[i].Split('.')[0];
                        if (!listOfContainers.Contains(name)) listOfContainers.Add(name);
                    }

                    foreach (string containerName in listOfContainers)
                    {
                        //Image
                        string imageToRetag = containers.GetSubTree(containerName).GetElement("image");
                        //tag
                        string imageTagToRetag = containers.GetSubTree(containerName).GetElement("tag");
                        Log.Info(group: "pull", data: "from: " + imageToRetag);

                        imageToRetag = registry + imageToRetag;

                        Log.Info(group: "pull", data: "rewrite to: " + imageToRetag);
                        fileBatch.Tree.SetElement(new string[] { "import", "containers", containerName, "image" }, imageToRetag);
                    }
                    fileBatch.Writer.Write(batchpath, fileBatch.Tree);
                }
                #endregion Rewrite includes
                Project.BatchEngine.Action buildAction = new Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Workspace.Manager(deleteBatchSpace.Path, true), new Fio.Tree());
                {
                    using FileStream filestream = System.IO.File.OpenRead(batchpath);
                    buildAction.Build(filestream);
                    filestream.Close();
                }
            }
            // Each copy runs only after all three builds. It overwrites any file of the same name
            // in the parent folder of the extracted batch workspace.
            if (create == true)
            {
                System.IO.File.Copy(createBatchSpace.Path + "/installation.batch", createBatchSpace.Path + "/../installation.batch", true);
            }
            if(update == true)
            {
                System.IO.File.Copy(updateBatchSpace.Path + "/update.batch", updateBatchSpace.Path + "/../update.batch", true);
            }
            if (delete == true)
            {
                System.IO.File.Copy(deleteBatchSpace.Path + "/delete.batch", deleteBatchSpace.Path + "/../delete.batch", true);
            }

            // Called after the copies, which still read from the batch workspaces this manager
            // created.
            ws.Cleanup();
            #endregion Worker

            #region Rewrite includes
            Log.Debug1(group: "pull", data: "package.yaml registry retag");
            Fio.IFile file = new Fio.File();
            // package.yaml is reread from disk here, so later writes start from its current
            // content.
            file.Reader.Read(packagePath);
            {
                // With no container includes nothing is rewritten, and the files archive below is
                // still built.
                if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info(group: "jalvabex", data: "Property 'includes.containers' does not exist.");
                }
                else
                {
                    // Unlike the batches, each image here is also pulled, retagged and pushed, and
                    // only then rewritten in the file.
                    Log.Info(group: "pull", data: "rewrite container includes");
                    Fio.ITree containers = file.Tree.GetSubTree("includes.containers");
                    IList<string> listOfKeys = containers.GetAllKeys();
                    IList<string> listOfContainers = new List<string>();
                    // One podman manager serves all containers of this package.
                    PodmanManager podman = new PodmanManager();
                    // Each container name kept once, as for the batches.
                    for (int i = 0; i < listOfKeys.Count; i++)
                    {
                        string name = listOfKeys[i].Split('.')[0];
                        if (!listOfContainers.Contains(name)) listOfContainers.Add(name);
                    }

                    foreach (string containerName in listOfContainers)
                    {
                        //Image
                        string imageToRetag = containers.GetSubTree(containerName).GetElement("image");
                        //tag
                        string imageTagToRetag = containers.GetSubTree(containerName).GetElement("tag");
                        Log.Info(group: "pull", data: "from: " + imageToRetag);

                        // Kept apart from imageToRetag because the pull uses the old name and the
                        // tag and push use the new one.
                        string newImage = registry + imageToRetag;

                        Log.Info(group: "jalvabex", data: "Try to process docker image");

                        // Checked for every container. A missing podman returns from OnNext, so
                        // package.yaml is not written and package.download is not built.
                        if (!podman.CheckPodman())
                        {
                            Log.Warning(group: "pull", data: "Podman installation required.");
                            return;
                        }
                        else
                        {
                            try
                            {
                                // All three values must pass before any command runs. A rejected
                                // value returns like a missing podman, and images pushed for
                                // earlier containers stay pushed.
                                if (!IsSafeImageArgument(imageToRetag) || !IsSafeImageArgument(imageTagToRetag) || !IsSafeImageArgument(newImage))
                                {
                                    Log.Warning(group: "pull", data: "Invalid image reference: " + imageToRetag);
                                    return;
                                }

                                // With image "app/web", tag "1.2" and registry "myreg/" the three
                                // commands are "pull app/web:1.2", "tag app/web:1.2
                                // myreg/app/web:1.2" and "push myreg/app/web:1.2".
                                string pullCommand = "pull " + imageToRetag + ":" + imageTagToRetag;
                                Log.Debug1(group: "jalvabex", data: pullCommand);
                                string pull = podman.RunProcessString("podman", pullCommand);
                                Log.Info(group: "jalvabex", data: pull);

                                string tagCommand = "tag " + imageToRetag + ":" + imageTagToRetag + " " + newImage + ":" + imageTagToRetag;
                                Log.Debug1(group: "jalvabex", data: tagCommand);
                                string tag = podman.RunProcessString("podman", tagCommand);
                                Log.Info(group: "jalvabex", data: tag);

                                string pushCommand = "push " + newImage + ":" + imageTagToRetag;
                                Log.Debug1(group: "jalvabex", data: pushCommand);
                                string push = podman.RunProcessString("podman", pushCommand);
                                Log.Info(group: "jalvabex", data: push);
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the three podman calls ends the whole pull
                                // here, with the same skipped steps as the returns above.
                                Log.Error(group: "pull", data: "Podman response: " + ex.Message);
                                return;
                            }
                        }
                        Log.Info(group: "pull", data: "rewrite to: " + newImage);
                        // The tree changes only after the push for this container has completed
                        // without throwing.
                        file.Tree.SetElement(new string[] { "includes", "containers", containerName, "image" }, newImage);
                    }
                    // Reached only when every container went through, so package.yaml never holds
                    // a partial rewrite.
                    file.Writer.Write(packagePath, file.Tree);
                }

                // docs and logo are only archived when includes has a key containing "files";
                // without one, no package.download is made.
                if (file.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                {
                    #region Compress
                    Fio.ITree filesTree = file.Tree.GetSubTree("includes.files");
                    IList<string> filesList = filesTree.GetAllKeys();
                    // Key is the relative path as listed, used as the entry name, and value is the
                    // full path on disk.
                    Dictionary<string, string> toCompress = new Dictionary<string, string>();
                    foreach (string fileItem in filesList)
                    {
                        string relativeFilepath = filesTree.GetElement(fileItem);

                        Log.Debug1(group: "pull", data: "File to compress " + relativeFilepath);
                        // A listed path such as "../x" still forms a string here; the check below
                        // rejects it once it is resolved.
                        string filePath = value.WorkspaceInfo.Path + Path.DirectorySeparatorChar + relativeFilepath;
                        if (!IsInsideFolder(value.WorkspaceInfo.Path, filePath))
                        {
                            Log.Warning(group: "pull", data: "File outside of package workspace skipped: " + relativeFilepath);
                            continue;
                        }
                        // Dictionary.Add throws on a repeated key, so the same relative path
                        // listed twice, or reused as docs or logo, stops the archive step with an
                        // exception.
                        toCompress.Add(relativeFilepath, filePath);
                    }
                    // The docs path gets the same join and inside-workspace check as the listed
                    // files.
                    if (file.Tree.GetElement("docs") != null)
                    {
                        string docsPath = value.WorkspaceInfo.Path + Path.DirectorySeparatorChar + (string)file.Tree.GetElement("docs");
                        if (IsInsideFolder(value.WorkspaceInfo.Path, docsPath))
                        {
                            toCompress.Add((string)file.Tree.GetElement("docs"), docsPath);
                            Log.Debug1(group: "pull", data: "File to compress " + file.Tree.GetElement("docs"));
                        }
                        else
                        {
                            Log.Warning(group: "pull", data: "File outside of package workspace skipped: " + file.Tree.GetElement("docs"));
                        }
                    }
                    // The logo follows the same rule as docs.
                    if (file.Tree.GetElement("logo") != null)
                    {
                        string logoPath = value.WorkspaceInfo.Path + Path.DirectorySeparatorChar + (string)file.Tree.GetElement("logo");
                        if (IsInsideFolder(value.WorkspaceInfo.Path, logoPath))
                        {
                            toCompress.Add((string)file.Tree.GetElement("logo"), logoPath);
                            Log.Debug1(group: "pull", data: "File to compress " + file.Tree.GetElement("logo"));
                        }
                        else
                        {
                            Log.Warning(group: "pull", data: "File outside of package workspace skipped: " + file.Tree.GetElement("logo"));
                        }
                    }

                    // The archive goes into the workspace root, next to package.yaml.
                    Archive.Tgz.Compress(value.WorkspaceInfo.Path + Path.DirectorySeparatorChar + "package.download", toCompress);
                    #endregion Compress
                }


            }
            #endregion Rewrite includes
        }

        /// <summary>
        /// Null or empty passes. Otherwise the first character must be a letter, digit or
        /// underscore and the rest may only add ". _ / : @ -". A value with a space or a leading
        /// dash therefore fails, so each value stays a single word in the command strings built by
        /// concatenation.
        /// </summary>
        private static bool IsSafeImageArgument(string argument)
        {
            return string.IsNullOrEmpty(argument) || Regex.IsMatch(argument, @"^[A-Za-z0-9_][A-Za-z0-9._/:@-]*$");
        }

        /// <summary>
        /// Decides whether a path resolves into the base folder, so entries like "../secret" are
        /// left out of the archive.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            // The appended separator makes "/ws" become "/ws/", so a sibling such as "/ws2/a" does
            // not match. A null base is treated as empty.
            string root = Path.GetFullPath((baseFolder ?? "") + Path.DirectorySeparatorChar);
            string candidate = Path.GetFullPath(filePath);
            // Ordinal, hence case-sensitive. The candidate is already resolved, so "/ws/../etc/x"
            // compares as "/etc/x" and fails.
            return candidate.StartsWith(root, StringComparison.Ordinal);
        }
    }
}
