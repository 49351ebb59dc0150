using System;
using System.Collections.Generic;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;
using System.IO;
using System.Windows;

namespace SetupBootstrapper
{
    /// <summary>
    /// Base for packages whose install decision comes from comparing the package with what Windows
    /// Installer reports as installed. The constructor calls the abstract methods, so subclass
    /// overrides run before any subclass constructor body.
    /// </summary>
    public abstract class WindowsInstallerPackage : MSIInstallation
    {
        #region Properties

        // HOW IT WORKS
        // The WindowsInstallerPackage are scanned on start-up and checked if the product is already installed.
        // In this case the WindowsInstallerPackage holds an InstalledVersion and an InstalledLocation and the current InstallState is set to Newer, Older or Same.
        // When the WindowsInstallerPackage is not yet installed the WindowsInstallerPackage has InstalledVersion <= "0.0.0.0" and InstalledLocation "" but still has the given Version.
        // While Absent the InstallPrio can be set when currently not installed, depending on other packages
        // To packages that are not already installed the preset Request is handed to the installer, when this package is being run.
        // The Request can be set and set back to default afterwards
        #region variables

        protected string file;
        private Version installedVersion = new Version("0.0.0.0");
        protected string installedLocation = "";
        protected State installState;
        protected WixToolset.Dtf.WindowsInstaller.InstallUIOptions uiOptions;
        public bool SilentRun;
        protected int installPrio;
        protected Log installLog;
        protected string productCode;
        protected long necessaryDiskSpace;
        private List<InstalledProduct> packagesToUninstall;
        private string platform;
        protected Request request;
        protected Dictionary<MSIProperty, string> properties;
        private bool alreadyInstalled;
        protected string userSid;
        protected Version version;
        protected bool defaultDisabled = false;
        protected List<CustomDir> customDirs;
        #endregion variables
        #endregion Properties

        #region Methods

        #region abstract methods
        /// <summary>
        /// get all global Properties of the package that are relevant to run the installations 
        /// </summary>
        protected abstract void getProperties();

        /// <summary>
        /// get the platform of the Windowsinstaller package
        /// </summary>
        /// <returns>platformstring</returns>
        protected abstract string getPlatform();

        /// <summary>
        /// get the Disk Space in Bytes that is necessary to install the package
        /// </summary>
        /// <returns>DISKSPACE Property value</returns>
        protected abstract long getDiskSpace();

        /// <summary>
        /// get the priority that decides the order of the package installations 
        /// 0 - runtime packages
        /// 1 - normal packages
        /// 2 - ralleria paket
        /// 3 - library Managers
        /// </summary>
        /// <returns>installation priority</returns>
        protected abstract int getInstallPrio();

        #endregion abstract methods

        #region interface methods
        /// <summary>
        /// the path and filename of the package
        /// </summary>
        public string PackageFile
        {
            get { return file; }
        }
        /// <summary>
        /// The Installationstate of the WindowsInsterllerPackage
        /// Absolute means the package is not installed on this system
        /// Newer means the WindowsInstallerPackage has a newer version then already installed
        /// Older means the WindowsInstallerPackage has an Older version then already installed
        /// Same means the WindowsInstallerPackage has en exact same version then already installed
        /// </summary>
        public State Installstate
        {
            get { return installState; }
        }

        /// <summary>
        /// For the default installation of packages there might be an installation order defined to resolve dependence
        /// </summary>
        public int InstallPrio
        {
            get { return installPrio; }
            // Only lowers the priority. From 3, setting 1 gives 1, and a later 2 leaves it at 1.
            set
            {
                if (value < installPrio)
                {
                    installPrio = value;
                }
            }
        }
        /// <summary>
        /// Estimated necessary Disk Space to install the WindowsInstallerPackage
        /// </summary>
        public long NecessaryDiskSpace
        {
            get { return necessaryDiskSpace; }
        }

        /// <summary>
        /// the encrypted ProductGuid in a simple-to-find pattern
        /// </summary>
        public string CompressedGuid
        {
            get
            {
                // productCode has its braces stripped, so splitting on '-' must yield five groups.
                // A code with fewer groups throws here.
                string[] splitGuid = productCode.Split('-');
                string compressedGuid = Util.ReverseString(splitGuid[0]) + Util.ReverseString(splitGuid[1]) + Util.ReverseString(splitGuid[2]);
                // The last two groups have each character pair swapped, for example "2345" becomes
                // "3254".
                compressedGuid += swapTwoChars(splitGuid[3]) + swapTwoChars(splitGuid[4]);
                return compressedGuid;
            }
        }

        /// <summary>
        /// the platform/system aechitecture the package has to be installed on
        /// </summary>
        public string Platform
        {
            get { return platform; }
        }

        /// <summary>
        /// the Request for the installer to perform on the package
        /// </summary>
        public Request Request
        {
            get { return request; }
        }

        /// <summary>
        /// a collection of all Global Properties and their values that might be changed before install of the package
        /// </summary>
        public Dictionary<MSIProperty, string> Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// The name of the Setup Window
        /// </summary>
        public string Title
        {
            get { return this.Name; }
        }

        /// <summary>
        /// the version of the already installed product version (defaults to "0.0.0.0" when not installed)
        /// </summary>
        public Version InstalledVersion
        {
            get { return installedVersion; }
        }

        /// <summary>
        /// the location of the already installed product location (defaults to "" when not installed)
        /// </summary>
        public string InstalledLocation
        {
            get { return installedLocation; }
        }

        /// <summary>
        /// the version of the installer package
        /// </summary>
        public Version Version
        {
            get { return version; }
        }

        protected string sourceDir
        {
            get
            {
                return Directory.GetParent(file).FullName;
            }
        }

        public List<CustomDir> CustomDirs
        {
            get
            {
                return customDirs;
            }
        }

        /// <summary>
        /// an installed older version of the product that will be upgraded by this package
        /// </summary>
        public ProductInstallation OldVersionToUpgrade
        {
            get
            {
                return oldVersionToUpgrade;
            }
        }

        #endregion interface methods
        #endregion Methods

        #region constructors
        /// <summary>
        /// Constructor to create a basic instance of a WindowsInstallerPackage
        /// </summary>
        /// <param name="file">the filepath of the WindowsInstallerPackage</param>
        public WindowsInstallerPackage(string file, WixToolset.Dtf.WindowsInstaller.InstallUIOptions uiOptions, Log log, string removes = "")
        {
            this.file = file;
            SilentRun = false;
            this.uiOptions = uiOptions;
            // Reduced is handed to the installer as Silent, but SilentRun is set only for an
            // explicit Silent request.
            if (this.uiOptions == WixToolset.Dtf.WindowsInstaller.InstallUIOptions.Silent)
            {
                SilentRun = true;
            }
            else if (this.uiOptions == WixToolset.Dtf.WindowsInstaller.InstallUIOptions.Reduced)
            {
                this.uiOptions = WixToolset.Dtf.WindowsInstaller.InstallUIOptions.Silent;
            }

            // Order matters. getProperties fills properties before getProductCode and
            // getProductInfo read it, and getProductInfo sets installState before
            // setDefaultRequest reads it. version and defaultDisabled are read during these calls,
            // so they must already hold their values.
            this.installPrio = getInstallPrio();
            this.installLog = log;
            getProperties();
            this.productCode = getProductCode();
            getProductInfo();
            this.necessaryDiskSpace = getDiskSpace();
            this.platform = getPlatform();
            this.request = setDefaultRequest();
            // copyFolders and preRuns start empty; entries come only through AddCopyFolder and
            // AddPreRun.
            this.copyFolders = new List<CopyFolder>();
            this.preRuns = new List<Prerun>();
            // An empty removes string gives an empty list.
            this.packagesToUninstall = getPackagesToUninstall(removes);
        }
        #endregion

        #region private methods

        /// <summary>
        /// set the default request for the WindowsInstallerPackage depending on the Installstate
        /// </summary>
        /// <returns></returns>
        protected Request setDefaultRequest()
        {
            // Absent and Newer lead to install or update unless defaultDisabled. An installed
            // equal, newer or superseding version gives already, and anything else is ignored.
            switch (Installstate)
            {
                case State.Absent:
                    bool isLibraryUpdate = false;
                    // An absent MSIPackage flagged as Update is not installed fresh.
                    if (this is MSIPackage p)
                    {
                        isLibraryUpdate = p.Update;
                    }

                    // for absent LibraryManagers isUpdateDefault = false
                    if (defaultDisabled | isLibraryUpdate)
                    {
                        return Request.ignore;
                    }
                    else if (this is MSIPackage | this is LibraryManager)
                    {
                        return Request.install;
                    }
                    else
                    {
                        return Request.ignore;
                    }
                case State.Newer:
                    if (defaultDisabled)
                    {
                        return Request.ignore;
                    }
                    else
                    {
                        return Request.update;
                    }
                case State.Older:
                    return Request.already;
                case State.AlreadyUpgraded:
                    return Request.already;
                case State.Same:
                    return Request.already;
                case State.Unknown:
                    return Request.ignore;
                default:
                    return Request.ignore;
            }
        }

        /// <summary>
        /// for special handling swaps two chars (internal use for productCode compression
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        private string swapTwoChars(string group)
        {
            string swappedString = "";
            // Works on pairs. With an odd length the last character is dropped, and an empty group
            // yields "".
            for (int i = 0; i <= (group.Length / 2) - 1; i++)
            {
                string substring = group.Substring(i * 2, 2);
                swappedString += substring.Substring(1, 1) + substring.Substring(0, 1);
            }
            return swappedString;
        }

        /// <summary>
        /// get information of the installed package 
        /// </summary>
        private void getProductInfo()
        {
            // alreadyInstalled must be set from the exact product code first, because the
            // upgrade-code search only runs while it is false.
            var productInstalled = new ProductInstallation(properties[MSIProperty.ProductCode]);
            alreadyInstalled = productInstalled.IsInstalled;
            // A higher related version found by upgrade code replaces the lookup, so
            // installedVersion and installedLocation then describe that product.
            ProductInstallation productUpgraded = productAlreadyUpgraded(productInstalled);
            if (productUpgraded != null)
            {
                productInstalled = productUpgraded;
            }

            userSid = productInstalled.UserSid;
            // The last entry in AllProducts with the same product name supplies userSid. If the
            // product is not installed, userSid keeps the value read above.
            foreach (var item in ProductInstallation.AllProducts)
            {
                if (productInstalled.IsInstalled)
                {
                    if (item.ProductName == productInstalled.ProductName)
                    {
                        userSid = item.UserSid;
                    }
                }
            }

            if (alreadyInstalled)
            {
                installedVersion = productInstalled.ProductVersion;
                installedLocation = productInstalled.InstallLocation;
            }
            // Called with null so the package's own version is compared.
            installState = CheckInstallState(null);
        }

        private ProductInstallation oldVersionToUpgrade;
        bool alreadyUpgraded = false;
        private ProductInstallation productAlreadyUpgraded(ProductInstallation product)
        {
            ProductInstallation higherVersionInstalled = null;
            // Only MSIPackage instances not found by product code are searched by upgrade code.
            if (alreadyInstalled == false && this is MSIPackage)
            {
                foreach (var item in ProductInstallation.GetRelatedProducts(properties[MSIProperty.UpgradeCode]))
                {
                    if (item.ProductVersion != null)
                    {
                        // While no higher version is known, every strictly older related product
                        // becomes the upgrade candidate, and the last one seen wins. Once a higher
                        // one is found, only even higher ones are taken. Equal versions change
                        // nothing.
                        if (higherVersionInstalled == null || item.ProductVersion > higherVersionInstalled.ProductVersion)
                        {
                            if (item.ProductVersion > version)
                            {
                                // A higher installed version marks the package installed and
                                // already upgraded, which CheckInstallState turns into
                                // AlreadyUpgraded.
                                alreadyInstalled = true;
                                higherVersionInstalled = item;
                                alreadyUpgraded = true;
                            }
                            else if (item.ProductVersion < version)
                            {
                                oldVersionToUpgrade = item;
                            }
                        }
                    }
                }
            }
            return higherVersionInstalled;
        }

        /// <summary>
        /// get the ProductCode Property Guid
        /// </summary>
        /// <returns>ProductGuid</returns>
        private string getProductCode()
        {
            // Example: "{1234ABCD-...}" becomes "1234ABCD-...".
            return properties[MSIProperty.ProductCode].Replace("{", "").Replace("}", "");
        }
        /// <summary>
        /// the name of the windowsInstallerPackage
        /// </summary>
        public override string Name
        {
            get
            {
                // Two fixed prefixes are removed wherever they occur in the product name.
                string name = properties[MSIProperty.ProductName].Replace("Ralleria ", "");
                return name.Replace("Cytador ", "");
            }
        }

        /// <summary>
        /// check the installation state of the package (if already installed on this system or not)
        /// </summary>
        /// <returns>State</returns>
        protected State CheckInstallState(Version patchVersion)
        {
            //compare versions
            if (alreadyInstalled)
            {
                Version regVersion = installedVersion;
                // System.Version treats a missing revision as -1, so 1.2.3 would sort below
                // 1.2.3.0. Both sides are padded to revision 0 so that pair compares Same.
                if (regVersion.Revision == -1)
                {
                    //new version.. if patch change revision to zero...
                    regVersion = new Version(regVersion.Major, regVersion.Minor, regVersion.Build, 0);
                }

                Version packVersion = version;
                // A patch version, when given, replaces the package version in the comparison.
                if (patchVersion != null)
                {
                    packVersion = patchVersion;
                }

                if (packVersion.Revision == -1)
                {
                    //new version.. if patch change revision to zero...
                    packVersion = new Version(packVersion.Major, packVersion.Minor, packVersion.Build, 0);
                }

                // Older means the package is older than what is installed.
                if (regVersion > packVersion)
                {
                    if (alreadyUpgraded)
                    {
                        return State.AlreadyUpgraded;
                    }
                    return State.Older;
                }
                else if (regVersion < packVersion)
                {
                    return State.Newer;
                }
                else if (regVersion == packVersion)
                {
                    return State.Same;
                }
                else
                {
                    return State.Unknown;
                }
            }
            else
            {
                // Not installed by product code, but an older related version exists, so the
                // package counts as an update.
                if (oldVersionToUpgrade != null)
                {
                    return State.Newer;
                }
            }
            return State.Absent;
        }
        /// <summary>
        /// list of packages that should be uninstalled when Install request is executed
        /// </summary>
        /// <param name="removes">valid matching productCodes</param>
        /// <returns>list of valid installations</returns>
        private List<InstalledProduct> getPackagesToUninstall(string removes)
        {
            List<InstalledProduct> packages = new List<InstalledProduct>();
            // removes is a comma-separated list of product codes. Empty entries are skipped and
            // codes that are not installed are left out.
            string[] packageCodes = removes.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in packageCodes)
            {
                var productInstalled = new ProductInstallation(Util.SurroundWith(item, "{", "}"));
                if (productInstalled.IsInstalled)
                {
                    var p = new InstalledProduct(productInstalled, installLog);
                    packages.Add(p);
                }
            }
            return packages;
        }
        /// <summary>
        /// list all information of the WindowsInstallerPackage as a string for log File output
        /// </summary>
        /// <returns>string</returns>
        public virtual string WriteLog()
        {
            string logString = "\r\nmsi Package: " + Name;
            if (this is LibraryManager)
            {
                logString = "\r\nSLM Package: " + Name;
            }
            logString += "\r\n-----------------------------------------------------------";
            logString += "\r\ncancel: " + cancel;
            logString += "\r\ndefaultDisabled: " + defaultDisabled;
            logString += "\r\nfile: " + file;
            logString += "\r\ninstalledLocation: " + installedLocation;
            logString += "\r\ninstalledVersion: " + installedVersion.ToString();
            logString += "\r\ninstallPrio: " + installPrio;
            logString += "\r\ninstallState: " + installState;
            logString += "\r\nnecessaryDiskSpace: " + necessaryDiskSpace;
            logString += "\r\nplatform: " + platform;
            logString += "\r\nproductCode: " + productCode;
            // properties must hold VERSION and BUILD, otherwise the dictionary indexer throws.
            logString += "\r\nVERSION: " + properties[MSIProperty.VERSION];
            logString += "\r\nBUILD: " + properties[MSIProperty.BUILD];
            logString += "\r\nrequest: " + request;
            logString += "\r\nsourceDir: " + sourceDir;
            logString += "\r\nuiOptions: " + uiOptions;
            logString += "\r\nversion: " + version;

            logString += "\r\npackages to uninstall: ";
            foreach (InstalledProduct product in packagesToUninstall)
            {
                logString += "\r\n" + product.Name;
            }
            return logString;
        }

        /// <summary>
        /// compare if a pair of x86/x64 installationpackages is available
        /// </summary>
        public bool X86X64PlatformPairAvail
        {
            get
            {
                // These placeholders are kept when no naming rule applies, and they are checked as
                // relative file names.
                string partnerPackage = "platformdepending";
                string otherPartnerPackage = "platformdepending2";

                // Example: for x64 "C:\p\App_64bit.msi" the partner is looked for as
                // "C:\p\App.msi" or "C:\p\App_32bit.msi". Replace acts on every occurrence in the
                // full path.
                if (Platform == "x64" && PackageFile.Contains("_64bit"))
                {
                    partnerPackage = PackageFile.Replace("_64bit", "");
                    otherPartnerPackage = PackageFile.Replace("_64bit", "_32bit");
                }
                else if (Platform == "x86")
                {
                    // For x86 "App.msi" the partner is "App_64bit.msi". For "App_32bit.msi" both
                    // "App_32bit_64bit.msi" and "App_64bit.msi" are checked.
                    partnerPackage = PackageFile.Replace(".msi", "_64bit.msi");
                    if (PackageFile.Contains("_32bit"))
                    {
                        otherPartnerPackage = PackageFile.Replace("_32bit.msi", "_64bit.msi");
                    }
                }

                if (File.Exists(partnerPackage) || File.Exists(otherPartnerPackage))
                {
                    return true;
                }
                return false;
            }
        }

        public bool X64Arm64PlatformPairAvail
        {
            get
            {
                string partnerPackage = "platformdepending";
                string otherPartnerPackage = "platformdepending2";

                // arm64 packages look for the plain and _64bit names, and x64 packages for the
                // _Arm64 and _Arm64EC names, all built from Util.RemovePlatformExtension.
                if (Platform == "arm64")
                {
                    partnerPackage = Util.RemovePlatformExtension(PackageFile);
                    otherPartnerPackage = Util.RemovePlatformExtension(PackageFile).Replace(".msi", "_64bit.msi");
                }
                else if (Platform == "x64")
                {
                    partnerPackage = Util.RemovePlatformExtension(PackageFile).Replace(".msi", "_Arm64.msi");
                    otherPartnerPackage = Util.RemovePlatformExtension(PackageFile).Replace(".msi", "_Arm64EC.msi");
                }

                if (File.Exists(partnerPackage) || File.Exists(otherPartnerPackage))
                {
                    return true;
                }
                return false;
            }
        }

        public bool PlatformPairAvailable
        {
            get
            {
                return X64Arm64PlatformPairAvail || X86X64PlatformPairAvail;
            }
        }

        protected List<CopyFolder> copyFolders;
        public void AddCopyFolder(CopyFolder copyFolder)
        {
            this.copyFolders.Add(copyFolder);
        }
        /// <summary>
        /// execute the CopyFolders that are defined to be done before the installation
        /// </summary>
        /// <returns></returns>
        protected bool runCopyFolders()
        {
            // Stops at the first failed copy, so later folders are not copied. An empty list
            // succeeds.
            foreach (CopyFolder item in copyFolders)
            {
                if (item.Copy(this, installLog) == false)
                {
                    return false;
                }
            }
            return true;
        }

        protected List<Prerun> preRuns;
        public void AddPreRun(Prerun prerun)
        {
            this.preRuns.Add(prerun);
        }
        /// <summary>
        /// execute the Prerun executables
        /// </summary>
        /// <returns></returns>
        protected bool runPreRuns()
        {
            // Stops at the first failing prerun, so later ones do not run. An empty list succeeds.
            foreach (Prerun item in preRuns)
            {
                item.ReportError += new msiError(reportError);
                if (item.Run(this, installLog) == false)
                {
                    return false;
                }
            }
            return true;
        }
        protected bool uninstallReplacePackages()
        {
            bool uninstalled = true;
            // Uninstalls run in list order with this package's uiOptions and stop at the first
            // failure. Products already removed stay removed, and an empty list returns true.
            foreach (InstalledProduct product in packagesToUninstall)
            {
                product.PackageStatusUpdate += new msiStatus(statusUpdate);
                product.NewMsiMessage += new msiMessage(msiMessage);
                product.MsiProgressUpdate += new msiProgress(progressUpdate);
                product.ReportError += new msiError(reportError);
                uninstalled &= product.Uninstall(uiOptions, false);                
                if (uninstalled == false)
                {
                    return false;
                }
            }
            return uninstalled;
        }
        #endregion
    }
}
