/*
 * Holds the shared texts for FormatException messages thrown by both managers.
 */
namespace Mivavia.Formats
{
    internal class ExceptionMessages
    {
        public const string MESSAGE_APIVERSION_MISSING = "missing apiversion definition.";
        public const string MESSAGE_INVALIDE_FORMAT = "Invalide Format for ";
    }
}
