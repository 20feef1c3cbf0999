/*
 * Writes a list of DataEntry items to the given save path.
 */
using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Formats.Index
{
    internal interface IWriter
    {
        void WriteWithDataEntry(string absPathSavefile, List<DataEntry> listDataEntry);
    }
}
