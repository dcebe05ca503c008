/*
 * Appends text lines to the one log file named at construction. Each call opens the file, writes,
 * flushes and closes it, so the file is not held open between calls.
 */
using System;
using System.IO;

namespace iChain
{
    class LogFile
    {
        string     m_sLogFileName;
        public LogFile(string sLogFileName)
        {
            m_sLogFileName = sLogFileName;
        }
        public void Log(String sLogText)
        {
            StreamWriter w = File.AppendText(m_sLogFileName);
            w.WriteLine("{0}", sLogText);
            w.Flush();
            w.Close();
        }
        public void TSLog(String sLogText)
        {
            StreamWriter w = File.AppendText(m_sLogFileName);
            // Same as Log, but the line is prefixed with the local time and then the date, for
            // example "10:15:02 AM Monday, ...: text".
            w.WriteLine("{0} {1}: {2}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), sLogText);
            w.Flush();
            w.Close();
        }
    }
}
