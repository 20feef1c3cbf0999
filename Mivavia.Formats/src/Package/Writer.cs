/*
 * Small writer that sets apiversion and a containers subtree on a file's tree, then saves it by
 * file name.
 */
using Mivavia.Fio;

namespace Mivavia.Formats.Package
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Nicht verwendete Parameter entfernen", Justification = "<Ausstehend>")]
    public class Writer
    {

        IFile file;

        public Writer(IFile file)
        {
            this.file = file;
        }

        public void SetAPIVersion(string APIVersion)
        {
            file.Tree.SetElement("apiversion", APIVersion);
        }

        /// <summary>
        /// Puts the caller's tree at includes.containers as one piece, rather than building
        /// per-container subtrees as V3UserWriter does.
        /// </summary>
        public void SetContainers(ITree Images)
        {
            file.Tree.SetSubTree("includes.containers", Images);
        }

        public void Save(string filename)
        {
            file.Writer.Write(filename);
        }
    }
}
