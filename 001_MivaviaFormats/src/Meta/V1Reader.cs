using Mivavia.Fio;
using static Mivavia.Formats.Meta.Manager;

namespace Mivavia.Formats.Meta
{
    /// <summary>
    /// Reads meta.yaml fields by fixed top-level keys; each getter casts the element to string.
    /// </summary>
    class V1Reader : IReader
    {
        IFile file;

        public V1Reader(IFile file)
        {
            this.file = file;
        }
        public string GetAPIVersion()
        {
            return (string)file.Tree.GetElement("apiversion");
        }

        public string GetDescription()
        {
            return (string)file.Tree.GetElement("description");
        }

        public string GetName()
        {
            return (string)file.Tree.GetElement("name");
        }

        public string GetPath()
        {
            return (string)file.Tree.GetElement("path");
        }

        public string GetUser()
        {
            return (string)file.Tree.GetElement("user");
        }

        public string GetVersion()
        {
            return (string)file.Tree.GetElement("version");
        }

        /// <summary>
        /// No checks for v1; always reports valid.
        /// </summary>
        public bool Validate()
        {
            return true;
        }
    }
}
