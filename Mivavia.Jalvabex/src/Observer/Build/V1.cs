/*
 * Turns a build description into an installable package archive, acting only on input trees whose
 * apiversion equals USER_V1. OnNext makes a "build" workspace, fills a package tree from the
 * user's fields and a batch tree from the installation section, writes both as YAML, copies the
 * listed user files in, and runs a batch engine build whose installation.batch output joins the
 * package. Every entry in the package's includes.files is then packed into package.jalvabex, which
 * is copied to the current directory. Container images are rewritten to fully qualified names on
 * the way. OnCompleted removes the workspace that OnNext created, and errors are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mivavia.Jalvabex.Observer.Build
{

    /// <summary>
    /// Holds state across calls: OnNext sets Workspace and working, and OnCompleted reads them.
    /// Each matching OnNext replaces Workspace, so only the workspace from the most recent matching
    /// value gets cleaned up.
    /// </summary>
    internal class V1: IObserver<Mivavia.Jalvabex.Data.Build>
    {
        private Mivavia.Workspace.Manager Workspace;
        /// <summary>
        /// Stays false until an OnNext passes the apiversion check, so OnCompleted never calls
        /// Cleanup on a Workspace that was never assigned.
        /// </summary>
        private bool working = false;
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        /// <summary>
        /// Cleanup runs only if some value passed the apiversion check; with no matching value,
        /// completion does nothing.
        /// </summary>
        public void OnCompleted()
        {
            if (working)
            {
                this.Workspace.Cleanup();
                Log.Info("jalvabex", "Cleanup Workspace.");
            }
        }
        /// <summary>
        /// Since cleanup happens only in OnCompleted, an error ending the stream leaves the
        /// workspace in place.
        /// </summary>
        public void OnError(Exception error)
        {
            // Ignore
        }
        public void OnNext(Mivavia.Jalvabex.Data.Build value)
        {
            // A value with any other apiversion is skipped entirely, and working and Workspace
            // keep their previous values.
            if (value.Tree.GetElement("apiversion") != FileDefinition.USER_V1){ return; }
            this.working = true;
            // working is set before any step that can throw, so a failed build still has its
            // workspace removed on completion. Convert.ToBoolean turns the housekeeping setting
            // into the flag, and a null setting gives false.
            this.Workspace = new Mivavia.Workspace.Manager(value.Config.GetSpecWorkspace().FullName, Convert.ToBoolean(value.Config.GetSpecHousekeeping()));
            // The Path of this "build" workspace is the root for package.yaml, the copied user
            // files, installation.batch and the archive.
            var workspace = this.Workspace.Create("build");
            
                Log.Info("jalvabex", "create package file");
                Mivavia.Fio.ITree pkg = new Mivavia.Fio.Tree();
                Mivavia.Fio.ITree batch = new Mivavia.Fio.Tree();

                // The casts to string mean that a name, description or version holding a
                // non-string value throws InvalidCastException.
                pkg.SetElement("apiversion", FileDefinition.PACKAGE_V3);
                pkg.SetElement("name", (string)value.Tree.GetElement("name"));
                pkg.SetElement("description", (string)value.Tree.GetElement("description"));
                pkg.SetElement("version", (string)value.Tree.GetElement("version"));


                // The batch keeps a fixed name, while its import and run sections are filled later
                // from the user's installation section.
                batch.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
                batch.SetElement("name", "installation");
                batch.SetElement("description", (string)value.Tree.GetElement("description"));
                batch.SetElement("version", (string)value.Tree.GetElement("version"));


                // Presence checks below use Contains on flattened keys, so any key that merely
                // contains the word matches; "includes" itself is matched as the top-level property,
                // since installation.includes holds the word too.
                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "includes") == null)
                {
                    Log.Debug1("jalvabex", "Property 'includes' does not exist.");
                    // An empty includes tree is put in so that the later lookups of pkg's includes
                    // subtree always find a tree to query.
                    pkg.SetSubTree("includes", new Mivavia.Fio.Tree());
                }
                else
                {
                    // includes is copied whole, and only the image fields of the containers are
                    // then overwritten on pkg.
                    pkg.SetSubTree("includes", value.Tree.GetSubTree("includes"));
                    if (value.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                    {
                        Log.Info("jalvabex", "Property 'includes.containers' does not exist.");
                    }
                    else
                    {
                        // change container
                        Log.Info("jalvabex", "rewrite container includes");
                        Mivavia.Fio.ITree containers = value.Tree.GetSubTree("includes.containers");
                        IList<string> keys = containers.GetAllKeys();
                        IList<string> keyList = new List<string>();

                        // Every flattened key is looked at and each container name kept once, so a
                        // container with only an image, or with more fields, shifts nothing.
                        for (int i = 0; i < keys.Count; i++)
                        {
                            // For example, the keys "web.image", "web.tag" and "db.image" give the
                            // names "web" and "db".
                            var oneKey = keys[i].Split('.')[0];
                            if (!keyList.Contains(oneKey)) keyList.Add(oneKey);
                        }

                        foreach (var key in keyList)
                        {
                            String sourceImageName = (string)containers.GetSubTree(key).GetElement("image");

                            // The tag is read only for logging, and the tag copied with includes
                            // stays unchanged in pkg.
                            String sourceImageTag = (string)containers.GetSubTree(key).GetElement("tag");

                            var sourceImageSetup = "";

                            Log.Info("jalvabex", "from: " + sourceImageName);
                            if (sourceImageName.Contains("/"))
                            {
                                // For example, "ghcr.io/a/b" splits into ["ghcr.io","a","b"],
                                // which leaves ["ghcr.io","a"] as the repository parts.
                                string[] currNameArr = sourceImageName.Split("/");

                                string[] repositoryParts = currNameArr.SkipLast(1).ToArray();

                                // An official image named under docker.io gets "library", e.g.
                                // "docker.io/nginx" becomes "docker.io/library/nginx"; a user or
                                // organisation such as "docker.io/foo/nginx" is kept below.
                                if (currNameArr[0].Contains("docker.io") && currNameArr.Length == 2)
                                {
                                    sourceImageSetup = "docker.io/library";
                                }
                                else
                                {
                                    // Otherwise every segment but the last is kept, e.g.
                                    // "quay.io/org/app" stays "quay.io/org/app".
                                    sourceImageSetup = string.Join("/", repositoryParts);
                                }



                                // The full name is rebuilt as prefix plus last segment, so
                                // "docker.io/nginx" becomes "docker.io/library/nginx".
                                sourceImageName = currNameArr.Last();

                                sourceImageName = sourceImageSetup + "/" + sourceImageName;
                            }
                            else
                            {
                                // A bare name gets the default prefix, so "redis" becomes
                                // "docker.io/library/redis", and any ":tag" suffix in the name is
                                // kept as it is.
                                sourceImageSetup = "docker.io/library";
                                sourceImageName = sourceImageSetup + "/" + sourceImageName;
                            }

                            Log.Info("jalvabex", "rewrite to: " + sourceImageName);

                            Log.Debug1("jalvabex", key);
                            Log.Debug1("jalvabex",sourceImageName );
                            Log.Debug1("jalvabex",sourceImageTag );

                            // The path array sets the value only at
                            // includes.containers.<key>.image, leaving the container's other
                            // fields as they were copied.
                            pkg.SetElement(new string[] { "includes", "containers", key, "image" }, sourceImageName);

                        }
                    }
                }

        
                // This points the package's installation section at installation.batch, the file
                // the batch engine build later produces and copies into the workspace root.
                var filenames = new Mivavia.Fio.Tree();
                filenames.SetElement("file", "installation.batch");
                var backend = new Mivavia.Fio.Tree();
                backend.SetSubTree("batchengine", filenames);
                pkg.SetSubTree("installation", backend);

                // The check is done on pkg rather than the input, so it sees either the copied
                // includes or the empty tree put in earlier.
                if (pkg.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
                {
                    Log.Debug1("jalvabex", "Property 'includes.files' does not exist.");

                    Mivavia.Fio.ITree files = new Mivavia.Fio.Tree();

                    // The package entry makes the archive step pack the package.yaml written into
                    // the workspace.
                    files.SetElement("package", "package.yaml");

                    // Only includes.files is set, so containers copied in above stay.
                    pkg.SetSubTree("includes.files", files);
                }
                else
                {
                    Log.Info("jalvabex", "add package.yaml to includes.files");
                    // If the user already gave an entry named package, it is overwritten here.
                    pkg.SetElement("includes.files.package", "package.yaml");
                }

                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) == null)
                {
                    Log.Error("jalvabex", "Property 'installation' does not exist.");

                    // The workspace already exists and working is already true when this throws,
                    // so OnCompleted can still clean it up.
                    throw new AppException(0, "Property 'installation' does not exist.");
                }
                else
                {

                    var content = new Mivavia.Fio.Tree();

                    // With installation.includes, only the named files and containers are
                    // imported. Without it, every entry of pkg's includes.files is imported,
                    // including package.yaml.
                    if (value.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
                    {
                        var includes = value.Tree.GetSubTree("installation.includes");

                        if (value.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                        {
                            // Each list item is a key into pkg's includes.files. Its path gets
                            // "../" because batch.yaml sits in the batchv2 folder one level below
                            // the workspace root, so key "cfg" mapped to "conf/app.yaml" imports
                            // "../conf/app.yaml".
                            IList<object> filesKeys = includes.GetList("files");

                            Mivavia.Fio.ITree files = new Mivavia.Fio.Tree();

                            foreach (var value1 in filesKeys)
                            {
                                var str = (string)value1;

                                Log.Debug1("jalvabex", str);
                                var fileEntry  = pkg.GetSubTree("includes.files");

                                var newFileEntry = (string)fileEntry.GetElement(str);
                                files.SetElement(str,  "../" + newFileEntry);
                            }

                            content.SetSubTree("files", files);
                        }

                        if (value.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                        {
                            IList<object> containerKeys = includes.GetList("containers");

                            Mivavia.Fio.ITree containers = new Mivavia.Fio.Tree();

                            foreach (var value1 in containerKeys)
                            {
                                var str = (string)value1;

                                Log.Debug1("jalvabex", str);

                                // The entries are read from pkg, so imported containers carry the
                                // image names rewritten above.
                                var containerEntry = pkg.GetSubTree("includes.containers").GetSubTree(str);

                                containers.SetSubTree(str, containerEntry);
                            }

                            content.SetSubTree("containers", containers);
                        }
                    }
                    else
                    {
                        // The installationBatch entry is added only after this import is built, so
                        // the batch never imports its own output.
                        var sourceFiles = pkg.GetSubTree("includes.files");

                        Mivavia.Fio.ITree files = new Mivavia.Fio.Tree();

                        foreach (var str in sourceFiles.GetAllKeys())
                        {
                            Log.Debug1("jalvabex", str);

                            var fileEntry = pkg.GetSubTree("includes.files");

                            var newFileEntry = (string)fileEntry.GetElement(str);
                            files.SetElement(str, "../" + newFileEntry);
                        }

                        content.SetSubTree("files", files);


                    }

                    Log.Debug1("jalvabex","import");
                    batch.SetSubTree("import", content);


                    var installationContent = value.Tree.GetSubTree("installation");
                    // The user's tasks list becomes the batch run list without any change.
                    batch.SetList("run", installationContent.GetList("tasks"));

                    // Listing installation.batch in includes.files is what puts the built batch
                    // into the archive.
                    pkg.SetElement("includes.files.installationBatch", "installation.batch");

                }

                

                Log.Debug1("jalvabex", "Create package inside workspace folder. " + workspace.Path);
                
                var file = new Mivavia.Fio.File();
                // pkg is written only after every change to it is made, including the
                // installationBatch entry.
                file.Writer.Write(workspace.Path + "/package.yaml", pkg);

                
                // This second manager is rooted in the build workspace, and its flag is fixed to
                // true rather than read from the config.
                var batchWorkspace = new Mivavia.Workspace.Manager(workspace.Path, true);
                
                var workspaceBatch = batchWorkspace.Create("batchv2");

                file.Writer.Write(workspaceBatch.Path+"/batch.yaml", batch);

                if (value.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "includes") != null)
                {
                    if (value.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                    {
                        var files = value.Tree.GetSubTree("includes.files");

                        // Files are copied from the current directory into the workspace with the
                        // same relative path. The package key is skipped because package.yaml was
                        // already written there.
                        foreach (string property in files.GetAllKeys())
                        {
                            if (property != "package")
                            {
                                var entry = System.IO.Directory.GetCurrentDirectory()+Path.DirectorySeparatorChar+files.GetElement(property);

                                var target = workspace.Path+Path.DirectorySeparatorChar+files.GetElement(property);
                                // Copy fails if the source is missing or the target already
                                // exists; a file in a subfolder gets that folder in the workspace
                                // first.
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                System.IO.File.Copy(entry, target);
                            }
                        }
                    }
                }
                

                // The batch engine gets the plugins folder, a manager rooted at the batch
                // workspace and an empty tree, and Build reads the batch.yaml written above.
                var batchAction = new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(workspaceBatch.Path, true), new Mivavia.Fio.Tree());
                using var fileStreamReader = System.IO.File.OpenRead(workspaceBatch.Path +"/batch.yaml");
                batchAction.Build(fileStreamReader);
                // Closing here releases batch.yaml before the batch workspace is cleaned up;
                // disposal at the end of the method then finds the stream already closed.
                fileStreamReader.Close();

                // installation.batch is moved up to the workspace root, where the includes.files
                // entry expects it. This copy passes no overwrite flag.
                System.IO.File.Copy(workspaceBatch.Path + "/installation.batch", workspaceBatch.Path + "/../installation.batch");

                // The batch workspace is removed only after its output has been copied out.
                batchWorkspace.Cleanup();

                // By this point includes.files always holds at least the package entry, so this
                // branch runs.
                if (pkg.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                {
                    var fileEntries = pkg.GetSubTree("includes.files");


                    IList<string> keys = fileEntries.GetAllKeys();
                    Dictionary<String, string> archive = new Dictionary<string, string>();

                    foreach (var key in keys)
                    {
                        var entry = (string)fileEntries.GetElement(key);
                        

                        // Each entry maps its relative path inside the archive to its absolute
                        // source in the workspace. Two keys naming the same path make
                        // Dictionary.Add throw ArgumentException.
                        archive.Add(entry, workspace.Path+Path.DirectorySeparatorChar+entry);
                    }

                    Mivavia.Archive.Tgz.Compress(workspace.Path+Path.DirectorySeparatorChar+"package.jalvabex", archive);
                    // Overwrites any package.jalvabex left in the current directory by a previous run.
                    File.Copy(workspace.Path+Path.DirectorySeparatorChar+"package.jalvabex", Directory.GetCurrentDirectory()+Path.DirectorySeparatorChar+"package.jalvabex", true);
                }


                

                // Checks the current directory, so a stale package.jalvabex would also report success
                // if the copy were skipped.
                if (File.Exists(Directory.GetCurrentDirectory()+Path.DirectorySeparatorChar+"package.jalvabex"))
                {
                    Log.Info("jalvabex", "Package created. Location is "+Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "package.jalvabex");
                }
                else
                {
                    Log.Error("jalvabex", "Package build failing. Missing package.jalvabex after build.");
                }
            
        }

    }
}
