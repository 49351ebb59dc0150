// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. Installing registers the product
// in the stand-in's product folder (see ProductStore); no files of the package are installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using WixToolset.Dtf.WindowsInstaller.Package;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// receives the installer's messages; Cancel stops the installation
    /// </summary>
    public delegate MessageResult ExternalUIHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton);

    /// <summary>
    /// Installs, removes and patches products, sending ActionStart and Progress messages while it
    /// works.
    /// </summary>
    public static class Installer
    {
        private const int ticks = 4;
        private const int step = 1024;
        private static readonly string[] installActions = { "InstallValidate. Validating install", "InstallFiles. Copying new files", "RegisterProduct. Registering product" };
        private static readonly string[] removeActions = { "InstallValidate. Validating install", "RemoveFiles. Removing files", "UnpublishProduct. Unpublishing product information" };
        private static readonly string[] adminActions = { "InstallValidate. Validating install", "InstallAdminPackage. Copying network install files", "InstallFiles. Copying new files" };
        private static readonly string[] patchActions = { "InstallValidate. Validating install", "PatchFiles. Patching files", "PublishProduct. Publishing product information" };
        // PROP=value or PROP="value with spaces" ("" stands for one quote)
        private static readonly Regex property = new Regex("([A-Za-z_][A-Za-z0-9_.]*)=(?:\"((?:[^\"]|\"\")*)\"|(\\S*))");

        private static InstallUIOptions internalUI = InstallUIOptions.Default;
        private static ExternalUIHandler externalUI;
        private static InstallLogModes externalUIFilter;
        private static InstallLogModes logModes;
        private static string logFile;

        [DllImport("libc")]
        private static extern uint getuid();

        /// <summary>
        /// the stand-in shows no user interface of its own; the level is kept
        /// </summary>
        /// <returns>the previous level</returns>
        public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions)
        {
            InstallUIOptions previous = internalUI;
            internalUI = uiOptions;
            return previous;
        }

        /// <summary>
        /// sends the messages of the types in messageFilter to uiHandler
        /// </summary>
        /// <returns>the previous handler</returns>
        public static ExternalUIHandler SetExternalUI(ExternalUIHandler uiHandler, InstallLogModes messageFilter)
        {
            ExternalUIHandler previous = externalUI;
            externalUI = uiHandler;
            externalUIFilter = messageFilter;
            return previous;
        }

        /// <summary>
        /// appends the messages of the next installation call to logFile (Verbose: all of them)
        /// </summary>
        public static void EnableLog(InstallLogModes logModes, string logFile)
        {
            Installer.logModes = logModes;
            Installer.logFile = logFile;
        }

        /// <summary>
        /// the stand-in never needs a restart
        /// </summary>
        public static bool RebootRequired
        {
            get { return false; }
        }

        /// <summary>
        /// the stand-in never starts a restart
        /// </summary>
        public static bool RebootInitiated
        {
            get { return false; }
        }

        /// <summary>
        /// installs the package's product; REMOVE=ALL removes it; ACTION=ADMIN TARGETDIR=dir copies
        /// the package into dir as the administrative image
        /// </summary>
        public static void InstallProduct(string packagePath, string commandLine)
        {
            string log = takeLog();
            Dictionary<string, string> properties = packageProperties(packagePath);
            foreach (Match m in property.Matches(commandLine ?? ""))
            {
                properties[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value.Replace("\"\"", "\"") : m.Groups[3].Value;
            }
            string productCode = properties["ProductCode"];

            if (isSet(properties, "REMOVE", "ALL"))
            {
                if (ProductStore.Read(productCode) == null) throw unknownProduct(productCode);
                run(log, removeActions, () => ProductStore.Remove(productCode));
            }
            else if (isSet(properties, "ACTION", "ADMIN"))
            {
                string target = valueOf(properties, "TARGETDIR");
                if (target == "") throw new InstallerException(1639, "Invalid command line argument: an administrative installation needs TARGETDIR.");
                run(log, adminActions, () =>
                {
                    Directory.CreateDirectory(target);
                    File.Copy(packagePath, Path.Combine(target, Path.GetFileName(packagePath)), true);
                });
            }
            else
            {
                Dictionary<string, string> installed = ProductStore.Read(productCode);
                string location = valueOf(properties, "INSTALLDIR");
                var product = new Dictionary<string, string>
                {
                    { "ProductCode", productCode },
                    { "ProductName", valueOf(properties, "ProductName") },
                    { "ProductVersion", valueOf(properties, "ProductVersion") },
                    { "UpgradeCode", valueOf(properties, "UpgradeCode") },
                    { "InstallLocation", location != "" ? location : valueOf(properties, "TARGETDIR") },
                    { "UserSid", valueOf(properties, "ALLUSERS") == "1" ? "S-1-5-18" : currentUserSid() },
                    // a repeated installation keeps the patches applied before
                    { "Patches", installed == null ? "" : valueOf(installed, "Patches") },
                };
                run(log, installActions, () => ProductStore.Write(product));
            }
        }

        /// <summary>
        /// removes the installed product (InstallState.Absent); any other state keeps it
        /// registered. The stand-in uses neither the install level nor the command line.
        /// </summary>
        public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
        {
            string log = takeLog();
            Dictionary<string, string> product = ProductStore.Read(productCode);
            if (product == null) throw unknownProduct(productCode);
            if (installState == InstallState.Absent)
            {
                run(log, removeActions, () => ProductStore.Remove(productCode));
            }
            else
            {
                run(log, installActions, () => ProductStore.Write(product));
            }
        }

        /// <summary>
        /// records the patch on every installed product that its summary Template names
        /// </summary>
        public static void ApplyPatch(string patchPackage, string commandLine)
        {
            string log = takeLog();
            string targets;
            using (var patch = new PatchPackage(patchPackage))
            {
                targets = patch.SummaryInfo.Template;
            }
            List<Dictionary<string, string>> products = targets.Split(';').Select(ProductStore.Read).Where(p => p != null).ToList();
            if (products.Count == 0)
            {
                throw new InstallerException(1642, "The upgrade cannot be installed by the Windows Installer service because the program to be upgraded may be missing, or the upgrade may update a different version of the program: " + patchPackage);
            }
            string patchFile = Path.GetFullPath(patchPackage);
            run(log, patchActions, () =>
            {
                foreach (Dictionary<string, string> product in products)
                {
                    List<string> patches = valueOf(product, "Patches").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (!patches.Contains(patchFile, StringComparer.OrdinalIgnoreCase)) patches.Add(patchFile);
                    product["Patches"] = string.Join(";", patches);
                    ProductStore.Write(product);
                }
            });
        }

        /// <summary>
        /// the log file EnableLog named, which serves one installation call
        /// </summary>
        private static string takeLog()
        {
            string log = string.IsNullOrEmpty(logFile) || logModes == InstallLogModes.None ? null : logFile;
            logFile = null;
            return log;
        }

        /// <summary>
        /// sends the actions' messages, then makes the change; a Cancel answer leaves everything
        /// as it was
        /// </summary>
        private static void run(string log, string[] actions, Action change)
        {
            for (int i = 0; i < actions.Length; i++)
            {
                send(log, InstallMessage.ActionStart, InstallLogModes.ActionStart, "Action " + DateTime.Now.ToString("HH:mm:ss") + ": " + actions[i]);
                if (i == 0)
                {
                    send(log, InstallMessage.Progress, InstallLogModes.Progress, "1: 0 2: " + (actions.Length * ticks * step) + " 3: 0 4: 1 ");
                }
                for (int t = 0; t < ticks; t++)
                {
                    send(log, InstallMessage.Progress, InstallLogModes.Progress, "1: 2 2: " + step + " 3: 0 ");
                }
            }
            change();
        }

        private static void send(string log, InstallMessage messageType, InstallLogModes mode, string message)
        {
            if (log != null && (logModes & (mode | InstallLogModes.Verbose)) != 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log)));
                File.AppendAllText(log, message + Environment.NewLine);
            }
            if (externalUI != null && (externalUIFilter & mode) != 0
                && externalUI(messageType, message, MessageButtons.OK, MessageIcon.None, MessageDefaultButton.Button1) == MessageResult.Cancel)
            {
                throw new InstallCanceledException();
            }
        }

        /// <summary>
        /// the Property table of the package (1619 when it is missing, 1620 when it is no package)
        /// </summary>
        private static Dictionary<string, string> packageProperties(string packagePath)
        {
            var properties = new Dictionary<string, string>();
            using (var database = new Database(packagePath, DatabaseOpenMode.ReadOnly))
            {
                IList<object> rows = database.ExecuteQuery("SELECT `Property`, `Value` FROM `Property`", null).Cast<object>().ToList();
                for (int i = 0; i + 1 < rows.Count; i += 2)
                {
                    properties[(string)rows[i]] = (string)rows[i + 1];
                }
            }
            if (valueOf(properties, "ProductCode") == "")
            {
                throw new InstallerException(1620, "This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package: " + packagePath);
            }
            return properties;
        }

        private static bool isSet(Dictionary<string, string> properties, string name, string value)
        {
            return string.Equals(valueOf(properties, name), value, StringComparison.OrdinalIgnoreCase);
        }

        private static string valueOf(Dictionary<string, string> properties, string name)
        {
            string value;
            return properties.TryGetValue(name, out value) ? value : "";
        }

        private static InstallerException unknownProduct(string productCode)
        {
            return new InstallerException(1605, "This action is only valid for products that are currently installed: " + productCode);
        }

        /// <summary>
        /// the user's SID; on Unix the Samba form of a Unix user, S-1-22-1-uid
        /// </summary>
        private static string currentUserSid()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return "S-1-22-1-" + getuid();
            }
            return WindowsIdentity.GetCurrent().User.Value;
        }
    }
}
