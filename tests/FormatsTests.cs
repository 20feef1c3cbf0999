/*
 * Tests the manager, writer and converter classes of the Formats library for packages, batches,
 * indexes, meta files, image lists and tasks. Each test writes YAML into a per-test temporary
 * folder, reads it through Read into a Fio File, wraps that in the class under test and checks its
 * getters. Writes are checked through Saved, which has a writer save to a fresh path and reads the
 * result back as a new File. Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mivavia.Fio;
using Newtonsoft.Json.Linq;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The readers and writers of the Formats library, on files the tests write.
    /// </summary>
    public class FormatsTests : IDisposable
    {
        /// <summary>
        /// One folder for each test instance, holding both input files and saved output.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("jalvabex-formats-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private IFile Read(string yaml)
        {
            string path = Path.Combine(folder, Path.GetRandomFileName());
            System.IO.File.WriteAllText(path, yaml);
            IFile file = new Fio.File();
            file.Reader.Read(path);
            return file;
        }

        /// <summary>
        /// save receives a fresh random path in the folder and must create the file there. The
        /// reread File is what the assertions inspect.
        /// </summary>
        private IFile Saved(Action<string> save)
        {
            string path = Path.Combine(folder, Path.GetRandomFileName());
            save(path);
            IFile file = new Fio.File();
            file.Reader.Read(path);
            return file;
        }

        [Fact]
        public void PackageManagerReadsPackageV3AndSavesThroughItsWriter()
        {
            // A package/v3 with files and containers as maps, and installation pointing at a batch
            // file.
            IFile file = Read("apiversion: mivavia/kubeops/jalvabex/package/v3\nname: web\ndescription: d\nversion: 1.0.0\n" +
                "includes:\n  files:\n    package: package.yaml\n  containers:\n    web:\n      image: nginx\n    db:\n      image: redis\n" +
                "installation:\n  batchengine:\n    file: installation.batch\n");
            Formats.Package.Manager manager = new Formats.Package.Manager(file);
            Assert.Equal("web", manager.GetName());
            Assert.Equal("package.yaml", manager.GetFiles()["package"]);
            Assert.Equal("nginx", manager.GetContainers()["web"]["image"]);
            Assert.Equal("redis", manager.GetContainers()["db"]["image"]);
            Assert.Equal("installation.batch", manager.GetInstallation()["file"]);

            // The version is set through the manager and the files through its public
            // packageWriter. One Save writes both changes.
            manager.SetVersion("1.1.0");
            manager.packageWriter.SetFiles(new Dictionary<string, string> { { "readme", "README.md" } });
            IFile saved = Saved(manager.Save);
            Assert.Equal("1.1.0", saved.Tree.GetElement("version"));
            Assert.Equal("README.md", saved.Tree.GetElement("includes.files.readme"));
        }

        [Fact]
        public void PackageManagerReadsUserV3WithItsSectionsAndWritesTasks()
        {
            // A user/v3 in which each section lists the keys of the top-level files it includes,
            // with uninstall as the removal section.
            IFile file = Read("apiversion: mivavia/jalvabex/user/v3\nname: web\ndescription: d\nversion: 1.0.0\n" +
                "includes:\n  files:\n    template: template.yaml\n" +
                "installation:\n  includes:\n    files:\n    - template\n  tasks:\n  - kubectl:\n      operation: apply\n" +
                "update:\n  includes:\n    files:\n    - template\n  tasks: []\nuninstall:\n  includes:\n    files: []\n  tasks: []\n");
            Formats.Package.Manager manager = new Formats.Package.Manager(file);
            Assert.True(manager.Validate());
            // The installation section's keys resolve to paths from includes.files, so template
            // maps to template.yaml.
            Assert.Equal("template.yaml", manager.GetInstallationFiles()["template"]);
            // The update section's keys come back as the stored list.
            Assert.Equal(new object[] { "template" }, manager.GetUpdateFilesKeys());
            // GetTasks gives a tree whose tasks list holds JObject items.
            Assert.Equal("apply", (string)((JObject)manager.GetTasks().GetList("tasks")[0])["kubectl"]["operation"]);
            // GetInstallation, which reads installation.file from package/v3, throws
            // NotSupportedException on user/v3.
            Assert.Throws<NotSupportedException>(() => manager.GetInstallation());

            // Uninstall tasks are set as a list of JObjects and saved under uninstall.tasks.
            manager.SetUninstallTasks(new List<object> { JObject.Parse("{'kubectl': {'operation': 'delete'}}") });
            Assert.Equal("delete", Saved(manager.Save).Tree.GetElement("uninstall.tasks.[0].kubectl.operation"));
        }

        [Fact]
        public void ConverterTurnsPackageV2IntoUserV3()
        {
            // In package/v2, files is a list of single-key maps.
            IFile v2 = Read("apiversion: mivavia/jalvabex/package/v2\nname: old\ndescription: d\nversion: 0.9.0\n" +
                "includes:\n  files:\n  - manifest: manifest.yaml\n  - secret: secret.yaml\n  containers:\n    web:\n      image: nginx\n    db:\n      image: redis\n" +
                "installation:\n  tasks:\n  - kubectl:\n      operation: apply\n");
            // The manager also reads package/v2 containers.
            Assert.Equal("redis", new Formats.Package.Manager(v2).GetContainers()["db"]["image"]);
            // Conversion turns the file list into a map keyed by name, keeps containers and tasks,
            // and sets apiversion to user/v3.
            ITree v3 = new Formats.Package.Converter().ConvertV2toV3(v2).Tree;
            Assert.Equal("mivavia/jalvabex/user/v3", v3.GetElement("apiversion"));
            Assert.Equal("secret.yaml", v3.GetElement("includes.files.secret"));
            Assert.Equal("nginx", v3.GetElement("includes.containers.web.image"));
            Assert.Equal("apply", v3.GetElement("installation.tasks.[0].kubectl.operation"));
            // The converted tree's Map is written out as text, read back and must pass validation.
            Assert.True(new Formats.Package.Manager(Read(v3.Map.ToString())).Validate());
        }

        [Fact]
        public void PackageWriterSetsApiversionAndContainers()
        {
            // The writer starts from an empty File. SetContainers places a tree of container names
            // and fields under includes.containers.
            IFile file = new Fio.File();
            Formats.Package.Writer writer = new Formats.Package.Writer(file);
            writer.SetAPIVersion("mivavia/kubeops/jalvabex/package/v3");
            Tree images = new Tree();
            images.SetElement("web.image", "nginx");
            writer.SetContainers(images);
            IFile saved = Saved(writer.Save);
            Assert.Equal("mivavia/kubeops/jalvabex/package/v3", saved.Tree.GetElement("apiversion"));
            Assert.Equal("nginx", saved.Tree.GetElement("includes.containers.web.image"));
        }

        [Fact]
        public void BatchManagerReadsAndWritesBatchV1()
        {
            // A batch/v1 whose import files carry ../ paths while its include files use plain
            // names.
            IFile file = Read("apiversion: mivavia/batchengine/batch/v1\nname: installation\ndescription: d\nversion: 1.0.0\n" +
                "import:\n  files:\n    template: ../template.yaml\n  containers:\n    web:\n      image: nginx\n    db:\n      image: redis\n" +
                "includes:\n  files:\n    template: template.yaml\n  containers:\n    web:\n      image: nginx\n    db:\n      image: redis\n" +
                "run:\n- kubectl:\n    operation: apply\n");
            Formats.Batchengine.Batch.Manager batch = new Formats.Batchengine.Batch.Manager(file);
            Assert.Equal("../template.yaml", batch.GetImportFiles()["template"]);
            Assert.Equal("redis", batch.GetImportContainers()["db"]["image"]);
            Assert.Equal("redis", batch.GetIncludeContainers()["db"]["image"]);
            Assert.Equal("template.yaml", batch.GetIncludeFiles()["template"]);
            Assert.Single(batch.GetRun().GetList("run"));

            batch.SetImportFiles(new Dictionary<string, string> { { "values", "values.yaml" } });
            // SetImportFiles takes values.yaml, but the saved batch holds ../values.yaml, the same
            // ../ form as the import paths read above.
            Assert.Equal("../values.yaml", Saved(batch.Save).Tree.GetElement("import.files.values"));
        }

        [Fact]
        public void BatchManagerRefusesAnotherApiversionAndAnInvalidBatch()
        {
            // A foreign apiversion throws FormatException from the constructor. A batch/v1 with
            // only name and an empty run is refused as well.
            Assert.Throws<FormatException>(() => new Formats.Batchengine.Batch.Manager(Read("apiversion: v9\n")));
            Assert.ThrowsAny<Exception>(() => new Formats.Batchengine.Batch.Manager(Read("apiversion: mivavia/batchengine/batch/v1\nname: x\nrun: []\n")));
        }

        [Fact]
        public void IndexManagerFindsEntriesAndV1WriterWritesThem()
        {
            // An index/v2 groups entries under each user's path.
            Formats.Index.Manager index = new Formats.Index.Manager(Read("apiversion: mivavia/jalvabex/index/v2\nentries:\n" +
                "- path: alice\n  data:\n  - name: web\n    version: 1.0.0\n    description: d\n    path: web_1.0.0.jalvabex\n  - name: db\n    version: 2.0.0\n    description: d\n    path: db_2.0.0.jalvabex\n"));
            Assert.Equal(2, index.GetEntries()["alice"].Count);
            // Lookup ignores case, so Alice and DB find alice's db 2.0.0.
            Formats.Index.DataEntry entry = index.GetEntryByNameAndVersion("Alice", "DB", "2.0.0");
            // InstallCommand is user/name:version, and Download joins the user to the entry's
            // path.
            Assert.Equal("alice/db:2.0.0", entry.InstallCommand);
            Assert.Equal("alice/db_2.0.0.jalvabex", entry.Download);
            // An unknown version gives null rather than throwing.
            Assert.Null(index.GetEntryByNameAndVersion("alice", "db", "9.9.9"));

            // V1Writer writes the entries to the given path with apiversion v1. The manager must
            // read that v1 index back to the same download.
            IFile written = Saved(path => new Formats.Index.V1Writer(new Fio.File()).WriteWithDataEntry(path, new List<Formats.Index.DataEntry> { entry }));
            Assert.Equal("v1", written.Tree.GetElement("apiversion"));
            Assert.Equal("alice/db_2.0.0.jalvabex", new Formats.Index.Manager(written).GetEntryByNameAndVersion("alice", "db", "2.0.0").Download);
        }

        [Fact]
        public void MetaManagerReadsMetaV1()
        {
            Formats.Meta.Manager meta = new Formats.Meta.Manager(Read("apiversion: v1\nname: web\nuser: alice\npath: web_1.0.0.jalvabex\nversion: 1.0.0\ndescription: d\n"));
            Assert.Equal("alice", meta.GetUser());
            Assert.Equal("web_1.0.0.jalvabex", meta.GetPath());
            // Without an apiversion the constructor throws FormatException.
            Assert.Throws<FormatException>(() => new Formats.Meta.Manager(Read("name: web\n")));
        }

        [Fact]
        public void ImagelistManagerReadsImagesAndItsWriterSavesThem()
        {
            // Images come back as trees in list order, so index 1 is redis.
            Formats.Imagelist.Manager list = new Formats.Imagelist.Manager(Read("apiversion: v1\nimages:\n- image: nginx\n  tag: \"1\"\n- image: redis\n  tag: \"7\"\n"));
            Assert.Equal("redis", list.GetImages()[1].GetElement("image"));

            // A manager over an empty File hands out its writer. Setting apiversion and images and
            // then saving gives a list the manager can read back.
            Formats.Imagelist.Writer writer = new Formats.Imagelist.Manager(new Fio.File(), true).GetWriter();
            writer.SetAPIVersion("v1");
            writer.SetImages(new List<object> { JObject.Parse("{'image': 'nginx', 'tag': '1'}") });
            Assert.Equal("nginx", new Formats.Imagelist.Manager(Saved(writer.Save)).GetImages()[0].GetElement("image"));
        }

        [Fact]
        public void TaskWriterSavesATaskFileThatTaskManagerReads()
        {
            Formats.Task.Writer writer = new Formats.Task.Writer();
            // Plugins are added as JObjects. The saved task file must validate and give back each
            // run plugin as a tree.
            writer.AddRunPlugins(new List<object> { JObject.Parse("{'kubectl': {'operation': 'apply'}}") });
            Formats.Task.Manager task = new Formats.Task.Manager(Saved(path => writer.Save(path)));
            Assert.True(task.Validate());
            Assert.Equal("apply", task.GetRunPlugin()[0].GetElement("kubectl.operation"));
        }
    }
}
