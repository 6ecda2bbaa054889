/*
 * Picks the log directory, stored as a 16-bit unsigned value: default is 0 and SD is 1.
 */
using System;

namespace NorvoRo.Cx
{
    public enum LogsDirEnum : UInt16
    {
        DEFAULT_LOGS_DIR = 0,
        SD_LOGS_DIR
    }
}
