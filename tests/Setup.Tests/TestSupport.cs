using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The stand-in keeps its installed products in the folder that MSI_STANDIN_DIR names, which is
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupBootstrapper.Tests
{
    /// <summary>
    /// A fresh installer folder and a fresh installed-products folder for each test, and MSI files
    /// made with wixl.
    /// </summary>
    public abstract class InstallerTest : IDisposable
    {
        protected readonly string Dir;
        protected readonly string Products;

        protected InstallerTest()
        {
            Dir = NewDir();
            Products = NewDir();
            Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", Products);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            Directory.Delete(Products, true);
        }

        protected static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Builds dir/fileName with wixl; code and upgrade are GUIDs without braces.
        /// </summary>
        protected static string Msi(string dir, string fileName, string code, string name, string version,
            string manufacturer = "Cytador", string upgrade = "22222222-0000-0000-0000-000000000000", string arch = "x64")
        {
            string wxs = Path.Combine(dir, fileName + ".wxs");
            File.WriteAllText(wxs, "<?xml version=\"1.0\"?><Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">"
                + $"<Product Id=\"{code}\" Name=\"{name}\" Version=\"{version}\" Manufacturer=\"{manufacturer}\" UpgradeCode=\"{upgrade}\" Language=\"1033\">"
                + "<Package Compressed=\"yes\"/><Property Id=\"VERSION\" Value=\"1\"/><Property Id=\"BUILD\" Value=\"1\"/>"
                + "<Directory Id=\"TARGETDIR\" Name=\"SourceDir\"/><Feature Id=\"F\" Level=\"1\"/></Product></Wix>");
            string msi = Path.Combine(dir, fileName);
            Run("wixl", $"-a {arch} -o \"{msi}\" \"{wxs}\"");
            File.Delete(wxs);
            return msi;
        }

        protected static void Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, program + " " + arguments + ": " + error);
            }
        }

        /// <summary>
        /// Whether the stand-in has the product installed.
        /// </summary>
        protected static bool Installed(string code)
        {
            return new WixToolset.Dtf.WindowsInstaller.ProductInstallation("{" + code + "}").IsInstalled;
        }
    }
}
