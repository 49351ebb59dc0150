using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SetupBootstrapper
{
    /// <summary>
    /// A program the config runs before a package is installed.
    /// </summary>
    public class Prerun
    {
        private string file;
        private string arguments;

        /// <summary>
        /// a failed start or a non-zero exit code ("prerun_failed")
        /// </summary>
        public event msiError ReportError;

        /// <param name="file">the program; a relative path is taken from the package's folder</param>
        /// <param name="arguments">its command line arguments</param>
        public Prerun(string file, string arguments)
        {
            this.file = file;
            this.arguments = arguments;
        }

        /// <summary>
        /// starts the program and waits for it to end
        /// </summary>
        /// <returns>false when it does not start or exits with a code other than 0</returns>
        public bool Run(WindowsInstallerPackage package, Log log)
        {
            string packageDir = Path.GetDirectoryName(package.PackageFile);
            string program = Path.Combine(packageDir, file);
            log.Write("prerun for " + package.Name + ": " + program + " " + arguments);

            int exitCode;
            string message;
            bool started = false;
            try
            {
                var startInfo = new ProcessStartInfo(program, arguments);
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = packageDir;
                using (Process process = Process.Start(startInfo))
                {
                    started = true;
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                message = program + " exited with code " + exitCode;
            }
            catch (Win32Exception ex)
            {
                exitCode = ex.NativeErrorCode;
                message = program + " could not be started: " + ex.Message;
            }

            log.Write(message);
            if (!started || exitCode != 0)
            {
                ReportError?.Invoke(package.Name, "prerun_failed", message, exitCode);
                return false;
            }
            return true;
        }
    }
}
