/*
 * Sets up the hub and workspace folders, loads the configuration, builds one Jalvabex instance and
 * registers its commands with System.CommandLine before parsing the arguments. Each handler is a
 * lambda that passes the bound option values to a static wrapper here. The wrapper checks local
 * inputs, such as files in the current directory, and then calls the matching Jalvabex method. The
 * wrappers catch exceptions themselves. Build, install, update and delete hand them to Report,
 * which sets Environment.ExitCode to 1; push logs a fixed message, and login, search, pull, lint
 * and create drop them. Main returns the larger of the parser's result and that exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;

using Mivavia.Logging;
using System.Text.RegularExpressions;

namespace Mivavia.Jalvabex.Cmd
{
	/// <summary>
	/// Holds only static members: Main creates the Jalvabex instance and every handler lambda
	/// captures that same instance.
	/// </summary>
	class Application
	{
		/// <summary>
		/// The order of setup matters: both folders exist before Config receives them, ReadDefault
		/// runs before any getter is logged, and Jalvabex is built from the loaded config before
		/// any handler can run.
		/// </summary>
		static int Main(string[] args)
		{
			Manager Log = Manager.Instance;			
			// The shared hub folder is created on first run; a user without write permission
			// under /var goes on without it and reads ~/.jalvabex/config.yaml.
			DirectoryInfo hubDir = new DirectoryInfo("/var/jalvabex");
			if ( ! hubDir.Exists)
			{
				// Only a permission failure is ignored here; any other exception from Create, such
				// as an IOException, ends Main before the configuration is read.
				try { hubDir.Create(); } catch (UnauthorizedAccessException) { }
			}
			// The per-user workspace is ~/.jalvabex/, created if absent, before the configuration
			// reads its defaults.
			DirectoryInfo workspaceDir = new DirectoryInfo(new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).FullName+"/.jalvabex/");
			// Unlike the hub folder, a failure to create the workspace is not caught and ends
			// Main.
			if ( ! workspaceDir.Exists)
				workspaceDir.Create();
			Config config = new Config(hubDir, workspaceDir);
			// The getters below are read only after this call, so ReadDefault has to come first.
			config.ReadDefault();
			// These lines are for debug output only. SpecHub is printed by AbsoluteUri, the
			// DirectoryInfo values by FullName, and housekeeping and logging as they are.
			Log.Debug1("jalvabex", "config AppDirectory: "+config.GetAppDirectory().FullName);       
			Log.Debug1("jalvabex", "config SpecHub: "+config.GetSpecHub().AbsoluteUri);       
			Log.Debug1("jalvabex", "config SpecHousekeeping: "+config.GetSpecHousekeeping());       
			Log.Debug1("jalvabex", "config SpecLogging: "+config.GetSpecLogging());       
			Log.Debug1("jalvabex", "config SpecPlugins: "+config.GetSpecPlugins().FullName);       
			Log.Debug1("jalvabex", "config SpecWorkspace: "+config.GetSpecWorkspace().FullName);       

			// One instance serves every command, and each handler lambda captures it.
			Jalvabex Jalvabex = new Jalvabex(config);
			Log.Info("jalvabex", "JALVABEX version: "+Jalvabex.AppVersion);

			var rootCommand = new RootCommand("Jalvabex is a SoftwareINstAller for kubernetes cluster");
			// Without this, help and usage text would show the default root name rather than
			// "jalvabex".
			rootCommand.Name="jalvabex";

			Command loginCommand = new Command("login", "Logs you in")
			{
				new Option("-u")
				{
					// System.CommandLine binds handler parameters by name, so this Name must match
					// the lambda parameter "username"; renaming one side alone leaves the value
					// unbound.
					Name = "username",
					Argument = new Argument<string>(),
					Description = "your username for the login.",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = true
				},
				new Option("-p")
				{
					Name = "password",
					Argument = new Argument<string>(),
					Description = "your password for the login.",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				}
			};
			// When -p is left out, password arrives null and the Login wrapper prompts for it on
			// the console.
			loginCommand.Handler = CommandHandler.Create<string, string>((string username, string password) => Login(Jalvabex, username, password));
			rootCommand.AddCommand(loginCommand);
			Log.Debug3("jalvabex", "add login command");	

			Command searchCommand = new Command("search", "Shows you all the available packages on the softwarehub")
			{
				new Option<string>("--ps", "filter for packages"){
					// This Name binds to the "filter" parameter; when --ps is absent, the handler
					// receives null.
					Name = "filter",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				},
				new Option<bool>("--public", "shows all available packages on the public repository")
				{
					Name = "pub"
				}
			};
			// pub is false unless --public is given, and filter may be null.
			searchCommand.Handler = CommandHandler.Create<string, bool>((string filter, bool pub) => Search(Jalvabex, filter, pub));
			rootCommand.AddCommand(searchCommand);
			Log.Debug3("jalvabex", "add search command");	

			Command buildCommand = new Command("build", "Creates your final jalvabex.package");
			// Build takes no options; its wrapper reads package.yaml from the current working
			// directory.
			buildCommand.Handler = CommandHandler.Create(new Action(() => Build(Jalvabex)));
			rootCommand.AddCommand(buildCommand);
			Log.Debug3("jalvabex", "add build command");	

			Command pushCommand = new Command("push", "Push package.jalvabex to Public and Private Hub.")
			{
				new Option<bool>("--public", "push package to the public repository")
				{
					Name = "pub"
				}
			};
			// Push takes only --public; its wrapper reads package.jalvabex from the current
			// working directory.
			pushCommand.Handler = CommandHandler.Create<bool>((bool pub) => Push(Jalvabex, pub));
			rootCommand.AddCommand(pushCommand);
			Log.Debug3("jalvabex", "add push command");	

			Command pullCommand = new Command("pull", "Downloads an existing package from the hub without installing.")
			{
				new Option("-o", null)
				{
					// -o is required, so parsing fails before the handler runs if it is missing;
					// -r and the package argument are optional.
					Name = "filename",
					Argument = new Argument<string>(),
					Description = "name for jalvabex package",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = true
				},
				new Option("-r", null)
				{
					Name = "registry",
					Argument = new Argument<string>(),
					Description = "registry to push",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				},
				new Option<bool>("--public", "pulls a jalvabex package from the public repository")
				{
					Name = "pub"
				},
				new Argument<string>()
				{
					Name = "package",
					Description = "packagename for downloading",
					Arity = new ArgumentArity(0, 1)
				}
			};
			// The lambda lists package first, but binding goes by name, so its parameter order
			// need not follow the declaration order. Pull then reorders the values for
			// Jalvabex.Pull.
			pullCommand.Handler = CommandHandler.Create<string, string, string, bool>((string package, string filename, string registry, bool pub) => Pull(Jalvabex, pub, package, registry, filename));
			rootCommand.AddCommand(pullCommand);
			Log.Debug3("jalvabex", "add pull command");	

			Command installCommand = new Command("install", "Installs a .jalvabex file and if it is required, download it")
			{
				new Option<string[]>("-f", "YAML File"){
					// AllowMultipleArgumentsPerToken lets one -f take several paths, so "-f a.yaml
					// b.yaml" yields ["a.yaml","b.yaml"]. The wrappers treat a null and an empty
					// array alike.
					Name = "file",
					AllowMultipleArgumentsPerToken = true,
					IsRequired = false
				},
				new Option<string>("-p", "local package")
				{
					Name = "localpackage",
					Description = "if a local .jalvabex file is already present, install it directly",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				},
				new Option<bool>("--public", "installs a jalvabex package from the public repository")
				{
					Name = "pub"
				},
				new Option<string>("--dname", "set deployment name for installation")
				{
					Name = "deploymentname"
				},
				new Option<string>("--namespace", "set kubernetes namespace for installation")
				{
					Name = "namespacename"
				},
				new Argument<string>()
				{
					Name = "packagename",
					Description = "packagename for downloading",
					Arity = new ArgumentArity(0, 1)
				}
			};
			// The six names bound here (packagename, file, localpackage, pub, deploymentname,
			// namespacename) must match the Name of each option and argument above.
			installCommand.Handler = CommandHandler.Create<string, string[], string, bool, string, string>((string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename) => Install(Jalvabex, packagename, file, localpackage, pub, deploymentname, namespacename));
			rootCommand.AddCommand(installCommand);
			Log.Debug3("jalvabex", "add install command");	

			Command updateCommand = new Command("update", "Updates a .jalvabex file and if it is required, download it")
			{
				new Option<string[]>("-f", "YAML File"){
					// Update declares the same options and argument as install, so the two handler
					// signatures stay identical.
					Name = "file",
					AllowMultipleArgumentsPerToken = true,
					IsRequired = false
				},
				new Option<string>("-p", "local file")
				{
					Name = "localpackage",
					Description = "if a local .jalvabex file is already present, update it directly",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				},
				new Option<bool>("--public", "updates a jalvabex package from the public repository")
				{
					Name = "pub"
				},
				new Option<string>("--dname", "set deployment name for update")
				{
					Name = "deploymentname"
				},
				new Option<string>("--namespace", "set kubernetes namespace for update")
				{
					Name = "namespacename"
				},
				new Argument<string>()
				{
					Name = "packagename",
					Description = "packagename for downloading",
					Arity = new ArgumentArity(0, 1)
				}
			};
			// Same binding as install, forwarded to the Update wrapper.
			updateCommand.Handler = CommandHandler.Create<string, string[], string, bool, string, string>((string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename) => Update(Jalvabex, packagename, file, localpackage, pub, deploymentname, namespacename));
			rootCommand.AddCommand(updateCommand);
			Log.Debug3("jalvabex", "add update command");	

			Command deleteCommand = new Command("delete", "Runs delete section of a .jalvabex file and if it is required, download it")
			{
				new Option<string[]>("-f", "YAML File"){
					// Delete repeats the install option set; only descriptions differ.
					Name = "file",
					AllowMultipleArgumentsPerToken = true,
					IsRequired = false
				},
				new Option<string>("-p", "local file")
				{
					Name = "localpackage",
					Description = "if a local .jalvabex file is already present, run delete directly",
					AllowMultipleArgumentsPerToken = false,
					IsRequired = false
				},
				new Option<bool>("--public", "run delete section a jalvabex package from the public repository")
				{
					Name = "pub"
				},
				new Option<string>("--dname", "set deployment name for delete section")
				{
					Name = "deploymentname"
				},
				new Option<string>("--namespace", "set kubernetes namespace for delete section")
				{
					Name = "namespacename"
				},
				new Argument<string>()
				{
					Name = "packagename",
					Description = "packagename for downloading",
					Arity = new ArgumentArity(0, 1)
				}
			};
			// Same binding as install, forwarded to the Delete wrapper.
			deleteCommand.Handler = CommandHandler.Create<string, string[], string, bool, string, string>((string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename) => Delete(Jalvabex, packagename, file, localpackage, pub, deploymentname, namespacename));
			rootCommand.AddCommand(deleteCommand);
			Log.Debug3("jalvabex", "add delete command");	

			Command listCommand = new Command("list", "Lists packages from storage");
			// list and version are bound straight to Jalvabex methods, so unlike the other commands
			// their exceptions are not caught here.
			listCommand.Handler = CommandHandler.Create(new Action(Jalvabex.List));
			rootCommand.AddCommand(listCommand);
			Log.Debug3("jalvabex", "add list command");	

			Command lintCommand = new Command("lint", "lint your files for your .jalvabex package");
			// Lint takes no options; its wrapper reads package.yaml from the current directory.
			lintCommand.Handler = CommandHandler.Create(new Action(() => Lint(Jalvabex)));
			rootCommand.AddCommand(lintCommand);
			Log.Debug3("jalvabex", "add lint command");	

			Command createCommand = new Command("create", "Creates a package.yaml and a template.yaml for you to manipulate");
			// Create passes no inputs; all of its work happens in Jalvabex.Create.
			createCommand.Handler = CommandHandler.Create(new Action(() => Create(Jalvabex)));
			rootCommand.AddCommand(createCommand);
			Log.Debug3("jalvabex", "add create command");	

			Command versionCommand = new Command("version", "Basic infos about JALVABEX");
			versionCommand.Handler = CommandHandler.Create(new Action(Jalvabex.Version));
			rootCommand.AddCommand(versionCommand);
			Log.Debug3("jalvabex", "add version command");	

			// Parse the incoming args and invoke the handler
			// A command that failed has set Environment.ExitCode through Report.
			return Math.Max(rootCommand.Invoke(args), Environment.ExitCode);
		}

		/// <summary>
		/// Prompts for a hidden password if none was given, then forwards the credentials. Any
		/// exception is dropped, so a failed login leaves the exit code at 0.
		/// </summary>
		static void Login(Jalvabex Jalvabex, string username, string password)
		{
			Manager Log = Manager.Instance;			
			try
			{
				// An empty -p value is treated the same as a missing one and starts the prompt.
				if (password == null || password.Length == 0)
				{
					Log.Info("jalvabex", "password reading (please input password)");
					password = string.Empty;
					ConsoleKey key;
					do
					{
						// intercept: true keeps the typed key off the screen, so only the masking
						// characters written below appear.
						var keyInfo = Console.ReadKey(intercept: true);
						key = keyInfo.Key;

						// A backspace on an empty password falls through to the control-character
						// test and is ignored. Otherwise it erases the last star and drops one
						// character, so "ab" becomes "a".
						if (key == ConsoleKey.Backspace && password.Length > 0)
						{
							Console.Write("\b \b");
							// The range 0..^1 keeps every character except the last.
							password = password[0..^1];
						}
						else if (!char.IsControl(keyInfo.KeyChar))
						{
							// Each printable character shows as one star. Enter, Tab and the arrow
							// keys carry control or zero KeyChars and are not added.
							Console.Write("*");
							password += keyInfo.KeyChar;
						}
					} while (key != ConsoleKey.Enter);
				}
				// The loop stops on Enter, whose carriage-return KeyChar is a control character
				// and so is not part of the password.
				Jalvabex.Login(username, password);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Checks the search filter, then asks Jalvabex to search the public or private hub.
		/// Exceptions are dropped.
		/// </summary>
		static void Search(Jalvabex Jalvabex, string filter, bool pub)
		{
			Manager Log = Manager.Instance;			
			try
			{
				// A missing --ps becomes the empty filter, which the pattern below accepts.
				if (filter == null)
				{
					filter = string.Empty;
				}
				// Only letters, digits and spaces pass, so "nginx 1" is accepted while
				// "nginx-ingress" is rejected because of the hyphen.
				Regex checker = new Regex("^[a-zA-Z0-9 ]*$");
				if (!checker.IsMatch(filter))
				{
					Log.Error("jalvabex", "search filter contains invalid special characters.");	
					// A rejected filter is logged, but the exit code stays 0.
					return;
				}
				Jalvabex.Search(pub, filter);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Builds the package from package.yaml in the current directory; exceptions go to Report.
		/// </summary>
		static void Build(Jalvabex Jalvabex)
		{
			Manager Log = Manager.Instance;			
			try
			{
				// The path is joined with "/", matching the separator Main uses for the workspace
				// folder.
				string pathToYaml = Directory.GetCurrentDirectory() + "/package.yaml";
				if ( ! File.Exists(pathToYaml))
				{
					Log.Error("jalvabex", "package.yaml not found or exists.");	
					// A missing package.yaml is only logged, so the exit code stays 0.
					return;
				}
				FileStream fileStream = File.OpenRead(pathToYaml);
				// The open stream is handed to Jalvabex.Build, which receives it positioned at the
				// start of the file.
				Jalvabex.Build(fileStream);
			}
			catch (Exception e)
			{
				Report(e);
			}
		}

		/// <summary>
		/// Pushes package.jalvabex from the current directory. Every failure, whatever its cause,
		/// is logged as the same message, and the exit code is not set.
		/// </summary>
		static void Push(Jalvabex Jalvabex, bool pub)
		{
			Manager Log = Manager.Instance;			
			try
			{
				string pathToJalvabex = Directory.GetCurrentDirectory() + "/package.jalvabex";
				if ( ! File.Exists(pathToJalvabex))
				{
					Log.Error("jalvabex", "package.jalvabex not found or exists.");	
					// Throwing here leads into the catch below, so a missing package.jalvabex logs
					// both this error and "Not a valid jalvabex package."
					throw new AppException(0, "package.jalvabex not found or exists.");
				}
				FileStream fileStream = File.OpenRead(pathToJalvabex);
				// pub selects the public repository; otherwise the push goes to the private hub.
				Jalvabex.Push(pub, fileStream);
			}
			catch (Exception)
			{
				Log.Error("jalvabex", "Not a valid jalvabex package.");	
			}
		}

		/// <summary>
		/// Downloads into the current working directory. Exceptions are dropped, so a failed pull
		/// exits with 0.
		/// </summary>
		static void Pull(Jalvabex Jalvabex, bool pub, string package, string registry, string filename)
		{
			try
			{
				Jalvabex.Pull(pub, package, registry, filename, new DirectoryInfo(Directory.GetCurrentDirectory()));
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Installs from a hub package name or a local .jalvabex file, with optional extra YAML
		/// files; exceptions go to Report.
		/// </summary>
		static void Install(Jalvabex Jalvabex, string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename)
		{
			Manager Log = Manager.Instance;			
			try
			{
				// One of the two sources is required. With neither, a usage text is printed and
				// the method returns without setting an exit code.
				if (packagename == null && localpackage == null)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("Required argument missing for command: install");
					Console.ForegroundColor = ConsoleColor.White;
					Console.WriteLine("");
					Console.WriteLine("install:");
					Console.WriteLine("  install a .jalvabex file and if it is required, download it");
					Console.WriteLine("");
					Console.WriteLine("Usage:");
					Console.WriteLine("  jalvabex install [options] [<package>]");
					Console.WriteLine("");
					Console.WriteLine("Arguments:");
					Console.WriteLine("  <package>");
					Console.WriteLine("");
					Console.WriteLine("Options:");
					Console.WriteLine("  file, -f <f>                      YAML File");
					Console.WriteLine("  local-package , -p <p>         if a local .jalvabex file is already present, install it directly");
					Console.WriteLine("  pub, --public               Installs a jalvabex package from the public repository");
					Console.WriteLine("  deploymentname, --dname        Set deployment name for installation");
					Console.WriteLine("  namespacename, --namespace     Set kubernetes namespace for installation");
					Console.WriteLine("  -?, -h, --help                 Show help and usage information");									
					Console.WriteLine("");
					return;
				}
				// Every -f path is checked before any is opened. With "-f a.yaml b.yaml" and
				// b.yaml missing, nothing is opened and the error is logged; the exit code stays
				// 0.
				if (file != null)
				{
					foreach(string ymlFile in file)
					{
						if ( ! File.Exists(ymlFile))
						{
							Log.Error("jalvabex", "yaml file "+ymlFile+" doesnt exist");								
							return;
						}
					}
				}
				List<FileStream> fileStreams = new List<FileStream>();
				if (file != null && file.Length > 0)
				{
					foreach(string ymlFile in file)
					{
						// This repeats the existence check while opening, so a file removed after
						// the first loop raises AppException 1000, which Report turns into exit
						// code 1.
						if (File.Exists(ymlFile))
						{
							fileStreams.Add(File.OpenRead(ymlFile));
						}
						else
						{
							throw new AppException(1000, string.Format("{0} not found", ymlFile));
						}
					}
				}				
				// The opened streams are passed in -f order; the list is empty when no -f was
				// given.
				Jalvabex.Install(pub, packagename, localpackage, fileStreams, deploymentname, namespacename);
			}
			catch (Exception e)
			{
				Report(e);
			}	
		}

		/// <summary>
		/// Updates a deployment from a hub package name or a local file, with optional YAML files.
		/// Exceptions go to Report.
		/// </summary>
		static void Update(Jalvabex Jalvabex, string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename)
		{
			try
			{
				// As in install, with neither a package name nor a local package, only usage text
				// is printed and the exit code is not set.
				if (packagename == null && localpackage == null)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("Required argument missing for command: update");
					Console.ForegroundColor = ConsoleColor.White;
					Console.WriteLine("");
					Console.WriteLine("update:");
					Console.WriteLine("  update a jalvabex deployment");
					Console.WriteLine("");
					Console.WriteLine("Usage:");
					Console.WriteLine("  jalvabex update [options] [<package>]");
					Console.WriteLine("");
					Console.WriteLine("Arguments:");
					Console.WriteLine("  <package>");
					Console.WriteLine("");
					Console.WriteLine("Options:");
					Console.WriteLine("  file, -f <f>                       YAML File");
					Console.WriteLine("  local-package, -p <p>           if a local .jalvabex file is already present, update it directly");
					Console.WriteLine("  pub, --public                update a jalvabex package from the public repository");
					Console.WriteLine("  deploymentname, --dname         Set deployment name for installation");
					Console.WriteLine("  namespacename, --namespace      Set kubernetes namespace for installation");		
					Console.WriteLine("  -?, -h, --help                  Show help and usage information");			
					Console.WriteLine("");
					return;
				}
				List<FileStream> fileStreams = new List<FileStream>();
				// Here files are checked one at a time while being opened; the streams opened
				// before a missing file are closed when it is reported.
				if (file != null && file.Length > 0)
				{
					foreach(string ymlFile in file)
					{
						if (File.Exists(ymlFile))
						{
							fileStreams.Add(File.OpenRead(ymlFile));
						}
						else
						{
							fileStreams.ForEach(stream => stream.Close());
							throw new AppException(1000, string.Format("{0} not found", ymlFile));
						}
					}
				}				
				// A non-empty -p that names no existing file raises AppException 1000. Report then
				// sets exit code 1 without logging another message. An empty -p skips this check.
				if (localpackage != null && localpackage.Length > 0 && ! File.Exists(localpackage))
				{
					throw new AppException(1000, localpackage+" not found");
				}
				// Jalvabex.Update receives the streams opened above together with the package
				// source.
				Jalvabex.Update(pub, packagename, localpackage, fileStreams, deploymentname, namespacename);
			}
			catch (Exception e)
			{
				Report(e);
			}	
		}

		/// <summary>
		/// Runs the delete section for a hub package name or a local file, with optional YAML
		/// files. Exceptions go to Report.
		/// </summary>
		static void Delete(Jalvabex Jalvabex, string packagename, string[] file, string localpackage, bool pub, string deploymentname, string namespacename)
		{
			try
			{
				// Printing usage here also returns with the exit code unchanged.
				if (packagename == null && localpackage == null)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("Required argument missing for command: delete");
					Console.ForegroundColor = ConsoleColor.White;
					Console.WriteLine("");
					Console.WriteLine("delete:");
					Console.WriteLine("  delete a .jalvabex file from a public or private repository");
					Console.WriteLine("");
					Console.WriteLine("Usage:");
					Console.WriteLine("  jalvabex delete [options] [<package>]");
					Console.WriteLine("");
					Console.WriteLine("Arguments:");
					Console.WriteLine("  <package>");
					Console.WriteLine("");
					Console.WriteLine("Options:");
					Console.WriteLine("  f, -f <f>                           YAML File");
					Console.WriteLine("  local-package, -p <p>               If a local .jalvabex file is already present, delete it directly");
					Console.WriteLine("  pub, --public                    Deletes a jalvabex package from the public repository");
					Console.WriteLine("  deploymentname, --dname             Set deployment name for installation");
					Console.WriteLine("  namespacename, --namespace          Set kubernetes namespace for installation");		
					Console.WriteLine("  -?, -h, --help                      Show help and usage information");		
					Console.WriteLine("");
					return;
				}
				// As in update, streams opened before a missing -f file are closed when it is
				// reported.
				List<FileStream> fileStreams = new List<FileStream>();
				if (file != null && file.Length > 0)
				{
					foreach(string ymlFile in file)
					{
						if (File.Exists(ymlFile))
						{
							fileStreams.Add(File.OpenRead(ymlFile));
						}
						else
						{
							fileStreams.ForEach(stream => stream.Close());
							throw new AppException(1000, string.Format("{0} not found", ymlFile));
						}
					}
				}
				// Unlike update, localpackage is not checked for existence here and is passed on
				// as given.
				Jalvabex.Delete(pub, packagename, localpackage, fileStreams, deploymentname, namespacename);
			}
			catch (Exception e)
			{
				Report(e);
			}	
		}

		/// <summary>
		/// Lints package.yaml from the current directory. Every exception, including the
		/// missing-file one thrown below, is dropped, so lint never changes the exit code.
		/// </summary>
		static void Lint(Jalvabex Jalvabex)
		{
			Manager Log = Manager.Instance;			
			try
			{
				string pathToYaml = Directory.GetCurrentDirectory() + "/package.yaml";
				if ( ! File.Exists(pathToYaml))
				{
					Log.Error("jalvabex", "package.yaml not found or exists.");	
					// The throw only leaves the try block; the empty catch below absorbs it after
					// the error above has been logged.
					throw new AppException(0, "package.yaml not found or exists.");
				}
				FileStream fileStream = File.OpenRead(pathToYaml);
				Jalvabex.Lint(fileStream);
			}
			catch (Exception)
			{
			}	
		}

		/// <summary>
		/// Forwards to Jalvabex.Create and drops any exception, so create always exits with 0.
		/// </summary>
		static void Create(Jalvabex Jalvabex)
		{
			try
			{
				Jalvabex.Create();
			}
			catch (Exception)
			{
			}	
		}

		/// <summary>
		/// Shows why a command failed, unless it is an AppException, which has logged its message
		/// already, and makes jalvabex end with exit code 1.
		/// </summary>
		static void Report(Exception e)
		{
			if (e is not AppException)
			{
				Manager.Instance.Error("jalvabex", e.Message);
			}
			// The exit code is only ever set to 1 and never reset, so after any reported failure
			// Main's Math.Max returns at least 1.
			Environment.ExitCode = 1;
		}
	}
}
