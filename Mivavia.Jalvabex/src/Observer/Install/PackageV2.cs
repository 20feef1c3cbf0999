/*
 * Turns a version-2 package description into a batch-engine run, ignoring packages with any other
 * apiversion. When the package has an includes section, it writes batch.yaml into a new batchv1
 * workspace holding name, description, version, the rewritten file and container includes and the
 * installation tasks. It then builds installation.batch from that file with a BatchEngine Action
 * and copies it to the batchv1 workspace's parent directory. Finally it runs installation.batch
 * from the install workspace path, with plugin, working and config paths as properties.
 */
using System;
using Mivavia.Logging;
using Mivavia.Jalvabex.Data;
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Mivavia.Jalvabex.Observer.Install
{
    class PackageV2 : IObserver<Mivavia.Jalvabex.Data.Install>
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        public void OnCompleted()
        {

        }

        public void OnError(Exception error)
        {

        }

        public void OnNext(Mivavia.Jalvabex.Data.Install value)
        {
            if(value.PackageTree.GetElement("apiversion") == FileDefinition.PACKAGE_V2)
            {
                
                Mivavia.Workspace.Manager wm = new Mivavia.Workspace.Manager(value.WorkspaceInfo.Path, true);
                Info info = wm.Create("batchv1");

                //create batch.yaml
                ITree tree = new Tree();
                tree.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v1");
                tree.SetElement("name", "installation");
                tree.SetElement("description", (string)value.PackageTree.GetElement("description"));
                tree.SetElement("version", (string)value.PackageTree.GetElement("version"));

                //insert and merge includes
                if (value.PackageTree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
                {
                    ITree includes = value.PackageTree.GetSubTree("includes");
                    ITree includesTree = new Tree();

                    //insert and merge includes files
                    if (value.PackageTree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                    {
                        IList<object> filesList = new List<object>();
                        foreach (var elem in value.PackageTree.GetSubTree("includes").GetSubTreeList("files"))
                        {
                            IList<string> keys = elem.Value.GetAllKeys();
                            Tree newTree = new Tree();
                            // Only the first key of each files entry is kept, its value prefixed
                            // with ../, so an entry {src: a.txt} becomes {src: ../a.txt} and any
                            // further keys are dropped.
                            newTree.SetElement(keys[0], "../" + elem.Value.GetElement(keys[0]));
                            filesList.Add(newTree.Map);
                        }
                        includesTree.SetList("files", filesList);
                    }

                    //insert and merge includes container
                    if (value.PackageTree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                    {
                        // Each list element is cast to string and used as a key into
                        // includes.containers, so a non-string element throws
                        // InvalidCastException.
                        IList<object> containers = includes.GetList("containers");

                        Mivavia.Fio.ITree containerTree = new Tree();    
                        foreach (var elem in containers)
                        {
                            string str = (string) elem;
                            Log.Debug1("jalvabex", str, false);
                            Mivavia.Fio.ITree subTree = value.PackageTree.GetSubTree("includes.containers").GetSubTree(str);
                            containerTree.SetSubTree(str, subTree);
                        }
                        includesTree.SetSubTree("containers", containerTree);
                    }

                    Log.Debug1("jalvabex", "import", false);
                    tree.SetSubTree("import", includesTree);

                    //insert installation batchengine
                    var installation = value.PackageTree.GetSubTree("installation");
                    // The package's installation tasks become the batch's run list unchanged.
                    tree.SetList("run", installation.GetList("tasks"));

                    //write batch.yaml 
                    new Mivavia.Fio.File().Writer.Write(info.Path + "/batch.yaml", tree);

                    //create installation.batch file out of batch.yaml file
                    var action = new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(info.Path, true), new Tree());
                    // Build reads batch.yaml from disk, so the write above must come first.
                    using var filestream = System.IO.File.OpenRead(info.Path + "/batch.yaml");
                    action.Build(filestream);
                    filestream.Close();
                    
                    // File.Copy without overwrite throws an IOException if installation.batch
                    // already exists in the parent directory.
                    System.IO.File.Copy(info.Path + "/installation.batch", info.Path + "/../installation.batch");
                }

                //execute create installation.batch
                var properties = new Tree();
                var abspluginpath = value.Config.GetSpecPlugins().FullName;
                properties.SetElement("abspluginpath", abspluginpath);
                // The working path gets an explicit trailing slash, while the config paths rely on
                // FullName already ending in a separator.
                var absworkingpath = value.WorkspaceInfo.Path + "/";
                properties.SetElement("absworkingpath",absworkingpath);
                var absconfigpath = value.Config.GetUserDirectory().FullName;
                properties.SetElement("absconfigpath", absconfigpath);
                var absconfigfilepath = value.Config.GetUserDirectory().FullName + "config.yaml";
                properties.SetElement("absconfigfilepath", absconfigfilepath);
                // Run receives the batch file, the Install value's file streams and the workspace
                // path, with the properties above supplying the absolute paths.
                new Mivavia.Project.BatchEngine.Action(value.Config.GetSpecPlugins().FullName, new Mivavia.Workspace.Manager(value.WorkspaceInfo.Path, true), properties).
                    Run(System.IO.File.OpenRead(value.WorkspaceInfo.Path + "/installation.batch"), value.ListFilestream, value.WorkspaceInfo.Path);

            } //end checking apiversion
        }
    }
}
