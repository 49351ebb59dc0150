namespace SetupBootstrapper
{
    /// <summary>
    /// What can be picked and run on its own: a package, a Library Manager or a group of them.
    /// </summary>
    public interface ICustomizable
    {
        string Name { get; }
        /// <summary>
        /// where an administrative install puts its image
        /// </summary>
        string AdminTargetPath { get; set; }
        void SetRequest(Request req);
        /// <summary>
        /// carries out the current request
        /// </summary>
        /// <returns>true on success</returns>
        bool RunInstallation(bool alluser, bool log);
    }
}
