namespace Mivavia.Formats.Task
{
    using System.Collections.Generic;

    // Interface for task file parser
    interface IReader
    {
        bool Validate();
        string GetAPIVersion();

        /// <summary>
        /// Plugin runs come back keyed by an integer.
        /// </summary>
        Dictionary<int, Fio.ITree>     GetRunPlugin();
    }
}
