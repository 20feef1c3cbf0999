/*
 * Drives the jalvabex command line against a hub process and a podman script that Sandbox starts,
 * covering login, push, search, pull and install as a user would run them. LoggedInWithPackage
 * puts a sandbox in the state most tests need: logged in as alice, with a built package in Work.
 * Each test then runs further commands and checks their printed output, the hub's data folder, the
 * files the podman script records under .podman-standin, or the cluster folder. Every test needs
 * its own sandbox, because login, push and pull all leave state behind in its HOME and hub data.
 */
using System.Collections.Generic;
using System.IO;
using Mivavia.Archive;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// The jobs that talk to the hub, through jalvabex against the hub and podman stand-ins.
    /// </summary>
    public class HubTests
    {
        /// <summary>
        /// A user/v2 package with one file and one container, nginx with tag 1.25, whose
        /// installation applies the file with kubectl; the tag is quoted so YAML reads it as a
        /// string, not a number.
        /// </summary>
        private const string WithContainer = "apiversion: mivavia/kubeops/jalvabex/user/v2\nname: Web\ndescription: web server\nversion: 2.0.0\n" +
            "includes:\n  files:\n    deployment: deployment.yaml\n  containers:\n    web:\n      image: nginx\n      tag: \"1.25\"\n" +
            "installation:\n  includes:\n    files:\n    - deployment\n    containers:\n    - web\n  tasks:\n  - kubectl:\n      operation: apply\n      file: deployment\n";

        /// <summary>
        /// Logs alice in and builds the package of jalvabex create, or one with a container.
        /// </summary>
        private static Sandbox LoggedInWithPackage(bool container = false)
        {
            // The caller owns the returned sandbox and disposes it with using; this method never
            // does.
            Sandbox sandbox = new Sandbox(withHub: true);
            // Login comes before build and push so that the authentication file already exists
            // when a later push or search needs it.
            sandbox.Jalvabex("login", "-u", "alice", "-p", "secret");
            if (container)
            {
                // The container package lists deployment.yaml as an included file, so that file is
                // written too, or build would not find it.
                sandbox.Write("package.yaml", WithContainer);
                sandbox.Write("deployment.yaml", "kind: Deployment\n");
            }
            else
            {
                sandbox.Jalvabex("create");
            }
            sandbox.Jalvabex("build");
            return sandbox;
        }

        [Fact]
        public void LoginWritesTheAuthenticationAndLogsPodmanInButRefusesAWrongPassword()
        {
            using Sandbox sandbox = new Sandbox(withHub: true);
            string authentication = Path.Combine(sandbox.Home, ".jalvabex", "authentication.yaml");
            // The wrong password is tried before any success, so a missing authentication file
            // proves that a failed login writes nothing.
            Assert.Contains("The username or password is incorrect.", sandbox.Jalvabex("login", "-u", "alice", "-p", "wrong"));
            Assert.False(File.Exists(authentication));

            Assert.Contains("Login Succeeded to Hub.", sandbox.Jalvabex("login", "-u", "alice", "-p", "secret"));
            Assert.StartsWith("authentication: ", File.ReadAllText(authentication));
            // A login also logs podman in to the hub's registry localhost/public/ as alice, and
            // the podman script records that in its logins file.
            Assert.Contains("localhost/public/ alice", sandbox.Podman("logins"));
        }

        [Fact]
        public void PushWithoutLoginIsRefused()
        {
            using Sandbox sandbox = new Sandbox(withHub: true);
            sandbox.Jalvabex("create");
            sandbox.Jalvabex("build");
            // No login is run here, so this sandbox's HOME has no authentication file for push to
            // use.
            Assert.Contains("You must be logged in to push packages", sandbox.Jalvabex("push"));
        }

        [Fact]
        public void SearchListsThePrivateAndThePublicIndexFilteredByPs()
        {
            using Sandbox sandbox = LoggedInWithPackage();
            sandbox.Jalvabex("push");
            // A plain push only goes to the private index, so the public search right after it
            // still finds nothing.
            Assert.Contains("| alice | mypackage | 0.1.0   | my first jalvabex package | alice/mypackage:0.1.0 |", sandbox.Jalvabex("search"));
            Assert.Contains("Package entries is empty!", sandbox.Jalvabex("search", "--public"));

            sandbox.Jalvabex("push", "--public");
            // --ps matches on the description, which here is "my first jalvabex package". A text
            // that doesn't occur filters the row out, and "*" is refused outright, not treated as
            // a wildcard.
            Assert.Contains("alice/mypackage:0.1.0", sandbox.Jalvabex("search", "--public", "--ps", "first"));
            Assert.DoesNotContain("alice/mypackage:0.1.0", sandbox.Jalvabex("search", "--ps", "nothing like it"));
            Assert.Contains("search filter contains invalid special characters.", sandbox.Jalvabex("search", "--ps", "my*"));
        }

        [Fact]
        public void PublicPushOfAPackageWithContainersPushesItsImagesThroughPodman()
        {
            using Sandbox sandbox = LoggedInWithPackage(container: true);
            Assert.Contains("Upload Completed.", sandbox.Jalvabex("push", "--public"));
            // The image name nginx is widened to docker.io/library/nginx and put under the public
            // registry and the user: localhost/public/alice/docker.io/library/nginx:1.25.
            Assert.Contains("localhost/public/alice/docker.io/library/nginx:1.25", sandbox.Podman("pushed"));
            Assert.Contains("alice/web:2.0.0", sandbox.Jalvabex("search", "--public"));
        }

        [Fact]
        public void PushOfAPackageV3WhoseImageIsRefusedUploadsNothing()
        {
            using Sandbox sandbox = LoggedInWithPackage();
            // The non-container package from LoggedInWithPackage is overwritten with the container
            // package at user/v1, then rebuilt.
            sandbox.Write("package.yaml", WithContainer.Replace("user/v2", "user/v1"));
            sandbox.Write("deployment.yaml", "kind: Deployment\n");
            sandbox.Jalvabex("build");
            // The podman script refuses pushes to the registries listed in its denied file;
            // listing localhost makes the image push fail, and the package must then not be
            // uploaded.
            File.WriteAllText(Path.Combine(sandbox.Home, ".podman-standin", "denied"), "localhost\n");
            string output = sandbox.Jalvabex("push", "--public");
            Assert.Contains("Pushing image failed!", output);
            Assert.DoesNotContain("Upload Completed.", output);
        }

        [Fact]
        public void PullWritesThePackageAndWithARegistryRewritesItsImages()
        {
            using Sandbox sandbox = LoggedInWithPackage(container: true);
            sandbox.Jalvabex("push", "--public");

            sandbox.Jalvabex("pull", "alice/web:2.0.0", "-o", "copy", "--public");
            // Without -r the pulled archive is written as copy.jalvabex in Work and still holds
            // package.yaml.
            Assert.Contains("package.yaml", CommandTests.Entries(Path.Combine(sandbox.Work, "copy.jalvabex")));

            sandbox.Jalvabex("pull", "alice/web:2.0.0", "-o", "mirrored", "-r", "mirror.local", "--public");
            string unpacked = Directory.CreateDirectory(Path.Combine(sandbox.Home, "unpacked")).FullName;
            // The assertion below reads package.yaml from unpacked right after this call, so the
            // test relies on it unpacking the archive there.
            CommandTests.Entries(Path.Combine(sandbox.Work, "mirrored.jalvabex"), unpacked);
            // With -r mirror.local the image field gets the registry as a prefix of the hub's
            // image path, and the image itself is pushed there under the same tag.
            Assert.Contains("image: mirror.local/localhost/public/alice/docker.io/library/nginx", File.ReadAllText(Path.Combine(unpacked, "package.yaml")));
            Assert.Contains("mirror.local/localhost/public/alice/docker.io/library/nginx:1.25", sandbox.Podman("pushed"));

            string v2 = sandbox.Write("v2/package.yaml", "apiversion: mivavia/jalvabex/package/v2\nname: ancient\ndescription: d\nversion: 0.9.0\n" +
                "includes:\n  files:\n  - package: package.yaml\n  containers:\n    db:\n      image: redis\n      tag: \"7\"\ninstallation:\n  tasks: []\n");
            // The hub's data is laid out as public/<user>/<name>_<version>.jalvabex, so writing
            // this archive publishes bob/ancient:0.9.0 without a push.
            Directory.CreateDirectory(Path.Combine(sandbox.Home, "hubdata", "public", "bob"));
            Tgz.Compress(Path.Combine(sandbox.Home, "hubdata", "public", "bob", "ancient_0.9.0.jalvabex"), new Dictionary<string, string> { { "package.yaml", v2 } });
            sandbox.Jalvabex("pull", "bob/ancient:0.9.0", "-o", "old", "-r", "mirror.local", "--public");
            CommandTests.Entries(Path.Combine(sandbox.Work, "old.jalvabex"), unpacked);
            // In this older package layout the image redis only gets the mirror as a prefix,
            // mirror.local/redis, with no hub path and no docker.io/library.
            Assert.Contains("image: mirror.local/redis", File.ReadAllText(Path.Combine(unpacked, "package.yaml")));

            string withoutContainers = Directory.CreateDirectory(Path.Combine(sandbox.Work, "files")).FullName;
            sandbox.JalvabexIn(withoutContainers, "create");
            // A containerconfig line goes right after the template line, giving a package with no
            // containers but an extra file; the pull with a registry must still carry config.yaml.
            sandbox.Write("files/package.yaml", File.ReadAllText(Path.Combine(withoutContainers, "package.yaml")).Replace("    template: template.yaml", "    template: template.yaml\n    containerconfig: config.yaml"));
            sandbox.Write("files/config.yaml", "kind: ConfigMap\n");
            sandbox.JalvabexIn(withoutContainers, "build");
            sandbox.JalvabexIn(withoutContainers, "push", "--public");
            // Both "create" runs make alice/mypackage:0.1.0, so this pulls the package just pushed
            // from the files folder; its output, files.jalvabex, sits next to that folder.
            sandbox.Jalvabex("pull", "alice/mypackage:0.1.0", "-o", "files", "-r", "mirror.local", "--public");
            Assert.Contains("config.yaml", CommandTests.Entries(Path.Combine(sandbox.Work, "files.jalvabex")));
        }

        [Fact]
        public void InstallByHubNameTakesThePrivateOrThePublicPackage()
        {
            using Sandbox sandbox = LoggedInWithPackage();
            sandbox.Jalvabex("push");
            sandbox.Jalvabex("install", "alice/mypackage:0.1.0", "--dname", "private", "--namespace", "hub");
            Assert.True(File.Exists(sandbox.Cluster("hub", "template.yaml")));

            // The public index holds nothing yet, so installing with --public fails even though
            // the private index has the same name.
            Assert.Contains("does not exist", sandbox.Jalvabex("install", "alice/mypackage:0.1.0", "--public", "--dname", "public"));
            sandbox.Jalvabex("push", "--public");
            sandbox.Jalvabex("install", "alice/mypackage:0.1.0", "--public", "--dname", "public");
            string list = sandbox.Jalvabex("list");
            // list shows one row per installed name, with the index it came from in the last
            // column.
            Assert.Contains("| private    | alice/mypackage:0.1.0 | private   |", list);
            Assert.Contains("| public     | alice/mypackage:0.1.0 | public    |", list);
        }
    }
}
