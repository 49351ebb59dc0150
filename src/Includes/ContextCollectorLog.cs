using System;
using System.IO;

namespace SetupBootstrapper.Includes
{
    /// <summary>
    /// The log of the package list (--resultXML): one line for each step.
    /// </summary>
    public class ContextCollectorLog
    {
        private readonly string path;

        public ContextCollectorLog(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// starts the file afresh
        /// </summary>
        public void Create()
        {
            File.WriteAllText(path, "");
        }

        /// <summary>
        /// appends a line with its time
        /// </summary>
        public void Write(string text)
        {
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
