using System;
using System.Collections.Generic;

namespace SetupBootstrapper
{
    /// <summary>
    /// Packages and Library Managers that are picked and run together. For a platform it holds a
    /// package of that platform and any package with no partner for another platform; for "all"
    /// it holds everything. A Library Manager has no platform and no partner, so every platform
    /// keeps it.
    /// </summary>
    public class MSIGroup : ICustomizable
    {
        private string name;
        private string platform;
        private List<MSIPackage> msiPackages = new List<MSIPackage>();
        private List<LibraryManager> libraryManagers = new List<LibraryManager>();

        public MSIGroup(string name, string platform)
        {
            this.name = name;
            this.platform = platform;
        }

        public string Name
        {
            get { return name; }
        }

        public string AdminTargetPath { get; set; }

        /// <summary>
        /// all Library Managers the group holds
        /// </summary>
        public List<LibraryManager> LibraryManagers
        {
            get { return libraryManagers; }
        }

        /// <summary>
        /// adds the package when it belongs to the group's platform
        /// </summary>
        public void AddPackage(MSIPackage package)
        {
            if (fitsPlatform(package, platform))
            {
                msiPackages.Add(package);
            }
        }

        /// <summary>
        /// adds the Library Manager when it belongs to the group's platform
        /// </summary>
        public void AddLibraryManager(LibraryManager libraryManager)
        {
            if (fitsPlatform(libraryManager, platform))
            {
                libraryManagers.Add(libraryManager);
            }
        }

        /// <summary>
        /// the installer packages of the group for a platform ("all" gives every one)
        /// </summary>
        public List<MSIPackage> MsiPackages(string platform)
        {
            List<MSIPackage> packages = new List<MSIPackage>();
            foreach (MSIPackage package in msiPackages)
            {
                if (fitsPlatform(package, platform))
                {
                    packages.Add(package);
                }
            }
            return packages;
        }

        /// <summary>
        /// the installer packages, then the Library Managers, of the group for a platform
        /// </summary>
        public List<ICustomizable> Packages(string platform)
        {
            List<ICustomizable> packages = new List<ICustomizable>();
            foreach (MSIPackage package in MsiPackages(platform))
            {
                packages.Add(package);
            }
            foreach (LibraryManager libraryManager in libraryManagers)
            {
                if (fitsPlatform(libraryManager, platform))
                {
                    packages.Add(libraryManager);
                }
            }
            return packages;
        }

        /// <summary>
        /// sets the request on every member
        /// </summary>
        public void SetRequest(Request req)
        {
            foreach (ICustomizable package in Packages(platform))
            {
                package.SetRequest(req);
            }
        }

        /// <summary>
        /// runs the members in turn
        /// </summary>
        /// <returns>false at the first member that fails</returns>
        public bool RunInstallation(bool alluser, bool log)
        {
            foreach (ICustomizable package in Packages(platform))
            {
                if (!package.RunInstallation(alluser, log))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// "all", the same platform, or no partner package for another platform
        /// </summary>
        private static bool fitsPlatform(WindowsInstallerPackage package, string platform)
        {
            return platform == "all"
                || string.Equals(package.Platform, platform, StringComparison.OrdinalIgnoreCase)
                || !package.PlatformPairAvailable;
        }
    }
}
