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
        NoChange = 0,
        Default = 1,
        Silent = 2,
        Basic = 3,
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
        FatalExit = 1 << 0,
        Error = 1 << 1,
        Warning = 1 << 2,
        User = 1 << 3,
        Info = 1 << 4,
        ResolveSource = 1 << 6,
        OutOfDiskSpace = 1 << 7,
        ActionStart = 1 << 8,
        ActionData = 1 << 9,
        PropertyDump = 1 << 10,
        CommonData = 1 << 11,
        Verbose = 1 << 12,
        ExtraDebug = 1 << 13,
        Progress = 1 << 10,
    }

    /// <summary>
    /// the state a product is configured to (INSTALLSTATE)
    /// </summary>
    public enum InstallState
    {
        Absent = 2,
        Local = 3,
        Default = 5,
    }

    /// <summary>
    /// how a database is opened (MSIDBOPEN_*)
    /// </summary>
    public enum DatabaseOpenMode
    {
        ReadOnly = 0,
        Transact = 1,
        Direct = 2,
        Create = 3,
        CreateDirect = 4,
    }

    /// <summary>
    /// the type of a message sent to an external UI handler (INSTALLMESSAGE)
    /// </summary>
    public enum InstallMessage
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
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
