namespace Mivavia.Formats.Task
{
    using System.Collections.Generic;

    // Interface for task file writer
    interface IWriter
    {
        void        AddRunPlugins(IList<object> elements);
        /// <summary>
        /// Takes an absolute path and returns a string.
        /// </summary>
        string      Save(string absPath);
    }
}
