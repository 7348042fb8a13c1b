/*
 * Appends text log entries to a per-day file in a Log folder beside the executable, through static
 * state shared by the whole process. Every write first calls LogCheck, which opens or reopens the
 * writer. Each write then flushes, so the entry reaches the file at once. Close closes the current
 * writer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace DomainUploadService
{
    class Log
    {
        static StreamWriter logWriter = null;

        private static readonly string logPath = (Application.StartupPath) + "\\Log";

        public static void WriteLog(string ip, string logMsg, bool bSent)
        {
            LogCheck();
            // Entry layout: an ISO 8601 timestamp and the managed thread id, then ip with "Sent:"
            // or "Receive:" depending on bSent, then the message and a blank line.
            logWriter.WriteLine(string.Format("{0}\t{1}\r\n{2}\t{3}\r\n{4}\r\n", DateTime.Now.ToString("o"),
                    System.Threading.Thread.CurrentThread.ManagedThreadId , ip, bSent ? "Sent:" : "Receive:",  logMsg));
            logWriter.Flush();
        }

        public static void WriteLog(string logMsg)
        {
            LogCheck();
            logWriter.WriteLine(logMsg);
            logWriter.Flush();
        }

        public static void Close()
        {
            if (logWriter != null)
            {
                logWriter.Close();
            }
        }

        protected static void LogCheck()
        {
            string logFile;

            logFile = string.Format("{0}\\{1}.log", logPath, DateTime.Now.Date.ToString("yyyyMMdd"));

            // The writer is reopened when none is open yet, or when today's file does not exist,
            // as on the first write of a new day or after the file is deleted.
            if (!File.Exists(logFile) || logWriter == null)
            {
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                if (logWriter != null)
                {
                    logWriter.Close();
                }
                logWriter = File.AppendText(logFile);
            }
        }
    }
}
