/*
 * Handles the version, create and list commands of the Jalvabex class, plus two private helpers
 * for network access and deployment names. Create writes a starter package.yaml and template.yaml
 * into the working directory. List prints every deployment recorded by Storage as a Markdown
 * table, and Version logs a fixed license notice. ValidateOrGenerateStorageNamespace asks Storage
 * whether a name is taken, then either accepts the caller's deployment name or produces a random
 * six-character one.
 */
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Project.BatchEngine;
using Mivavia.Jalvabex.Network;
using System;
using System.Collections.Generic;
using ConsoleTables;

namespace Mivavia.Jalvabex
{
    public partial class Jalvabex
    {
        public void Version()
        {
            Log.Info(Manager.channelDefault, "This work is licensed under Creative Commons Attribution - NoDerivatives 4.0 International License(see https://creativecommons.org/licenses/by-nd/4.0/legalcode for more details). " + "\n" + "© KubeOps GmbH, Example Street 1, 00000 Sampletown - Germany, 2022", false);
        }

        /// <summary>
        /// Writes a package.yaml whose tasks apply template.yaml through the kubectl plugin, and the
        /// template.yaml, into the current folder; `jalvabex lint` and `jalvabex build` take them as
        /// they are. An existing package.yaml is left alone.
        /// </summary>
        public void Create()
        {
            string packagePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "package.yaml");
            string templatePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "template.yaml");
            // Only package.yaml is checked; File.WriteAllText below replaces an existing
            // template.yaml without warning.
            if (System.IO.File.Exists(packagePath))
            {
                throw new AppException(0, packagePath + " already exists.");
            }
            // Shared body for the three lifecycle sections, indented two spaces; {0} takes the
            // kubectl operation, so installation and update get apply and delete gets delete.
            string section = "  includes:\n    files:\n    - template\n  tasks:\n  - kubectl:\n      operation: {0}\n      file: template\n";
            System.IO.File.WriteAllText(packagePath,
                "apiversion: mivavia/kubeops/jalvabex/user/v2\n" +
                "name: mypackage\n" +
                "description: my first jalvabex package\n" +
                "version: 0.1.0\n" +
                "includes:\n  files:\n    template: template.yaml\n" +
                "installation:\n" + string.Format(section, "apply") +
                "update:\n" + string.Format(section, "apply") +
                "delete:\n" + string.Format(section, "delete"));
            System.IO.File.WriteAllText(templatePath,
                "# The values of mypackage; pass your own file with: jalvabex install -p package.jalvabex -f values.yaml\n" +
                "name: mypackage\n" +
                "replicas: \"1\"\n");
            Log.Info(Manager.channelDefault, "Created " + packagePath + " and " + templatePath + ".");
        }

        public void List()
        {
            Storage storage = new Storage(this.Config);
            List<StorageDataMapper> deploymentList = storage.GetAllDeployments();
            ConsoleTable consoleTable = new ConsoleTable("Deployment", "Package", "PublicHub");
            string hub;
            foreach (StorageDataMapper item in deploymentList)
            {
                // IsPrivate false shows as public and true as private, under the PublicHub column.
                hub = item.IsPrivate == false ? "public" : "private";
                consoleTable.AddRow(item.DeploymentName, item.Package, hub);
            }
            // GetAllDeployments throws when no key of the store contains data, so in that case the
            // command ends before any table is written.
            consoleTable.Write(ConsoleTables.Format.MarkDown);
        }

        private Network.Network GetNetwork()
        {
            // Builds a fresh Network on each call from the user directory, the spec hub, the app
            // version and the session id.
            return new Network.Network(this.Config.GetUserDirectory(), this.Config.GetSpecHub(), "2", AppVersion, AppSessionUID);
        }
        private string GenerateNamespaceName()
        {
            // Guid.ToString gives 36 characters; dropping the four hyphens leaves 32 hex digits.
            string namespaceName = Guid.NewGuid().ToString().Replace("-", "");
            // The length is always 32 here, so Remove(6) always runs and keeps only the first six
            // hex digits of the string.
            if (namespaceName.Length > 5)
            {
                namespaceName = namespaceName.Remove(6);
            }
            return namespaceName;
        }

        private string ValidateOrGenerateStorageNamespace ( string deploymentname )
        {
            Storage storage = new Storage( this.Config );
            bool generated = false;
            // when deploymentname is empty or null it will get an automatically generated name
            if (string.IsNullOrEmpty(deploymentname) || deploymentname.Trim().Length == 0)
            {
                generated = true;
                deploymentname = GenerateNamespaceName();
            }
            // if deploymentname already used exception otherwise deploymentname is sufficient to be used
            else if (storage.ExistsDeploymentByDeploymentname(deploymentname))
            {
                throw new AppException(99, "Deployment name " + deploymentname + " already exists. Please choose a new deployment name");
            }
            // validation of deploymentname, while deploymentname already exists, generating new one
            for ( int i = 0; i < 10; i++ )
            {
                if ( storage.ExistsDeploymentByDeploymentname ( deploymentname ) == false )
                {
                    return deploymentname;
                }
                else if ( generated == true)
                {
                    deploymentname = GenerateNamespaceName();
                }
                else if (i == 10)
                {
                    throw new AppException(99, "Namespace generator run to long. Please define a Namespace for the Installation.");
                }
            }
            // Reached only when all ten checks found the generated name taken; the name drawn on
            // the last pass is returned without another check.
            return deploymentname;
        }

    }
}
