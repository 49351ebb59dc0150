/*
 * Runs Setup end to end against temporary folders: each test builds MSI files into Dir with wixl,
 * may write a Setup.xml, scans, selects a platform, then starts a sequence and checks which
 * product codes Installed reports. The sequences report their end through the
 * ReportInstallationProcess event, so Wait blocks on a ManualResetEvent until that event fires.
 * The order list, filled from NextPackage in Scan, records package names as the run reaches them,
 * so tests can check the run order. Assertions compare against short package names such as Runtime
 * and Studio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using SetupBootstrapper.Includes;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace SetupBootstrapper.Tests
{
    /// <summary>
    /// Setup, its config and the silent-mode output joined as RunSilent and AdminWindow join them.
    /// </summary>
    public class SetupTests : InstallerTest
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test starts with an
        /// empty list.
        /// </summary>
        private readonly List<string> order = new List<string>();

        /// <summary>
        /// Lives under Dir, so Dispose deletes the logs along with the installer folder.
        /// </summary>
        private string LogDir
        {
            get { return Path.Combine(Dir, "log"); }
        }

        /// <summary>
        /// Appends one digit to an eleven-zero last group, so a well-formed GUID needs n from 0 to
        /// 9; Code(9) gives 11111111-0000-0000-0000-000000000009.
        /// </summary>
        private static string Code(int n)
        {
            return "11111111-0000-0000-0000-00000000000" + n;
        }

        /// <summary>
        /// Dir/file with product code and upgrade code n
        /// </summary>
        private string Pkg(string file, int n, string name, string arch = "x64")
        {
            // The upgrade code follows the same one-digit pattern, so every n gets its own upgrade
            // code as well as its own product code.
            return Msi(Dir, file, Code(n), name, "1.0.0", upgrade: "22222222-0000-0000-0000-00000000000" + n, arch: arch);
        }

        private void SetupXml(string content)
        {
            // ConfigLoader parses this file in its constructor, as
            // BrokenConfigThrowsAndAMissingSourceStopsOnFalse shows, so it must be written before
            // the Setup or ConfigLoader is built.
            File.WriteAllText(Path.Combine(Dir, "Setup.xml"), "<Setup>" + content + "</Setup>");
        }

        /// <summary>
        /// as RunSilent: silent config, scan, x64 selected; NextPackage records the order
        /// </summary>
        private Setup Scan()
        {
            // GetMsiPackages(null) scans Dir first, and SetPlatform then picks x64 among the
            // packages found.
            var setup = new Setup(Dir, new ConfigLoader(Dir, "", LogDir) { SilentMode = true }, false);
            setup.NextPackage += (p, g) => order.Add(p.Name);
            setup.GetMsiPackages(null);
            setup.SetPlatform("x64");
            return setup;
        }

        private static bool Wait(Setup setup, Action start)
        {
            // Set from the event handler and read only after WaitOne returns, so the caller sees
            // the value the sequence reported.
            bool result = false;
            var done = new ManualResetEvent(false);
            // Subscribed before start() runs, so a sequence that ends at once still sets the
            // event.
            setup.ReportInstallationProcess += r => { result = r; done.Set(); };
            start();
            // A 60-second limit turns a hung sequence into a failed test rather than a stalled
            // run.
            Assert.True(done.WaitOne(60000), "the sequence did not end");
            return result;
        }

        private static bool Install(Setup setup)
        {
            return Wait(setup, () => setup.RunInstallationSequence(false));
        }

        [Fact]
        public void SilentInstallRunsEveryPackageRuntimeFirst()
        {
            // The file names sort Studio first, yet Runtime is expected first, so the run order
            // does not come from file order.
            Pkg("a_studio.msi", 1, "Cytador Studio");
            Pkg("z_runtime.msi", 2, "Cytador Runtime");
            Assert.True(Install(Scan()));
            Assert.Equal(new[] { "Runtime", "Studio" }, order);
            Assert.True(Installed(Code(1)) && Installed(Code(2)));
        }

        [Fact]
        public void LibraryManagerContentRunsLastWithTheBatchFileArguments()
        {
            string lm = Path.Combine(Dir, "Library Manager");
            Directory.CreateDirectory(lm);
            // Lib.exe is a shell script that writes the arguments it receives to args.txt next to
            // itself; chmod makes it runnable here.
            File.WriteAllText(Path.Combine(lm, "Lib.exe"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            Run("chmod", "+x \"" + Path.Combine(lm, "Lib.exe") + "\"");
            // The ini gives a product code and a DefaultTargetPath with a trailing slash.
            File.WriteAllText(Path.Combine(lm, "Lib.ini"), "ProductName=Cytador Library\nProductVersion=2.0\nProductCode={" + Code(9) + "}\nDefaultTargetPath=/srv/lib/\n");
            Pkg("a.msi", 1, "Cytador Studio");

            Assert.True(Install(Scan()));
            Assert.Equal(new[] { "Studio", "Library" }, order);
            // The installer folder comes first, then the flags, then -copyto with the trailing
            // slash dropped; echo joins the arguments with single spaces.
            Assert.Equal(Dir + " -unattended -autoclose -supportold -copyto /srv/lib", File.ReadAllText(Path.Combine(lm, "args.txt")).Trim());
        }

        [Fact]
        public void APatchOfAnInstalledProductIsApplied()
        {
            // The product is installed before the scan, so the patch found in Dir has an installed
            // target.
            Installer.InstallProduct(Pkg("studio.msi", 1, "Cytador Studio"), "");
            string patch = Path.Combine(Dir, "studio_1_1.msp");
            // The metadata pairs give the patch a display name and the product name it targets.
            Msp.Make(patch, "{" + Code(1) + "}", "1_0_0To1_1_0;#1_0_0To1_1_0", "DisplayName", "Studio Patch 64bit", "TargetProductName", "Cytador Studio");
            Assert.True(Install(Scan()));
            // The assertion expects the product's {code}.txt file in Products to name the applied
            // patch file.
            Assert.Contains(patch, File.ReadAllText(Path.Combine(Products, "{" + Code(1) + "}.txt")));
        }

        [Fact]
        public void EachDiscIsAskedForWhenItsPackageIsMissing()
        {
            // the installer folder is the drive; the other disc's files wait in disc1 or disc2
            var discs = new Dictionary<string, string> { ["DISC1"] = Path.Combine(Dir, "disc1"), ["DISC2"] = Path.Combine(Dir, "disc2") };
            // Each disc folder holds the files that are not currently in the installer folder.
            foreach (string disc in discs.Values) Directory.CreateDirectory(disc);
            Pkg("a.msi", 1, "Cytador Studio");
            Msi(discs["DISC2"], "b.msi", Code(2), "Cytador Tool", "1.0.0", upgrade: "22222222-0000-0000-0000-000000000002");
            // Only b.msi is tied to a disc; a.msi starts out in Dir.
            SetupXml("<Media volumeLabel=\"DISC1\"/><Media volumeLabel=\"DISC2\"/><Package file=\"b.msi\" disc=\"DISC2\"/>");
            var asked = new List<string>();
            var setup = new Setup(Dir, new ConfigLoader(Dir, "", LogDir) { SilentMode = true }, false);
            foreach (Media media in setup.Config.Media)
            {
                // Simulates a disc swap: everything now in Dir moves to the other disc's folder,
                // then the requested disc's files move into Dir, and true lets the run go on.
                media.DiskChange += (label, name, drive, picture) =>
                {
                    asked.Add(label);
                    // First(d => d.Key != label) picks the other disc, which works because exactly
                    // two discs are set up.
                    foreach (string msi in Directory.GetFiles(Dir, "*.msi")) File.Move(msi, Path.Combine(discs.First(d => d.Key != label).Value, Path.GetFileName(msi)));
                    foreach (string msi in Directory.GetFiles(discs[label])) File.Move(msi, Path.Combine(Dir, Path.GetFileName(msi)));
                    return true;
                };
            }
            setup.GetMsiPackages(null);
            setup.SetPlatform("x64");
            Assert.True(Install(setup));
            // Each request swaps the files, so a disc that was swapped out has to be asked for
            // again.
            Assert.Equal(new[] { "DISC2", "DISC1", "DISC2" }, asked);
            Assert.True(Installed(Code(1)) && Installed(Code(2)));
        }

        [Fact]
        public void UninstallRemovesGroupedAndUngroupedPackages()
        {
            // The first Install installs both packages; the second Scan builds a new Setup that
            // finds them installed.
            Pkg("a.msi", 1, "Cytador Studio");
            Pkg("b.msi", 2, "Cytador Runtime");
            SetupXml("<Group name=\"G\"><Package file=\"b.msi\"/></Group>");
            Assert.True(Install(Scan()));
            Setup setup = Scan();
            // Ungrouped packages and groups are marked separately, because b.msi sits in group G
            // and the test also marks every group.
            foreach (ICustomizable item in setup.UngroupedMsiPackages.Packages(setup.SelectedPlatform))
            {
                item.SetRequest(Request.uninstall);
            }
            foreach (MSIGroup group in setup.Groups)
            {
                group.SetRequest(Request.uninstall);
            }
            Assert.True(Install(setup));
            Assert.False(Installed(Code(1)) || Installed(Code(2)));
        }

        [Fact]
        public void TestModeLogsEachPackageAndChangesNothing()
        {
            Pkg("a.msi", 1, "Cytador Studio");
            Pkg("b.msi", 2, "Cytador Runtime");
            // The log is read straight after the call returns, so the test expects RunTestMode to
            // finish before it returns.
            Scan().RunTestMode();
            string log = File.ReadAllText(Path.Combine(LogDir, "install.log"));
            Assert.Contains("Studio would carry out: install", log);
            Assert.Contains("Runtime would carry out: install", log);
            Assert.False(Installed(Code(1)) || Installed(Code(2)));
        }

        [Fact]
        public void AdminImagesAreListedInTheInstallBatchFile()
        {
            Pkg("a.msi", 1, "Cytador Studio");
            // An x86 package; the run uses the platform "all", so it is expected among the admin
            // images.
            Pkg("b.msi", 2, "Cytador Runtime", "x86");
            Directory.CreateDirectory(Path.Combine(Dir, "Library Manager"));
            // An empty Lib.exe; Lib.ini gives only a name and a target path.
            File.WriteAllText(Path.Combine(Dir, "Library Manager", "Lib.exe"), "");
            File.WriteAllText(Path.Combine(Dir, "Library Manager", "Lib.ini"), "ProductName=Cytador Library\nDefaultTargetPath=/srv/lib/\n");
            string net = Path.Combine(Dir, "net");
            // Not silent, and true as the last argument, unlike the other tests.
            var setup = new Setup(Dir, new ConfigLoader(Dir, "", LogDir), true);
            setup.GetMsiPackages(null);
            setup.SetPlatform("all");
            var group = new MSIGroup("adminInstallations", "all");
            foreach (MSIPackage p in setup.GetPackagesToInstallForPlatform("all"))
            {
                group.AddPackage(p);
                // Each package gets its own image folder under net, named after the package.
                p.AdminTargetPath = Path.Combine(net, p.Name);
                p.SetRequest(Request.adminInstall);
            }
            LibraryManager lm = Assert.Single(setup.LibraryManagers);
            group.AddLibraryManager(lm);
            // The trailing slash is absent from the quoted path that the batch-file assertion
            // expects.
            lm.AdminTargetPath = Path.Combine(net, "Library") + "/";
            lm.SetRequest(Request.adminInstall);
            Assert.True(Wait(setup, () => setup.RunAdminInstallationSequence(group, net)));

            // Only packages whose request reached done count; each image path is the admin folder
            // plus the original MSI file name.
            List<string> images = group.MsiPackages("all").Where(p => p.Request == Request.done)
                .Select(p => Path.Combine(p.AdminTargetPath, Path.GetFileName(p.PackageFile))).ToList();
            Assert.Equal(2, images.Count);
            // Writes Suite_install.bat into net with a line per image and a line per Library
            // Manager.
            Assert.True(new BatchFile("Suite", BatchFileType.Install) { TargetPath = net }.Create(images, group.LibraryManagers));
            string bat = File.ReadAllText(Path.Combine(net, "Suite_install.bat"));
            foreach (string image in images)
            {
                Assert.True(File.Exists(image), image);
                Assert.Contains("msiexec /i \"" + image + "\" /qr", bat);
            }
            // The batch lines end with CRLF.
            Assert.Contains("\"" + Path.Combine(net, "Library") + "\" -unattended -autoclose -supportold -copyto \"/srv/lib\"\r\n", bat);
        }

        [Fact]
        public void OSConditions()
        {
            // Rewrites Setup.xml and builds a new Setup on each call; the result is "" when the
            // conditions pass, "!" when minVersion is too high and "cpuCondition" when this
            // machine's architecture is not listed.
            Func<string, string> check = condition =>
            {
                SetupXml("<OSCondition " + condition + "/>");
                return new Setup(Dir, new ConfigLoader(Dir, "", LogDir), false).CheckOSConditions;
            };
            // Picks an architecture other than this machine's: x64 on an x86 host and x86 on any
            // other.
            string other = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                == System.Runtime.InteropServices.Architecture.X86 ? "x64" : "x86";
            // Mixed case and spaces around the commas in processors still match this machine.
            Assert.Equal("", check("minVersion=\"1.0\" processors=\"x86, X64 ,Arm64\""));
            Assert.Equal("!", check("minVersion=\"99.0\""));
            Assert.Equal("cpuCondition", check("processors=\"" + other + "\""));
        }

        [Fact]
        public void OnlyTheSelectedPlatformOfAPairIsInstalled()
        {
            // The two App files differ only by the _64bit suffix; with x64 selected only Code(2)
            // is expected.
            Pkg("App.msi", 1, "Cytador App", "x86");
            Pkg("App_64bit.msi", 2, "Cytador App", "x64");
            Pkg("Tool.msi", 3, "Cytador Tool", "x86");
            Assert.True(Install(Scan()));
            Assert.False(Installed(Code(1)));
            Assert.True(Installed(Code(2)));
            Assert.True(Installed(Code(3)), "a package without partner belongs to every platform");
        }

        [Fact]
        public void ProductInRemovesIsUninstalled()
        {
            // The old MSI is deleted after installing it, so only the removes attribute on new.msi
            // can uninstall it.
            string old = Pkg("old.msi", 3, "Cytador Old");
            Installer.InstallProduct(old, "");
            File.Delete(old);
            Pkg("new.msi", 1, "Cytador New");
            SetupXml("<Package file=\"new.msi\" removes=\"{" + Code(3) + "}\"/>");
            Assert.True(Install(Scan()));
            Assert.False(Installed(Code(3)));
            Assert.True(Installed(Code(1)));
        }

        [Fact]
        public void StatusFileHoldsTheFailedPackagesError()
        {
            Pkg("a.msi", 1, "Cytador Studio");
            Pkg("b.msi", 2, "Cytador Tool");
            // /bin/false exits non-zero, so the Prerun of a.msi fails and Studio reports an error.
            SetupXml("<Package file=\"a.msi\"><Prerun file=\"/bin/false\"/></Package>");
            string path = Path.Combine(Dir, "out", "status.xml");
            // The out folder does not exist yet, so Create has to make it.
            var status = new StatusFile(path, "art-7");
            Setup setup = Scan();
            // Each package's ReportError is attached when the run reaches the package and copies
            // the error into the status file.
            setup.NextPackage += (p, g) => p.ReportError += (name, error, message, code) => status.AddError(name, code.ToString(), message);
            // Answering true at the Setup level lets the run continue to b.msi, while the sequence
            // still reports false.
            setup.ReportError += (name, error, message, code) => true;
            Assert.True(status.Create());
            Assert.False(Install(setup));

            // a silent run that exits on the error (220) leaves the file as AddError wrote it
            XElement root = XDocument.Load(path).Root;
            Assert.Equal("art-7", (string)root.Attribute("artifactId"));
            Assert.Equal("failed", (string)root.Attribute("result"));
            XElement entry = Assert.Single(root.Elements("Error"));
            Assert.Equal("Studio", (string)entry.Attribute("package"));
            Assert.Contains("/bin/false", (string)entry.Attribute("message"));
            // Writing again keeps result failed.
            status.WriteStatusFile();
            Assert.Equal("failed", (string)XDocument.Load(path).Root.Attribute("result"));
            Assert.True(Installed(Code(2)), "a true answer goes on with the next package");
            // a.msi is a file, so no folder can be made under it and Create returns false.
            Assert.False(new StatusFile(Path.Combine(Dir, "a.msi", "status.xml"), "x").Create());
        }

        [Fact]
        public void ResultXmlListsPackagesWithTheirState()
        {
            // Studio is installed beforehand, so it should show Same/already, and Runtime
            // Absent/install.
            Installer.InstallProduct(Pkg("a.msi", 1, "Cytador Studio"), "");
            Pkg("b.msi", 2, "Cytador Runtime");
            string xml = Path.Combine(Dir, "out", "result.xml");
            var log = new ContextCollectorLog(Path.Combine(Dir, "collector.log"));
            log.Create();
            // The constructor alone writes result.xml; the object is not kept.
            new ContextCollector(new Setup(Dir, new ConfigLoader(Dir, "", LogDir) { SilentMode = true }, false), xml, log);

            Dictionary<string, string> states = XDocument.Load(xml).Root.Elements("MSI")
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Attribute("state").Value + "/" + e.Attribute("request").Value);
            Assert.Equal(2, states.Count);
            Assert.Equal("Same/already", states["Studio"]);
            Assert.Equal("Absent/install", states["Runtime"]);
        }

        [Fact]
        public void BrokenConfigThrowsAndAMissingSourceStopsOnFalse()
        {
            // An unclosed element, so loading the config fails.
            SetupXml("<Package");
            Assert.ThrowsAny<System.Xml.XmlException>(() => new ConfigLoader(Dir, "", LogDir));
            // Removed so that Scan below loads without it.
            File.Delete(Path.Combine(Dir, "Setup.xml"));

            string runtime = Pkg("z.msi", 2, "Cytador Runtime");
            Pkg("a.msi", 1, "Cytador Studio");
            Setup setup = Scan();
            int code = 0;
            setup.ReportError += (name, error, message, c) => { code = c; return false; };
            // Deleted after the scan, so Runtime stays listed but its source is gone when the run
            // reaches it.
            File.Delete(runtime);
            Assert.False(Install(setup));
            Assert.Equal(1706, code);
            // Studio would come after Runtime, so it stays uninstalled once the false answer ends
            // the run.
            Assert.False(Installed(Code(1)), "a false answer ends the run");
        }
    }
}
