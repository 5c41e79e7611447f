using System;
using System.IO;

namespace LastUtility.Static {
    /// <summary>
    /// Writes exceptions to the log file LogFilePath + LogFileName.
    /// </summary>
    public static class Log {
        public static String LogFilePath = "";
        public static String LogFileName = "log.txt";

        public static void DumpException(String where, Exception ex) {
            DumpException(where, ex, null);
        }

        public static void DumpException(String where, Exception ex, String additional) {
            try {
                lock (typeof(Log)) {
                    File.AppendAllText(LogFilePath + LogFileName, "[" + DateTime.Now + "] " + where + (additional != null ? " (" + additional + ")" : "") + ":\r\n" + ex + "\r\n\r\n");
                }
            } catch {}
        }
    }
}
