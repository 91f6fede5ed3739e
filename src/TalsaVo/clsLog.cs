/*
 * Appends a message to a log file and echoes it to the console. It writes either a single "Log:"
 * line or a block holding the input name, split name and record count.
 */
using System;
using System.IO;

namespace TalsaVo
{
    class clsLog
    {
        #region Properties
        static string LogPath
        {
            get { return clsSettings.Instance.Log; }
        }
        #endregion

        #region Public Methods
        public static void WriteException(string LogMsg, string FileName = "", string SplitFileName="", string RecordCount="")
        {
            try
            {
                // Both the folder and the file are named after the current second, so calls within
                // the same second share one log file.
                string strDate = DateTime.Now.ToString("yyyyMMdd-hhmmss");
                if (!Directory.Exists(LogPath + Path.DirectorySeparatorChar + strDate))
                {
                    Directory.CreateDirectory(LogPath + Path.DirectorySeparatorChar + strDate);
                }
                string strLogPath = LogPath + Path.DirectorySeparatorChar + strDate + Path.DirectorySeparatorChar + strDate + ".log";

                string strLogMsg = string.Empty;
                // An empty FileName selects the short form used for file-level errors. In the
                // block form, the Log line appears only if a message was given.
                if (FileName.Trim() == "")
                {
                    strLogMsg = "\n" + "Log:" + LogMsg;
                }
                else
                {
                    strLogMsg = "\n"
                                + "Input file name : " + FileName + "\n"
                                + SplitFileName + "\n"
                                + RecordCount
                                + (!string.IsNullOrEmpty(LogMsg) ? "\n" + "Log : " + LogMsg : "") + "\n";
                               
                }
                // Any failure here, including reading the settings, is swallowed by the empty
                // catch, so logging never throws to its caller.
                File.AppendAllText(strLogPath, strLogMsg);
                Console.WriteLine(strLogMsg);
            }
            catch
            { }
        }
        #endregion


    }
}
