/*
 * Lists the packages of the installer folder, as returned by Setup.GetMsiPackages(null), in an XML
 * file. Each package becomes one element, named by its runtime type, with its name, file, product
 * code, versions, state, request and platform as attributes. The whole document is built in memory
 * and saved once at the end, so the file is written only after every package was read, and each
 * step is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace SetupBootstrapper.Includes
{
    /// <summary>
    /// Writes the packages of the installer folder and their state into an XML file:
    /// &lt;Packages installerDir=".."&gt; with one MSI, MSP or LibraryManager element for each
    /// package (name, file, productCode, version, installedVersion, state, request, platform).
    /// Failures are not caught.
    /// </summary>
    public class ContextCollector
    {
        public ContextCollector(Setup setup, string resultXmlPath, ContextCollectorLog log)
        {
            log.Write("scanning " + setup.Config.BaseDir);
            List<WindowsInstallerPackage> packages = setup.GetMsiPackages(null);
            log.Write(packages.Count + " packages found");

            var root = new XElement("Packages", new XAttribute("installerDir", setup.Config.BaseDir));
            foreach (WindowsInstallerPackage package in packages)
            {
                root.Add(new XElement(elementName(package),
                    new XAttribute("name", package.Name),
                    new XAttribute("file", package.PackageFile),
                    new XAttribute("productCode", package.Properties[MSIProperty.ProductCode]),
                    new XAttribute("version", Convert.ToString(package.Version)),
                    new XAttribute("installedVersion", Convert.ToString(package.InstalledVersion)),
                    new XAttribute("state", package.Installstate),
                    new XAttribute("request", package.Request),
                    new XAttribute("platform", package.Platform)));
                log.Write("package " + package.Name + " (" + package.PackageFile + ")");
            }

            // A bare file name yields an empty folder; then the file is saved in the working
            // directory and no folder is created.
            string folder = Path.GetDirectoryName(resultXmlPath);
            if (!String.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            new XDocument(root).Save(resultXmlPath);
            log.Write("written: " + resultXmlPath);
        }

        private static string elementName(WindowsInstallerPackage package)
        {
            // A package that is neither MSPPackage nor LibraryManager falls through to "MSI".
            if (package is MSPPackage)
            {
                return "MSP";
            }
            if (package is LibraryManager)
            {
                return "LibraryManager";
            }
            return "MSI";
        }
    }
}
