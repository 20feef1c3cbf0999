/*
 * Runs the package tool's commands: login, search, push, pull, install, update, delete, lint and
 * build. Most commands unpack a package tarball into a workspace directory, validate its
 * package.yaml into a tree, and wrap that tree with the config in a data value. That value goes to
 * an observable whose subscribed observers do the work. The observers are the PackageV2–V4
 * variants (V1 and V2 for build) followed by an APIChecker. Install, Update and Delete first reuse
 * Pull to fetch a remote package into "<cache>/package.pull.jalvabex", then extract and observe it
 * the same way. Each instance holds one config, a per-instance session GUID passed to the network
 * clients it creates, and the shared logging manager whose levels the constructor sets.
 */
using ConsoleTables;
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Project.BatchEngine;
using Mivavia.Jalvabex.Network;
using Mivavia.Jalvabex.Observable;
using Mivavia.Jalvabex.Observer;
using Mivavia.Jalvabex.Observer.Actions.Login;
using Mivavia.Jalvabex.Observer.Build;
using Mivavia.Jalvabex.Observer.Install;
using Mivavia.Jalvabex.Observer.Pull;
using Mivavia.Jalvabex.Observer.Push;
using Mivavia.Jalvabex.Observer.Update;
using Mivavia.Workspace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Manager = Mivavia.Workspace.Manager;

namespace Mivavia.Jalvabex
{
    public partial class Jalvabex
    {
        /// <summary>
        /// Set once in the constructor; every command reads workspace, hub, plugin and housekeeping
        /// settings from it.
        /// </summary>
        public readonly Config Config;
        /// <summary>
        /// Sent to every Network client and to the push data value together with the session ID.
        /// </summary>
        public readonly string AppVersion = "2.5.5";
        public readonly string AppSessionUID = string.Empty;
        /// <summary>
        /// Points at the logging singleton, so the level changes made in the constructor affect all
        /// other users of that manager.
        /// </summary>
        public Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;
        /// <summary>
        /// Only Push and batchengineLint assign this field; the other commands build their own
        /// local Manager and clean it themselves.
        /// </summary>
        private Manager Workspace;

        public Jalvabex(Config config)
        {
            // A fresh GUID per instance, so two Jalvabex objects in one process report different
            // session IDs to the hub.
            this.AppSessionUID = System.Guid.NewGuid().ToString();
            this.Log.Debug1("jalvabex", "Session-ID: " + AppSessionUID);
            // The "jalvabex" channel is fixed at info before the config is read, so the session-ID
            // debug line above it is written under whatever level the channel already had.
            this.Log.SetLogLevel("jalvabex", LoggingLevel.info);
            this.Config = config;
            // The match is case-sensitive, so "DEBUG2" or an unknown value such as "trace" falls
            // to the default branch and sets the default channel to info.
            switch (Config.GetSpecLogging())
            {
                // Each case logs its choice before changing the default channel, so that message
                // is filtered by the level in force beforehand, not the new one.
                case "debug3":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel debug3");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.debugVV);
                        break;
                    }
                case "debug2":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel debug2");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.debugV);
                        break;
                    }
                case "debug1":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel debug1");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.debug);
                        break;
                    }
                case "info":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel info");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.info);
                        break;
                    }
                case "warning":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel warning");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.warning);
                        break;
                    }
                case "error":
                    {
                        this.Log.Debug1("jalvabex", "set loglevel error");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.error);
                        break;
                    }
                // This branch logs on the default channel rather than "jalvabex", unlike the named
                // cases.
                default:
                    {
                        this.Log.Debug1(Mivavia.Logging.Manager.channelDefault, "set loglevel info");
                        this.Log.SetLogLevel(Mivavia.Logging.Manager.channelDefault, LoggingLevel.info);
                        break;
                    }
            }
        }

        /// <summary>
        ///  Login to dao.
        ///  Press Username and Password through the observables to the backend.
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        public void Login(string Username, string Password)
        {
            var reUsername = new Regex(@"[^\u0000-\u007F]+");
            var isUsernameMatch = reUsername.IsMatch(Username);
            var rePassword = new Regex(@"[^\u0000-\u007F]+");
            var isPasswordMatch = rePassword.IsMatch(Password);
            if (isUsernameMatch || isPasswordMatch)
            {
                throw new AppException(99, "Username or password contains non-Latin characters.");
            }
            // The username is logged before its length is checked, so a rejected short username
            // still appears in debug output.
            this.Log.Debug1("jalvabex", "Login Username : " + Username);
            this.Log.Debug1("jalvabex", "Login Password: *NO*");
            // The rule is a trimmed length of at least two: "a" or " b " is refused, "ab" passes.
            if (Username.Trim().Length <= 1)
            {
                throw new AppException(99, "login required username");
            }
            if (Password.Trim().Length == 0)
            {
                throw new AppException(99, "login required password");
            }
            // The Hub observer is subscribed before the Runtime observer, so it receives the login
            // value first.
            var observable = new Observable.Login();
            
            var hubObserver = new Observer.Actions.Login.Hub();
            observable.Subscribe(hubObserver);

            var runtimeObserver = new Observer.Actions.Login.Runtime();
            observable.Subscribe(runtimeObserver);

            // A failure while building the Network client or the login data goes to the observers
            // as OnError, not to the caller; OnCompleted below runs in both cases.
            try
            {
                var Network = new Network.Network(Config.GetUserDirectory(), Config.GetSpecHub(), "3", this.AppVersion, AppSessionUID);
                var value = new Data.Login(Config, Username, Password, Network);
                observable.OnNext(value);
            }
            catch (Exception e)
            {
                observable.OnError(e);
            }

            observable.OnCompleted();
        }

        /// <summary>
        ///  Search package in hub
        /// </summary>
        /// <param name="PublicHub">if set the central public hub is searched.</param>
        /// <param name="Filter">|optional| the search with filter</param>
        public void Search(bool PublicHub, string Filter = "")
        {
            // The default empty tree is replaced by the network result; it only matters if Search
            // throws before assigning.
            ITree result = new Tree();
            try
            {
                var Network = new Network.Network(Config.GetUserDirectory(), Config.GetSpecHub(), "3", this.AppVersion, AppSessionUID);
                result = Network.Search(PublicHub);
                // A null result or any network exception ends the search quietly, with no table
                // and no exception for the caller.
                if (result == null)
                {
                    return;
                }
            }

            catch (Exception) {
                return;
            }

            // The response counts as valid if any key contains "apiversion" as a substring;
            // without one an error is logged and nothing is printed.
            if (result.GetAllKeys().FirstOrDefault(s => s.Contains("apiversion")) is null)
            {
                Log.Error("search", "missing apiversion from response.");
                return;
            }

            try
            {
                var entries = result.GetSubTreeList("entries");
                // An empty entries list raises here, but the general catch below rewraps it, so
                // the caller sees "Error: jalvabex search | Error message: Package entries is
                // empty!".
                if (entries.Count <= 0)
                {
                    throw new AppException(500, "Package entries is empty!");
                }

                Log.Debug1("search", "filter:" + Filter);
                var table = new ConsoleTable(new[] { "User", "Name", "Version", "Description", "Install" });
                foreach (var entry in entries)
                {
                    // Each entry holds one path and a "data" list; every data item becomes its own
                    // row under that path.
                    string path = (string)entry.Value.GetElement("path");
                    string name = "";
                    string version = "";
                    string description = "";
                    foreach (var data in entry.Value.GetSubTreeList("data"))
                    {
                        name = (string)data.Value.GetElement("name");
                        version = (string)data.Value.GetElement("version");
                        description = (string)data.Value.GetElement("description");
                        // An empty Filter matches every row, because any string contains "". With
                        // Filter "Demo", a row named "demo-app" matches through the lower-cased
                        // comparison.
                        if (path.ToLower().Contains(Filter.ToLower()) ||
                            name.ToLower().Contains(Filter.ToLower()) ||
                            version.ToLower().Contains(Filter.ToLower()) ||
                            description.ToLower().Contains(Filter.ToLower()))

                        {
                            // The Install column is built in the same user/name:version form that
                            // Pull parses. Path "user1", name "Demo", version "1.0.0" gives
                            // "user1/demo:1.0.0".
                            table.AddRow(
                            path,
                            name.ToLower(),
                            version,
                            description,
                            path + "/" + name.ToLower() + ":" + version
                            );
                        }
                        
                    }
                }

                table.Write(Format.MarkDown);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                // A missing "entries", "data" or element key in the response surfaces as this
                // message rather than the raw key error.
                throw new AppException(500, "No packages found!");
            }
            catch (Exception e)
            {
                throw new AppException(500, "Error: jalvabex search | Error message: " + e.Message);
            }
        }

        /// <summary>
        ///  Push an new jalvabex package to dao.
        /// </summary>
        /// <param name="PublicHub">if set the package will be published at central public hub.</param>
        /// <param name="filestream"></param>
        public void Push(bool PublicHub, FileStream filestream)
        {
            // Three observers receive the push value in order: PackageV3, PackageV4, then the API
            // checker.
            var observable = new Observable.Push();
            var packageV3Observer = new Observer.Push.PackageV3();
            observable.Subscribe(packageV3Observer);

            var packageV4Observer = new Observer.Push.PackageV4();
            observable.Subscribe(packageV4Observer);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            // The workspace is kept in the field; housekeeping comes from the config string
            // converted to a boolean, so a value other than true/false makes Convert throw.
            this.Workspace = new Manager(this.Config.GetSpecWorkspace().FullName, Convert.ToBoolean(this.Config.GetSpecHousekeeping()));

            // Extraction runs outside the try block, so a broken tarball throws straight to the
            // caller without reaching the observers.
            Info targetJalvabex = this.Workspace.CreateAndExtractTgz("package", filestream);
            try
            {
                // The push data gets a second read stream opened on the same file name,
                // independent of the position of the stream already used for extraction.
                var value = new Data.Push(this.Config, this.GetNetwork(), PublicHub, System.IO.File.OpenRead(filestream.Name), targetJalvabex, AppVersion, AppSessionUID);
                observable.OnNext(value);
                // Cleanup is reached only when OnNext returns without an exception.
                this.Workspace.Cleanup();
            }
            catch (Exception e)
            {
                observable.OnError(e);
            }

            observable.OnCompleted();
        }

        /// <summary>
        ///  Pull an existing jalvabex package dao.
        /// </summary>
        /// <param name="publichub">if set the package will be pulled from central public hub.</param>
        /// <param name="package">Name of the package</param>
        /// <param name="registry">|optional| new container registry to rewrite</param>
        /// <param name="filename">Name of the file</param>
        /// <param name="saveLocation">Location for pulling install</param>
        public void Pull(bool publichub, string package, string registry, string filename, DirectoryInfo saveLocation)
        {
            // The null checks run before any observer or workspace is created; empty strings pass
            // here and are handled by the format check below.
            if (package == null)
            {
                throw new AppException(0, "Required argument missing: <package>");
            }

            if (filename == null)
            {
                throw new AppException(0, "Required argument missing: <filename>");
            }

            var observable = new Observable.Pull();
            // The result is always "<saveLocation>/<filename>.jalvabex". With filename "package.pull",
            // the file is "package.pull.jalvabex", which Install, Update and Delete look for.
            var saveAs = saveLocation.FullName + "/" + filename + ".jalvabex";

            var packageV2Observer = new Observer.Pull.PackageV2();
            observable.Subscribe(packageV2Observer);

            var packageV3Observer = new Observer.Pull.PackageV3();
            observable.Subscribe(packageV3Observer);

            var packageV4Observer = new Observer.Pull.PackageV4();
            observable.Subscribe(packageV4Observer);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            string username, packagename, version;
            // The package must have exactly one "/" and, after it, exactly one ":".
            // "User1/Demo:1.0.0" yields username "user1", packagename "demo" and version "1.0.0";
            // the version keeps its case. "a/b/c:1" and "u/p:1:2" are both rejected.
            if (package.Contains("/") && package.Contains(":"))
            {
                var usernameSplit = package.Split("/");
                if (usernameSplit.Length != 2)
                {
                    throw new AppException(10000, "Parameter validate fail parameter must be username/packagename:version you give " + package);
                }
                username = usernameSplit[0].ToLower();
                // A whitespace-only user part such as " /demo:1.0" is rejected; the package name
                // part has no such check.
                if (username.Trim().Length <= 0)
                {
                    throw new AppException(10000, "Parameter validate fail parameter must be username/packagename:version you give " + package);
                }
                var packagenameSplit = usernameSplit[1].Split(":");
                if (packagenameSplit.Length != 2)
                {
                    throw new AppException(10000, "Parameter validate fail parameter must be username/packagename:version you give " + package);
                }
                packagename = packagenameSplit[0].ToLower();
                version = packagenameSplit[1];
            }
            else
            {
                throw new AppException(10000, "Parameter validate fail parameter must be username/packagename:version you give " + package);
            }

            var workspace = new Manager(
                this.Config.GetSpecWorkspace().FullName,
                Convert.ToBoolean(this.Config.GetSpecHousekeeping())
                );

            var Network = new Network.Network(Config.GetUserDirectory(), Config.GetSpecHub(), "3", this.AppVersion, AppSessionUID);

            FileStream storageFileStream = null;
            try
            {
                // The download goes into a "download" directory of this local workspace, and the
                // returned stream is used both for extraction and as the copy source below.
                storageFileStream = Network.PullPackage(publichub, workspace.Create("download"), username, packagename, version);
            }
            catch (Exception e)
            {
                // Any download error, including a bad hub or a missing package, is reported with
                // this single message; the original exception is kept as the inner exception.
                throw new AppException(99, "Private Hub invalid or Package " + username + "/" + packagename + ":" + version + " does not exist.", e);
            }

            // The package is unpacked only to read package.yaml and decide whether container
            // references need rewriting.
            Info targetJalvabex = workspace.CreateAndExtractTgz("package", storageFileStream);

            ITree packageFile = FileValidator.Validate(System.IO.File.OpenRead(targetJalvabex.Path + "/package.yaml"));

            // Without a non-blank registry, or when no key under "includes" contains "container",
            // the downloaded file is copied unchanged and the observers are never fed.
            if (registry == null
                || registry.Trim().Length == 0
                || packageFile.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) is null)
            {
                // The overwrite flag lets repeated pulls to the same location replace the earlier
                // file.
                System.IO.File.Copy(storageFileStream.Name, saveAs, true);
                Log.Info("pull", "file location: " + saveAs);
                workspace.Cleanup();
                return;
            }

            Log.Info("pull", "open package and rewrite containers.");
            try
            {
                // The Pull observers receive the extracted package, the new registry and the
                // target name and location, and do the rewrite.
                var value = new Data.Pull(this.Config, targetJalvabex, packageFile, registry, filename, saveLocation);
                observable.OnNext(value);
            }
            catch (Exception e)
            {
                observable.OnError(e);
            }
            observable.OnCompleted();
            // The rewritten result is expected as "package.download" inside the extracted
            // directory. If it is absent, nothing is copied and no error is raised here.
            if (System.IO.File.Exists(targetJalvabex.Path + Path.DirectorySeparatorChar + "package.download"))
            {
                // This copy passes no overwrite flag, so unlike the copy above it fails when the
                // target file already exists.
                System.IO.File.Copy(targetJalvabex.Path + Path.DirectorySeparatorChar + "package.download", saveLocation.FullName + "/" + filename + ".jalvabex");
                Log.Info("pull", "Pull ready file location: " + saveLocation.FullName + "/" + filename + ".jalvabex");
            }
            workspace.Cleanup();
        }

        /// <summary>
        ///  Save local install information
        /// </summary>
        /// <param name="value">Install DataClass</param>
        /// <param name="package">Optional</param>
        public void SaveDeployment(Data.Install value, string package)
        {
            // Storage is built from the config carried by the install value, not from this
            // instance's field.
            var storage = new Storage(value.Config);

            // Deployment names must be unique: a second install under an existing name stops here
            // before any observer runs.
            if (storage.ExistsDeploymentByDeploymentname(value.Deploymentname))
            {
                throw new AppException(1000, "Deployment already exists.");
            }

            // The package string is stored as given. A remote install stores e.g.
            // "user1/demo:1.0.0", a local one "local/<name>:<version>".
            storage.SaveDeployment(value.Deploymentname, package, value.isPublic);
        }

        /// <summary>
        /// Install package(s)
        /// </summary>
        /// <param name="publicHub"></param>
        /// <param name="package">Package in string format (like username/package:1.0.0)</param>
        /// <param name="localPackage">Local packagefilename jalvabex file</param>
        /// <param name="Filestreamlist">list of Filestreams</param>
        /// <param name="Deploymentname">unique deploymentname</param>
        /// <param name="Namespacename">Namespacename where to apply resources to</param>
        public void Install(bool publicHub, string package, string localPackage, List<FileStream> Filestreamlist, string Deploymentname = null, string Namespacename = null)
        {
            var workspace = new Manager(
                this.Config.GetSpecWorkspace().FullName,
                Convert.ToBoolean(this.Config.GetSpecHousekeeping())
                );
            // The "cache" directory is the pull target, so the remote package ends up at
            // "<cache>/package.pull.jalvabex".
            var WS = workspace.Create("cache");
            string packageLock = string.Empty;
            // Null falls back to "default", while an empty string is passed through unchanged.
            if (Namespacename == null)
            {
                Namespacename = "default";
            }

            FileStream storageFileStream = null;
            // A remote package takes priority; localPackage is only looked at when package is
            // null.
            if (package != null)
            {
                // Pull writes to "<cache>/package.pull.jalvabex". If that file is missing afterwards,
                // the install stops silently instead of throwing.
                this.Pull(publicHub, package, null, "package.pull", new DirectoryInfo(WS.Path));

                if (!System.IO.File.Exists(WS.Path + "/package.pull.jalvabex"))
                {
                    Log.Debug2("jalvabex", WS.Path + " / package.pull.jalvabex does not exist. Probably because of Server Error 406.");
                    return;
                }
                storageFileStream = System.IO.File.OpenRead(WS.Path + "/package.pull.jalvabex");
                packageLock = package;
            }
            else if (localPackage != null && localPackage.Length != 0)
            {
                // Unlike Update, a missing local file is reported with code 800 before opening it.
                if (!System.IO.File.Exists(localPackage))
                {
                    throw new AppException(800, "Package '" + localPackage + "' does not exists.");
                }
                storageFileStream = System.IO.File.OpenRead(localPackage);
            }
            else
            {
                throw new AppException(1000, "Error on read package from install package.");
            }

            Info targetJalvabex;
            try
            {
                // Any extraction error, whatever its cause, is reported as an invalid package.
                targetJalvabex = workspace.CreateAndExtractTgz("install", storageFileStream);
            }
            catch (Exception)
            {
                throw new AppException(1000, "Package is not a valid jalvabex package.");
            }

            ITree packageFile = FileValidator.Validate(System.IO.File.OpenRead(targetJalvabex.Path + "/package.yaml"));

            // For a local install the lock string comes from package.yaml. Name "demo" and version
            // "1.0.0" give "local/demo:1.0.0".
            if (package == null)
            {
                packageLock = "local/" + (string)packageFile.GetElement("name") + ":" + (string)packageFile.GetElement("version");
            }
            // The deployment name is settled before the data value is built, so the observers and
            // the stored record use the same name.
            Deploymentname = this.ValidateOrGenerateStorageNamespace(Deploymentname);

            this.Log.Info("install", "installation package");
            // Install is the only command that subscribes all three PackageV2, V3 and V4
            // observers, in that order, before the API checker.
            var observable = new Observable.Install();

            var packageV2Observer = new Observer.Install.PackageV2();
            observable.Subscribe(packageV2Observer);

            var packageV3Observer = new Observer.Install.PackageV3();
            observable.Subscribe(packageV3Observer);

            var packageV4Observer = new Observer.Install.PackageV4();
            observable.Subscribe(packageV4Observer);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            try
            {
                var value = new Data.Install(this.Config, targetJalvabex, packageFile, Filestreamlist, Namespacename, Deploymentname, publicHub);
                // The deployment record is written before OnNext, so a duplicate name aborts the
                // install before any observer sees the value.
                this.SaveDeployment(value, packageLock);
                observable.OnNext(value);
                this.Log.Info("jalvabex", "Installation Completed.");
            }
            catch (Exception e)
            {
                // Errors are logged and passed to the observers instead of rethrown, so the caller
                // returns normally and learns of the failure from the exit code.
                this.Log.Error("jalvabex", e.Message);
                observable.OnError(e);
                // jalvabex ends with exit code 1 (see Application.Report).
                Environment.ExitCode = 1;
            }
            // OnCompleted, closing the stream and cleanup run on both the success and the failure
            // path.
            observable.OnCompleted();
            storageFileStream.Close();
            workspace.Cleanup();
        }

        /// <summary>
        /// Update to an existing Deployment
        /// </summary>
        /// <param name="publicHub"></param>
        /// <param name="package"></param>
        /// <param name="localPackage"></param>
        /// <param name="Filestreamlist"></param>
        /// <param name="Deploymentname"></param>
        /// <param name="Namespacename"></param>
        /// <exception cref="AppException"></exception>
        public void Update(bool publicHub, string package, string localPackage, List<FileStream> Filestreamlist, string Deploymentname = null, string Namespacename = null)
        {
            var workspace = new Manager(
                this.Config.GetSpecWorkspace().FullName,
                Convert.ToBoolean(this.Config.GetSpecHousekeeping())
                );
            // The flow mirrors Install: a remote package is pulled into
            // "<cache>/package.pull.jalvabex"; a missing file after the pull ends the update
            // quietly.
            var WS = workspace.Create("cache");
            if (Namespacename == null)
            {
                Namespacename = "default";
            }

            FileStream storageFileStream = null;
            if (package != null)
            {
                this.Pull(publicHub, package, null, "package.pull", new DirectoryInfo(WS.Path));

                if (!System.IO.File.Exists(WS.Path + "/package.pull.jalvabex"))
                {
                    Log.Debug2("jalvabex", WS.Path + " / package.pull.jalvabex   does not exist. Probably because of Server Error 406.");
                    return;
                }
                storageFileStream = System.IO.File.OpenRead(WS.Path + "/package.pull.jalvabex");
            }
            else if (localPackage != null && localPackage.Length != 0)
            {
                // No existence check is made here. A missing localPackage makes OpenRead throw to
                // the caller.
                storageFileStream = System.IO.File.OpenRead(localPackage);
            }
            else
            {
                throw new AppException(1000, "Error on read package from install package.");
            }

            Info targetJalvabex;
            try
            {
                targetJalvabex = workspace.CreateAndExtractTgz("install", storageFileStream);
            }
            catch (Exception)
            {
                throw new AppException(1000, "Package is not a valid jalvabex package.");
            }

            // Unlike Install, no deployment name is validated or generated here; the given value,
            // possibly null, goes straight to the update data.
            ITree packageFile = FileValidator.Validate(System.IO.File.OpenRead(targetJalvabex.Path + "/package.yaml"));

            this.Log.Info("install", "installation package");
            var observable = new Observable.Update();

            // Only the PackageV4 observer and the API checker are subscribed, so older package
            // formats get no update handler.
            var packageV4Observer = new Observer.Update.PackageV4();
            observable.Subscribe(packageV4Observer);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            try
            {
                var value = new Data.Update(this.Config, targetJalvabex, packageFile, Filestreamlist, Namespacename, Deploymentname, publicHub);
                // The stored record is changed only after the observers have processed the value;
                // a failure in OnNext skips the storage update.
                observable.OnNext(value);
                Storage storage = new Storage(this.Config);

                string packageLock = string.Empty;
                // The lock string follows the Install rule: the remote package string, or
                // "local/<name>:<version>" read from the package tree.
                if (package != null)
                {
                    packageLock = package;
                }
                else if (localPackage != null)
                {
                    packageLock = value.PackageTree.GetElement("name");
                    string packageLockVersion = value.PackageTree.GetElement("version");
                    packageLock = "local/" + packageLock + ":" + packageLockVersion;
                }

                // UpdateDeployment is called with the name held by the data value, which may
                // differ from the Deploymentname argument.
                storage.UpdateDeployment(value.Deploymentname, packageLock, value.isPublic);
                this.Log.Debug1(Mivavia.Logging.Manager.channelDefault, value.Deploymentname + " updated");
            }
            catch (Exception e)
            {
                this.Log.Error("jalvabex", e.Message);
                observable.OnError(e);
                Environment.ExitCode = 1;
                // The failure path cleans up and returns without calling OnCompleted, unlike
                // Install and Delete.
                workspace.Cleanup();
                return;
            }
            observable.OnCompleted();
            this.Log.Info("jalvabex", "Update completed.");
            workspace.Cleanup();
        }

        /// <summary>
        ///  Delete an specific deployment on local environment.
        /// </summary>
        /// <param name="publicHub">if set the package is pulled from the central public hub.</param>
        /// <param name="package">|optional|</param>
        /// <param name="localPackage">|optional|</param>
        /// <param name="Filestreamlist">|optional|</param>
        /// <param name="Deploymentname">|optional|</param>
        /// <param name="Namespacename">|optional|</param>
        /// <exception cref="AppException"></exception>
        public void Delete(bool publicHub, string package, string localPackage, List<FileStream> Filestreamlist, string Deploymentname = null, string Namespacename = null)
        {
            // A missing local file is only logged and the method returns before any workspace is
            // created, so the caller gets no exception.
            if (localPackage != null && localPackage.Length != 0)
            {
                if (!System.IO.File.Exists(localPackage))
                {
                    // This return leaves Environment.ExitCode unchanged.
                    this.Log.Error("jalvabex", "local jalvabex package " + localPackage + " does not exist.");
                    return;
                }
            }
            var workspace = new Manager(
                this.Config.GetSpecWorkspace().FullName,
                Convert.ToBoolean(this.Config.GetSpecHousekeeping())
                );
            var WS = workspace.Create("cache");
            if (Namespacename == null)
            {
                Namespacename = "default";
            }

            FileStream storageFileStream = null;
            // A remote package takes priority over localPackage, as in Install and Update.
            if (package != null)
            {
                this.Pull(publicHub, package, null, "package.pull", new DirectoryInfo(WS.Path));

                if (!System.IO.File.Exists(WS.Path + "/package.pull.jalvabex"))
                {
                    Log.Debug2("jalvabex", WS.Path + " / package.pull.jalvabex   does not exist. Probably because of Server Error 406.");
                    return;
                }
                storageFileStream = System.IO.File.OpenRead(WS.Path + "/package.pull.jalvabex");
            }
            else if (localPackage != null && localPackage.Length != 0)
            {
                storageFileStream = System.IO.File.OpenRead(localPackage);
            }
            else
            {
                throw new AppException(1000, "Error on read package from delete package.");
            }

            Info targetJalvabex;
            try
            {
                // The package is unpacked into a "delete" directory, separate from the "install"
                // one used by Install and Update.
                targetJalvabex = workspace.CreateAndExtractTgz("delete", storageFileStream);
            }
            catch (Exception)
            {
                throw new AppException(1000, "Package is not a valid jalvabex package.");
            }

            ITree packageFile = FileValidator.Validate(System.IO.File.OpenRead(targetJalvabex.Path + "/package.yaml"));
            // Deletion needs at least one package.yaml key containing "delete"; otherwise the
            // workspace is cleaned first and the error is thrown to the caller.
            if (packageFile.GetAllKeys().FirstOrDefault(s => s.Contains("delete")) is null)
            {
                workspace.Cleanup();
                throw new AppException(1000, "Error on deleting package. There are no delete-section for this package.");
            }

            this.Log.Info("Delete", "Delete package");
            var observable = new Observable.Delete();

            var packageV4Observer = new Observer.Delete.PackageV4();
            observable.Subscribe(packageV4Observer);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            try
            {
                // The delete data carries no public-hub flag, unlike Install and Update.
                var value = new Data.Delete(this.Config, targetJalvabex, packageFile, Filestreamlist, Namespacename, Deploymentname);
                observable.OnNext(value);
                this.Log.Info("Delete", "Delete completed.");
            }
            catch (Exception e)
            {
                this.Log.Error("jalvabex", e.Message);
                observable.OnError(e);
                // As in Install, the error is not rethrown; OnCompleted and cleanup below still
                // run.
                Environment.ExitCode = 1;
            }
            observable.OnCompleted();
            workspace.Cleanup();
        }

        /// <summary>
        /// Lint an complete Sinafile
        /// </summary>
        /// <param name="filestream">Filestream to Sinafile (*.jalvabex)</param>
        /// <exception cref="AppException"></exception>
        public void Lint(FileStream filestream)
        {
            // The status starts true and each failed section clears it, so a single failing
            // section is enough to report the whole file as failed.
            var status = true;
            ITree packageFile = new Tree();
            // One tree is reused for all three sections; each SetList replaces the "run" list
            // before the next lint.
            ITree runTree = new Tree();
            try
            {
                packageFile = FileValidator.Validate(filestream);

                // A section is linted only if some key contains "installation.tasks"; a package
                // without it skips that check and can still pass.
                if (packageFile.GetAllKeys().FirstOrDefault(s => s.Contains("installation.tasks")) is not null)
                {
                    runTree.SetList("run", packageFile.GetList("installation.tasks"));
                    if (!this.batchengineLint(runTree))
                    {
                        Log.Error("lint", "Validation of installation failed.");
                        status = false;
                    }
                }

                if (packageFile.GetAllKeys().FirstOrDefault(s => s.Contains("update.tasks")) is not null)
                {
                    runTree.SetList("run", packageFile.GetList("update.tasks"));
                    if (!this.batchengineLint(runTree))
                    {
                        Log.Error("lint", "Validation of update failed.");
                        status = false;
                    }
                }

                if (packageFile.GetAllKeys().FirstOrDefault(s => s.Contains("delete.tasks")) is not null)
                {
                    runTree.SetList("run", packageFile.GetList("delete.tasks"));
                    if (!this.batchengineLint(runTree))
                    {
                        Log.Error("lint", "Validation of delete failed.");
                        status = false;
                    }
                }

                // Task lint failures are only logged; the method returns normally and the caller
                // sees no exception for them.
                if(status)
                {
                    Log.Info("lint", "Validation successful.");
                }
                else
                {
                    Log.Error("lint", "Validation failed.");
                }
            }
            catch (Exception e)
            {
                // Validation and lint exceptions are rethrown with code 99 and only their message;
                // the original exception is not attached.
                Log.Error("lint", "Validation failed.");
                throw new AppException(99, e.Message);
            }
        }

        /// <summary>
        /// Lint the package triggers
        /// </summary>
        /// <param name="runTree">Runtree</param>
        /// <returns>True if syntax and construction is valid else false</returns>
        private bool batchengineLint(ITree runTree)
        {
            // This tree hands the batch engine absolute paths for plugins, working directory,
            // config directory and config file.
            Tree abspathTree = new Tree();

            // The field is reassigned on every call, so any workspace Push left in it is replaced.
            this.Workspace = new Manager(
                Config.GetSpecWorkspace().FullName,
                Convert.ToBoolean(Config.GetSpecHousekeeping())
                );
            var lintWorkspace = this.Workspace.Create("BatchengineLint");

            string pluginAbspath = Config.GetSpecPlugins().FullName;
            abspathTree.SetElement("abspluginpath", pluginAbspath);

            string workingpath = lintWorkspace.Path + "/";
            abspathTree.SetElement("absworkingpath", workingpath);

            string configpath = Config.GetUserDirectory().FullName;
            abspathTree.SetElement("absconfigpath", configpath);

            // The file path is the directory's FullName followed directly by "config.yaml", with
            // no separator added between them.
            string configfilepath = Config.GetUserDirectory().FullName + "config.yaml";
            abspathTree.SetElement("absconfigfilepath", configfilepath);

            // The engine gets its own Manager rooted at the lint directory with housekeeping on,
            // independent of the configured housekeeping setting.
            var result = new Mivavia.Project.BatchEngine.Action(
                Config.GetSpecPlugins().FullName,
                new Manager(lintWorkspace.Path, true),
                abspathTree
                ).Lint(runTree);

            // Cleanup comes after Lint returns; an exception from Lint skips it and propagates to
            // the caller.
            this.Workspace.Cleanup();
            return result;
        }

        /// <summary>
        /// Build an Sinafile from given file
        /// </summary>
        /// <param name="filestream"></param>
        public void Build(System.IO.FileStream filestream)
        {
            // The build value goes to the observers in subscription order, so V1 always sees it
            // before V2.
            var observable = new Observable.Build();

            // The build value goes to V1, then V2, then the API checker. A validation error in the
            // package file reaches them as OnError and is then thrown to the caller.
            var v1 = new V1();
            observable.Subscribe(v1);

            var v2 = new V2();
            observable.Subscribe(v2);

            var apiChecker = new Observer.APIChecker();
            observable.Subscribe(apiChecker);

            try
            {
                // Validation is inside the try block, so a malformed file reaches the observers as
                // OnError before being rethrown.
                ITree packageFile = FileValidator.Validate(filestream);
                var value = new Data.Build(Config, packageFile);
                observable.OnNext(value);
            }
            catch (Exception e)
            {
                observable.OnError(e);
                // The observers still clean up; the failure then goes on to the caller.
                observable.OnCompleted();
                throw;
            }
            // On success OnCompleted runs once here; the failure path has already called it in the
            // catch block.
            observable.OnCompleted();
        }
    }
}
