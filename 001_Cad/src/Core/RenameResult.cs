/*
 * Holds an updated FileDto and a summary message for callers.
 */
using PdmAddin.Api;

namespace PdmAddin.Core
{
    public class RenameResult
    {
        public FileDto UpdatedFile { get; set; }
        public string SummaryMessage { get; set; }
    }
}
