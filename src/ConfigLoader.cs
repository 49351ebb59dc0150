// Setup.xml, in the installer folder (every attribute and element may be left out; relative
// paths are relative to the installer folder):
//
// <Setup title="Product 2024" company="Cytador" language="jpn" videoFile="intro.wmv" openFile="readme.txt">
//   <OSCondition minVersion="6.1" processors="x86,x64,arm64"/>
//   <Media volumeLabel="DISC1" picture="disc1.png"/>
//   <Media volumeLabel="DISC2" picture="disc2.png"/>
//   <Group name="Core">
//     <Package file="a.msi"/>
//     <Package file="Tool.exe"/>     (a Library Manager program in the "Library Manager" folder)
//   </Group>
//   <Package file="a.msi" removes="{code},{code}" defaultDisabled="true" update="true" disc="DISC2">
//     <Prerun file="tool.exe" arguments="/quiet"/>
//     <CopyFolder source="Extra" target="C:\Data\Extra"/>
//   </Package>
// </Setup>
//
// title: the setup title (else the company names the setup); language: the suffix of the resource
// set ("jpn" reads Resources_jpn); minVersion: the lowest Windows version; processors: the machine
// platforms allowed. Package file is the file name of an *.msi, *.msp or Library Manager program;
// removes lists product codes to uninstall first; defaultDisabled leaves the package unselected;
// update installs the package only over an older installed version; disc is the volume label of
// the Media the package is on (a package without disc is on the disc the setup runs from, which
// is the first Media); a package missing from the drive is asked for on its disc.
// An artifact info file has the same form; what it sets replaces the folder's values (attributes
// one by one, Media by volume label, Group by name, Package by file).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SetupBootstrapper
{
    /// <summary>
    /// The configuration of the setup, read from Setup.xml in the installer folder and an optional
    /// artifact info file. Without Setup.xml every value keeps its default.
    /// </summary>
    public class ConfigLoader
    {
        private readonly string baseDir;
        private readonly string logPath;
        private string setupTitle;
        private string company = "";
        private string language = "";
        private string videoFile = "";
        private string openFile = "";
        private Version minOSVersion;
        private List<string> processors = new List<string>();
        private readonly List<Media> media = new List<Media>();
        private readonly List<GroupSettings> groups = new List<GroupSettings>();
        private readonly List<PackageSettings> packages = new List<PackageSettings>();

        /// <summary>
        /// Reads baseDir\Setup.xml, then the artifact info file when one is given. A malformed file
        /// throws its XmlException.
        /// </summary>
        public ConfigLoader(string baseDir, string artifactInfoFile, string logPath)
        {
            this.baseDir = baseDir;
            this.logPath = logPath;
            string setupXml = Path.Combine(baseDir, "Setup.xml");
            if (File.Exists(setupXml))
            {
                read(setupXml);
            }
            if (!String.IsNullOrEmpty(artifactInfoFile))
            {
                read(artifactInfoFile);
            }
        }

        #region properties
        public string BaseDir
        {
            get { return baseDir; }
        }

        /// <summary>
        /// true when the setup runs without windows (the packages then run with InstallUIOptions.Silent)
        /// </summary>
        public bool SilentMode { get; set; }

        /// <summary>
        /// the configured title, null when none is set
        /// </summary>
        public string SetupTitle
        {
            get { return setupTitle; }
        }

        public string Company
        {
            get { return company; }
        }

        /// <summary>
        /// the language suffix of the resource set, "" for the default one
        /// </summary>
        public string Language
        {
            get { return language; }
        }

        /// <summary>
        /// the folder for the logs, "" for a temporary one
        /// </summary>
        public string LogPath
        {
            get { return logPath; }
        }

        /// <summary>
        /// the file opened when the setup is finished, relative to the installer folder ("" for none)
        /// </summary>
        public string OpenFile
        {
            get { return openFile; }
        }

        public VideoFile VideoFile
        {
            get { return new VideoFile(baseDir, videoFile); }
        }

        /// <summary>
        /// the discs of the set
        /// </summary>
        public List<Media> Media
        {
            get { return media; }
        }

        /// <summary>
        /// the lowest Windows version the setup runs on, null for any
        /// </summary>
        public Version MinOSVersion
        {
            get { return minOSVersion; }
        }

        /// <summary>
        /// the machine platforms the setup runs on ("x86", "x64", "arm64"); empty for any
        /// </summary>
        public List<string> Processors
        {
            get { return processors; }
        }

        /// <summary>
        /// the groups in the order of the file
        /// </summary>
        public List<GroupSettings> Groups
        {
            get { return groups; }
        }

        /// <summary>
        /// the Package elements, one for each file name
        /// </summary>
        public List<PackageSettings> Packages
        {
            get { return packages; }
        }
        #endregion properties

        /// <summary>
        /// the settings of a package by its file name, null when the file names none
        /// </summary>
        public PackageSettings GetPackageSettings(string fileName)
        {
            return packages.Find(p => String.Equals(p.File, fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// the Media with this volume label, null when there is none
        /// </summary>
        public Media GetMedia(string volumeLabel)
        {
            return media.Find(m => String.Equals(m.VolumeLabel, volumeLabel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// reads one file of the Setup.xml form; what it sets replaces the values read before
        /// </summary>
        private void read(string file)
        {
            XElement root = XDocument.Load(file).Root;

            setupTitle = (string)root.Attribute("title") ?? setupTitle;
            company = (string)root.Attribute("company") ?? company;
            language = (string)root.Attribute("language") ?? language;
            videoFile = (string)root.Attribute("videoFile") ?? videoFile;
            openFile = (string)root.Attribute("openFile") ?? openFile;

            foreach (XElement condition in root.Elements("OSCondition"))
            {
                if (condition.Attribute("minVersion") != null)
                {
                    minOSVersion = Util.GetVersionFromString((string)condition.Attribute("minVersion"));
                }
                if (condition.Attribute("processors") != null)
                {
                    processors = ((string)condition.Attribute("processors")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim().ToLowerInvariant()).ToList();
                }
            }

            foreach (XElement element in root.Elements("Media"))
            {
                string picture = (string)element.Attribute("picture");
                var disc = new Media((string)element.Attribute("volumeLabel") ?? "", String.IsNullOrEmpty(picture) ? "" : Path.Combine(baseDir, picture));
                media.RemoveAll(m => String.Equals(m.VolumeLabel, disc.VolumeLabel, StringComparison.OrdinalIgnoreCase));
                media.Add(disc);
            }

            foreach (XElement element in root.Elements("Group"))
            {
                var group = new GroupSettings((string)element.Attribute("name") ?? "");
                foreach (XElement package in element.Elements("Package"))
                {
                    group.Files.Add((string)package.Attribute("file") ?? "");
                }
                groups.RemoveAll(g => g.Name == group.Name);
                groups.Add(group);
            }

            foreach (XElement element in root.Elements("Package"))
            {
                var package = new PackageSettings((string)element.Attribute("file") ?? "");
                package.Removes = (string)element.Attribute("removes") ?? "";
                package.DefaultDisabled = readBool(element.Attribute("defaultDisabled"));
                package.Update = readBool(element.Attribute("update"));
                package.Disc = (string)element.Attribute("disc") ?? "";
                foreach (XElement prerun in element.Elements("Prerun"))
                {
                    package.Preruns.Add(new KeyValuePair<string, string>((string)prerun.Attribute("file") ?? "", (string)prerun.Attribute("arguments") ?? ""));
                }
                foreach (XElement copyFolder in element.Elements("CopyFolder"))
                {
                    package.CopyFolders.Add(new KeyValuePair<string, string>((string)copyFolder.Attribute("source") ?? "", (string)copyFolder.Attribute("target") ?? ""));
                }
                packages.RemoveAll(p => String.Equals(p.File, package.File, StringComparison.OrdinalIgnoreCase));
                packages.Add(package);
            }
        }

        /// <summary>
        /// "true" and "1" are true, anything else (or no attribute) false
        /// </summary>
        private static bool readBool(XAttribute attribute)
        {
            if (attribute == null)
            {
                return false;
            }
            return attribute.Value.Trim() == "1" || String.Equals(attribute.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// a Group element: its name and the file names of its packages
    /// </summary>
    public class GroupSettings
    {
        public GroupSettings(string name)
        {
            Name = name;
            Files = new List<string>();
        }

        public string Name { get; }
        public List<string> Files { get; }
    }

    /// <summary>
    /// a Package element: what Setup applies to the package with this file name
    /// </summary>
    public class PackageSettings
    {
        public PackageSettings(string file)
        {
            File = file;
            Preruns = new List<KeyValuePair<string, string>>();
            CopyFolders = new List<KeyValuePair<string, string>>();
        }

        public string File { get; }
        /// <summary>
        /// comma-separated product codes uninstalled before the package is installed
        /// </summary>
        public string Removes { get; set; }
        public bool DefaultDisabled { get; set; }
        public bool Update { get; set; }
        /// <summary>
        /// volume label of the Media the package is on, "" when none
        /// </summary>
        public string Disc { get; set; }
        /// <summary>
        /// programs (file, arguments) run before the install
        /// </summary>
        public List<KeyValuePair<string, string>> Preruns { get; }
        /// <summary>
        /// folders (source, target) copied after the install
        /// </summary>
        public List<KeyValuePair<string, string>> CopyFolders { get; }
    }
}
