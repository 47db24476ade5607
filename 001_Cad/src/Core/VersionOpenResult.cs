using System.Collections.Generic;
using PdmAddin.Api;

namespace PdmAddin.Core
{
    /// <summary>
    /// Report on opening a version as a working copy: the opened file, its folder,
    /// the version tree, a summary and the files whose content could not be written.
    /// </summary>
    public class VersionOpenResult
    {
        public string LocalPath { get; set; }      //  full path of the opened assembly
        public string FolderPath { get; set; }     //  full path of the containing folder
        public VersionTreeDto Tree { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them and read them
        /// without null checks.
        /// </summary>
        public List<string> MissingContent { get; set; } = new List<string>();
        public List<string> StandardParts { get; set; } = new List<string>();
    }
}
