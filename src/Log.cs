using System;
using System.IO;

namespace SetupBootstrapper
{
    /// <summary>
    /// A log file in its own folder: the given log path, or a new folder under the temp dir.
    /// Verbose MSI logs go into the same folder.
    /// </summary>
    public class Log
    {
        private readonly string directory;
        private readonly string file;

        public Log(string name, string logPath = "")
        {
            directory = string.IsNullOrEmpty(logPath) ? Path.Combine(Path.GetTempPath(), name + "_" + Path.GetRandomFileName()) : logPath;
            System.IO.Directory.CreateDirectory(directory);
            file = Path.Combine(directory, name + ".log");
        }

        public string Directory
        {
            get { return directory; }
        }

        public bool Exist
        {
            get { return System.IO.Directory.Exists(directory); }
        }

        public void Write(string text)
        {
            if (Exist)
            {
                File.AppendAllText(file, text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Removes the log folder with everything in it.
        /// </summary>
        public void Dispose()
        {
            if (Exist)
            {
                System.IO.Directory.Delete(directory, true);
            }
        }
    }
}
