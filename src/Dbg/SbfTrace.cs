using System;
using System.IO;

namespace Mivatix.Dbg
{
    /// <summary>
    /// Records the raw bytes received from a receiver into trace files in one folder.
    /// </summary>
    public class SbfTrace
    {
        private const string FilePrefix = "sbftrace_";
        private const string FileExtension = ".sbf";

        /// <summary>
        /// Files older than this many days are removed by HistoryCleanUp.
        /// </summary>
        private const int HistoryDays = 30;

        /// <summary>
        /// Raised with the new file's name when Start opens a file.
        /// </summary>
        public event EventHandler<string> LogFileCreated;

        private readonly string folder;
        private FileStream traceFile;

        public SbfTrace(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Opens a new trace file named by date and time; while a file is open it is kept.
        /// </summary>
        public void Start()
        {
            if (this.traceFile != null) return;

            Directory.CreateDirectory(this.folder);
            string fileName = Path.Combine(this.folder, string.Format("{0}{1:yyyyMMdd_HHmmss}{2}", FilePrefix, DateTime.Now, FileExtension));
            this.traceFile = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);

            if (this.LogFileCreated != null) LogFileCreated(this, fileName);
        }

        /// <summary>
        /// Appends count bytes of buffer from offset to the open file.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (this.traceFile == null) return;

            this.traceFile.Write(buffer, offset, count);
            this.traceFile.Flush();
        }

        /// <summary>
        /// Closes the open file.
        /// </summary>
        public void Stop()
        {
            if (this.traceFile == null) return;

            this.traceFile.Close();
            this.traceFile = null;
        }

        /// <summary>
        /// Deletes this recorder's files in the folder that are older than 30 days.
        /// </summary>
        public void HistoryCleanUp()
        {
            if (!Directory.Exists(this.folder)) return;

            DateTime limit = DateTime.Now.AddDays(-HistoryDays);
            foreach (string file in Directory.GetFiles(this.folder, FilePrefix + "*" + FileExtension))
            {
                if (File.GetLastWriteTime(file) < limit) File.Delete(file);
            }
        }
    }
}
