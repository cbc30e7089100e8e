using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Common.Hints
{
    /// <summary>
    /// Start hint: compose a new message with the files shared into the app attached.
    /// </summary>
    public class AttachFilesStartupHint
    {
        public AttachFilesStartupHint(IEnumerable<string> filePaths)
        {
            FilePaths = filePaths;
        }

        public IEnumerable<string> FilePaths { get; }
    }
}
