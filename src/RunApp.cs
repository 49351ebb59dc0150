/*
 * Starts the graphical setup, either in this process or through a separate bootstrap executable
 * when the program runs from optical media. The constructor does all the work: it loads the
 * configuration, looks for the bootstrap, decides whether to hand off, and then shows a window or
 * starts the bootstrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using SetupBootstrapper.Includes;

namespace SetupBootstrapper
{
    public class RunApp
    {
        readonly string baseDir;
        readonly bool admin;

        ConfigLoader config;
        
        readonly string runningExe;
        readonly string bootstrap;
        readonly string artifactInfoFile;

        public RunApp(string baseDir, bool admin,string artifactInfoFile)
        {
            this.artifactInfoFile = artifactInfoFile;
            this.baseDir = baseDir;
            this.admin = admin;
            SetConfiguration();
            // bootstrap must be set before prepareForDiskChange runs, because that method hands
            // off only when a bootstrap was found.
            bootstrap = searchBootstrap;
            runningExe = prepareForDiskChange();
            startSetup();
        }

        void SetConfiguration() {
            config = new ConfigLoader(baseDir, artifactInfoFile, "");
            config.SilentMode = false;

        }

        /// <summary>
        /// Returns the first candidate under baseDir that exists, checked in list order, or "" when
        /// none does.
        /// </summary>
        string searchBootstrap {
            get {
                var coll = new List<string>();
                coll.Add("bootstrap.exe");
                coll.Add("Additional Content\\bootstrap.exe");
                coll.Add("Additional Content\\Installer Data\\bootstrap.exe");

                foreach (var file in coll){
                    if (File.Exists(Path.Combine(baseDir, file))){
                        return Path.Combine(baseDir, file);
                    }
                }
                return "";
                }
            }
      

        /// <summary>
        /// Prüfung ob Datenträger vorhanden und Start von DVD
        /// </summary>
        /// <returns> Pfad des laufenden Programms, oder "" wenn gleiches genutzt werden kann</returns>
        string prepareForDiskChange() {
            // Hands off only when the configuration lists media, this assembly sits on a CD-ROM
            // drive, a bootstrap exists and the assembly is not running from the temp folder;
            // otherwise "" keeps setup in this process.
            if (config.Media.Count>=1) {

                string location = Assembly.GetExecutingAssembly().Location;
                DriveInfo di = new DriveInfo(location);
                bool isTemp = location.Contains(Path.GetTempPath());

                if (di.DriveType == DriveType.CDRom 
                    && !String.IsNullOrEmpty(bootstrap)
                    && !isTemp){
                    config.VideoFile.CopyFileToTemp();
                    return location;
                }

            }
            return "";
        }

        void startSetup() {
            if (String.IsNullOrEmpty(runningExe)) {
                // Run standard as running process
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (admin) {
                    var window = new AdminWindow(config.BaseDir, config);
                    window.ShowDialog();
                }
                else {
                    var window = new SetupWindow(config.BaseDir, config);
                    window.ShowDialog();
                }

            }
            else {
                Process p = new Process();
                p.StartInfo.WorkingDirectory = Path.GetDirectoryName(runningExe);
                p.StartInfo.FileName = bootstrap;
                // For example, the bootstrap receives "X:\setup.exe" admin --artifactInfo "a.xml".
                p.StartInfo.Arguments = "\"" + runningExe + "\"";
                if (admin) p.StartInfo.Arguments += " admin";
                if (!String.IsNullOrEmpty(artifactInfoFile)) {
                    p.StartInfo.Arguments += " --artifactInfo \"" + artifactInfoFile+"\"";
                }
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                try {
                    p.Start();
                }
                catch (Exception ex)
                {
                    // A start failure is shown before the launcher exits.
                    MessageBox.Show(ex.Message);
                }
            }
        }

    }

}
