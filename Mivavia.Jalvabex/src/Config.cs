/*
 * Loads a YAML config file, preferring config.yaml in the user directory over the one in the app
 * directory, validates it into a tree and records which supported apiversion it declares. The
 * getters then read spec keys from that tree, choosing a branch by the recorded version.
 * ReadDefault must run before any getter, since Tree and ConfigApiversion are set only there.
 */
using System;
using System.IO;
using System.Linq;
using Mivavia.Fio;
using Mivavia.Logging;


namespace Mivavia.Jalvabex
{
    public class Config
    {
        private Manager Log = Manager.Instance;
        private readonly DirectoryInfo AppDirectory;
        private readonly DirectoryInfo UserDirectory;
        /// <summary>
        /// Stays empty until ReadDefault matches a supported apiversion; while it is empty the
        /// getters take their default branch.
        /// </summary>
        private string ConfigApiversion = string.Empty;
        private ITree Tree;
        /// <summary>
        /// Null directories are accepted here; the problem only surfaces later as an AppException
        /// from ReadDefault or the matching getter.
        /// </summary>
        public Config(DirectoryInfo appDirectory = null, DirectoryInfo userDirectory = null)
        {
            AppDirectory = appDirectory;
            UserDirectory = userDirectory;
        }
        public void ReadDefault()
        {
            if (AppDirectory == null)
            {
                throw new AppException(0, "Jalvabex Directory not found.");
            }

            if (UserDirectory == null)
            {
                throw new AppException(0, "User Directory not found.");
            }

            FileStream filestream;
            var userconfigpath = UserDirectory.FullName + @"/config.yaml";
            var configpath = AppDirectory.FullName + @"/config.yaml";
            // The user file wins whenever it exists and the app file is only a fallback; with
            // neither present, loading stops with an AppException naming the app path.
            if (!System.IO.File.Exists(userconfigpath))
            {
                if (System.IO.File.Exists(configpath))
                {
                    filestream = System.IO.File.OpenRead(configpath);
                }
                else
                {
                    throw new AppException(0, $"Missing default config at: {configpath}");
                }
            }
            else
            {
                filestream = System.IO.File.OpenRead(userconfigpath);
            }
            // Validation turns the stream into the tree, whose apiversion element then decides the
            // branch every getter takes.
            Tree = FileValidator.Validate(filestream);
            string apiversion = Tree.GetElement("apiversion");
            switch (apiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    Log.Debug1("jalvabex", "Read configV1");
                    ConfigApiversion = FileDefinition.CONFIG_V1;
                }
                    break;
                case FileDefinition.CONFIG_V2:
                {
                    Log.Debug1("jalvabex", "Read configV2");
                    ConfigApiversion =  FileDefinition.CONFIG_V2;
                }
                    break;
                default:
                    // Any other apiversion aborts, but Tree already holds the rejected file and
                    // ConfigApiversion keeps its earlier value.
                    throw new AppException(0, $"config file version is not supported {apiversion}.");
            }

        }

        public DirectoryInfo GetAppDirectory()
        {
            if (AppDirectory == null)
            {
                throw new AppException(0, "Jalvabex Directory not found.");
            }
            return AppDirectory;
        }

        public DirectoryInfo GetUserDirectory()
        {
            if (UserDirectory == null)
            {
                throw new AppException(0, "User Directory not found.");
            }
            return UserDirectory;
        }


        public Uri GetSpecHub()
        {
            // Checks the spec subtree for a hub key first, so a missing entry is reported as an
            // AppException about the Hub parameter.
            if (!Tree.GetSubTree("spec").GetAllKeys().Contains("hub"))
            {
                throw new AppException(0, "\"Hub:\" parameter in config.yaml doesn't exist.");
            }
            // Both supported versions read spec.hub the same way; the Uri constructor needs an
            // absolute URI string here.
            switch (ConfigApiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    string uriString = Tree.GetElement("spec.hub");
                    return new Uri(uriString);
                }
                case FileDefinition.CONFIG_V2:
                {
                    string uriString = Tree.GetElement("spec.hub");
                    return new Uri(uriString);
                }
                default:
                {
                    return new Uri(string.Empty);
                }
            }
       
        }

        /// <summary>
        /// Both versions read spec.plugins as a path; the DirectoryInfo is created without checking
        /// that the directory exists.
        /// </summary>
        public DirectoryInfo GetSpecPlugins()
        {
            switch (ConfigApiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    string path = Tree.GetElement("spec.plugins");
                    return new DirectoryInfo(path);
                }
                case FileDefinition.CONFIG_V2:
                {
                    string path = Tree.GetElement("spec.plugins");
                    return new DirectoryInfo(path);
                }
                default:
                {
                    return new DirectoryInfo(string.Empty);
                }
            }
       
        }

        /// <summary>
        /// Same as the plugins lookup, using spec.workspace.
        /// </summary>
        public DirectoryInfo GetSpecWorkspace()
        {
            switch (ConfigApiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    string path = Tree.GetElement("spec.workspace");
                    return new DirectoryInfo(path);
                }
                case FileDefinition.CONFIG_V2:
                {
                    string path = Tree.GetElement("spec.workspace");
                    return new DirectoryInfo(path);
                }
                default:
                {
                    return new DirectoryInfo(string.Empty);
                }
            }       
        }

        /// <summary>
        /// Logging exists only in V2: V1 configs yield an empty string, while V2 reads
        /// spec.logging.
        /// </summary>
        public string GetSpecLogging()
        {
            switch (ConfigApiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    return string.Empty;
                }
                case FileDefinition.CONFIG_V2:
                {
                    return Tree.GetElement("spec.logging");
                }
                default:
                {
                    return string.Empty;
                }
            }       
        }
        /// <summary>
        /// Returns text, not a bool: V1 has no such key and reports "true", V2 passes
        /// spec.housekeeping through unchanged, and an unset version gives an empty string.
        /// </summary>
        public string GetSpecHousekeeping()
        {
            switch (ConfigApiversion)
            {
                case FileDefinition.CONFIG_V1:
                {
                    return "true";
                }
                case FileDefinition.CONFIG_V2:
                {
                    return Tree.GetElement("spec.housekeeping");
                }
                default:
                {
                    return string.Empty;
                }
            }       
        }
    }
}
