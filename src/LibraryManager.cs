using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace SetupBootstrapper
{
    /// <summary>
    /// Library content: the Library Manager program in the "Library Manager" folder of the
    /// installer dir, which copies the content to DefaultTargetPath. Its name, version, product
    /// code and DefaultTargetPath come from the settings file beside the program
    /// (Path.ChangeExtension(file, ".ini"), lines key=value).
    /// </summary>
    public class LibraryManager : WindowsInstallerPackage, ICustomizable
    {
        /// <summary>
        /// set in getProperties, which the base constructor calls
        /// </summary>
        private string defaultTargetPath;

        /// <summary>
        /// where the program copies the content
        /// </summary>
        public string DefaultTargetPath
        {
            get { return defaultTargetPath; }
        }

        public string AdminTargetPath { get; set; }

        public LibraryManager(string file, InstallUIOptions uiOptions, Log log)
            : base(file, uiOptions, log, "")
        {
        }

        #region package information

        /// <summary>
        /// reads the settings file: every MSIProperty key ("" when missing), the version from
        /// ProductVersion and DefaultTargetPath
        /// </summary>
        protected override void getProperties()
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.ChangeExtension(file, ".ini")))
            {
                // Lines without '=' (sections, comments, blank lines) carry no setting.
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    settings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            properties = new Dictionary<MSIProperty, string>();
            foreach (MSIProperty property in Enum.GetValues(typeof(MSIProperty)))
            {
                string value;
                if (!settings.TryGetValue(property.ToString(), out value))
                {
                    value = "";
                }
                properties.Add(property, value);
            }

            string targetPath;
            if (!settings.TryGetValue("DefaultTargetPath", out targetPath))
            {
                targetPath = "";
            }
            defaultTargetPath = targetPath;
            version = Util.GetVersionFromString(properties[MSIProperty.ProductVersion]);
        }

        /// <summary>
        /// content has no platform. With no platform PlatformPairAvailable is false, so an MSIGroup
        /// keeps a Library Manager for every platform.
        /// </summary>
        protected override string getPlatform()
        {
            return "";
        }

        /// <summary>
        /// the content is copied by the program, which announces no size
        /// </summary>
        protected override long getDiskSpace()
        {
            return 0;
        }

        /// <summary>
        /// Library Managers run after all installer packages
        /// </summary>
        protected override int getInstallPrio()
        {
            return 3;
        }

        #endregion package information

        /// <summary>
        /// a Library Manager that has not started yet does not start
        /// </summary>
        public void Cancel()
        {
            cancel = true;
        }

        public void SetRequest(Request req)
        {
            switch (req)
            {
                case Request.defaultDisable:
                    defaultDisabled = true;
                    request = setDefaultRequest();
                    break;

                // a checked box selects the package, also one the config disabled by default
                case Request.setDefault:
                    defaultDisabled = false;
                    request = setDefaultRequest();
                    break;

                // The program has no removal, so an uninstall leaves the content in place.
                case Request.uninstall:
                    request = Request.ignore;
                    break;

                default:
                    request = req;
                    break;
            }
        }

        /// <summary>
        /// carries out the requested operation
        /// </summary>
        /// <returns>true on success</returns>
        public bool RunInstallation(bool alluser, bool log)
        {
            switch (request)
            {
                case Request.already:
                    break;

                case Request.ignore:
                    request = Request.done;
                    break;

                case Request.install:
                case Request.update:
                    return runProgram();

                case Request.adminInstall:
                    return adminInstall();

                default:
                    return false;
            }
            return true;
        }

        #region installation

        /// <summary>
        /// a canceled Library Manager reports 1602 and does not start
        /// </summary>
        private bool canceled()
        {
            if (cancel)
            {
                reportError(Name, "installation_failed", "The installation was canceled.", 1602);
                request = Request.failure;
            }
            return cancel;
        }

        /// <summary>
        /// starts the program as the install batch file does:
        /// "installerDir" -unattended -autoclose -supportold -copyto "DefaultTargetPath"
        /// </summary>
        private bool runProgram()
        {
            if (canceled())
            {
                return false;
            }

            statusUpdate(request == Request.update ? "progrUpdate" : "progrInstall", Name);
            request = Request.inProgress;

            // sourceDir is the "Library Manager" folder; its parent is the installer dir.
            string installerDir = Directory.GetParent(sourceDir).FullName;
            string arguments = "\"" + installerDir + "\"" + " -unattended -autoclose -supportold " + "-copyto \"" + DefaultTargetPath.TrimEnd(Path.DirectorySeparatorChar) + "\"";
            installLog.Write(Name + ": " + file + " " + arguments);

            int exitCode;
            try
            {
                var startInfo = new ProcessStartInfo(file, arguments);
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = sourceDir;
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                reportError(Name, "installation_failed", ex.Message, ex.NativeErrorCode);
                installLog.Write(Name + " could not be started: " + ex.Message);
                request = Request.failure;
                return false;
            }

            installLog.Write(Name + " exit code: " + exitCode);
            if (exitCode != 0)
            {
                reportError(Name, "installation_failed", file + " exited with code " + exitCode, exitCode);
                request = Request.failure;
                return false;
            }

            request = Request.done;
            installState = State.Same;
            statusUpdate("statDone", Name);
            return true;
        }

        /// <summary>
        /// copies the "Library Manager" folder with its content to AdminTargetPath, where the
        /// batch files start it
        /// </summary>
        private bool adminInstall()
        {
            if (canceled())
            {
                return false;
            }

            statusUpdate("progrAdmin", Name);
            request = Request.inProgress;
            string target = Path.Combine(AdminTargetPath, "Library Manager");
            // CopyFolder logs the cause of a failure.
            if (!new CopyFolder(sourceDir, target).Copy(this, installLog))
            {
                reportError(Name, "installation_failed", "Copying " + sourceDir + " to " + target + " failed.", 1603);
                request = Request.failure;
                return false;
            }

            request = Request.done;
            statusUpdate("statDone", Name);
            return true;
        }

        #endregion installation
    }
}
