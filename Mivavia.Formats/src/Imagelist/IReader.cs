/*
 * Reads an image list: validation, API version, and integer-keyed image trees.
 */
using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Formats.Imagelist
{
    internal interface IReader
    {
        bool Validate();
        string GetAPIVersion();
        Dictionary<int,ITree> GetImages();
    }
}
