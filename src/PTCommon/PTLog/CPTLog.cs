/*
 * Writes timestamped log lines from any caller through one shared instance into a single file
 * whose path is fixed the first time the type is used. Each level method only picks a level word
 * and passes its text to Write; the Format variants fill in their arguments first. Write builds
 * the line and appends it under a process-wide lock, and any failure there is swallowed.
 * SetLoggingLocation is public so that other classes can find the same folder for their saved XML
 * and byte dumps.
 */
using System;
using System.IO;

namespace HpProtectTools.PTLog
{
    /// <summary>
    /// ProtectTools log: one shared instance that appends lines to BIOSDomain.log in the logging location.
    /// Logging never throws; a line that can't be written is dropped.
    /// </summary>
    public class CPTLog
    {
        #region Variables

        /// <summary>
        /// Static initializers run in textual order when the type is first touched, so s_sLogFile
        /// is computed once at that moment and is not recomputed if the temp folder changes later.
        /// </summary>
        private static readonly CPTLog s_log = new CPTLog();
        private static readonly object s_lock = new object();
        private const string m_sLogFileName = "BIOSDomain.log";
        private static readonly string s_sLogFile = LogFile();

        #endregion

        #region Construction

        private CPTLog()
        {
        }

        public static CPTLog GetLog()
        {
            return s_log;
        }

        /// <summary>
        /// Sets sLoggingLocation to the folder that logs and saved XML files go to, creating it when missing.
        /// </summary>
        public static void SetLoggingLocation(ref string sLoggingLocation)
        {
            // The incoming value is never read; it is always overwritten with the ProtectTools
            // folder under the current temp path.
            sLoggingLocation = Path.Combine(Path.GetTempPath(), "ProtectTools");
            try
            {
                // CreateDirectory does nothing when the folder exists; if it fails, the error is
                // ignored and later appends fail inside Write, so those lines are dropped.
                Directory.CreateDirectory(sLoggingLocation);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Log Calls

        public void LogTraceInMessage(string sClass, string sMethod, string sText) { Write("TRACEIN", sClass, sMethod, sText); }
        public void LogTraceOutMessage(string sClass, string sMethod, string sText) { Write("TRACEOUT", sClass, sMethod, sText); }
        public void LogInformationMessage(string sClass, string sMethod, string sText) { Write("INFO", sClass, sMethod, sText); }
        public void LogWarningMessage(string sClass, string sMethod, string sText) { Write("WARNING", sClass, sMethod, sText); }
        public void LogErrorMessage(string sClass, string sMethod, string sText) { Write("ERROR", sClass, sMethod, sText); }
        public void LogCriticalMessage(string sClass, string sMethod, string sText) { Write("CRITICAL", sClass, sMethod, sText); }

        public void LogFormatTraceInMessage(string sClass, string sMethod, string sFormat, params object[] aoArgs) { Write("TRACEIN", sClass, sMethod, Format(sFormat, aoArgs)); }
        public void LogFormatTraceOutMessage(string sClass, string sMethod, string sFormat, params object[] aoArgs) { Write("TRACEOUT", sClass, sMethod, Format(sFormat, aoArgs)); }
        public void LogFormatInformationMessage(string sClass, string sMethod, string sFormat, params object[] aoArgs) { Write("INFO", sClass, sMethod, Format(sFormat, aoArgs)); }
        public void LogFormatErrorMessage(string sClass, string sMethod, string sFormat, params object[] aoArgs) { Write("ERROR", sClass, sMethod, Format(sFormat, aoArgs)); }

        #endregion

        #region Private Helpers

        private static string Format(string sFormat, object[] aoArgs)
        {
            // With no arguments the text is returned unchanged, so braces in plain text are never
            // parsed as placeholders.
            if (aoArgs == null || aoArgs.Length == 0)
                return sFormat;
            try
            {
                return string.Format(sFormat, aoArgs);
            }
            catch (FormatException)
            {
                // A format that doesn't match its arguments still produces a line, e.g. "{1}
                // failed" with one argument "x" becomes "{1} failed x".
                return sFormat + " " + string.Join(", ", aoArgs);
            }
        }

        /// <summary>
        /// The log file in the logging location, whose folder is created once.
        /// </summary>
        private static string LogFile()
        {
            string sLogPath = string.Empty;
            SetLoggingLocation(ref sLogPath);
            return Path.Combine(sLogPath, m_sLogFileName);
        }

        private static void Write(string sLevel, string sClass, string sMethod, string sText)
        {
            try
            {
                string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}.{4}: {5}{6}",
                    DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, sLevel, sClass, sMethod, sText, Environment.NewLine);
                // The lock only serialises appends within this process, so lines from different
                // threads don't interleave.
                lock (s_lock)
                {
                    // AppendAllText creates the file when it is missing but not its folder.
                    File.AppendAllText(s_sLogFile, sLine);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
