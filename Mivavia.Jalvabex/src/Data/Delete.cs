/*
 * Bundles what a delete step works with into one object: a Config, workspace info, the package
 * tree, a list of open file streams, and the namespace and deployment names. Every field is
 * readonly and is set once by the constructor. The list reference cannot change after
 * construction, but holders can still add or remove streams in it.
 */
using Mivavia.Fio;
using System.Collections.Generic;
using System.IO;
using Workspace = Mivavia.Workspace.Info;

namespace Mivavia.Jalvabex.Data
{
    public class Delete
    {
        public readonly Config Config;
        public readonly Mivavia.Workspace.Info WorkspaceInfo;
        public readonly ITree PackageTree;
        public readonly List<FileStream> ListFilestream;
        public readonly string Namespacename;
        public readonly string Deploymentname;
        public Delete(
            Config config,
            Mivavia.Workspace.Info workspaceInfo,
            ITree packageTree,
            List<FileStream> listFilestream,
            string namespacename,
            string deploymentname
            )
        {
            this.Config = config;
            this.WorkspaceInfo = workspaceInfo;
            this.PackageTree = packageTree;
            this.ListFilestream = listFilestream;
            this.Namespacename = namespacename;
            this.Deploymentname = deploymentname;
        }
    }
}
