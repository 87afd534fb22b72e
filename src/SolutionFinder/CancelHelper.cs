/*
 * Coordinates cancellation between running instances of the same executable through empty flag
 * files in the current working directory, each named after a process id. CheckProcess writes a
 * flag for every other instance and picks the debug log name. IsCancelled then polls for a flag
 * carrying this process's own id. Because the flag is on disk, a second instance can stop a search
 * already running in another.
 */
using System;
using System.Diagnostics;
using System.IO;
using HP.SSF.Common;

namespace SolutionFinder
{
    internal class CancelHelper
    {
        /// <summary>
        /// Latches true once a flag is seen or set, so the getter stops checking the file system
        /// after that.
        /// </summary>
        private static bool _isCancelled;

        #region Cancel Helper

        internal static bool CheckProcess()
        {
            Process currentProc = Process.GetCurrentProcess();
            bool isCancelThisProcess = true;
            var processes = Process.GetProcessesByName(currentProc.ProcessName);
            foreach (var process in processes)
            {
                if (process.Id != currentProc.Id)
                {
                    isCancelThisProcess = false;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Save cancel flag to the SolutionFinder process." + process.Id); 
                    }
                    var cancelFile = Path.Combine(Environment.CurrentDirectory, process.Id.ToString());
                    if (!File.Exists(cancelFile))
                    {
                        File.Create(cancelFile).Close();
                    }
                }
            }

            if (isCancelThisProcess)
            {
                DebugLog.Init("SolutionFinder", false);
            }
            else
            {
                DebugLog.Init("SolutionFinder" + currentProc.Id, false);
            }
            return isCancelThisProcess;
        }

        internal static bool IsCancelled
        {
            get
            {
                if (!_isCancelled)
                {
                    // Example: process 4321 counts as cancelled once a file named 4321 appears in
                    // the working directory.
                    _isCancelled = File.Exists(Path.Combine(Environment.CurrentDirectory, Process.GetCurrentProcess().Id.ToString()));
                }
                return _isCancelled;
            }
            set
            {
                _isCancelled = value;
                // Clearing the flag also deletes this process's flag file; a failed delete is
                // ignored.
                if (!_isCancelled)
                {
                    try
                    {
                        File.Delete(Path.Combine(Environment.CurrentDirectory, Process.GetCurrentProcess().Id.ToString()));
                    }
                    catch { }
                }
            }
        }
        #endregion
          
    }
}
