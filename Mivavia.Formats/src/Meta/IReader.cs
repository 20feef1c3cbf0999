/*
 * Reads metadata: validation, API version, and description, name, path, user and version strings.
 */
using Mivavia.Fio;

namespace Mivavia.Formats.Meta
{
    internal interface IReader
    {
        bool Validate();
        string GetAPIVersion();
        string GetDescription();
        string GetName();
        string GetPath();
        string GetUser();
        string GetVersion();
    }
}
