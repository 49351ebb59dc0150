namespace SetupBootstrapper
{
    public delegate void msiStatus(string status, string name);
    public delegate void msiMessage(string message);
    public delegate void msiProgress(string[] messages);
    public delegate void msiError(string name, string error, string message, int errorCode);
    /// <summary>
    /// A false answer stops the installation sequence.
    /// </summary>
    public delegate bool reportError(string name, string error, string message, int errorCode);
    public delegate void currentPackage(WindowsInstallerPackage package, ICustomizable runningGroup);
    public delegate void installation_state(bool result);
    /// <summary>
    /// Asks for the disc with volumeLabel; false cancels.
    /// </summary>
    public delegate bool diskChange(string volumeLabel, string packageName, string driveLetter, System.Windows.Media.Imaging.BitmapImage diskPicture);
}
