using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WixToolset.Dtf.WindowsInstaller;

namespace SetupBootstrapper
{
    /// <summary>
    /// The packages of the installer folder with the settings of the config: scans them, groups
    /// them for the selected platform and runs them in order of their install priority.
    /// </summary>
    public class Setup
    {
        private readonly string baseDir;
        private readonly ConfigLoader config;
        private readonly Log installLog;
        private string selectedPlatform;
        private bool alluser;
        private List<MSIPackage> msiPackages = new List<MSIPackage>();
        private List<LibraryManager> libraryManagers = new List<LibraryManager>();
        private List<MSIGroup> groups;
        private MSIGroup ungroupedMsiPackages;
        private volatile bool canceled;
        private volatile WindowsInstallerPackage runningPackage;

        #region events
        /// <summary>
        /// raised before a package of a sequence runs
        /// </summary>
        public event currentPackage NextPackage;
        /// <summary>
        /// a package failed (1603) or its file is missing (1706); a false answer stops the sequence
        /// </summary>
        public event reportError ReportError;
        /// <summary>
        /// "statDone" for a package of a sequence that had nothing to do (the packages that run
        /// send their own status)
        /// </summary>
        public event msiStatus MsiStatusUpdate;
        /// <summary>
        /// the end of a sequence: true when every package succeeded
        /// </summary>
        public event installation_state ReportInstallationProcess;
        #endregion events

        /// <param name="baseDir">the installer folder</param>
        /// <param name="config">its configuration</param>
        /// <param name="adminMode">true for administrative images: then every platform is selected</param>
        public Setup(string baseDir, ConfigLoader config, bool adminMode)
        {
            this.baseDir = baseDir;
            this.config = config;
            installLog = new Log("install", config.LogPath);
            selectedPlatform = adminMode ? "all" : machinePlatform;
            buildGroups();
        }

        #region properties
        public ConfigLoader Config
        {
            get { return config; }
        }

        /// <summary>
        /// the configured title, else the company
        /// </summary>
        public string Title
        {
            get { return config.SetupTitle ?? config.Company; }
        }

        /// <summary>
        /// "" or "_" and the configured language: the suffix of the resource set
        /// </summary>
        public string LangSuffix
        {
            get { return String.IsNullOrEmpty(config.Language) ? "" : "_" + config.Language; }
        }

        public Log InstallLog
        {
            get { return installLog; }
        }

        /// <summary>
        /// the platform whose packages are installed: "x86", "x64", "arm64" or "all"
        /// </summary>
        public string SelectedPlatform
        {
            get { return selectedPlatform; }
        }

        /// <summary>
        /// the groups of the config with their packages of the selected platform
        /// </summary>
        public List<MSIGroup> Groups
        {
            get { return groups; }
        }

        /// <summary>
        /// the packages of the selected platform that no group of the config names
        /// </summary>
        public MSIGroup UngroupedMsiPackages
        {
            get { return ungroupedMsiPackages; }
        }

        /// <summary>
        /// all Library Managers of the installer folder
        /// </summary>
        public List<LibraryManager> LibraryManagers
        {
            get { return libraryManagers; }
        }

        /// <summary>
        /// "" when the machine meets the OS conditions of the config, "!" when Windows is older
        /// than minVersion, "cpuCondition" when the machine's platform is not one of processors
        /// </summary>
        public string CheckOSConditions
        {
            get
            {
                if (config.MinOSVersion != null && Environment.OSVersion.Version < config.MinOSVersion)
                {
                    return "!";
                }
                if (config.Processors.Count > 0 && !config.Processors.Contains(machinePlatform))
                {
                    return "cpuCondition";
                }
                return "";
            }
        }

        /// <summary>
        /// the platform of this machine: "arm64", "x64" or "x86"
        /// </summary>
        private static string machinePlatform
        {
            get
            {
                switch (RuntimeInformation.OSArchitecture)
                {
                    case Architecture.Arm64:
                        return "arm64";
                    case Architecture.X64:
                        return "x64";
                    case Architecture.X86:
                        return "x86";
                    default:
                        return Environment.Is64BitOperatingSystem ? "x64" : "x86";
                }
            }
        }
        #endregion properties

        #region packages
        /// <summary>
        /// Scans the installer folder: *.msi and *.msp in the top folder, the programs in "Library
        /// Manager" that have a settings file (.ini) beside them, and the packages the config puts
        /// on another disc (the disc is asked for when someone listens to its Media). Builds them
        /// with the config's settings, attaches each patch to the package of its product code and
        /// groups the packages for the selected platform.
        /// </summary>
        /// <param name="worker">a BackgroundWorker that reports progress, or null</param>
        /// <returns>every package found: installer packages, patches and Library Managers</returns>
        public List<WindowsInstallerPackage> GetMsiPackages(object worker)
        {
            BackgroundWorker backgroundWorker = worker as BackgroundWorker;
            bool reportProgress = backgroundWorker != null && backgroundWorker.WorkerReportsProgress;
            InstallUIOptions uiOptions = config.SilentMode ? InstallUIOptions.Silent : InstallUIOptions.Reduced;

            List<string> files = packageFiles();
            var msiList = new List<MSIPackage>();
            var mspList = new List<MSPPackage>();
            var libraryManagerList = new List<LibraryManager>();
            var all = new List<WindowsInstallerPackage>();

            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                string extension = Path.GetExtension(file).ToLowerInvariant();
                PackageSettings settings = config.GetPackageSettings(Path.GetFileName(file));
                Media media = settings != null ? config.GetMedia(settings.Disc) : null;
                installLog.Write("scan: " + file);

                if (media != null && !(media.CheckDisk(file, settings.File) && File.Exists(file)))
                {
                    installLog.Write("scan: " + file + " of disc " + media.VolumeLabel + " is missing");
                }
                else if (extension == ".msi")
                {
                    var package = new MSIPackage(file, uiOptions, installLog, settings != null ? settings.Removes : "");
                    if (settings != null && settings.Update)
                    {
                        package.Update = true;
                        package.SetRequest(Request.setDefault);
                    }
                    applySettings(package, settings);
                    msiList.Add(package);
                    all.Add(package);
                }
                else if (extension == ".msp")
                {
                    var patch = new MSPPackage(file, uiOptions, installLog);
                    applySettings(patch, settings);
                    mspList.Add(patch);
                    all.Add(patch);
                }
                else
                {
                    var libraryManager = new LibraryManager(file, uiOptions, installLog);
                    if (settings != null && settings.DefaultDisabled)
                    {
                        libraryManager.SetRequest(Request.defaultDisable);
                    }
                    libraryManagerList.Add(libraryManager);
                    all.Add(libraryManager);
                }

                if (reportProgress)
                {
                    backgroundWorker.ReportProgress((i + 1) * 100 / files.Count);
                }
            }

            // A patch belongs to the package whose product code its summary names.
            foreach (MSPPackage patch in mspList)
            {
                string code = patch.Properties[MSIProperty.ProductCode];
                MSIPackage parent = msiList.Find(p => String.Equals(p.Properties[MSIProperty.ProductCode], code, StringComparison.OrdinalIgnoreCase));
                if (parent != null)
                {
                    patch.Parent = parent;
                    parent.Patches.Add(patch);
                    installLog.Write("patch " + patch.PackageFile + " belongs to " + parent.PackageFile);
                }
            }

            msiPackages = msiList;
            libraryManagers = libraryManagerList;
            buildGroups();
            return all;
        }

        /// <summary>
        /// the files of the packages, each kind sorted by name; the files on another disc last
        /// </summary>
        private List<string> packageFiles()
        {
            List<string> files = Directory.GetFiles(baseDir)
                .Where(f => Path.GetExtension(f).Equals(".msi", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(f).Equals(".msp", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string libraryManagerDir = Path.Combine(baseDir, "Library Manager");
            if (Directory.Exists(libraryManagerDir))
            {
                files.AddRange(Directory.GetFiles(libraryManagerDir)
                    .Where(f => Path.GetExtension(f).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.ChangeExtension(f, ".ini")))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }

            // Packages on another disc come last, so the packages of the disc in the drive are
            // built before their disc is asked for.
            foreach (PackageSettings settings in config.Packages)
            {
                string file = Path.Combine(baseDir, settings.File);
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (config.GetMedia(settings.Disc) != null && (extension == ".msi" || extension == ".msp") && !files.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// default disabled, preruns and copy folders of the config
        /// </summary>
        private void applySettings(WindowsInstallerPackage package, PackageSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            if (settings.DefaultDisabled)
            {
                ((ICustomizable)package).SetRequest(Request.defaultDisable);
            }
            foreach (KeyValuePair<string, string> prerun in settings.Preruns)
            {
                package.AddPreRun(new Prerun(prerun.Key, prerun.Value));
            }
            foreach (KeyValuePair<string, string> copyFolder in settings.CopyFolders)
            {
                package.AddCopyFolder(new CopyFolder(copyFolder.Key, copyFolder.Value));
            }
        }

        /// <summary>
        /// Builds the groups of the config and the group of the rest for the selected platform. A
        /// package named by several groups belongs to the first.
        /// </summary>
        private void buildGroups()
        {
            var grouped = new List<WindowsInstallerPackage>();
            groups = new List<MSIGroup>();
            foreach (GroupSettings settings in config.Groups)
            {
                var group = new MSIGroup(settings.Name, selectedPlatform);
                foreach (string file in settings.Files)
                {
                    foreach (MSIPackage package in msiPackages.Where(p => isFile(p, file) && !grouped.Contains(p)))
                    {
                        group.AddPackage(package);
                        grouped.Add(package);
                    }
                    foreach (LibraryManager libraryManager in libraryManagers.Where(p => isFile(p, file) && !grouped.Contains(p)))
                    {
                        group.AddLibraryManager(libraryManager);
                        grouped.Add(libraryManager);
                    }
                }
                groups.Add(group);
            }

            ungroupedMsiPackages = new MSIGroup("", selectedPlatform);
            foreach (MSIPackage package in msiPackages.Where(p => !grouped.Contains(p)))
            {
                ungroupedMsiPackages.AddPackage(package);
            }
            foreach (LibraryManager libraryManager in libraryManagers.Where(p => !grouped.Contains(p)))
            {
                ungroupedMsiPackages.AddLibraryManager(libraryManager);
            }
        }

        private static bool isFile(WindowsInstallerPackage package, string fileName)
        {
            return String.Equals(Path.GetFileName(package.PackageFile), fileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Selects the platform and builds the groups for it anew. The groups made before (and
        /// whatever was hooked to them) are dropped, also when the platform stays the same.
        /// </summary>
        /// <param name="platform">"x86", "x64", "arm64" or "all"</param>
        public void SetPlatform(string platform)
        {
            selectedPlatform = platform;
            buildGroups();
        }

        /// <summary>
        /// the installer packages of all groups and of the ungrouped ones for a platform
        /// </summary>
        public List<MSIPackage> GetPackagesToInstallForPlatform(string platform)
        {
            List<MSIPackage> packages = new List<MSIPackage>();
            foreach (MSIGroup group in groups)
            {
                packages.AddRange(group.MsiPackages(platform));
            }
            packages.AddRange(ungroupedMsiPackages.MsiPackages(platform));
            return packages;
        }

        /// <summary>
        /// installs for all users (ALLUSERS=1) when true
        /// </summary>
        public void SwitchUser(bool allusers)
        {
            alluser = allusers;
        }
        #endregion packages

        #region sequences
        /// <summary>
        /// the packages of the selected platform with their group, in order of install priority
        /// </summary>
        private List<Tuple<WindowsInstallerPackage, ICustomizable>> packagesOfSelectedPlatform()
        {
            var sequence = new List<Tuple<WindowsInstallerPackage, ICustomizable>>();
            foreach (MSIGroup group in groups.Concat(new[] { ungroupedMsiPackages }))
            {
                foreach (WindowsInstallerPackage package in group.Packages(selectedPlatform).OfType<WindowsInstallerPackage>())
                {
                    sequence.Add(Tuple.Create(package, (ICustomizable)group));
                }
            }
            return sequence.OrderBy(t => t.Item1.InstallPrio).ToList();
        }

        /// <summary>
        /// Writes what an installation would do into the install log and changes nothing: every
        /// package of the selected platform in install order with its request.
        /// </summary>
        public void RunTestMode()
        {
            installLog.Write("test mode: platform " + selectedPlatform + ", all users " + alluser);
            foreach (Tuple<WindowsInstallerPackage, ICustomizable> item in packagesOfSelectedPlatform())
            {
                WindowsInstallerPackage package = item.Item1;
                installLog.Write(package.WriteLog());
                installLog.Write("test mode: " + package.Name + " would carry out: " + package.Request);
            }
        }

        /// <summary>
        /// Runs the packages of the selected platform in a BackgroundWorker; ReportInstallationProcess
        /// tells the result.
        /// </summary>
        /// <param name="verbose">write a verbose installer log of each package</param>
        public void RunInstallationSequence(bool verbose)
        {
            runSequence(packagesOfSelectedPlatform(), verbose);
        }

        /// <summary>
        /// Runs the packages of group (their request is adminInstall) in a BackgroundWorker. A
        /// package without a target gets networkLocation\package name.
        /// </summary>
        public void RunAdminInstallationSequence(MSIGroup group, string networkLocation)
        {
            var sequence = new List<Tuple<WindowsInstallerPackage, ICustomizable>>();
            foreach (WindowsInstallerPackage package in group.Packages("all").OfType<WindowsInstallerPackage>())
            {
                ICustomizable customizable = (ICustomizable)package;
                if (String.IsNullOrEmpty(customizable.AdminTargetPath))
                {
                    customizable.AdminTargetPath = Path.Combine(networkLocation, package.Name);
                }
                sequence.Add(Tuple.Create(package, (ICustomizable)group));
            }
            installLog.Write("administrative images in " + networkLocation);
            runSequence(sequence.OrderBy(t => t.Item1.InstallPrio).ToList(), false);
        }

        /// <summary>
        /// Stops the sequence after the running package and cancels that package.
        /// </summary>
        public void Cancel()
        {
            canceled = true;
            WindowsInstallerPackage package = runningPackage;
            if (package is MSIPackage msiPackage)
            {
                msiPackage.Cancel();
            }
            else if (package is LibraryManager libraryManager)
            {
                libraryManager.Cancel();
            }
        }

        private void runSequence(List<Tuple<WindowsInstallerPackage, ICustomizable>> sequence, bool verbose)
        {
            canceled = false;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                args.Result = runPackages(sequence, verbose);
            };
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
            {
                bool result = false;
                if (args.Error != null)
                {
                    installLog.Write("installation stopped: " + args.Error);
                }
                else
                {
                    result = (bool)args.Result;
                }
                installLog.Write("installation result: " + result);
                ReportInstallationProcess?.Invoke(result);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs the packages in turn: the disc and the file are checked, NextPackage is raised, the
        /// package's log goes into the install log and its request is carried out.
        /// </summary>
        /// <returns>true when every package succeeded</returns>
        private bool runPackages(List<Tuple<WindowsInstallerPackage, ICustomizable>> sequence, bool verbose)
        {
            bool result = true;
            foreach (Tuple<WindowsInstallerPackage, ICustomizable> item in sequence)
            {
                WindowsInstallerPackage package = item.Item1;
                if (canceled)
                {
                    installLog.Write("installation canceled before " + package.Name);
                    return false;
                }

                // a package without disc is on the disc the setup runs from, the first Media
                PackageSettings settings = config.GetPackageSettings(Path.GetFileName(package.PackageFile));
                Media media = String.IsNullOrEmpty(settings?.Disc) ? config.Media.FirstOrDefault() : config.GetMedia(settings.Disc);
                if (media != null && !media.CheckDisk(package.PackageFile, package.Name))
                {
                    installLog.Write("disc " + media.VolumeLabel + " for " + package.Name + " was not inserted");
                    return false;
                }
                if (!File.Exists(package.PackageFile))
                {
                    installLog.Write("source missing: " + package.PackageFile);
                    result = false;
                    if (!raiseReportError(package.Name, "setup_error", "msg_source_missing", 1706))
                    {
                        return false;
                    }
                    continue;
                }

                NextPackage?.Invoke(package, item.Item2);
                installLog.Write(package.WriteLog());
                Request request = package.Request;
                runningPackage = package;
                bool success = ((ICustomizable)package).RunInstallation(alluser, verbose);
                runningPackage = null;
                installLog.Write(package.Name + ": " + request + " -> " + package.Request + (success ? "" : " (failed)"));

                if (success)
                {
                    if (request == Request.already || request == Request.ignore)
                    {
                        MsiStatusUpdate?.Invoke("statDone", package.Name);
                    }
                    continue;
                }
                result = false;
                if (canceled)
                {
                    installLog.Write("installation canceled in " + package.Name);
                    return false;
                }
                if (package.Request == Request.failure && !raiseReportError(package.Name, "setup_error", "msg_package_failed", 1603))
                {
                    return false;
                }
            }
            return result;
        }

        /// <summary>
        /// asks the listener of ReportError; without one the sequence goes on
        /// </summary>
        private bool raiseReportError(string name, string error, string message, int errorCode)
        {
            reportError handler = ReportError;
            if (handler == null)
            {
                return true;
            }
            return handler(name, error, message, errorCode);
        }

        /// <summary>
        /// opens the file the config names for the end (with its program) when it is there
        /// </summary>
        public void OpenFile()
        {
            if (String.IsNullOrEmpty(config.OpenFile))
            {
                return;
            }
            string file = Path.Combine(baseDir, config.OpenFile);
            if (File.Exists(file))
            {
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
        }
        #endregion sequences
    }
}
