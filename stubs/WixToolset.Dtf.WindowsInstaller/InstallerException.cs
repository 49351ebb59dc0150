// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// a failed installer call, with Windows Installer's error code (1619 package not found, 1620
    /// package invalid, 1605 unknown product, ...)
    /// </summary>
    public class InstallerException : SystemException
    {
        private readonly int errorCode;

        internal InstallerException(int errorCode, string message)
            : base(message)
        {
            this.errorCode = errorCode;
        }

        /// <summary>
        /// the Windows Installer error code
        /// </summary>
        public int ErrorCode
        {
            get { return errorCode; }
        }
    }

    /// <summary>
    /// an installation the user interface canceled (1602)
    /// </summary>
    public class InstallCanceledException : InstallerException
    {
        internal InstallCanceledException()
            : base(1602, "User cancelled installation.")
        {
        }
    }
}
