/*
 * Bundles the inputs of an install step into one object: a Config, workspace info, the package
 * tree, a list of open file streams, the namespace and deployment names, and an isPublic flag.
 * Every field is readonly and is assigned once in the constructor. The list reference is fixed,
 * but its contents can still be changed by whoever holds it.
 */
using Mivavia.Fio;
using System.Collections.Generic;
using System.IO;
using Workspace = Mivavia.Workspace.Info;

namespace Mivavia.Jalvabex.Data
{
    public class Install
    {
        public readonly Config Config;
        public readonly Mivavia.Workspace.Info WorkspaceInfo;
        public readonly ITree PackageTree;
        public readonly List<FileStream> ListFilestream;
        public readonly string Namespacename;
        public readonly string Deploymentname;
        public readonly bool isPublic;

        public Install(
            Config config,
            Mivavia.Workspace.Info workspaceInfo,
            ITree packageTree,
            List<FileStream> listFilestream,
            string namespacename,
            string deploymentname,
            bool isPublic
            )
        {
            this.Config = config;
            this.WorkspaceInfo = workspaceInfo;
            this.PackageTree = packageTree;
            this.ListFilestream = listFilestream;
            this.Namespacename = namespacename;
            this.Deploymentname = deploymentname;

            this.isPublic = isPublic;
        }
    }
}
