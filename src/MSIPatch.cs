/*
 * Wraps a Windows Installer patch (.msp) for the bootstrapper. MSIPatch keeps the caller's file
 * and version next to an MSPPackage opened silently, and can filter the patch's embedded
 * transforms down to those whose validation flags match a given MSI package. MSPPackage reads the
 * patch's metadata table and transform names into properties and into lists of source and target
 * versions. Its constructor then checks whether the installed product is one the patch can update,
 * and if not, sets its request to ignore. RunInstallation applies the patch only when the request
 * is update, and records reboot or failure in the request field.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using WixToolset.Dtf;
using WixToolset.Dtf.WindowsInstaller;
using WixToolset.Dtf.WindowsInstaller.Package;
using System.IO;

namespace SetupBootstrapper {
    public class MSIPatch {

        private string url;
        private string mspFile;
        private System.Version version;

        private MSPPackage package;

        public String MspFile { get => mspFile; }
        public System.Version Version { get => version; }
        public string Name {
            get { return package.Name; }
        }

        /// <summary>
        /// The MSPPackage built here already decides its request in its own constructor, so the
        /// patch file must be in place when MSIPatch is created.
        /// </summary>
        public MSIPatch(string url, string file, System.Version version) {
            this.url = url;
            this.mspFile = file;

            this.version = version;

            package = new MSPPackage(file, InstallUIOptions.Silent, new Log("patch"));
        }

        /// <summary>
        /// Returns the names of the patch's transforms that isTransformValid accepts for
        /// msiPackage, in the order the patch lists them; an empty array means none apply. Each
        /// candidate is extracted to its own temp file, checked there and then deleted.
        /// </summary>
        public string[] GetValidTransforms(PatchPackage patchPackage, MSIPackage msiPackage) {
            var retVal = new ArrayList();

                // Get the transforms listed in the patch summary information
            string transforms = patchPackage.SummaryInfo.LastSavedBy;
            // The LastSavedBy list is split on both ';' and ':', so ":A;#B:C" yields "", "A", "#B"
            // and "C"; empty pieces and names starting with '#' are skipped, leaving A and C.
            foreach (string transform in transforms.Split(new char[] { ';', ':' })) {
                if (transform.Length == 0 || transform.StartsWith("#", StringComparison.Ordinal)) continue;

                string tempFile = null;
                try {
                        // Extract the transform to a temp file
                    tempFile = Path.GetTempFileName();
                    patchPackage.ExtractTransform(transform, tempFile);
                    using var transformSummaryInfo = new SummaryInfo(tempFile, false);

                    if (isTransformValid(tempFile, msiPackage)) {
                        retVal.Add(transform);
                    }
                }
                finally {
                    // Clean up the temp file
                    if (tempFile != null && File.Exists(tempFile)) {
                        // Delete failures are swallowed so that one locked temp file does not stop
                        // the remaining transforms from being checked.
                        try { File.Delete(tempFile); }
                        catch (IOException) { }
                    }
                }
            }

            return (string[])retVal.ToArray(typeof(string));
        }

        /// <summary>
        /// Checks a transform against msiPackage using only the validations that the transform's
        /// own flags request; a transform with no relevant flags is accepted. The version checks
        /// exclude each other, and the widest flag that is set wins.
        /// </summary>
        private bool isTransformValid(string transformFile, MSIPackage msiPackage) {
            using var transformSummaryInfo = new SummaryInfo(transformFile, false);
            if (transformSummaryInfo == null) throw new ArgumentNullException("transformSummaryInfo");
            
            // The transform's Revision Number holds a product code plus version, a second product
            // code plus version, and the upgrade code, separated by ';'. Only parts one and three
            // are used; the first 38 characters of part one are a braced GUID and the rest is its
            // version.
            string[] extendedPart = transformSummaryInfo.RevisionNumber.Split(new char[] { ';' }, 3);
            string newPackageCode = extendedPart[0].Substring(0, 38);
            string upgradableVersion = extendedPart[0].Substring(38);
            string newUpgradeCode = extendedPart[2];

            string[] versionsList = transformSummaryInfo.Template.Split(new char[] { ';' }, 2);

            // Character Count keeps error-suppression flags in its low 16 bits and validation
            // flags in its high 16 bits. Example: 0x00220000 shifts to 0x22 = 34, which sets 2
            // (product code) and 32 (major, minor and build).
            int TransformValidationFlags = transformSummaryInfo.CharacterCount;
            int TransformValidationValue = TransformValidationFlags >> 16;

            string productCode = msiPackage.Properties[MSIProperty.ProductCode];
            string upgradeCode = msiPackage.Properties[MSIProperty.UpgradeCode];

            
            // validate product code
            if ((TransformValidationValue & 2) != 0) {
                // The stored product code must equal the package's ProductCode as an exact,
                // case-sensitive string.
                if (productCode != newPackageCode) return false;
            }

            // validate upgrade code
            if ((TransformValidationValue & 2048) != 0) {
                if (upgradeCode != newUpgradeCode) return false;
            }

            var msiVersion = msiPackage.Version;
            // This is parsed before any version flag is tested, so version text that Version
            // cannot parse throws here even when no version check is requested.
            var upgradableVersionData = new Version(upgradableVersion);

            // validate major, minor and build version
            if ((TransformValidationValue & 32) != 0) {
                if (msiVersion.Major != upgradableVersionData.Major) return false;
                if (msiVersion.Minor != upgradableVersionData.Minor) return false;
                if (msiVersion.Build != upgradableVersionData.Build) return false;
            }
            // validate major and minor version
            else if ((TransformValidationValue & 16) != 0) {
                if (msiVersion.Major != upgradableVersionData.Major) return false;
                if (msiVersion.Minor != upgradableVersionData.Minor) return false;
            }
            // validate major version
            else if ((TransformValidationValue & 8) != 0) {
                if (msiVersion.Major != upgradableVersionData.Major) return false;
            }
            
            return true;
        }
        
    }

    /// <summary>
    /// Models a patch: its properties come from the MsiPatchMetadata table, its versions come from
    /// transform names, and install requests are reduced to update or ignore.
    /// </summary>
    public class MSPPackage : WindowsInstallerPackage, IComparable, ICustomizable {

        /// <summary>
        /// Source versions parsed from the transform names. getProperties fills it, and
        /// checkUpdateVersions and WriteLog read it.
        /// </summary>
        private List<System.Version> updateableVersions;
        /// <summary>
        /// Keeps the patch active even when the installed version is not in updateableVersions.
        /// </summary>
        private bool supersede = false;

        public MSIPackage Parent { get; set; }

        public bool Mandatory { get { return false; } }
        public string AdminTargetPath { get; set; }

        public List<MSIFeature> SelectionFeatures { get { return new List<MSIFeature>(); } }


        public MSPPackage(string file, InstallUIOptions uiOptions, Log log)
            : base(file, uiOptions, log,"") {
                checkUpdateVersions();
        }


        private void checkUpdateVersions() {
            System.Version version = InstalledVersion;
            if (version.Revision == -1)
            {
                version = new Version(version.Major, version.Minor, version.Build, 0);
            }

            List<System.Version> separatedVersions = new List<Version>();
            foreach (System.Version v in updateableVersions)
            {
                if (v.Revision == -1)
                {
                    try
                    {
                        separatedVersions.Add(new Version(v.Major, v.Minor, v.Build, 0));
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            // Newer becomes Absent before the request is set; SetRequest stores ignore unchanged
            // through its default branch.
            if (!separatedVersions.Contains(version) && !supersede) {
                if (installState == State.Newer) installState = State.Absent;
                SetRequest(Request.ignore);
            }
        }

        /// <summary>
        /// Adds every MSIProperty key, sets ProductName and ProductCode, then derives the patch
        /// version and the updateable versions from the transform names.
        /// </summary>
        protected override void getProperties(){
            properties = new Dictionary<MSIProperty, string>();

            var patchPackage = new PatchPackage(file);

            // The patch summary Template names the target product code; it becomes ProductCode and
            // is also the lookup key in MsiPatchSequence.
            string productCode = patchPackage.SummaryInfo.Template;

            using (var database = new Database(file, DatabaseOpenMode.ReadOnly)) {

                // The outer catch drops any failure. A missing MsiPatchSequence row returns null,
                // and casting that to int throws, so supersede stays false.
                try {
                    // A patch without the MsiPatchMetadata table has no metadata to list.
                    IList list = new ArrayList();
                    try {
#pragma warning disable CS0618 // Typ oder Element ist veraltet
                        list = database.ExecuteQuery("SELECT Property FROM MsiPatchMetadata", new Record(0));
#pragma warning restore CS0618 // Typ oder Element ist veraltet
                    }
                    catch (InstallerException) { }
                    // Every MSIProperty key is added, using "" when the patch metadata lacks it.
                    // This keeps later indexer reads such as DisplayName from throwing
                    // KeyNotFoundException.
                    foreach (MSIProperty direct in Enum.GetValues(typeof(MSIProperty))) {
                        string directValue = "";
                        if (list.Contains(direct.ToString())) {
                            try {
#pragma warning disable CS0618 // Typ oder Element ist veraltet
                                directValue = (string)database.ExecuteScalar("SELECT `Value` FROM `MsiPatchMetadata` WHERE `Property` = ?", new Record(direct.ToString()));
#pragma warning restore CS0618 // Typ oder Element ist veraltet
                            }
                            catch (Exception) {

                            }
                        }
                        properties.Add(direct, directValue);
                    }
                    // check for installation rule
#pragma warning disable CS0618 // Typ oder Element ist veraltet
                    int attrib = (int)database.ExecuteScalar("SELECT `Attributes` FROM `MsiPatchSequence` WHERE `ProductCode` = ?", new Record(productCode));
#pragma warning restore CS0618 // Typ oder Element ist veraltet
                    // Any positive Attributes value marks the patch as superseding.
                    if (attrib > 0) supersede = true;
                }
                catch(Exception) { }
            }

            // TargetProductName is present here only if the loop above ran to completion.
            properties[MSIProperty.ProductName] = properties[MSIProperty.TargetProductName];
            properties[MSIProperty.ProductCode] = productCode;

            string[] transforms = patchPackage.GetTransforms();

            // Names are split on "To" and "." together: "1000To1100" gives source "1000" at index
            // 0 and target "1100" at index 1. The patch version comes from the first transform
            // alone, while every transform adds its source version. A name with neither separator
            // has no index 1 and throws.
            version = Util.GetVersionFromString(transforms[0].Split(new string[] { "To", "." }, StringSplitOptions.None)[1]);
            updateableVersions = new List<Version>();
            foreach (string t in transforms) {
                updateableVersions.Add(Util.GetVersionFromString(t.Split(new string[] { "To", "." }, StringSplitOptions.None)[0]));
            }

            patchPackage.Close();

        }

        /// <summary>
        /// Case-sensitive substring test on DisplayName: "Arm64" is checked before "64bit", and
        /// anything else, an empty name included, counts as x86.
        /// </summary>
        protected override string getPlatform() {
            if(properties[MSIProperty.DisplayName].Contains("Arm64")){
                return "arm64";
            }
            else if(properties[MSIProperty.DisplayName].Contains("64bit")) {
                return "x64";
            }
            else {
                return "x86";
            }
        }

        protected override long getDiskSpace() {
            return 0;

        }

            protected override int getInstallPrio() {
            return 3;
        }

        /// <summary>
        /// Orders only by InstallPrio; any object that is not an MSPPackage, including null,
        /// compares as equal.
        /// </summary>
        public int CompareTo(object obj) {
            if (obj is MSPPackage p2) {
                if (InstallPrio < p2.InstallPrio) return -1;
                if (InstallPrio > p2.InstallPrio) return 1;

            }
            return 0;
        }

        
        /// <summary>
        /// install becomes ignore because a patch is never installed on its own, and update is kept
        /// only while the state is Newer.
        /// </summary>
        public void SetRequest(Request req) {
            switch (req) {
                case Request.defaultDisable:
                    defaultDisabled = true;
                    request = setDefaultRequest();
                   break;
            
                case Request.setDefault:
                    request = setDefaultRequest();
                    break;

                case Request.update:
                    if (Installstate== State.Newer) {
                        request = Request.update;
                    }
                    else {
                        request = Request.ignore;
                    }
                    break;


                case Request.install:
                    request = Request.ignore;
                    break;


                default:
                    request = req;
                    break;
            }
        }

        /// <summary>
        /// Führt die angeforderte Operation aus
        /// </summary>
        /// <returns> true bei Erfolg</returns>
        public bool RunInstallation(bool alluser, bool log) {
            // ignore is marked done and already is left as is, and both report success; any
            // request other than update, ignore or already returns false.
            switch (request) {
                case Request.already:
                    request = Request.already;
                    break;

                case Request.ignore:
                    request = Request.done;
                    break;

                    case Request.update:
                    return update(uiOptions, log);


                default:
                    return false;
            }
            
            return true;
        }

        public override string Name {
            get {
                string name = properties[MSIProperty.DisplayName].Replace("Ralleria ", "");
                name = name.Replace("Cytador ", "");
                return name;
            }
        }




        #region installation update
        private bool update(InstallUIOptions uiOptions,bool log) {
            if (!runPreRuns()) return false;

            var externalUIHandler = new ExternalUIHandler(this.actionStartHandler);

            // Silent mode shows no internal UI and sends the MSIInstallation.ilm message kinds to
            // actionStartHandler; otherwise the full UI is shown and the handler receives no
            // messages.
            if (uiOptions == InstallUIOptions.Silent) {
                Installer.SetInternalUI(InstallUIOptions.Silent);
                Installer.SetExternalUI(externalUIHandler, MSIInstallation.ilm);

            }
            else {
                //set no InstallUIOptions for msi - so Common.UpdateCommand reports some parms
                 Installer.SetExternalUI(externalUIHandler, InstallLogModes.None);

                //set form InstallUIOptions for better look
                 Installer.SetInternalUI(InstallUIOptions.Full);
            }

            try {
                statusUpdate("progrUpdate", Name);
                // The log name is built while request still holds update, so a patch named Foo
                // logs to Foo_update.log.
                if (installLog.Exist & log) Installer.EnableLog(InstallLogModes.Verbose, Path.Combine(installLog.Directory,(Name+"_"+request.ToString()+".log")));
                request = Request.inProgress;
                Installer.ApplyPatch(file, "REBOOT=ReallySuppress");

                // The state becomes Same whether or not a reboot is pending; the result of
                // runCopyFolders becomes the return value.
                if (Installer.RebootInitiated || Installer.RebootRequired) request = Request.reboot;
                else request = Request.done;

                installState = State.Same;
                return runCopyFolders();
            }
            catch (InstallerException ex) {
                // Only InstallerException is handled here: it is reported, the request becomes
                // failure, and the method returns false.
                reportError(Name, "installation_failed", ex.Message, ex.ErrorCode);
                Console.WriteLine(Name + " installation failed!\r\n" + ex.Message + "\r\nErrorcode: " + ex.ErrorCode.ToString());
                request = Request.failure;
                return false;
            }
        }

#endregion installation update

        #region Log

        /// <summary>
        /// Needs updateableVersions to be filled; the text is written to installLog and also
        /// returned.
        /// </summary>
        public override string WriteLog() {
            var retVal = base.WriteLog();

            retVal += "\r\nupdate for Versions: ";

            foreach (Version v in updateableVersions) {
                retVal += "\r\ntransfom: " + v.ToString();

            }

            installLog.Write(retVal);
            return retVal;
        }

        #endregion Log

        public void UpdateNecessaryDiskSpace()
        {

        }

    }
}
