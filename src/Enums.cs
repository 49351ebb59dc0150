namespace SetupBootstrapper
{
    /// <summary>
    /// What the installer is asked to do with a package, and where that request stands.
    /// </summary>
    public enum Request
    {
        install,
        uninstall,
        update,
        ignore,
        already,
        done,
        failure,
        inProgress,
        reboot,
        adminInstall,
        defaultDisable,
        setDefault
    }

    /// <summary>
    /// The package compared with what is installed.
    /// </summary>
    public enum State
    {
        Absent,
        Newer,
        Older,
        Same,
        AlreadyUpgraded,
        Unknown
    }

    public enum BatchFileType
    {
        Install,
        Advertise
    }

    /// <summary>
    /// The MSI properties read by name from a package's Property table or a patch's metadata.
    /// </summary>
    public enum MSIProperty
    {
        ProductCode,
        ProductName,
        ProductVersion,
        UpgradeCode,
        Manufacturer,
        VERSION,
        BUILD,
        DISKSPACE,
        DisplayName,
        TargetProductName
    }

    public class MSIFeature
    {
    }

    public class CustomDir
    {
    }
}
