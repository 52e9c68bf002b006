/*
 * Appends one time-stamped line per call to PrintUpload.log in the temp folder. The lock keeps
 * calls from the UI thread and the upload task in this process from writing at the same time.
 */
using System;
using System.IO;

namespace VelbeNo {
    public static class MyLogger {
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "PrintUpload.log");
        static readonly object _lock = new object();

        public static void writeOwnLine(string line) {
            lock (_lock) {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }
    }
}
