/*
 * Turns a user build description into a package archive. For each Data.Build whose tree declares
 * the USER_V2 api version, OnNext assembles a package tree and has the batch engine produce batch
 * files for the installation, update and delete sections. It then copies the referenced files into
 * a build workspace and compresses them into package.jalvabex in the current directory. OnNext
 * keeps the created workspace manager in a field and sets a flag, so that OnCompleted can clean up
 * afterwards. The order of the sections matters, because each generated batch file is added to
 * includes.files before the next section builds its imports.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Mivavia.Workspace;
using Mivavia.Fio;
using Mivavia.Jalvabex.Data;
using Mivavia.Project.BatchEngine;
using Mivavia.Logging;
using Mivavia.Archive;
using File = System.IO.File;

namespace Mivavia.Jalvabex.Observer.Build
{
    /// <summary>
    /// main build engine.
    /// </summary>
    public class V2 : IObserver<Data.Build>
    {
        private Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// Manager of the build workspace. It is replaced on each accepted OnNext, so OnCompleted
        /// cleans up only the manager from the latest build.
        /// </summary>
        private Workspace.Manager Workspace;
        /// <summary>
        /// Set once a build passes the api version check and never reset.
        /// </summary>
        private bool working = false;

        /// <summary>
        /// Runs the workspace cleanup at the end of the stream. The working guard keeps a stream
        /// with no accepted builds from touching the unset Workspace field.
        /// </summary>
        public void OnCompleted()
        {
            if (working)
            {
                Workspace.Cleanup();
                Log.Info("jalvabex", "Cleanup Workspace.");
            }
            
        }

        /// <summary>
        /// Errors from the source are ignored, and no cleanup happens on this path.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Builds one package from the user tree in value.Tree, and reads the workspace path,
        /// housekeeping flag and plugins folder from value.Config. The outcome is reported through
        /// the log or through exceptions from file operations, not through a return value. An
        /// invalid logo ends the call early, after the workspace has already been created.
        /// </summary>
        public void OnNext(Data.Build value)
        {
            // Trees with any other api version are ignored and leave working unchanged.
            if (value.Tree.GetElement("apiversion") != FileDefinition.USER_V2)
            {
                return;
            }
            working = true;
            Workspace = new Workspace.Manager(value.Config.GetSpecWorkspace().FullName, Convert.ToBoolean(value.Config.GetSpecHousekeeping()));
            // ws.Path is the root where package.yaml, the copied include files and the archive are
            // assembled. The batch engine workspace is nested under it below.
            Workspace.Info ws = Workspace.Create("build");
            
            Log.Info("jalvabex", "create package file");
            /*
             * build process ...
             */
            ITree package = new Tree();
            // All three batch trees are created up front because each section later sets the
            // import of every one of them. Only the tree of the section being processed is written
            // at that point.
            ITree installation = new Tree();
            ITree update = new Tree();
            ITree delete = new Tree();
            /*
             * build package
             */
            package.SetElement("apiversion", FileDefinition.PACKAGE_V4);
            package.SetElement("name", value.Tree.GetElement("name").ToLower());
            package.SetElement("description", value.Tree.GetElement("description"));
            package.SetElement("version", value.Tree.GetElement("version"));
            // Any key that contains docs anywhere enters this branch, but the value is then read
            // from the exact top-level key docs. A relative path is checked against the current
            // directory, and a missing file only warns and leaves docs out of the package.
            if(value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("docs")) != null)
            {
                string docs = value.Tree.GetElement("docs");
                if (File.Exists(docs))
                {
                    package.SetElement("docs", docs);
                }
                else
                {
                    Log.Warning("jalvabex", $"file {docs} not found.");
                }                
            }
            // Records whether the logo passed the signature check. It gates both the logo entry in
            // package.yaml and the logo's copy into the archive.
            bool logoPNG = false;
            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null)
            {
                string logo = value.Tree.GetElement("logo");
                if (File.Exists(logo))
                {
                    using (FileStream fs = new FileStream(logo, FileMode.Open, FileAccess.Read))
                    {
                        // A file shorter than the eight signature bytes is rejected. The return
                        // ends the whole build, so no package.yaml or archive is produced.
                        if (fs.Length < 8)
                        {
                            Log.Error("default", "Package contains a logo wich isn't a valid PNG file.");
                            return;
                        }
                        byte[] data = new byte[8];
                        fs.Read(data, 0, 8);
                        // The first eight bytes must equal the PNG file signature. Any mismatch
                        // aborts the build the same way a too-short file does.
                        if (
                            data[0] != 0x89 ||
                            data[1] != 0x50 ||
                            data[2] != 0x4E ||
                            data[3] != 0x47 ||
                            data[4] != 0x0D ||
                            data[5] != 0x0A ||
                            data[6] != 0x1A ||
                            data[7] != 0x0A
                        )
                        {
                            Log.Error("default", "Package contains a logo wich isn't a valid PNG file.");
                            return;
                        }
                        logoPNG = true;
                    }                    
                }
                else
                {
                    // A missing logo file only warns. logoPNG stays false, so the logo is neither
                    // listed in package.yaml nor archived.
                    Log.Warning("jalvabex", $"file {logo} not found.");
                }
            }
            // The key test repeats the one above, so logoPNG alone decides: it can only be true
            // inside that branch.
            if ((value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null) && logoPNG)
            {
                package.SetElement("logo", $"{value.Tree.GetElement("logo")}");                
            }
            //
            // containers
            //
            IFile fileWriter = new Fio.File();

            // batchWorkspace lives inside ws.Path, and the batch engine action gets its own
            // manager on the batchv3 workspace. Every generated batch.yaml, and every .batch file
            // copied after Build, is in wsBatchEngine.Path.
            DirectoryInfo plugins = value.Config.GetSpecPlugins();
            Workspace.Manager batchWorkspace = new Workspace.Manager(ws.Path, true);
            Workspace.Info wsBatchEngine = batchWorkspace.Create("batchv3");
            Project.BatchEngine.Action batchAction = new Project.BatchEngine.Action(plugins.FullName, new Workspace.Manager(wsBatchEngine.Path, true), new Tree());

            // When the user gives no includes, an empty subtree is added so the lookups under
            // "includes" below still find a node. Only the top-level property counts, not
            // installation.includes and the like.
            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "includes") == null)
            {
                Log.Debug1("jalvabex", "Property 'includes' does not exist.");
                package.SetSubTree("includes", new Tree());
            }
            else
            {
                package.SetSubTree("includes", value.Tree.GetSubTree("includes"));
                // This is a substring match, so any key under includes that contains containers
                // selects the rewrite. The rewrite itself reads the exact includes.containers
                // subtree.
                if (value.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
                    Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
                }
                else
                {
                    Log.Info("jalvabex", "rewrite container includes");
                    ITree containers = value.Tree.GetSubTree("includes.containers");
                    IList<string> keys = containers.GetAllKeys();
                    IList<string> containerKeys = new List<string>();
                    // Each container name is kept once, whatever the number of its leaf keys.
                    for (int counter = 0; counter < keys.Count; counter++)
                    {
                        // Keys of the subtree are dotted paths such as web.image and web.tag. The
                        // first segment is the container name, so both of these keys give web.
                        string containerName = keys[counter].Split('.')[0];
                        if (!containerKeys.Contains(containerName)) containerKeys.Add(containerName);
                    }
                    foreach (string containerKey in containerKeys)
                    {
                        // Each container needs an image element. The tag is read only for the
                        // debug log below.
                        string image = containers.GetSubTree(containerKey).GetElement("image");
                        string tag = containers.GetSubTree(containerKey).GetElement("tag");
                        // replace the repository ... add the default docker.io library
                        // docker.io/cupcake
                        string repository = "";
                        Log.Info("jalvabex", $"from: {image}");

                        // Examples: "nginx" and "docker.io/nginx" become "docker.io/library/nginx",
                        // while "quay.io/org/app" and "docker.io/bitnami/redis" stay as they are.
                        // The tag is never rewritten.
                        if (image.Contains("/"))
                        {
                            string[] imageParts = image.Split("/");
                            string[] repositoryParts = imageParts.SkipLast(1).ToArray();
                            // The docker.io test is a substring match on the first segment, so
                            // index.docker.io/nginx also becomes docker.io/library/nginx. With
                            // three or more segments, everything before the last one is kept:
                            // ghcr.io/team/app gets the repository ghcr.io/team.
                            if (imageParts[0].Contains("docker.io") && imageParts.Length == 2)
                            {
                                repository = "docker.io/library";
                            }
                            else
                            {
                                repository = string.Join("/", repositoryParts);
                            }                            
                            // The last segment is reattached to the chosen repository. For a
                            // two-segment name outside docker.io, such as quay.io/app, the result
                            // equals the input.
                            image = imageParts.Last();
                            image = $"{repository}/{image}";
                        }
                        else
                        {
                            repository = "docker.io/library";
                            image = $"{repository}/{image}";
                        }
                        // The rewritten image is stored in the package copy of includes. The
                        // section imports below copy containers from that package subtree, so they
                        // see the rewritten names.
                        Log.Info("jalvabex", $"rewrite to: {image}");
                        Log.Debug1("jalvabex", containerKey);
                        Log.Debug1("jalvabex", image);
                        Log.Debug1("jalvabex", tag);
                        package.SetElement(new[] { "includes", "containers", containerKey, "image" }, image);
                    }

                }
            }

            // Makes sure the package tree has an includes node before the includes.files lookup
            // below.
            if (package.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
            {
                Log.Debug1("jalvabex", "Property 'includes' does not exist.");
                ITree includes = new Tree();
                package.SetSubTree("includes", includes);
            }

            // Guarantees that includes.files exists and maps the key package to package.yaml,
            // whether or not the user listed files. The copy loop later skips this key because
            // package.yaml is written directly into the workspace.
            if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
            {
                Log.Debug1("jalvabex", "Property 'includes.files' does not exist.");
                ITree files = new Tree();
                files.SetElement("package", "package.yaml");
                package.SetSubTree("includes.files", files);
            }
            else
            {
                Log.Info("jalvabex", "add package.yaml to includes.files");
                package.SetElement("includes.files.package", "package.yaml");
            }

            // Only logs here; no containers node is created when none are listed.
            if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                Log.Debug1("jalvabex", "Property 'includes.files' does not exist.");
            }

            //
            // installation
            //

            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
            {
                Log.Debug1("jalvabex", "Property 'installation' does not exist.");
            }
            else
            {
                installation.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
                installation.SetElement("name", "installation");
                installation.SetElement("description", value.Tree.GetElement("description"));
                installation.SetElement("version", value.Tree.GetElement("version"));
                // package.yaml refers to the generated batch only by file name, through
                // installation.batchengine.file. The file itself is added to includes.files after
                // Build has run.
                Tree batchEngineFile = new Tree();
                batchEngineFile.SetElement("file", "installation.batch");
                Tree extensionInstallation = new Tree();
                extensionInstallation.SetSubTree("batchengine", batchEngineFile);
                package.SetSubTree("installation", extensionInstallation);

                Tree installationImport = new Tree();
                // When the section has its own includes, only the listed files and containers are
                // imported. Otherwise every entry of includes.files is imported.
                if (value.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
                {
                    ITree installationIncludes = new Tree();
                    // If reading installation.includes fails, the error is logged and the empty
                    // tree is kept for the GetList calls below.
                    try
                    {
                        installationIncludes = value.Tree.GetSubTree("installation.includes");
                    }
                    catch (Exception)
                    {
                        Log.Error("error", "Installation includes can not be found.");
                    }                    

                    if (value.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                    {
                        // need to change the path for the packages, have to be outer path and add the install batch file path other package.yaml is/should be new created.
                        IList<object> names = installationIncludes.GetList("files");
                        // Each listed name is a key of the package's includes.files, not a path.
                        // Its value is prefixed with ../ so the batch built in the batchv3 folder
                        // points one level up. For example, the key config with the value
                        // conf/app.yaml is imported as ../conf/app.yaml.
                        ITree importFiles = new Tree();
                        foreach (dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree files = package.GetSubTree("includes.files");
                            string path = files.GetElement(index);
                            importFiles.SetElement(index, $"../{path}");
                        }
                        installationImport.SetSubTree("files", importFiles);
                    }
                    // This test matches container as a substring, so a containers list enables it.
                    // Each named container's subtree is copied from the package, with its image
                    // already rewritten.
                    if (value.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                    {
                        IList<object> names = installationIncludes.GetList("containers");
                        ITree importContainers = new Tree();
                        foreach (dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree container = package.GetSubTree("includes.containers").GetSubTree(index);
                            importContainers.SetSubTree(index, container);
                        }
                        installationImport.SetSubTree("containers", importContainers);
                    }
                }
                else
                {
                    // Without section includes, every file listed so far is imported. Because
                    // includes.files always holds package.yaml at this point, the import contains
                    // it too.
                    ITree files = package.GetSubTree("includes.files");
                    ITree importFiles = new Tree();
                    IList<string> keys = files.GetAllKeys();
                    foreach (string key in keys)
                    {
                        Log.Debug1("jalvabex", key);
                        string path = files.GetElement(key);
                        importFiles.SetElement(key, $"../{path}");
                    }
                    installationImport.SetSubTree("files", importFiles);
                }
                Log.Debug1("jalvabex", "import");
                // The same import is given to all three batch trees. The update and delete
                // sections overwrite it if they run, but this installation tree is written below
                // before that can happen.
                installation.SetSubTree("import", installationImport);
                update.SetSubTree("import", installationImport);
                delete.SetSubTree("import", installationImport); // update and delete with the same import

                // This repeats the condition of the enclosing branch, so it always holds here. The
                // user's installation.tasks list becomes the run list of the batch.
                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) != null)
                {
                    ITree installationRun = value.Tree.GetSubTree("installation");
                    installation.SetList("run", installationRun.GetList("tasks"));
                }

                // batch.yaml in the batch workspace is shared by all three sections. Each section
                // writes its own tree there, and Build then reads it back through a stream.
                fileWriter.Writer.Write(wsBatchEngine.Path + "/batch.yaml", installation);
                using FileStream ifs = File.OpenRead(wsBatchEngine.Path + "/batch.yaml");
                batchAction.Build(ifs);
                ifs.Close();
                // File.Copy without overwrite throws if installation.batch already exists one
                // level up. Registering installationBatch only after the import was built keeps it
                // out of the installation import, but puts it into the default import of update
                // and delete.
                File.Copy(wsBatchEngine.Path + "/installation.batch", wsBatchEngine.Path + "/../installation.batch");
                package.SetElement("includes.files.installationBatch", "installation.batch");
            }

            // Same steps as the installation section, using update names. When update has no
            // includes, its import also contains installation.batch, because that entry was added
            // to includes.files above.
            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) == null)
            {
                Log.Debug1("jalvabex", "Property 'update' does not exist.");
            }
            else
            {
                update.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
                update.SetElement("name", "update");
                update.SetElement("description", value.Tree.GetElement("description"));
                update.SetElement("version", value.Tree.GetElement("version"));
                Tree batchEngineFile = new Tree();
                batchEngineFile.SetElement("file", "update.batch");
                Tree extensionUpdate = new Tree();
                extensionUpdate.SetSubTree("batchengine", batchEngineFile);
                package.SetSubTree("update", extensionUpdate);

                Tree updateImport = new Tree();
                if (value.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
                {
                    ITree updateIncludes = new Tree();
                    try
                    {
                        updateIncludes = value.Tree.GetSubTree("update.includes");
                    }
                    catch (Exception)
                    {
                        Log.Error("error", "Update includes can not be found.");
                    }

                    if (value.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                    {
                        // need to change the path for the packages, have to be outer path and add the install batch file path other package.yaml is/should be new created.
                        IList<object> names = updateIncludes.GetList("files");
                        ITree importFiles = new Tree();
                        foreach(dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree files = package.GetSubTree("includes.files");
                            string path = files.GetElement(index);
                            importFiles.SetElement(index, $"../{path}");
                        }
                        updateImport.SetSubTree("files", importFiles);
                    }
                    if (value.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                    {
                        IList<object> names = updateIncludes.GetList("containers");
                        ITree importContainers = new Tree();
                        foreach (dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree container = package.GetSubTree("includes.containers").GetSubTree(index);
                            importContainers.SetSubTree(index, container);
                        }
                        updateImport.SetSubTree("containers", importContainers);
                    }
                }
                else
                {
                    ITree files = package.GetSubTree("includes.files");
                    ITree importFiles = new Tree();
                    IList<string> keys = files.GetAllKeys();
                    foreach (string key in keys)
                    {
                        Log.Debug1("jalvabex", key);
                        string path = files.GetElement(key);
                        importFiles.SetElement(key, $"../{path}");
                    }
                    updateImport.SetSubTree("files", importFiles);
                }
                Log.Debug1("jalvabex", "import");
                // The installation tree has already been written by now, so overwriting its import
                // does not change installation.batch.
                installation.SetSubTree("import", updateImport);
                update.SetSubTree("import", updateImport);
                delete.SetSubTree("import", updateImport);

                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) != null)
                {
                    ITree updateRun = value.Tree.GetSubTree("update");
                    update.SetList("run", updateRun.GetList("tasks"));
                }

                fileWriter.Writer.Write(wsBatchEngine.Path + "/batch.yaml", update);
                using FileStream ufs = File.OpenRead(wsBatchEngine.Path + "/batch.yaml");
                batchAction.Build(ufs);
                ufs.Close();
                // Copies update.batch beside package.yaml and registers it afterwards. As a
                // result, a delete section without includes imports both installationBatch and
                // updateBatch.
                File.Copy(wsBatchEngine.Path + "/update.batch", wsBatchEngine.Path + "/../update.batch");
                package.SetElement("includes.files.updateBatch", "update.batch");
            }

            // Same steps again, using delete names.
            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("delete")) == null)
            {
                Log.Debug1("jalvabex", "Property 'delete' does not exist.");
            }
            else
            {
                delete.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
                delete.SetElement("name", "delete");
                delete.SetElement("description", value.Tree.GetElement("description"));
                delete.SetElement("version", value.Tree.GetElement("version"));
                Tree batchEngineFile = new Tree();
                batchEngineFile.SetElement("file", "delete.batch");
                Tree extensionDelete = new Tree();
                extensionDelete.SetSubTree("batchengine", batchEngineFile);
                package.SetSubTree("delete", extensionDelete);

                Tree deleteImport = new Tree();
                if (value.Tree.GetSubTree("delete").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
                {
                    ITree deleteIncludes = new Tree();
                    try
                    {
                        deleteIncludes = value.Tree.GetSubTree("delete.includes");
                    }
                    catch (Exception)
                    {
                        Log.Error("error", "Delete includes can not be found.");
                    }

                    if (value.Tree.GetSubTree("delete.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                    {
                        // need to change the path for the packages, have to be outer path and add the install batch file path other package.yaml is/should be new created.
                        IList<object> names = deleteIncludes.GetList("files");
                        ITree importFiles = new Tree();
                        foreach (dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree files = package.GetSubTree("includes.files");
                            string path = files.GetElement(index);
                            importFiles.SetElement(index, $"../{path}");
                        }
                        deleteImport.SetSubTree("files", importFiles);
                    }
                    if (value.Tree.GetSubTree("delete.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                    {
                        IList<object> names = deleteIncludes.GetList("containers");
                        ITree importContainers = new Tree();
                        foreach (dynamic current in names)
                        {
                            string index = (string)current;
                            Log.Debug1("jalvabex", index);
                            ITree container = package.GetSubTree("includes.containers").GetSubTree(index);
                            importContainers.SetSubTree(index, container);
                        }
                        deleteImport.SetSubTree("containers", importContainers);
                    }
                }
                else
                {
                    ITree files = package.GetSubTree("includes.files");
                    ITree importFiles = new Tree();
                    IList<string> keys = files.GetAllKeys();
                    foreach (string key in keys)
                    {
                        Log.Debug1("jalvabex", key);
                        string path = files.GetElement(key);
                        importFiles.SetElement(key, $"../{path}");
                    }
                    deleteImport.SetSubTree("files", importFiles);
                }
                Log.Debug1("jalvabex", "import");
                // If the other two sections ran, their trees were already written, so only the
                // delete batch uses this import.
                installation.SetSubTree("import", deleteImport);
                update.SetSubTree("import", deleteImport);
                delete.SetSubTree("import", deleteImport);

                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("delete")) != null)
                {
                    ITree deleteRun = value.Tree.GetSubTree("delete");
                    delete.SetList("run", deleteRun.GetList("tasks"));
                }

                fileWriter.Writer.Write(wsBatchEngine.Path + "/batch.yaml", delete);
                using FileStream fs = File.OpenRead(wsBatchEngine.Path + "/batch.yaml");
                batchAction.Build(fs);
                fs.Close();
                File.Copy(wsBatchEngine.Path + "/delete.batch", wsBatchEngine.Path + "/../delete.batch");
                // The nested batch workspace is cleaned only in this branch, after the last Build
                // and copy.
                batchWorkspace.Cleanup();
                package.SetElement("includes.files.deleteBatch", "delete.batch");
            }

            Log.Debug1("jalvabex", $"Create package inside workspace folder. {ws.Path}");
            // package.yaml is written after all three sections have added their batch entries, so
            // its includes.files lists every generated batch file.
            fileWriter.Writer.Write(ws.Path + "/package.yaml", package);
            // Copies the user's include files from the current directory into the workspace,
            // keeping their relative paths. It reads the user tree, not the package, so the
            // generated batch files are not copied here.
            if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "includes") != null)
            {
                if(value.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                {
                    ITree includesFiles = value.Tree.GetSubTree("includes.files");
                    
                    foreach (string key in includesFiles.GetAllKeys())
                    {
                        // The package entry is skipped because package.yaml was written just
                        // above.
                        if (key != "package")
                        {
                            string includesBuildFile = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + includesFiles.GetElement(key);
                            string includesExtensionFile = ws.Path + Path.DirectorySeparatorChar + includesFiles.GetElement(key);
                            // Copy without overwrite throws if a file of the same name already
                            // exists in the workspace; a file in a subfolder gets that folder first.
                            Directory.CreateDirectory(Path.GetDirectoryName(includesExtensionFile));
                            System.IO.File.Copy(includesBuildFile, includesExtensionFile);
                        }
                    }
                }
            }
            // Maps each file value in includes.files to its path in the workspace. Dictionary.Add
            // throws ArgumentException when two keys share a value, and also when docs or logo
            // already appear among the files.
            if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
            {
                ITree includesFiles = package.GetSubTree("includes.files");
                IList<string> keys = includesFiles.GetAllKeys();
                Dictionary<string, string> files = new Dictionary<string, string>();
                foreach (string key in keys)
                {
                    string fileValue = includesFiles.GetElement(key);
                    files.Add(fileValue, $"{ws.Path}{Path.DirectorySeparatorChar}{fileValue}");
                }
                // docs is copied only here, from the current directory. File.Copy throws if a file
                // of the same name was already copied by the include loop.
                if (package.GetAllKeys().FirstOrDefault(s => s.Contains("docs")) != null)
                {
                    string docsFile = package.GetElement("docs");
                    files.Add(docsFile, $"{ws.Path}{Path.DirectorySeparatorChar}{docsFile}");
                    File.Copy($"{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}{docsFile}", $"{ws.Path}{Path.DirectorySeparatorChar}{docsFile}");
                }
                // logoPNG gates the logo here as it does for package.yaml. The copy and the map
                // entry follow the same rules as for docs.
                if ((package.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null) && logoPNG)
                {
                    string logoFile = package.GetElement("logo");
                    files.Add(logoFile, $"{ws.Path}{Path.DirectorySeparatorChar}{logoFile}");
                    File.Copy($"{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}{logoFile}", $"{ws.Path}{Path.DirectorySeparatorChar}{logoFile}");
                }
                // The archive is built inside the workspace first and then copied out, overwriting
                // any earlier package.jalvabex in the current folder.
                Tgz.Compress($"{ws.Path}{Path.DirectorySeparatorChar}package.jalvabex", files);
                File.Copy($"{ws.Path}{Path.DirectorySeparatorChar}package.jalvabex", $"{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}package.jalvabex", true);
            }


            // Existence of package.jalvabex in the current folder is the only success check; a file
            // left from an earlier build also passes it.
            if (File.Exists($"{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}package.jalvabex"))
            {
                Log.Info("jalvabex", $"Package created. Location is {Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}package.jalvabex");
            }
            else
            {
                Log.Error("jalvabex", "Package build failing. Missing package.jalvabex after build.");
            }
        }
    }
}
