/*
 * Serves the fields of a v1 meta.yaml, which Meta.Manager picks when apiversion is "v1", by
 * looking each key up in the file's tree on every call, so nothing is cached and later edits to
 * the tree show in results.
 */
using Mivavia.Fio;

namespace Mivavia.Formats.Meta
{
    /// <summary>
    /// Reads meta.yaml fields by fixed top-level keys.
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
            // With Tree, a missing or null key gives null instead of throwing.
            return file.Tree.GetElement("apiversion");
        }

        public string GetDescription()
        {
            return file.Tree.GetElement("description");
        }

        public string GetName()
        {
            return file.Tree.GetElement("name");
        }

        public string GetPath()
        {
            return file.Tree.GetElement("path");
        }

        public string GetUser()
        {
            return file.Tree.GetElement("user");
        }

        public string GetVersion()
        {
            // A numeric version comes back as its JSON text, not as a number.
            return file.Tree.GetElement("version");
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
