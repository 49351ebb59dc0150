using System;
using System.IO;

namespace SetupBootstrapper
{
    /// <summary>
    /// A folder the config copies after a package is installed.
    /// </summary>
    public class CopyFolder
    {
        private string source;
        private string target;

        /// <param name="source">the folder to copy; a relative path is taken from the package's folder</param>
        /// <param name="target">the folder that gets its content</param>
        public CopyFolder(string source, string target)
        {
            this.source = source;
            this.target = target;
        }

        /// <summary>
        /// copies the content of the source folder with all subfolders into the target folder;
        /// existing files are overwritten
        /// </summary>
        /// <returns>false when a folder or file could not be copied</returns>
        public bool Copy(WindowsInstallerPackage package, Log log)
        {
            string sourceDir = Path.Combine(Path.GetDirectoryName(package.PackageFile), source);
            log.Write("copy folder for " + package.Name + ": " + sourceDir + " to " + target);
            try
            {
                copyDirectory(new DirectoryInfo(sourceDir), target);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                log.Write("copy folder failed: " + ex.Message);
                return false;
            }
        }

        private void copyDirectory(DirectoryInfo sourceDir, string targetDir)
        {
            FileInfo[] sourceFiles = sourceDir.GetFiles();
            Directory.CreateDirectory(targetDir);
            foreach (FileInfo sourceFile in sourceFiles)
            {
                sourceFile.CopyTo(Path.Combine(targetDir, sourceFile.Name), true);
            }
            foreach (DirectoryInfo subDir in sourceDir.GetDirectories())
            {
                copyDirectory(subDir, Path.Combine(targetDir, subDir.Name));
            }
        }
    }
}
