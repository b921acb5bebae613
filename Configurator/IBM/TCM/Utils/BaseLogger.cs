using System;
using System.IO;

namespace IBM.TCM.Utils
{
    /// <summary>
    /// Ordered from least to most severe, since log filters by comparing values.
    /// </summary>
    public enum logLvls
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Appends timestamped lines at or above its level to &lt;name&gt;.log in the folder given.
    /// </summary>
    public class BaseLogger : IDisposable
    {
        private logLvls level;
        private StreamWriter writer;

        public BaseLogger(logLvls level, string path, string name)
        {
            this.level = level;
            Directory.CreateDirectory(path);
            // The file is opened for appending, and AutoFlush writes each line to disk as it is
            // logged.
            writer = new StreamWriter(Path.Combine(path, name + ".log"), true);
            writer.AutoFlush = true;
        }

        public virtual void log(logLvls levels, string message)
        {
            // Drops anything below the configured level; for example, Info and Debug are dropped
            // when the level is Warn.
            if (levels < level) return;
            // Locks on the writer so lines from concurrent callers do not interleave.
            lock (writer)
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + levels.ToString().ToUpper() + "] " + message);
            }
        }

        /// <summary>
        /// Masks secrets in a message; derived loggers say which.
        /// </summary>
        protected virtual string sanitize(string msg)
        {
            return msg;
        }

        public void Dispose()
        {
            writer.Close();
        }
    }
}
