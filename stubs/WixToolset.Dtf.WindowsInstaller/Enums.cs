// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it; the values are Windows Installer's.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// the user interface level of an installation (INSTALLUILEVEL)
    /// </summary>
    public enum InstallUIOptions
    {
        Default = 1,
        Silent = 2,
        Reduced = 4,
        Full = 5,
    }

    /// <summary>
    /// the message types a handler or a log receives (INSTALLLOGMODE)
    /// </summary>
    [Flags]
    public enum InstallLogModes
    {
        None = 0,
        Error = 1 << 1,
        Warning = 1 << 2,
        Info = 1 << 4,
        ActionStart = 1 << 8,
        Verbose = 1 << 12,
        Progress = 1 << 10,
    }

    /// <summary>
    /// the state a product is configured to (INSTALLSTATE)
    /// </summary>
    public enum InstallState
    {
        Absent = 2,
    }

    /// <summary>
    /// how a database is opened (MSIDBOPEN_*)
    /// </summary>
    public enum DatabaseOpenMode
    {
        ReadOnly = 0,
    }

    /// <summary>
    /// the type of a message sent to an external UI handler (INSTALLMESSAGE)
    /// </summary>
    public enum InstallMessage
    {
        ActionStart = 0x08000000,
        Progress = 0x0A000000,
    }

    /// <summary>
    /// a handler's answer to a message
    /// </summary>
    public enum MessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
    }

    /// <summary>
    /// the buttons a message offers
    /// </summary>
    public enum MessageButtons
    {
        OK = 0,
    }

    /// <summary>
    /// the icon a message shows
    /// </summary>
    public enum MessageIcon
    {
        None = 0,
    }

    /// <summary>
    /// the default button of a message
    /// </summary>
    public enum MessageDefaultButton
    {
        Button1 = 0,
    }
}
