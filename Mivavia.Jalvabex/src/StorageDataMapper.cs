/*
 * Carries one deployment record read from Storage: its name, its package and whether it is
 * private, all set once by the constructor.
 */
namespace Mivavia.Jalvabex
{
    public class StorageDataMapper
    {
        public string DeploymentName;
        public string Package;
        public bool IsPrivate;

        public StorageDataMapper(string deploymentname, string package, bool IsPrivate)
        {
            this.DeploymentName = deploymentname;
            this.Package = package;
            this.IsPrivate = IsPrivate;
        }
    }
}
