/*
 * Writes a batch file that replays an installation: one msiexec line per package, then a line for
 * each finished Library Manager that runs it unattended. Create must run first; it sets the
 * directory and the batch file path that DirExist, Write and Delete rely on. The type chosen in
 * the constructor decides between an install file and an advertise file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SetupBootstrapper
{
    public class BatchFile
    {
        /// <summary>
        /// Set in Create; DirExist throws if read before that.
        /// </summary>
        private DirectoryInfo di;
        /// <summary>
        /// Path of the written batch file, set by the create methods; until then Write does nothing
        /// and Delete returns false.
        /// </summary>
        private string batchFile;
        private string productName;
        private BatchFileType type;

        public string TargetPath { get; set; }
        public bool AllUser { get; set; }
        public bool Enabled { get; set; }
        public BatchFile(string productName, BatchFileType type)
        {
            this.productName = productName;
            this.type = type;
            // Enabled starts true; when false, Create returns false and Write ignores text.
            Enabled = true;
        }
        public bool DirExist
        {
            get
            {
                // DirectoryInfo caches Exists, so Refresh is needed to see a folder created after
                // di was made.
                di.Refresh();
                if (di.Exists)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Returns false when disabled or when any step throws, such as for a null or invalid
        /// TargetPath. It returns true for a type with no case below, though no file is written
        /// then.
        /// </summary>
        public bool Create(List<string> filesToRun, List<LibraryManager> libraryManagers)
        {
            if (Enabled)
            {
                try
                {
                    di = new DirectoryInfo(TargetPath);
                    if (DirExist == false)
                    {
                        di.Create();
                    }
                    string lmBatch = createLMBatchString(libraryManagers);
                    switch (type)
                    {
                        case BatchFileType.Install:
                            createInstallBatchFile(filesToRun,lmBatch);
                            break;
                        case BatchFileType.Advertise:
                            createAdvertiseBatchFile(filesToRun,lmBatch);
                            break;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        private string createLMBatchString(List<LibraryManager> libraryManagers)
        {
            string lmBatch = "";
            foreach (LibraryManager lm in libraryManagers)
            {
                // Only Library Managers whose Request is done get a line.
                if (lm.Request == Request.done)
                {
                    // Example: AdminTargetPath 'D:\Admin\' and PackageFile 'C:\pkg\lm.msi' give
                    // "D:\Admin\Library Manager\lm.msi" "D:\Admin" -unattended -autoclose
                    // -supportold -copyto "<DefaultTargetPath>".
                    string lmStartFile = "\"" + Path.Combine(lm.AdminTargetPath, @"Library Manager", Path.GetFileName(lm.PackageFile)) + "\"";
                    // A separator before a closing quote would escape it, so the paths end without one.
                    lmBatch += lmStartFile + " \"" + lm.AdminTargetPath.TrimEnd(Path.DirectorySeparatorChar) + "\""
                            + " -unattended -autoclose -supportold "
                            + "-copyto \"" + lm.DefaultTargetPath.TrimEnd(Path.DirectorySeparatorChar) + "\"" + "\r\n";
                }
            }
            return lmBatch;
        }

        public bool Delete()
        {
            try
            {
                File.Delete(batchFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Write(string text)
        {
            // Appends a line only to a batch file that already exists, so text written before
            // Create is lost.
            if (File.Exists(batchFile))
            {
                if (Enabled)
                {
                    using (StreamWriter sw = new StreamWriter(batchFile, true))
                    {
                        sw.WriteLine(text);
                    }
                }
            }
        }

        private void createInstallBatchFile(List<string> filesToRun, string lmBatch)
        {
            batchFile = Path.Combine(TargetPath, productName + "_install.bat");
            string allUserInstall = "";
            if (AllUser)
            {
                // Example line: msiexec /i "C:\pkg\a.msi" /qr ALLUSERS=1.
                allUserInstall = " ALLUSERS=1";
            }

            // An existing file is removed first; if that fails, the StreamWriter below still
            // overwrites it.
            if (File.Exists(batchFile))
            {
                Delete();
            }
            // If the folder is gone by now nothing is written, yet Create still returns true.
            if (DirExist)
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(batchFile))
                {
                    file.WriteLine("REM " + productName + " Installation BatchFile");
                    file.WriteLine("REM -------------------------------------------------------");
                    file.WriteLine();
                    foreach (string file2run in filesToRun)
                    {
                        file.WriteLine("msiexec /i " + "\"" + file2run + "\"" + " /qr" + allUserInstall);
                    }
                    // Library Manager lines go last, after every msiexec line; with none, this
                    // writes an empty line.
                    file.WriteLine(lmBatch);
                }
            }
        }

        private void createAdvertiseBatchFile(List<string> filesToRun, string lmBatch)
        {
            batchFile = Path.Combine(TargetPath, productName + "_advertise.bat");
            string allUser = "u";
            if (AllUser)
            {
                // u or m completes msiexec's /J switch: /Ju advertises per user and /Jm per
                // machine, as in msiexec /Jm "C:\pkg\a.msi" /qr.
                allUser = "m";
            }

            if (File.Exists(batchFile))
            {
                Delete();
            }
            if (DirExist)
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(batchFile))
                {
                    file.WriteLine("REM " + productName + " Advertise BatchFile");
                    file.WriteLine("REM -------------------------------------------------------");
                    file.WriteLine();

                    foreach (string file2run in filesToRun)
                    {
                        file.WriteLine("msiexec /J" + allUser + " " + "\"" + file2run + "\"" + " /qr");
                    }
                    file.WriteLine(lmBatch);
                }
            }
        }
    }
}
