using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace SetupBootstrapper
{
    /// <summary>
    /// An installer package (*.msi): its properties come from the Property table, and it can be
    /// installed, updated, uninstalled or extracted as an administrative image.
    /// </summary>
    public class MSIPackage : WindowsInstallerPackage, IComparable, ICustomizable
    {
        /// <summary>
        /// set from the config: an absent package flagged as update is not installed fresh
        /// </summary>
        public bool Update { get; set; }

        /// <summary>
        /// the patches that belong to this package (their Parent is this package)
        /// </summary>
        public List<MSPPackage> Patches { get; } = new List<MSPPackage>();

        public string AdminTargetPath { get; set; }

        public MSIPackage(string file, InstallUIOptions uiOptions, Log log, string removes = "")
            : base(file, uiOptions, log, removes)
        {
        }

        #region package information

        /// <summary>
        /// reads every MSIProperty from the Property table ("" when the table lacks it) and the
        /// version from ProductVersion
        /// </summary>
        protected override void getProperties()
        {
            properties = properties ?? readProperties();
            version = Util.GetVersionFromString(properties[MSIProperty.ProductVersion]);
        }

        /// <summary>
        /// the values of all MSIProperty names in the package's Property table
        /// </summary>
        private Dictionary<MSIProperty, string> readProperties()
        {
            var values = new Dictionary<MSIProperty, string>();
            using (var database = new Database(file, DatabaseOpenMode.ReadOnly))
            {
                IList names = database.ExecuteQuery("SELECT `Property` FROM `Property`", new Record(0));
                foreach (MSIProperty property in Enum.GetValues(typeof(MSIProperty)))
                {
                    string value = "";
                    if (names.Contains(property.ToString()))
                    {
                        value = database.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = ?", new Record(property.ToString())).ToString();
                    }
                    values.Add(property, value);
                }
            }
            return values;
        }

        /// <summary>
        /// the platform part of the summary Template ("x64;1033" gives x64). Windows Installer
        /// reads an empty platform as Intel, so anything but x64 and Arm64 is x86.
        /// </summary>
        protected override string getPlatform()
        {
            using var summaryInfo = new SummaryInfo(file, false);
            string templatePlatform = summaryInfo.Template.Split(';')[0];
            if (templatePlatform.Equals("Arm64", StringComparison.OrdinalIgnoreCase))
            {
                return "arm64";
            }
            else if (templatePlatform.Equals("x64", StringComparison.OrdinalIgnoreCase))
            {
                return "x64";
            }
            return "x86";
        }

        /// <summary>
        /// the DISKSPACE property in bytes, 0 when it is empty
        /// </summary>
        protected override long getDiskSpace()
        {
            long diskSpace;
            long.TryParse(properties[MSIProperty.DISKSPACE], out diskSpace);
            return diskSpace;
        }

        /// <summary>
        /// 0 for a runtime, 2 for a Ralleria product, 1 for any other package. The base
        /// constructor calls this before getProperties, so the Property table is read here and
        /// getProperties keeps what was read.
        /// </summary>
        protected override int getInstallPrio()
        {
            properties = properties ?? readProperties();
            if (properties[MSIProperty.ProductName].Contains("Runtime"))
            {
                return 0;
            }
            if (properties[MSIProperty.Manufacturer].Contains("Ralleria"))
            {
                return 2;
            }
            return 1;
        }

        #endregion package information

        public int CompareTo(object obj)
        {
            if (obj is WindowsInstallerPackage p2)
            {
                if (InstallPrio < p2.InstallPrio) return -1;
                if (InstallPrio > p2.InstallPrio) return 1;
            }
            return 0;
        }

        /// <summary>
        /// cancels the running installation: the installer gets Cancel as its next answer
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

                case Request.update:
                    if (Installstate == State.Newer)
                    {
                        request = Request.update;
                    }
                    else
                    {
                        request = Request.ignore;
                    }
                    break;

                // Only a product installed with this package's product code can be removed.
                case Request.uninstall:
                    if (new ProductInstallation(properties[MSIProperty.ProductCode]).IsInstalled)
                    {
                        request = Request.uninstall;
                    }
                    else
                    {
                        request = Request.ignore;
                    }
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
                // an installed product still gets its patches requested for update
                case Request.already:
                    return runPatches(alluser, log);

                case Request.ignore:
                    request = Request.done;
                    break;

                case Request.install:
                case Request.update:
                    return install(alluser, log);

                case Request.uninstall:
                    return uninstall(log);

                case Request.adminInstall:
                    return adminInstall(log);

                default:
                    return false;
            }
            return true;
        }

        #region installation

        /// <summary>
        /// the verbose log of this run goes to "Name_request.log" in the log folder
        /// </summary>
        private void enableLog(bool log)
        {
            if (installLog.Exist & log) Installer.EnableLog(InstallLogModes.Verbose, Path.Combine(installLog.Directory, (Name + "_" + request.ToString() + ".log")));
        }

        /// <summary>
        /// Runs one installer call with this package's user interface and log. An
        /// InstallerException goes to reportError and leaves the request failure.
        /// </summary>
        /// <param name="status">the status key sent before the call</param>
        private bool runInstaller(string status, bool log, Action installerCall)
        {
            setUserInterface(uiOptions);
            try
            {
                statusUpdate(status, Name);
                enableLog(log);
                request = Request.inProgress;
                installerCall();

                if (Installer.RebootInitiated || Installer.RebootRequired) request = Request.reboot;
                else request = Request.done;
                return true;
            }
            catch (InstallerException ex)
            {
                reportError(Name, "installation_failed", ex.Message, ex.ErrorCode);
                Console.WriteLine(Name + " installation failed!\r\n" + ex.Message + "\r\nErrorcode: " + ex.ErrorCode.ToString());
                request = Request.failure;
                return false;
            }
        }

        /// <summary>
        /// install or update: preruns, removal of replaced products, the product, its patches
        /// requested for update, then the copy folders
        /// </summary>
        private bool install(bool alluser, bool log)
        {
            if (!runPreRuns() || !uninstallReplacePackages())
            {
                request = Request.failure;
                return false;
            }

            string commandLine = "REBOOT=ReallySuppress";
            if (alluser)
            {
                commandLine += " ALLUSERS=1";
            }
            if (!runInstaller(request == Request.update ? "progrUpdate" : "progrInstall", log, () => Installer.InstallProduct(file, commandLine)))
            {
                return false;
            }
            installState = State.Same;

            if (!runPatches(alluser, log))
            {
                return false;
            }

            if (!runCopyFolders())
            {
                request = Request.failure;
                return false;
            }
            statusUpdate("statDone", Name);
            return true;
        }

        /// <summary>
        /// Applies the patches requested for update. A patch reports through this package's
        /// listeners and stops the run when it fails.
        /// </summary>
        private bool runPatches(bool alluser, bool log)
        {
            foreach (MSPPackage patch in Patches)
            {
                if (patch.Request == Request.update)
                {
                    patch.PackageStatusUpdate += new msiStatus(statusUpdate);
                    patch.NewMsiMessage += new msiMessage(msiMessage);
                    patch.MsiProgressUpdate += new msiProgress(progressUpdate);
                    patch.ReportError += new msiError(reportError);
                    if (!patch.RunInstallation(alluser, log))
                    {
                        request = Request.failure;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// removes the product with this package's product code
        /// </summary>
        private bool uninstall(bool log)
        {
            if (!runInstaller("progrUninstall", log, () => Installer.ConfigureProduct(Util.SurroundWith(productCode, "{", "}"), 0, InstallState.Absent, "REBOOT=ReallySuppress")))
            {
                return false;
            }
            installState = State.Absent;
            statusUpdate("statDone", Name);
            return true;
        }

        /// <summary>
        /// makes the administrative image in AdminTargetPath
        /// </summary>
        private bool adminInstall(bool log)
        {
            if (!runInstaller("progrAdmin", log, () => Installer.InstallProduct(file, "ACTION=ADMIN TARGETDIR=\"" + AdminTargetPath + "\"")))
            {
                return false;
            }
            statusUpdate("statDone", Name);
            return true;
        }

        #endregion installation
    }
}
