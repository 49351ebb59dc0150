using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace SetupBootstrapper.Includes
{
    /// <summary>
    /// The status file of a silent run:
    /// &lt;Status artifactId=".." result="success|failed"&gt;&lt;Error package=".." code=".." message=".."/&gt;...&lt;/Status&gt;
    /// </summary>
    public class StatusFile
    {
        private readonly string path;
        private readonly string artifactId;
        private readonly List<XElement> errors = new List<XElement>();

        public StatusFile(string path, string artifactId)
        {
            this.path = path;
            this.artifactId = artifactId;
        }

        /// <summary>
        /// Writes the file afresh (and its folder). Until WriteStatusFile runs it says "failed", so
        /// a run that ends early is not taken for a success.
        /// </summary>
        /// <returns>false when the file can't be written</returns>
        public bool Create()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                write("failed");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// an error of a package; it is written at once, since a failed silent run may exit
        /// (220) before WriteStatusFile
        /// </summary>
        public void AddError(string name, string code, string message)
        {
            errors.Add(new XElement("Error",
                new XAttribute("package", name ?? ""),
                new XAttribute("code", code ?? ""),
                new XAttribute("message", message ?? "")));
            write("failed");
        }

        /// <summary>
        /// writes the result: success when no error was added, else failed with the errors
        /// </summary>
        public void WriteStatusFile()
        {
            write(errors.Count == 0 ? "success" : "failed");
        }

        private void write(string result)
        {
            var status = new XElement("Status",
                new XAttribute("artifactId", artifactId ?? ""),
                new XAttribute("result", result),
                errors);
            new XDocument(status).Save(path);
        }
    }
}
