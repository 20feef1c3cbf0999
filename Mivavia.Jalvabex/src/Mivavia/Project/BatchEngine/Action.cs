using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mivavia.Fio;
using Newtonsoft.Json.Linq;

namespace Mivavia.Project.BatchEngine
{
    /// <summary>
    /// Builds, lints and runs batches. A batch (.batch) is a gzip-compressed tar archive holding a
    /// batch.yaml whose run list names one plugin per task; a plugin is an executable of that name
    /// in the plugin folder.
    /// </summary>
    public class Action
    {
        private static readonly string[] ApiVersions = { "mivavia/kubeops/batchengine/batch/v1", "mivavia/kubeops/batchengine/batch/v2" };
        private readonly Logging.Manager Log = Logging.Manager.Instance;
        private readonly string pluginPath;
        private readonly Workspace.Manager workspace;
        private readonly ITree properties;

        public Action(string pluginPath, Workspace.Manager workspace, ITree properties)
        {
            this.pluginPath = pluginPath;
            this.workspace = workspace;
            this.properties = properties;
        }

        /// <summary>
        /// Checks a batch.yaml and writes it as &lt;name&gt;.batch into the workspace root. Its
        /// import paths ("../x") are resolved only when the batch runs.
        /// </summary>
        public void Build(Stream batchYaml)
        {
            MemoryStream content = new MemoryStream();
            batchYaml.CopyTo(content);
            IFile file = new Fio.File();
            file.Reader.Read(content.ToArray());
            string name = file.Tree.GetElement("name");
            if (!ApiVersions.Contains((string)file.Tree.GetElement("apiversion")) || string.IsNullOrWhiteSpace(name) || file.Tree.Map["run"] is not JArray)
            {
                throw new Exception("batch.yaml needs a known apiversion, a name and a run list.");
            }

            Workspace.Info folder = workspace.Create(name);
            System.IO.File.WriteAllBytes(Path.Combine(folder.Path, "batch.yaml"), content.ToArray());
            Archive.Tgz.Compress(Path.Combine(Directory.GetParent(folder.Path).FullName, name + ".batch"),
                new Dictionary<string, string> { { "batch.yaml", Path.Combine(folder.Path, "batch.yaml") } });
            workspace.Cleanup();
        }

        /// <summary>
        /// Unpacks the batch into a workspace folder, so that "../x" reaches the package's files, and
        /// runs its tasks in order. The values files are merged, a later one winning. A missing
        /// plugin or one that fails stops the run with an exception naming the task.
        /// </summary>
        public void Run(Stream batchFile, List<FileStream> values, string workingPath)
        {
            Workspace.Info folder = workspace.CreateAndExtractTgz("batch", batchFile);
            try
            {
                IFile batch = new Fio.File();
                batch.Reader.Read(Path.Combine(folder.Path, "batch.yaml"));
                JObject valuesMap = new JObject();
                foreach (FileStream valuesFile in values)
                {
                    IFile file = new Fio.File();
                    file.Reader.Read(valuesFile.Name);
                    valuesMap.Merge(file.Tree.Map, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                }
                JToken import = batch.Tree.Map["import"] ?? new JObject();
                int number = 0;
                foreach (object task in batch.Tree.GetList("run"))
                {
                    number++;
                    JProperty plugin = ((JObject)task).Properties().First();
                    string taskName = "task " + number + " (" + plugin.Name + ")";
                    string executable = Path.Combine(pluginPath, plugin.Name);
                    if (!System.IO.File.Exists(executable))
                    {
                        throw new Exception(taskName + ": plugin " + executable + " not found.");
                    }
                    Log.Info("batchengine", "run " + taskName);
                    JObject input = new JObject { ["parameters"] = plugin.Value, ["import"] = import, ["values"] = valuesMap };
                    int exitCode = RunPlugin(executable, folder.Path, input.ToString());
                    if (exitCode != 0)
                    {
                        throw new Exception(taskName + " failed with exit code " + exitCode + ".");
                    }
                }
            }
            finally
            {
                workspace.Cleanup();
            }
        }

        /// <summary>
        /// True when the run list holds one-key maps whose plugins exist; each problem is logged.
        /// </summary>
        public bool Lint(ITree runTree)
        {
            IList<object> tasks;
            try
            {
                tasks = runTree.GetList("run");
            }
            catch (KeyNotFoundException)
            {
                Log.Error("lint", "run is not a list of tasks.");
                return false;
            }
            bool valid = true;
            for (int number = 1; number <= tasks.Count; number++)
            {
                if (tasks[number - 1] is not JObject task || task.Count != 1)
                {
                    Log.Error("lint", "task " + number + " is not a map with one plugin name.");
                    valid = false;
                }
                else if (!System.IO.File.Exists(Path.Combine(pluginPath, task.Properties().First().Name)))
                {
                    Log.Error("lint", "task " + number + ": plugin " + task.Properties().First().Name + " not found in " + pluginPath + ".");
                    valid = false;
                }
            }
            return valid;
        }

        private int RunPlugin(string executable, string workingDirectory, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo(executable)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string key in properties.GetAllKeys())
            {
                start.Environment["JALVABEX_" + key.ToUpper()] = (string)properties.GetElement(key);
            }
            using Process process = Process.Start(start);
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) Log.Info("batchengine", line.Data); };
            process.ErrorDataReceived += (sender, line) => { if (line.Data != null) Log.Warning("batchengine", line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The plugin ended without reading its input; its exit code tells how it went.
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
