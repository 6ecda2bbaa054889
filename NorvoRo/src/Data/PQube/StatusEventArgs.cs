/*
 * Carries a text message and a StatusType as event data, both fixed at construction and exposed
 * read-only.
 */
using System;

namespace NorvoRo.Data.PQube
{
    public class StatusEventArgs:EventArgs
    {
        private string _msg = "";
        public string Message { get { return _msg; } }

        private StatusType _StatusType = StatusType.StatusMessage;
        public StatusType StatusType { get { return _StatusType; } }

        /// <summary>
        /// Leaves the status type at StatusMessage when only a message is given.
        /// </summary>
        public StatusEventArgs(string msg) { _msg = msg; }
        public StatusEventArgs(string msg, StatusType StatusType) { _msg = msg; _StatusType = StatusType; }
    }
}
