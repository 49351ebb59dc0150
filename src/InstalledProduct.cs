using System;
using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace SetupBootstrapper
{
    /// <summary>
    /// A product already on the system that a package replaces: it is removed before the package
    /// is installed.
    /// </summary>
    public class InstalledProduct : MSIInstallation
    {
        private string productCode;
        private string name;
        private Log installLog;

        /// <summary>
        /// keeps the product's code and name, which the installer no longer reports once it is
        /// removed
        /// </summary>
        public InstalledProduct(ProductInstallation product, Log log)
        {
            this.productCode = product.ProductCode;
            this.name = product.ProductName;
            this.installLog = log;
        }

        public override string Name
        {
            get { return name; }
        }

        /// <summary>
        /// removes the product through the installer
        /// </summary>
        /// <param name="uiOptions">Silent sends the messages to the external handler only</param>
        /// <param name="log">write a verbose log "Name_uninstall.log" into the log folder</param>
        /// <returns>true when it was removed</returns>
        public bool Uninstall(InstallUIOptions uiOptions, bool log)
        {
            setUserInterface(uiOptions);

            try
            {
                statusUpdate("progrUninstall", Name);
                if (installLog.Exist & log) Installer.EnableLog(InstallLogModes.Verbose, Path.Combine(installLog.Directory, (Name + "_" + Request.uninstall.ToString() + ".log")));
                Installer.ConfigureProduct(productCode, 0, InstallState.Absent, "REBOOT=ReallySuppress");
                statusUpdate("statDone", Name);
                return true;
            }
            catch (InstallerException ex)
            {
                reportError(Name, "installation_failed", ex.Message, ex.ErrorCode);
                Console.WriteLine(Name + " uninstallation failed!\r\n" + ex.Message + "\r\nErrorcode: " + ex.ErrorCode.ToString());
                return false;
            }
        }
    }
}
