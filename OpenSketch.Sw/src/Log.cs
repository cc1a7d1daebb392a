/*
 * Keeps the most recent log lines in a bounded in-memory list and appends each line to a file in a
 * per-user folder, rotating that file once it grows past 2,000,000 bytes. Write then raises Line
 * for listeners. Gate serialises list and file access between Write and Last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenSketch.Sw
{
    // A log kept in memory and in a file under the user's local application data.
    public static class Log
    {
        /// <summary>
        /// One lock guards both the in-memory list and the file.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Holds the latest 400 lines, oldest first.
        /// </summary>
        static readonly LinkedList<string> Recent = new LinkedList<string>();
        /// <summary>
        /// Raised after a line is stored; subscriber exceptions are swallowed.
        /// </summary>
        public static event Action<string> Line;

        public static string Folder
        {
            get
            {
                // Folder is worked out again on each access and falls back to the temp folder when
                // the directory cannot be created.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenSketch", "SolidWorks");
                try { Directory.CreateDirectory(dir); } catch (Exception) { dir = Path.GetTempPath(); }
                return dir;
            }
        }
        public static string FilePath => Path.Combine(Folder, "log.txt");

        public static void Write(string msg)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg;
            lock (Gate)
            {
                Recent.AddLast(line);
                while (Recent.Count > 400) Recent.RemoveFirst();
                try
                {
                    var file = FilePath;
                    var info = new FileInfo(file);
                    // Past 2,000,000 bytes the file becomes log.old.txt, replacing the previous
                    // one, so at most two files exist.
                    if (info.Exists && info.Length > 2_000_000)
                    {
                        var old = Path.Combine(Folder, "log.old.txt");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception) { }
            }
            // Raised outside the lock, so a slow listener does not hold up other writers.
            try { Line?.Invoke(line); } catch (Exception) { }
        }

        public static string[] Last(int n)
        {
            lock (Gate)
            {
                var all = new List<string>(Recent);
                // With 10 lines stored, n = 3 gives GetRange(7, 3), the last three; n = 50 gives
                // GetRange(0, 10), all of them.
                return all.GetRange(Math.Max(0, all.Count - n), Math.Min(n, all.Count)).ToArray();
            }
        }
    }
}
