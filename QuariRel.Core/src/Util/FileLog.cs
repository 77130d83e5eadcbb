/*
 * Appends time-stamped lines to one log file per local calendar day, opening and closing the file
 * for each line under a lock. About every six hours a write also deletes .log files last written
 * more than 30 days ago. After each write the Written event receives the line, and Tail returns
 * the last lines of today's file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QuariRel.Core.Util
{
    /// <summary>
    /// Günlük dönen dosya logu: günde bir dosya, 30 günden eski dosyalar silinir.
    /// Her satır zaman damgalı; dosya kilidi tutulmaz (her satır açılıp kapanır).
    /// </summary>
    public sealed class FileLog
    {
        private readonly string _directory;
        private readonly object _lock = new object();
        /// <summary>
        /// MinValue makes the first Write run the cleanup.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;

        public FileLog(string directory)
        {
            _directory = directory;
            Directory.CreateDirectory(directory);
        }

        public event Action<string> Written;

        public string Folder => _directory;

        public void Write(string message)
        {
            // Uses local time, so the file name and stamp follow the machine clock.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}";
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(
                        Path.Combine(_directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        line + Environment.NewLine,
                        Encoding.UTF8);

                    // Cleanup is tied to writes; with no logging, old files stay.
                    if ((DateTime.Now - _lastCleanup).TotalHours > 6)
                    {
                        _lastCleanup = DateTime.Now;
                        foreach (FileInfo f in new DirectoryInfo(_directory)
                                     .GetFiles("*.log")
                                     .Where(f => f.LastWriteTime < DateTime.Now.AddDays(-30)))
                        {
                            f.Delete();
                        }
                    }
                }
                catch (Exception)
                {
                    // loglama uygulamayı durdurmaz
                }
            }

            // Raised outside the lock, and even when writing to disk failed.
            Written?.Invoke(line);
        }

        /// <summary>
        /// Reads only today's file; example: 1000 lines and maxLines 50 skip 950. Unlike Write,
        /// read errors are not caught.
        /// </summary>
        public string Tail(int maxLines)
        {
            lock (_lock)
            {
                string path = Path.Combine(_directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                if (!File.Exists(path))
                {
                    return string.Empty;
                }
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - maxLines)));
            }
        }
    }
}
