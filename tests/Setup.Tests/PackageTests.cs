/*
 * Tests that build small .msi and .msp files in each test's folder with Msi and Msp.Make, wrap
 * them in MSIPackage, MSPPackage or MSIGroup, and check the Request or state each package picks.
 * They then check what RunInstallation does to the registered products, through Installed and the
 * product files under Products. Packages that share a test can see each other's registrations, so
 * the order of installs inside a test decides which requests are expected.
 */
using System.IO;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace SetupBootstrapper.Tests
{
    public class PackageTests : InstallerTest
    {
        /// <summary>
        /// Fixed product codes let a test name the product file directly, such as {A}.txt under
        /// Products, instead of reading the code back from the package.
        /// </summary>
        private const string A = "11111111-0000-0000-0000-00000000000A";
        private const string B = "11111111-0000-0000-0000-00000000000B";
        private const string C = "11111111-0000-0000-0000-00000000000C";

        // the package log lives in the test's folder, so it goes with it
        private Log Log => new Log("test", Path.Combine(Dir, "log"));

        /// <summary>
        /// Every package the tests build through here uses the Silent UI option and writes to the
        /// per-test log.
        /// </summary>
        private MSIPackage Package(string file)
        {
            return new MSIPackage(file, InstallUIOptions.Silent, Log);
        }

        /// <summary>
        /// installs the package with the default request and checks it succeeded
        /// </summary>
        private MSIPackage Install(string file)
        {
            MSIPackage package = Package(file);
            Assert.True(package.RunInstallation(false, false));
            return package;
        }

        [Fact]
        public void A_package_is_installed_then_uninstalled()
        {
            // With nothing installed yet, a fresh package starts with the install request.
            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            Assert.Equal(Request.install, package.Request);

            Assert.True(package.RunInstallation(false, false));
            Assert.True(Installed(A));

            package.SetRequest(Request.uninstall);
            Assert.True(package.RunInstallation(false, false));
            Assert.False(Installed(A));
        }

        [Fact]
        public void An_older_installed_version_of_the_upgrade_code_is_updated()
        {
            Install(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));

            // Version 1.0.0 is installed first under product code A, so this 1.1.0 package with
            // code B sees an older installed version. It is then marked Newer and requested as an
            // update.
            MSIPackage package = Package(Msi(Dir, "App2.msi", B, "Cytador App", "1.1.0"));

            Assert.Equal(State.Newer, package.Installstate);
            Assert.Equal(Request.update, package.Request);
        }

        [Fact]
        public void A_newer_installed_version_leaves_the_installed_products_unchanged()
        {
            Install(Msi(Dir, "App2.msi", B, "Cytador App", "1.1.0"));
            // A snapshot of every product file's text, compared after the run to show that running
            // an already-upgraded package leaves the registrations unchanged.
            string[] before = Directory.GetFiles(Products).Select(File.ReadAllText).ToArray();

            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));

            Assert.Equal(State.AlreadyUpgraded, package.Installstate);
            Assert.Equal(Request.already, package.Request);
            Assert.True(package.RunInstallation(false, false));
            Assert.Equal(before, Directory.GetFiles(Products).Select(File.ReadAllText).ToArray());
        }

        [Fact]
        public void An_admin_install_puts_the_image_into_AdminTargetPath()
        {
            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            // The admin target lies inside the test folder. The run only copies the package image
            // there and registers nothing for A.
            string target = Path.Combine(Dir, "share", "App");
            package.SetRequest(Request.adminInstall);
            package.AdminTargetPath = target;

            Assert.True(package.RunInstallation(false, false));

            Assert.True(File.Exists(Path.Combine(target, "App.msi")));
            Assert.False(Installed(A));
        }

        [Fact]
        public void A_patch_applies_only_to_the_installed_source_version_of_its_transform()
        {
            Install(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            // The product file name wraps the code in braces, matching the "{PRODUCT-CODE}.txt"
            // form of the product store.
            string product = Path.Combine(Products, "{" + A + "}.txt");
            string fits = Path.Combine(Dir, "fits.msp");
            string other = Path.Combine(Dir, "other.msp");
            // The third argument becomes the patch's transform list. Only the 1_0_0 source version
            // matches the installed 1.0.0, so this patch is an update and the 0_9_0 one below is
            // ignored.
            Msp.Make(fits, "{" + A + "}", "1_0_0To1_1_0;#1_0_0To1_1_0", "DisplayName", "App Patch 64bit", "TargetProductName", "Cytador App");
            Msp.Make(other, "{" + A + "}", "0_9_0To1_1_0;#0_9_0To1_1_0", "DisplayName", "App Patch 64bit", "TargetProductName", "Cytador App");

            var patch = new MSPPackage(fits, InstallUIOptions.Silent, Log);
            Assert.Equal(Request.update, patch.Request);
            Assert.True(patch.RunInstallation(false, false));
            // An applied patch is recorded by its file path in the product file, so the path text
            // can be searched for.
            Assert.Contains(fits, File.ReadAllText(product));

            var ignored = new MSPPackage(other, InstallUIOptions.Silent, Log);
            Assert.Equal(Request.ignore, ignored.Request);
            Assert.True(ignored.RunInstallation(false, false));
            Assert.DoesNotContain(other, File.ReadAllText(product));

            // a patch without MsiPatchMetadata is read with empty metadata
            string bare = Path.Combine(Dir, "bare.msp");
            // With no name/value pairs after the transform list, the patch has no metadata rows.
            Msp.Make(bare, "{" + A + "}", "1_0_0To1_1_0;#1_0_0To1_1_0");
            Assert.Equal(Request.update, new MSPPackage(bare, InstallUIOptions.Silent, Log).Request);
        }

        [Fact]
        public void A_checked_box_selects_a_default_disabled_package_by_its_own_rules()
        {
            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            MSIPackage update = Package(Msi(Dir, "Tool.msi", B, "Cytador Tool", "1.0.0", upgrade: "33333333-0000-0000-0000-000000000000"));
            // Update marks Tool as an update package, with an upgrade code of its own, so the
            // group's default choice treats it differently from App.
            update.Update = true;
            var group = new MSIGroup("Apps", "x64");
            foreach (MSIPackage p in new[] { package, update })
            {
                p.SetRequest(Request.defaultDisable);
                group.AddPackage(p);
            }
            // A defaultDisable request leaves the package ignored until the group's box sets the
            // default.
            Assert.Equal(Request.ignore, package.Request);

            // Setting the default on the group turns App into an install, while the update package
            // stays ignored.
            group.SetRequest(Request.setDefault);
            Assert.Equal(Request.install, package.Request);
            Assert.Equal(Request.ignore, update.Request);

            package.SetRequest(Request.ignore);
            Assert.Equal(Request.ignore, package.Request);
        }

        [Fact]
        public void A_platform_gets_its_package_of_a_pair_and_every_package_without_a_partner()
        {
            // App and App_64bit have the same product name and differ only in architecture. Tool
            // has no 64-bit partner.
            string x86 = Msi(Dir, "App.msi", A, "Cytador App", "1.0.0", arch: "x86");
            string x64 = Msi(Dir, "App_64bit.msi", B, "Cytador App", "1.0.0");
            string lone = Msi(Dir, "Tool.msi", C, "Cytador Tool", "1.0.0", arch: "x86");
            var group = new MSIGroup("Apps", "all");
            foreach (string file in new[] { x86, x64, lone }) group.AddPackage(Package(file));

            string[] Files(string platform) => group.Packages(platform).Cast<MSIPackage>().Select(p => p.PackageFile).ToArray();

            // x64 keeps only the 64-bit half of the pair plus the unpaired x86 Tool. "all" keeps
            // every package in the order it was added.
            Assert.Equal(new[] { x64, lone }, Files("x64"));
            Assert.Equal(new[] { x86, x64, lone }, Files("all"));
        }

        [Fact]
        public void A_cancel_answer_ends_in_1602()
        {
            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            // The code stays 0 unless ReportError fires, so the assert below proves the cancel was
            // reported.
            int code = 0;
            package.ReportError += (name, error, message, errorCode) => code = errorCode;
            package.Cancel();

            // Cancel is called before the run, so the run fails with the code that
            // InstallCanceledException carries.
            Assert.False(package.RunInstallation(false, false));

            Assert.Equal(1602, code);
            Assert.False(Installed(A));
        }

        [Fact]
        public void A_failing_prerun_stops_the_install()
        {
            MSIPackage package = Package(Msi(Dir, "App.msi", A, "Cytador App", "1.0.0"));
            string reported = null;
            package.ReportError += (name, error, message, errorCode) => reported = error;
            package.AddPreRun(new Prerun("/bin/false", ""));

            Assert.False(package.RunInstallation(false, false));

            Assert.Equal("prerun_failed", reported);
            Assert.False(Installed(A));
        }

        [Fact]
        public void Runtimes_install_first_and_Ralleria_products_last()
        {
            MSIPackage runtime = Package(Msi(Dir, "Runtime.msi", A, "Cytador Runtime", "1.0.0"));
            MSIPackage ralleria = Package(Msi(Dir, "Viewer.msi", B, "Ralleria Viewer", "1.0.0", "Ralleria"));
            MSIPackage other = Package(Msi(Dir, "App.msi", C, "Cytador App", "1.0.0"));

            // The runtime gets priority 0, the plain app 1, and the package built with the extra
            // sixth argument 2.
            Assert.Equal(new[] { 0, 2, 1 }, new[] { runtime.InstallPrio, ralleria.InstallPrio, other.InstallPrio });
        }
    }
}
