using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Security;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SqlServer.Management.Common;
using System.Diagnostics;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;



namespace EvriTia
{
    /// <summary>
    /// Queues log lines and appends them to a file on a background task.
    /// </summary>
    public class clsFileLog : IDisposable
    {
        #region Properties

        // Name of the log file
        private String OriginalFileName;

        private String LogFile
        {
            get
            {
                var fileName = Path.GetDirectoryName(OriginalFileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(OriginalFileName);

                switch (ArchiveMode)
                {
                    case LogArchiveMode.Daily:
                        fileName = fileName + "_" + DateTime.Now.ToString("yyyy-MM-dd");
                        break;
                    case LogArchiveMode.Monthly:
                        fileName = fileName + "_" + DateTime.Now.ToString("yyyy-MM");
                        break;
                    default:
                        break;
                }
                fileName = fileName + Path.GetExtension(OriginalFileName);

                return fileName;
            }
        }

        public Boolean ShowMilliseconds { get; set; } = true;

        public enum LogArchiveMode : int
        {
            Unique = 0,
            Daily = 1,
            Monthly = 2
        }
        public LogArchiveMode ArchiveMode { get; set; }

        #endregion

        #region "Private Variables"
        private ConcurrentQueue<string> logItems = new ConcurrentQueue<string>();
        private readonly object locker = new object();
        #endregion

        #region "Constructors"
        public clsFileLog(string locLogFile, LogArchiveMode ArchiveMode)
        {
            this.ArchiveMode = ArchiveMode;
            OriginalFileName = locLogFile;
        }


        public clsFileLog(string locLogFile)
        {
            OriginalFileName = locLogFile;
        }
        #endregion

        public static void Write(string FilenName, string strText)
        {
            using (var log = new clsFileLog(FilenName))
            {
                log.Write(strText);
            }
        }

        public void WriteLine(string strText)
        {
            this.Write(strText + "\n");
        }

        public void Write(string strText)
        {
            if (ShowMilliseconds)
            {
                logItems.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "|" + strText);
            }
            else
            {
                logItems.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + strText);
            }

            System.Threading.Tasks.Task.Run(() => DequeueLog());
        }

        // Slow but might be more reliable
        public void DequeueLogSlow()
        {
            lock (locker)
            {
                try
                {
                    Boolean processed = false;
                    var rand = new Random((int)(DateTime.Now.Ticks & 0x0000FFFF));

                    while (!logItems.IsEmpty)
                    {
                        String result;

                        // Process all available items in the queue.
                        while (logItems.TryDequeue(out result))
                        {
                            processed = false;

                            do
                            {
                                try
                                {
                                    File.AppendAllText(LogFile, result);
                                    processed = true;
                                }
                                catch (IOException ex) when (ex.GetType() == typeof(IOException))
                                {
                                    // File busy can not write to it, so wait...
                                    Thread.Sleep(rand.Next(10, 100));
                                }
                            }
                            while (!processed);
                        }

                        // No items left in the queue, wait for a while as there could be some more coming...
                        Thread.Sleep(100);
                    }
                    // Exit and relenquish lock
                    return;
                }
                catch  // NO EXCEPTIONS ALLOWED BECAUSE AS A THREAD IT WILL CRASH YOUR PROGRAM
                {
                    return;
                }
            }
        }

        public void DequeueLog()
        {
            if (System.Threading.Monitor.TryEnter(locker))
            {
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = @"Log: " + System.IO.Path.GetFileName(LogFile);

                try
                {
                    Boolean processed = false;
                    var rand = new Random((int)(DateTime.Now.Ticks & 0x0000FFFF));

                    while (!logItems.IsEmpty)
                    {
                        String result = null;
                        String grandResult = "";

                        // Process all available items in the queue.
                        while (grandResult.Length < 100000 && logItems.TryDequeue(out result))
                        {
                            grandResult += result;
                        }

                        processed = false;

                        do
                        {
                            try
                            {
                                File.AppendAllText(LogFile, grandResult);
                                processed = true;
                            }
                            catch (IOException ex) when (ex.GetType() == typeof(IOException))
                            {
                                // File busy can not write to it, so wait...
                                Thread.Sleep(rand.Next(10, 100));
                            }
                        }
                        while (!processed);


                        // No items left in the queue, wait for a while as there could be some more coming...
                        Thread.Sleep(100);
                    }
                }
                catch
                {
                }
                // NO EXCEPTIONS ALLOWED BECAUSE AS A THREAD IT WILL CRASH YOUR PROGRAM
                System.Threading.Monitor.Exit(locker);
                // An item queued while the lock was being released is written too
                if (!logItems.IsEmpty)
                    System.Threading.Tasks.Task.Run(() => DequeueLog());
            }
        }

        public void Dispose()
        {
            DequeueLogSlow();
        }
    }
}
