/*
 * Holds one index entry as plain string properties; V1Writer turns each into a map keyed by these
 * property names.
 */
namespace Mivavia.Formats.Index
{
    public class DataEntry
    {
        public string User { get; set; }
        public string Description { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }
        public string Version { get; set; }

        public string InstallCommand { get; set; }
        public string Download { get; set; }
    }
}
