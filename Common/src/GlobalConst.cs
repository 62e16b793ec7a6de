using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// State shared by all parts of the whiteboard, and the two log files.
    /// </summary>
    public static class GlobalConst
    {
        public enum ColorEnum
        {
            White,
            Red
        }

        public enum EditMode
        {
            Draw,
            Eraser
        }

        public enum DebugLevelType
        {
            INFO,
            ERROR,
            KEYOPERATION
        }

        public static ColorEnum Color = ColorEnum.White;
        public static EditMode editMode = EditMode.Draw;
        public static string Mac;
        public static string GroupName;
        public static string UserName;

        /// <summary>
        /// The program's folder, ending in a separator, so callers append a file name directly.
        /// </summary>
        public static string StartupPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        /// <summary>
        /// Starts true because SolneLix's drawThread starts in the window's field initializer,
        /// before Init sets the flag. Clearing it ends every background loop.
        /// </summary>
        public static bool runThreadFlag = true;

        private static object logLock = new object();

        public static void SAGER_REC_LOG(string msg, DebugLevelType level)
        {
            WriteLog("SAGER.log", "[" + level + "] " + msg);
        }

        public static void SYLATRA_REC_LOG(string msg)
        {
            WriteLog("SYLATRA.log", msg);
        }

        private static void WriteLog(string fileName, string msg)
        {
            // One lock for both files, since the logs are written from the UI, network and drawing
            // threads.
            lock (logLock)
            {
                File.AppendAllText(StartupPath + fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
        }
    }
}
