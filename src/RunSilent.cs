/*
 * Drives setup from the console without the wizard. The first constructor loads the configuration,
 * creates Setup and an optional status file, then scans packages on a BackgroundWorker. When the
 * scan finishes it picks the platform, applies the uninstall and user choices, checks launch
 * conditions and runs either test mode or the installation sequence. Event handlers print
 * progress, record errors in the status file and end the process on setup-level errors. The second
 * constructor only hands Setup to ContextCollector, logging each step to error.log and exiting
 * with 111, 112 or 113 when a step fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Reflection;
using SetupBootstrapper.Includes;
using System.Windows;


namespace SetupBootstrapper
{
    public class RunSilent {
        readonly string platform;
        readonly string baseDir;
        readonly Setup setup;
        WindowsInstallerPackage currentPackage;
        readonly bool uninstall;
        string logPath;
        StatusFile statusFile;
        private readonly AutoResetEvent _resetEvent = new AutoResetEvent(false);
        private bool logVerbose;

        /// <summary>
        /// check_verbose_log must run before ConfigLoader so that the log path passed on has
        /// already lost its prefix.
        /// </summary>
        public RunSilent(string baseDir, string platform, bool uninstall, bool allusers, bool testMode, string artifactInfoFile, string logPath,string statusFile, string artifactId) {
            this.platform = platform;
            this.baseDir = baseDir;
            this.uninstall = uninstall;
            this.logPath = logPath;


            check_verbose_log();

            var config = new ConfigLoader(baseDir, artifactInfoFile, this.logPath);
            config.SilentMode = true;
            setup = new Setup(baseDir, config, false);
            if (!String.IsNullOrEmpty(statusFile)) {
                this.statusFile = new StatusFile(statusFile, artifactId);
            }
            Run(allusers, testMode);
        }


        public RunSilent(string baseDir, string platform, string resultXMLPath) {
            string applicationDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            ContextCollectorLog log = new ContextCollectorLog(Path.Combine(applicationDirectory, "error.log"));
            log.Create();
            this.platform = platform;
            this.baseDir = baseDir;
            ConfigLoader config = null;
            try {
                config = new ConfigLoader(this.baseDir, "", "");
                config.SilentMode = true;
                log.Write("config created");
            }
            catch (Exception ex) {
                log.Write("error creating config");
                log.Write("basedir: "+ this.baseDir);
                log.Write(ex.Message);
                Environment.Exit(111);
            }
            try {
                setup = new Setup(baseDir, config, false);
                log.Write("setup created");
            }
            catch (Exception ex) {
                log.Write("error creating setup");

                log.Write(ex.Message);
                Environment.Exit(112);
            }
            try {
                new ContextCollector(setup, resultXMLPath, log);
                log.Write("PackageListWriter created");

            }
            catch (Exception ex) {
                log.Write("error creating PackageListWriter");

                log.Write(ex.Message);
                Environment.Exit(113);
            }
        }
        /// <summary>
        /// A logPath starting with "verbose" turns on verbose logging and drops those seven
        /// characters, so "verboselogs" becomes "logs"; any other path is kept and logging stays
        /// normal.
        /// </summary>
        private void check_verbose_log() {
            this.logVerbose = false;
            if (!String.IsNullOrEmpty(this.logPath) && this.logPath.StartsWith("verbose")) {
                this.logPath = this.logPath.Substring(7);
                this.logVerbose = true;
            }
        }

        void Run(bool allusers, bool testMode) {

            // Handlers are attached before the scan starts so that events raised while scanning
            // and installing reach the console.
            foreach (Media media in setup.Config.Media) {
                media.DiskChange += media_DiskChange;
            }

            setup.NextPackage += setup_NextPackage;
            setup.MsiStatusUpdate += package_MsiStatusUpdate;
            setup.ReportError += new reportError(setup_ReportError);
            
            Console.WriteLine("\nScan Install Files");
            BackgroundWorker w = new BackgroundWorker();
            w.WorkerReportsProgress = true;
            // GetMsiPackages runs on the worker thread with the worker as sender; the completion
            // handler carries out the rest of the run.
            w.DoWork += delegate (object sender, DoWorkEventArgs args) {
                setup.GetMsiPackages(sender);
                _resetEvent.Set();
            };


            w.ProgressChanged += delegate (object sender, ProgressChangedEventArgs args) {
                Console.Write(".");
            };

            w.RunWorkerCompleted += (sender, args) => {
                // Only the three known platform names are applied; any other value re-applies the
                // platform Setup already selected.
                if (platform == "x86" || platform == "x64"|| platform == "arm64") {
                    setup.SetPlatform(platform);
                }
                else {
                    setup.SetPlatform(setup.SelectedPlatform); // to unregister events
                }
                

                if (uninstall) {
                    foreach (ICustomizable item in setup.UngroupedMsiPackages.Packages(setup.SelectedPlatform)) {
                        item.SetRequest(Request.uninstall);
                    }
                    foreach (MSIGroup group in setup.Groups) {
                        group.SetRequest(Request.uninstall);
                    }
                }

                if (allusers) setup.SwitchUser(allusers);
                // The status file is created after the uninstall and user choices; a failed Create
                // ends the process with 176 before anything is installed.
                if (statusFile !=null && !statusFile.Create()){
                    Environment.Exit(176);                
                }

                checkLaunchConditions();
                                
                // Test mode calls the done handler itself with success, while a real run reports
                // completion through ReportInstallationProcess.
                if (testMode){
                    Console.WriteLine("\nStart Installation TestMode");
                    setup.RunTestMode();
                    setup_installation_done(true);
                }
                else{
                    Console.WriteLine("\nStart Installation");
                    setup.ReportInstallationProcess += new installation_state(setup_installation_done);
                    setup.RunInstallationSequence(this.logVerbose);
                }
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Exits when CheckOSConditions returns anything but "": "!" gives 241, "cpuCondition"
        /// gives 242 and any other text gives 240, each after the message is printed.
        /// </summary>
        void checkLaunchConditions(){
            string result = setup.CheckOSConditions;
            if (result!=""){
                var errorMsg = "\r\nThe installer has detected that your system does not meet the minimum requirements to install " + setup.Title + ".\r\n";
                errorMsg += "Please read the ReadMe document or contact technical support for further assistance. \r\n";
                errorMsg += "The installer will exit now.\r\n";
                int errorCode = 240;

                if (result == "!") {
                    errorMsg += "Your operating system is not supported.";
                    errorCode = 241;
                }
                else if (result == "cpuCondition") {
                    errorMsg += "This installation package is not supported by this processor type. Contact your product vendor.";
                    errorCode = 242;
                }

                Console.WriteLine(errorMsg);
                Console.WriteLine("errorcode: " + errorCode.ToString());
                Environment.Exit(errorCode);
            }
        }

        /// <summary>
        /// On success the status file is written; without a log path the install log is disposed; a
        /// running WPF application is shut down. The final wait lasts at most one second.
        /// </summary>
        private void setup_installation_done(bool result) {
            Console.WriteLine("\nFinished Installation");
            // A failed run keeps the "failed" that Create and AddError wrote.
            if (this.statusFile != null && result) {
                this.statusFile.WriteStatusFile();
            }
            if (string.IsNullOrEmpty(logPath)) setup.InstallLog.Dispose();

            _resetEvent.Set();
            if (Application.Current != null){
                Application.Current.Shutdown();
            }
            _resetEvent.WaitOne(1000);
        }

       

        /// <summary>
        /// Keeps the package now installing and subscribes the console handlers to its events.
        /// </summary>
        void setup_NextPackage(WindowsInstallerPackage package, ICustomizable runningGroup) {
            currentPackage = package;

            package.PackageStatusUpdate += package_MsiStatusUpdate;
            package.NewMsiMessage += package_NewMsiMessage;
            package.MsiProgressUpdate += package_MsiProgressUpdate;
            package.ReportError += new msiError(package_ReportError);

        }
        private bool setup_ReportError(string productName, string error, string message, int errorCode){
            
            // Any setup-level error finishes the run (status file, log) and ends the process with
            // code 220, on the WPF UI thread or, without a WPF Application.Current, on this one.
            ThreadStart report = new ThreadStart(delegate {
                            Console.WriteLine("\r\nError! occured in " + productName);

                            Console.WriteLine("errorcode: " + errorCode.ToString());
                        setup_installation_done(false);
                            Environment.Exit(220);
                            return ;
                        });
            if (Application.Current != null) {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, report);
            }
            else {
                report();
            }
            return false;
        }



        #region MSI Log

        void package_MsiStatusUpdate(string status, string name) {
            Console.WriteLine("\n"+status+" "+ name);

        }

        void package_NewMsiMessage(string message) {
        }

        /// <summary>
        /// messages[1] selects the progress kind. With "0", a line break is printed when
        /// messages[7] is "1"; with "2", a dot is printed when there are more than five entries and
        /// messages[3] is not empty. Other kinds print nothing.
        /// </summary>
        void package_MsiProgressUpdate(string[] messages) {
            string mode = messages[1];

            switch (mode) {
                case "0":
                    if (messages[7] == "1") Console.WriteLine(" ");
                    break;


                case "2":
                    if (messages.Length > 5 && messages[3] != "") {
                        Console.Write(".");
                    }
                    break;
                default:
                    break;
             }

        }


        private void package_ReportError(string name, string error, string message, int errorCode){
            // Windows error 1602 means the user cancelled, so it is neither printed nor recorded;
            // other errors go to the console and, when a status file exists, into that file.
            if (errorCode != 1602) {
                    Console.WriteLine(error + ": "+ message );

                    Console.WriteLine("errorcode: " + errorCode.ToString());
                if (statusFile != null) {
                    statusFile.AddError(name, errorCode.ToString(), message);
                }
                }

        }

        #endregion MSI Log


        /// <summary>
        /// Prints the disk prompt and returns true at once, without waiting for input.
        /// </summary>
        bool media_DiskChange(string volumeLabel, string packageName, string driveLetter, System.Windows.Media.Imaging.BitmapImage diskPicture) {
            string text = String.Format("Please insert the disk: {0}", volumeLabel);
            Console.WriteLine(text);

            return true;
        }

    }
}
