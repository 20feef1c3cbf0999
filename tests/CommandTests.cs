/*
 * Drives the jalvabex command line through a Sandbox, which supplies Home and Work folders, runs
 * commands and records the last exit code. The tests check both the printed output and the files
 * left behind. They cover create, lint, build, install, update, delete, list and version,
 * conversion of user/v1 and package/v2 packages, and how failures are reported. Entries reads the
 * gzip-compressed tar archives involved: the outer .jalvabex package and the .batch archives
 * inside it. Several tests share BuiltUserV1, which leaves a built user/v1 package in Work for
 * install and delete checks.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mivavia.Archive;
using System.Collections.Generic;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The local jobs, through jalvabex as a user runs it.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// A user/v1 package with one included file, a single kubectl apply task and no delete
        /// section. Build turns it into package/v3, and the delete refusal test relies on the
        /// missing delete section.
        /// </summary>
        private const string UserV1 = "apiversion: mivavia/kubeops/jalvabex/user/v1\nname: old\ndescription: an old package\nversion: 1.0.0\n" +
            "includes:\n  files:\n    manifest: manifest.yaml\ninstallation:\n  tasks:\n  - kubectl:\n      operation: apply\n      file: manifest\n";

        /// <summary>
        /// A new user who built a user/v1 package in Work.
        /// </summary>
        private static Sandbox BuiltUserV1()
        {
            // The caller owns the returned sandbox and disposes it with using.
            Sandbox sandbox = new Sandbox();
            sandbox.Write("package.yaml", UserV1);
            sandbox.Write("manifest.yaml", "kind: ConfigMap\n");
            // Leaves package.jalvabex in Work, which callers unpack or install.
            sandbox.Jalvabex("build");
            return sandbox;
        }

        /// <summary>
        /// The entry names of a .jalvabex or .batch archive, extracted into a folder if one is given.
        /// </summary>
        internal static List<string> Entries(string archive, string extractTo = null)
        {
            using GZipStream unzipped = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            using TarReader reader = new TarReader(unzipped);
            // Names keep archive order, so callers sort them or use Contains when order does not
            // matter.
            List<string> names = new List<string>();
            // GetNextEntry returns null once the archive is exhausted, which ends the loop.
            for (TarEntry entry = reader.GetNextEntry(); entry != null; entry = reader.GetNextEntry())
            {
                names.Add(entry.Name);
                if (extractTo != null)
                {
                    // Overwrite is on, so one folder can take the output of several builds in a
                    // row, as the container test does.
                    entry.ExtractToFile(Path.Combine(extractTo, entry.Name), true);
                }
            }
            return names;
        }

        [Fact]
        public void VersionPrintsTheLicenceLine()
        {
            using Sandbox sandbox = new Sandbox();
            Assert.Contains("This work is licensed under Creative Commons Attribution - NoDerivatives 4.0", sandbox.Jalvabex("version"));
        }

        [Fact]
        public void ListShowsAnEmptyTableForANewUser()
        {
            using Sandbox sandbox = new Sandbox();
            string output = sandbox.Jalvabex("list");
            // A new user gets only the header row of the deployment table and no error text.
            Assert.Contains("| Deployment | Package | PublicHub |", output);
            Assert.DoesNotContain("error", output);
        }

        [Fact]
        public void CreateWritesAPackageThatLintsAndBuildsIntoPackageV4()
        {
            using Sandbox sandbox = new Sandbox();
            // create reports writing package.yaml along with further files. The created project
            // must then pass lint and build unchanged.
            Assert.Contains("package.yaml and", sandbox.Jalvabex("create"));
            Assert.Contains("Validation successful.", sandbox.Jalvabex("lint"));
            Assert.Contains("Package created.", sandbox.Jalvabex("build"));

            // The unpacked files go under Home, so Work holds only the project.
            string unpacked = Directory.CreateDirectory(Path.Combine(sandbox.Home, "unpacked")).FullName;
            List<string> names = Entries(Path.Combine(sandbox.Work, "package.jalvabex"), unpacked);
            // A v4 package holds exactly these five entries. Sorting makes the check independent
            // of archive order.
            Assert.Equal(new[] { "delete.batch", "installation.batch", "package.yaml", "template.yaml", "update.batch" }, names.OrderBy(name => name));
            Assert.Contains("apiversion: mivavia/kubeops/jalvabex/package/v4", File.ReadAllText(Path.Combine(unpacked, "package.yaml")));
            // Each .batch is itself an archive, and the delete batch carries only its batch.yaml.
            Assert.Equal(new[] { "batch.yaml" }, Entries(Path.Combine(unpacked, "delete.batch")));
        }

        [Fact]
        public void LintFailsForATaskWhosePluginIsNotThere()
        {
            using Sandbox sandbox = new Sandbox();
            sandbox.Jalvabex("create");
            string package = Path.Combine(sandbox.Work, "package.yaml");
            // Adds a helm task right after the line holding operation: delete. The lint output
            // below attributes it to the delete validation.
            File.WriteAllText(package, File.ReadAllText(package).Replace("operation: delete", "operation: delete\n  - helm:\n      chart: web"));
            string output = sandbox.Jalvabex("lint");
            // Lint must name the missing plugin and the failing section, and must not also report
            // success.
            Assert.Contains("plugin helm not found", output);
            Assert.Contains("Validation of delete failed.", output);
            Assert.DoesNotContain("Validation successful.", output);
        }

        [Fact]
        public void BuildOfAUserV1PackageMakesPackageV3()
        {
            using Sandbox sandbox = BuiltUserV1();
            string unpacked = Directory.CreateDirectory(Path.Combine(sandbox.Home, "unpacked")).FullName;
            Assert.Contains("installation.batch", Entries(Path.Combine(sandbox.Work, "package.jalvabex"), unpacked));
            // A user/v1 source builds into package/v3, not v4.
            Assert.Contains("apiversion: mivavia/kubeops/jalvabex/package/v3", File.ReadAllText(Path.Combine(unpacked, "package.yaml")));
        }

        [Fact]
        public void BuildKeepsContainersWithoutFilesTheirNamespacesAndFilesInSubfolders()
        {
            using Sandbox sandbox = new Sandbox();
            string unpacked = Directory.CreateDirectory(Path.Combine(sandbox.Home, "unpacked")).FullName;
            // Both user versions must handle containers in the same way. The same folder receives
            // each build, overwriting the previous one.
            foreach (string user in new[] { "v1", "v2" })
            {
                // The package has containers but no files, with one fully named image and one bare
                // image.
                sandbox.Write("package.yaml", "apiversion: mivavia/kubeops/jalvabex/user/" + user + "\nname: web\ndescription: d\nversion: 1.0.0\n" +
                    "includes:\n  containers:\n    web:\n      image: docker.io/team/nginx\n    db:\n      image: redis\ninstallation:\n  tasks: []\n");
                Assert.Contains("Package created.", sandbox.Jalvabex("build"));
                Entries(Path.Combine(sandbox.Work, "package.jalvabex"), unpacked);
                string package = File.ReadAllText(Path.Combine(unpacked, "package.yaml"));
                Assert.Contains("image: docker.io/team/nginx", package);
                // The bare name redis comes out as docker.io/library/redis, while
                // docker.io/team/nginx is kept as written.
                Assert.Contains("image: docker.io/library/redis", package);
            }

            // Moves the manifest into conf, so the archive must keep the subfolder path in the
            // entry name.
            sandbox.Write("package.yaml", UserV1.Replace("manifest.yaml", "conf/manifest.yaml"));
            sandbox.Write("conf/manifest.yaml", "kind: ConfigMap\n");
            Assert.Contains("Package created.", sandbox.Jalvabex("build"));
            Assert.Contains("conf/manifest.yaml", Entries(Path.Combine(sandbox.Work, "package.jalvabex")));

            // A package with no top-level includes at all, only an empty includes map inside
            // installation, must still build.
            sandbox.Write("package.yaml", "apiversion: mivavia/kubeops/jalvabex/user/v1\nname: bare\ndescription: d\nversion: 1.0.0\ninstallation:\n  includes: {}\n  tasks: []\n");
            Assert.Contains("Package created.", sandbox.Jalvabex("build"));
        }

        [Fact]
        public void InstallUpdateAndDeleteOfAPackageV4FollowTheDeployment()
        {
            using Sandbox sandbox = new Sandbox();
            sandbox.Jalvabex("create");
            sandbox.Jalvabex("build");
            // Write returns the file's path, which is passed to -f below.
            string values = sandbox.Write("values.yaml", "replicas: \"3\"\n");

            // The first install uses no namespace, so it goes to the default one.
            Assert.Contains("Installation Completed.", sandbox.Jalvabex("install", "-p", "package.jalvabex", "--dname", "webapp"));
            // The second install applies values and targets team, and the template must appear in
            // the sandbox cluster under that namespace.
            Assert.Contains("Installation Completed.", sandbox.Jalvabex("install", "-p", "package.jalvabex", "-f", values, "--dname", "web", "--namespace", "team"));
            Assert.True(File.Exists(sandbox.Cluster("team", "template.yaml")));
            // web was installed into team, yet an install without a namespace using the same name
            // is still refused.
            Assert.Contains("Deployment name web already exists", sandbox.Jalvabex("install", "-p", "package.jalvabex", "--dname", "web"));
            // Contains matches the padded row, so column widths are part of the expected output.
            Assert.Contains("| web        | local/mypackage:0.1.0 | private   |", sandbox.Jalvabex("list"));

            Assert.Contains("Update completed.", sandbox.Jalvabex("update", "-p", "package.jalvabex", "--dname", "web", "--namespace", "team"));

            Assert.Contains("Delete completed.", sandbox.Jalvabex("delete", "-p", "package.jalvabex", "--dname", "web", "--namespace", "team"));
            // Delete removes the template from team and the deployment from the list.
            Assert.False(File.Exists(sandbox.Cluster("team", "template.yaml")));
            Assert.DoesNotContain("| web ", sandbox.Jalvabex("list"));
        }

        [Fact]
        public void InstallRunsTheBatchOfPackageV3AndOfPackageV2()
        {
            using Sandbox sandbox = BuiltUserV1();
            // The v3 batch applies manifest.yaml into the default namespace.
            sandbox.Jalvabex("install", "-p", "package.jalvabex", "--dname", "v3");
            Assert.True(File.Exists(sandbox.Cluster("default", "manifest.yaml")));

            // A hand-written package/v2, with files as a list of single-key maps and a container
            // with a tag. Write returns its path.
            string v2 = sandbox.Write("v2/package.yaml", "apiversion: mivavia/jalvabex/package/v2\nname: ancient\ndescription: a package v2\nversion: 0.9.0\n" +
                "includes:\n  files:\n  - secret: secret.yaml\n  containers:\n    web:\n      image: nginx\n      tag: \"1\"\ninstallation:\n  tasks:\n  - kubectl:\n      operation: apply\n      file: secret\n");
            string secret = sandbox.Write("v2/secret.yaml", "kind: Secret\n");
            // A v2 package is not built. The archive is made directly by mapping entry names to
            // source paths.
            Tgz.Compress(Path.Combine(sandbox.Work, "ancient.jalvabex"), new Dictionary<string, string> { { "package.yaml", v2 }, { "secret.yaml", secret } });
            sandbox.Jalvabex("install", "-p", "ancient.jalvabex", "--dname", "v2");
            Assert.True(File.Exists(sandbox.Cluster("default", "secret.yaml")));
            // The listed package reference is local/ followed by the package's name and version.
            Assert.Contains("local/ancient:0.9.0", sandbox.Jalvabex("list"));
        }

        [Fact]
        public void FailuresAreShownAndEndWithExitCode1()
        {
            using Sandbox sandbox = new Sandbox();
            sandbox.Jalvabex("create");
            string package = Path.Combine(sandbox.Work, "package.yaml");
            string created = File.ReadAllText(package);
            // Unparsable YAML must give the [error] prefix and exit code 1.
            File.WriteAllText(package, "apiversion: [\n");
            Assert.Contains("[error] jalvabex: ", sandbox.Jalvabex("build"));
            Assert.Equal(1, sandbox.ExitCode);

            // An unknown operation still builds. The install then fails at task 1, the kubectl
            // task, and prints no completion line.
            File.WriteAllText(package, created.Replace("operation: apply", "operation: explode"));
            sandbox.Jalvabex("build");
            string output = sandbox.Jalvabex("install", "-p", "package.jalvabex", "--dname", "web");
            Assert.Contains("task 1 (kubectl) failed", output);
            Assert.DoesNotContain("Installation Completed.", output);
            Assert.Equal(1, sandbox.ExitCode);

            // A package path that does not exist also ends with exit code 1.
            sandbox.Jalvabex("install", "-p", "missing.jalvabex");
            Assert.Equal(1, sandbox.ExitCode);
            // Every -f file is checked. package.yaml exists but nope.yaml does not, and the
            // message names the missing one.
            Assert.Contains("nope.yaml not found", sandbox.Jalvabex("update", "-p", "package.jalvabex", "-f", package, "-f", "nope.yaml", "--dname", "web"));
            Assert.Equal(1, sandbox.ExitCode);
            sandbox.Jalvabex("delete", "-p", "package.jalvabex", "-f", "nope.yaml", "--dname", "web");
            Assert.Equal(1, sandbox.ExitCode);
        }

        [Fact]
        public void DeleteWithoutADeleteSectionAndUpdateWithoutDnameAreRefused()
        {
            using Sandbox sandbox = BuiltUserV1();
            // The v3 package built from UserV1 has no delete section, so delete is refused with
            // this message.
            Assert.Contains("There are no delete-section for this package.", sandbox.Jalvabex("delete", "-p", "package.jalvabex", "--dname", "old"));

            // A separate folder keeps the v4 project apart from the v1 project already built in
            // Work.
            Directory.CreateDirectory(Path.Combine(sandbox.Work, "v4"));
            sandbox.JalvabexIn(Path.Combine(sandbox.Work, "v4"), "create");
            sandbox.JalvabexIn(Path.Combine(sandbox.Work, "v4"), "build");
            // An update without --dname must stop before running anything.
            string output = sandbox.JalvabexIn(Path.Combine(sandbox.Work, "v4"), "update", "-p", "package.jalvabex");
            Assert.Contains("missing required option --dname", output);
            Assert.DoesNotContain("Update completed.", output);
        }
    }
}
