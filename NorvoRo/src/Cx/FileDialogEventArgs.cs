/*
 * Passes a file name, fixed at construction, together with an overwrite state that can be
 * reassigned after construction, to handlers of file dialog events.
 */
using System;

namespace NorvoRo.Cx
{
    public class FileDialogEventArgs: EventArgs
    {
        private string filename = "";
        public string Filename { get { return filename; } }

        private OverwriteFileStates ofs;

        public OverwriteFileStates OverwriteFileState
        {
            get { return ofs; }
            set { ofs = value; }
        }

        public FileDialogEventArgs(string Filename, OverwriteFileStates OFS)
        {
            filename = Filename;
            ofs = OFS;
        }
    }
}
