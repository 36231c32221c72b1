/*
 * Writes timestamped lines to the console when the process is interactive and to a log file when
 * the DoLogToFile setting is on, through one static writer guarded by a lock. The static
 * constructor runs Initialize on first use: it reads the settings, resolves the log path, trims an
 * oversized file, and logs the path and every setting's default. The writer opens lazily in append
 * mode and is dropped after a write or flush failure so a later write can reopen it; Close
 * disposes it the same way.
 */
using System;
using System.IO;
using System.Configuration;
using System.Reflection;

namespace MsraConsole
{
    public class Logger
    {
        private static readonly object locker = new object();
        private static string logFile = null;
        private static bool doConsoleWriteln = false;
        private static bool doLogToFile = false;
        private static int maxLogfileSizeToTrimMB = 0;
        private static StreamWriter writer = null;

        static Logger()
        {
            Initialize();
        }
        private static void Initialize()
        {
            DoLogToFile = Properties.Settings.Default.DoLogToFile;
            LogfileName = Properties.Settings.Default.LogFileName;
            MaxLogfileSizeToTrimMB = Properties.Settings.Default.MaxLogfileSizeToTrimMB;
            DoConsoleWriteln = Environment.UserInteractive;

            if (File.Exists(logFile))
            {
                // Trimming happens when the file exceeds MaxLogfileSizeToTrimMB megabytes and
                // keeps the text after the first line break at or after a third of its characters.
                // With a 2 MB limit (2097152 bytes) a 3 MB file loses about its first third; if no
                // line break follows that point, IndexOf gives -1 and the file is rewritten whole.
                // A limit of 0 trims any non-empty file.
                if (new FileInfo(logFile).Length > (maxLogfileSizeToTrimMB * 1048576))
                {
                    string s = File.ReadAllText(logFile);
                    int index = (int)(s.Length * 0.33);
                    index = s.IndexOf('\n', index);
                    string trimmedLogfile = s.Substring(index + 1);
                    File.WriteAllText(logFile, trimmedLogfile);
                }
            }

            Log("logfile: " + logFile);

            foreach (SettingsProperty prop in Properties.Settings.Default.Properties)
            {
                Log(string.Format("PropName = {0} \t Default Value = {1}", prop.Name, prop.DefaultValue));
            }
            FlushLog();
        }

        #region Properties

        /// <summary>
        /// A null or empty name becomes MsraConsole.loc beside the executable, and a bare file name
        /// is placed beside the executable; a name with a directory is used as given. The writer is
        /// opened here only for a new file, so an existing file stays closed for the trim in
        /// Initialize.
        /// </summary>
        private static string LogfileName
        {
            get { return logFile; }
            set
            {
                logFile = value;
                if (string.IsNullOrEmpty(logFile) || string.IsNullOrEmpty(Path.GetDirectoryName(logFile)))
                {
                    if (string.IsNullOrEmpty(logFile))
                    {                       
                        logFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MsraConsole.loc";
                    }
                    else
                    {
                        logFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + logFile;
                    }
                }
                
                if (!File.Exists(logFile))
                {
                    writer = new StreamWriter(File.Open(logFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
                }
            }
        }

        private static bool DoConsoleWriteln
        {
            get { return doConsoleWriteln; }
            set { doConsoleWriteln = value; }
        }

        private static bool DoLogToFile
        {
            get { return doLogToFile; }
            set { doLogToFile = value; }
        }       

        private static int MaxLogfileSizeToTrimMB
        {
            set { maxLogfileSizeToTrimMB = value; }
        }
        #endregion

        /// <summary>
        /// Null or empty messages are dropped; the lock keeps lines from different threads whole
        /// and in order in both outputs.
        /// </summary>
        private static void WriteToLog(string logMessage, string logFilePath)
        {
            if (String.IsNullOrEmpty(logMessage))
                return;

            lock (locker)
            {
                if (doConsoleWriteln)
                {
                    Console.Write((DateTime.Now.ToString("MM/dd/yy HH:mm:ss")) + " : " + logMessage + Environment.NewLine);
                }
                if (doLogToFile)
                {
                    WriteOneLine((DateTime.Now.ToString("MM/dd/yy HH:mm:ss")) + " : " + logMessage + Environment.NewLine, logFilePath);
                }
            }
        }

        /// <summary>
        /// Any logging failure is reported on the console and swallowed, so callers never fail
        /// because of the log.
        /// </summary>
        public static void Log(string logMessage)
        {
            try
            {
                WriteToLog(logMessage, logFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("error write to log : " + e.Message);
            }
        }

        public static void FlushLog()
        {
            lock (locker)
            {
                if (writer != null)
                {
                    try
                    {
                        writer.Flush();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error flush log : " + e.Message);
                        if (writer != null){
                            writer = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs under the lock in WriteToLog, so the null check and the open cannot race; a failed
        /// write disposes the writer so the next call reopens the file.
        /// </summary>
        private static void WriteOneLine(String logMessage, String logFilePath)
        {
            if (writer == null)
            {
                writer = new StreamWriter(File.Open(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            try
            {
                writer.Write(logMessage);
            }
            catch (Exception)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }

        /// <summary>
        /// Flushes and closes the writer; the next Log after this opens the file again.
        /// </summary>
        public static void Close()
        {
            Log("closing logfile : " + logFile);
            lock (locker)
            {
                if (writer != null)
                {
                    // FlushLog takes the same lock again; Monitor locks are reentrant, so this
                    // thread does not block itself.
                    FlushLog();
                    if (writer != null)
                    {
                        writer.Dispose();
                    }
                    writer = null;
                }
            }
        }
    }
}
