using System;
using System.IO;

namespace SetupBootstrapper
{
    /// <summary>
    /// The intro video of the setup (Setup.xml videoFile, relative to the installer folder).
    /// </summary>
    public class VideoFile
    {
        private readonly string baseDir;
        private readonly string file;

        public VideoFile(string baseDir, string file)
        {
            this.baseDir = baseDir;
            this.file = file;
        }

        /// <summary>
        /// Copies the video into the temp folder, so it stays there while the disc is changed.
        /// Nothing is copied when no video is configured or the file is missing.
        /// </summary>
        public void CopyFileToTemp()
        {
            if (String.IsNullOrEmpty(file))
            {
                return;
            }
            string source = Path.Combine(baseDir, file);
            if (File.Exists(source))
            {
                File.Copy(source, Path.Combine(Path.GetTempPath(), Path.GetFileName(source)), true);
            }
        }
    }
}
