// Replaces the trace library's DbgTrace: timestamped lines in one log file.
// Trace flag bits (SetTraceFlags):
//   0x01  information lines (TraceInformation)
//   0x02  verbose lines (TraceVerbose)
// TraceAlways and TraceError lines are always written.
using System;
using System.IO;

namespace Crestron.Net.Utils
{
    public static class DbgTrace
    {
        public const int TRACE_INFORMATION = 0x01;
        public const int TRACE_VERBOSE = 0x02;

        private static readonly object s_sync = new object();
        private static string s_strLogFile;
        private static int s_iFlags;

        /// <summary>
        /// Sets the log file (a Windows path, made local) and creates its folder. With bAppend
        /// false the file is started anew.
        /// </summary>
        public static void SetLogFilePath(string strPath, bool bAppend)
        {
            lock (s_sync)
            {
                s_strLogFile = WinPath.ToLocal(strPath);
                string strDir = Path.GetDirectoryName(s_strLogFile);
                if (!string.IsNullOrEmpty(strDir))
                {
                    Directory.CreateDirectory(strDir);
                }
                if (!bAppend)
                {
                    File.WriteAllText(s_strLogFile, "");
                }
            }
        }

        public static void SetTraceFlags(int iFlags)
        {
            lock (s_sync)
            {
                s_iFlags = iFlags;
            }
        }

        public static void TraceAlways(string strFormat, params object[] args)
        {
            Write("ALWAYS", strFormat, args);
        }

        public static void TraceError(string strFormat, params object[] args)
        {
            Write("ERROR", strFormat, args);
        }

        public static void TraceInformation(string strFormat, params object[] args)
        {
            if ((s_iFlags & TRACE_INFORMATION) != 0)
            {
                Write("INFO", strFormat, args);
            }
        }

        public static void TraceVerbose(string strFormat, params object[] args)
        {
            if ((s_iFlags & TRACE_VERBOSE) != 0)
            {
                Write("VERBOSE", strFormat, args);
            }
        }

        private static void Write(string strLevel, string strFormat, object[] args)
        {
            string strText = (args == null || args.Length == 0) ? strFormat : string.Format(strFormat, args);
            lock (s_sync)
            {
                if (s_strLogFile == null)
                {
                    return;
                }
                // Readers of the log (tail, tests) may hold it open, so it is shared for both.
                using (var stream = new FileStream(s_strLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}",
                        DateTime.Now, strLevel, strText, Environment.NewLine));
                }
            }
        }
    }
}
