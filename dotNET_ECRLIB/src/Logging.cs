using System;
using System.IO;

namespace dotNET_ECRLIB
{
    public class Logging
    {
        // When log is 1, appends a time-stamped line to file.
        public void WriteLog_1(int log, string text, string file)
        {
            if (log != 1) return;
            lock (this)
            {
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }
    }
}
