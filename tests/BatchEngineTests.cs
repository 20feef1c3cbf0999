/*
 * Runs the batch engine's Action end to end against small bash plugins that the constructor writes
 * into a temporary folder. Each test goes through BuildAndRun. It writes a batch.yaml, builds it
 * into installation.batch with one Action, then runs that archive with a second Action that
 * carries a namespace property and any values files. The plugins leave traces in the shared
 * folder: a marker file, the JSON piped to them on standard input, and the exported namespace
 * variable. The tests read those traces back. xUnit creates a new instance for each test, so each
 * test gets its own folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivavia.Fio;
using File = System.IO.File;
using Mivavia.Project.BatchEngine;
using Newtonsoft.Json.Linq;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The batch engine's own rules, on batches and plugins the tests write.
    /// </summary>
    public class BatchEngineTests : IDisposable
    {
        /// <summary>
        /// Temporary root for one test. Plugins, the package folder, values files and plugin traces
        /// all live under it, so one recursive delete in Dispose removes everything.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("jalvabex-engine-").FullName;
        /// <summary>
        /// Plugin folder handed to every Action. Tasks are matched by name to the scripts written
        /// here, and the missing-plugin test relies on there being no helm script.
        /// </summary>
        private readonly string plugins;

        public BatchEngineTests()
        {
            plugins = Directory.CreateDirectory(Path.Combine(folder, "plugins")).FullName;
            // fail exits with status 3, which the engine must treat as a failed task.
            Plugin("fail", "exit 3");
            // mark only creates the marked file, so that file's presence shows whether a task
            // after a failure still ran.
            Plugin("mark", "touch \"" + Path.Combine(folder, "marked") + "\"");
            // dump copies its standard input into input.json and writes JALVABEX_NAMESPACE into
            // the namespace file, so a test can see both what the engine pipes in and what it
            // exports.
            Plugin("dump", "cat > \"" + Path.Combine(folder, "input.json") + "\"; echo \"$JALVABEX_NAMESPACE\" > \"" + Path.Combine(folder, "namespace") + "\"");
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Writes a bash script with owner read, write and execute bits only, since the engine has
        /// to start it as a program. File.SetUnixFileMode throws on Windows, so these tests need a
        /// Unix system.
        /// </summary>
        private void Plugin(string name, string body)
        {
            string path = Path.Combine(plugins, name);
            File.WriteAllText(path, "#!/usr/bin/env bash\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        /// <summary>
        /// Builds a batch named installation from the given run list and runs it in the package
        /// folder with the given values files.
        /// </summary>
        private void BuildAndRun(string run, params string[] values)
        {
            // The Run call below opens the installation.batch that Build leaves in this folder.
            string package = Directory.CreateDirectory(Path.Combine(folder, "package")).FullName;
            // The run text is appended under run:, so callers pass list items starting at column
            // zero. import.files is an empty map, which dump still receives under import.files.
            File.WriteAllText(Path.Combine(package, "batch.yaml"), "apiversion: mivavia/kubeops/batchengine/batch/v2\nname: installation\ndescription: d\nversion: 1.0.0\nimport:\n  files: {}\nrun:\n" + run);
            using (FileStream batchYaml = File.OpenRead(Path.Combine(package, "batch.yaml")))
            {
                // Build gets an empty property tree, because only Run needs the namespace.
                new Mivavia.Project.BatchEngine.Action(plugins, new Mivavia.Workspace.Manager(package, true), new Tree()).Build(batchYaml);
            }
            Tree properties = new Tree();
            // dump should see this value as JALVABEX_NAMESPACE.
            properties.SetElement("namespace", "team");
            List<FileStream> valueStreams = new List<FileStream>();
            foreach (string text in values)
            {
                // Each values text goes into its own randomly named file, opened in the order
                // given. Order matters because a later file overrides an earlier one.
                string path = Path.Combine(folder, Path.GetRandomFileName());
                File.WriteAllText(path, text);
                valueStreams.Add(File.OpenRead(path));
            }
            // A second Action, carrying the namespace property, runs the built archive. A failing
            // task surfaces as an exception thrown from this call.
            new Mivavia.Project.BatchEngine.Action(plugins, new Mivavia.Workspace.Manager(package, true), properties)
                .Run(File.OpenRead(Path.Combine(package, "installation.batch")), valueStreams, package);
        }

        [Fact]
        public void APluginThatFailsStopsTheRunNamingItsTask()
        {
            // fail is task 1, so the message must name it by position and plugin. mark, task 2,
            // must not have run, which shows that a failure stops the remaining tasks.
            Exception error = Assert.Throws<Exception>(() => BuildAndRun("- fail: {}\n- mark: {}\n"));
            Assert.Contains("task 1 (fail)", error.Message);
            Assert.False(File.Exists(Path.Combine(folder, "marked")));
        }

        [Fact]
        public void AMissingPluginStopsTheRun()
        {
            // mark runs first and succeeds. helm has no script in the plugin folder, so task 2
            // fails and is named in the message.
            Exception error = Assert.Throws<Exception>(() => BuildAndRun("- mark: {}\n- helm: {}\n"));
            Assert.Contains("task 2 (helm)", error.Message);
        }

        [Fact]
        public void APluginGetsParametersImportValuesAndPropertiesWithALaterValuesFileWinning()
        {
            // Both values files set replicas, and the second file's "2" wins. name comes only from
            // the first file and must survive, so files are merged key by key rather than replaced
            // whole.
            BuildAndRun("- dump:\n    operation: apply\n", "replicas: \"1\"\nname: web\n", "replicas: \"2\"\n");
            JObject input = JObject.Parse(File.ReadAllText(Path.Combine(folder, "input.json")));
            Assert.Equal("apply", (string)input["parameters"]["operation"]);
            Assert.Equal("2", (string)input["values"]["replicas"]);
            Assert.Equal("web", (string)input["values"]["name"]);
            Assert.NotNull(input["import"]["files"]);
            // Trim drops the newline that echo adds.
            Assert.Equal("team", File.ReadAllText(Path.Combine(folder, "namespace")).Trim());
        }

        [Fact]
        public void BuildRefusesABatchWithoutNameOrRunList()
        {
            Mivavia.Project.BatchEngine.Action action = new Mivavia.Project.BatchEngine.Action(plugins, new Mivavia.Workspace.Manager(folder, true), new Tree());
            // The header lacks name and run, so each case adds just what it tests.
            string header = "apiversion: mivavia/kubeops/batchengine/batch/v2\ndescription: d\nversion: 1\n";
            // Has no name.
            Assert.ThrowsAny<Exception>(() => action.Build(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(header + "run: []\n"))));
            // Has a name, but run is a map instead of a list.
            Assert.ThrowsAny<Exception>(() => action.Build(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(header + "name: x\nrun:\n  kubectl: {}\n"))));
            // Uses an unknown apiversion and lacks description and version.
            Assert.ThrowsAny<Exception>(() => action.Build(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("apiversion: v9\nname: x\nrun: []\n"))));
        }
    }
}
