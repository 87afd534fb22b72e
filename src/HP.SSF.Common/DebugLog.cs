/*
 * Writes timestamped lines to a log file in the current working directory, named after the program
 * or the name given to Init. Debug mode is read once from SSF_DEBUG, which must equal "true" in
 * any letter case.
 */
using System;
using System.IO;

namespace HP.SSF.Common
{
    public static class DebugLog
    {
        private static readonly bool _isDebug = string.Compare(Environment.GetEnvironmentVariable("SSF_DEBUG"), "true", true) == 0;
        private static string _logName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

        public static bool IsDebug
        {
            get { return _isDebug; }
        }

        private static string LogFile
        {
            get { return Path.Combine(Environment.CurrentDirectory, _logName + ".log"); }
        }

        public static void Init(string logName, bool append)
        {
            _logName = logName;
            // The old log is removed only in debug mode and only when not appending; a failed
            // delete is ignored.
            if (_isDebug && !append)
            {
                try
                {
                    File.Delete(LogFile);
                }
                catch { }
            }
        }

        public static void LogDebugMessage(string message)
        {
            try
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
