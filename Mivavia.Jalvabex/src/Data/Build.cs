/*
 * Immutable pairing of a Config with an ITree, used as the payload of build notifications.
 */
using Mivavia.Fio;

namespace Mivavia.Jalvabex.Data
{
    public class Build
    {
        public readonly Config Config;
        public readonly ITree Tree;

        public Build(
            Config config,
            ITree tree
            )
        {
            this.Config = config;
            this.Tree = tree;
        }
    }
}
