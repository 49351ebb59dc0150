/*
 * Gives each test its own installer folder and installed-products folder, both deleted on Dispose,
 * which xUnit calls after each test. The constructor points MSI_STANDIN_DIR at the products
 * folder, so Installed and the installs under test see only this test's products. Msi writes a
 * minimal WiX source and builds it with wixl through Run, which fails the test on a non-zero exit
 * and shows the tool's error output. Msp builds patch files by calling libmsi directly and
 * releases each handle with g_object_unref.
 */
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
        /// <summary>
        /// Where the tests place MSI files, Setup.xml and Library Manager content.
        /// </summary>
        protected readonly string Dir;
        protected readonly string Products;

        protected InstallerTest()
        {
            Dir = NewDir();
            Products = NewDir();
            // Set in every constructor before the test builds a Setup, because the variable
            // belongs to the whole process.
            Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", Products);
        }

        public void Dispose()
        {
            // Recursive, so everything a test wrote, logs included, goes with the folders.
            Directory.Delete(Dir, true);
            Directory.Delete(Products, true);
        }

        protected static string NewDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call names a new folder.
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
            // The product has a directory and one feature but no components, so the package
            // carries no files.
            File.WriteAllText(wxs, "<?xml version=\"1.0\"?><Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">"
                + $"<Product Id=\"{code}\" Name=\"{name}\" Version=\"{version}\" Manufacturer=\"{manufacturer}\" UpgradeCode=\"{upgrade}\" Language=\"1033\">"
                + "<Package Compressed=\"yes\"/><Property Id=\"VERSION\" Value=\"1\"/><Property Id=\"BUILD\" Value=\"1\"/>"
                + "<Directory Id=\"TARGETDIR\" Name=\"SourceDir\"/><Feature Id=\"F\" Level=\"1\"/></Product></Wix>");
            string msi = Path.Combine(dir, fileName);
            // arch goes to wixl's -a switch; the paths are quoted in case they hold spaces.
            Run("wixl", $"-a {arch} -o \"{msi}\" \"{wxs}\"");
            // Leaves only the built MSI in dir, which matters where a test moves every file of a
            // folder.
            File.Delete(wxs);
            return msi;
        }

        protected static void Run(string program, string arguments)
        {
            // Only standard error is redirected, to put it in the failure message; standard output
            // goes to the console.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Reading to the end before WaitForExit keeps a child that fills the pipe from
                // waiting forever on its write.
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
            // The codes are kept without braces, so the braces are added here.
            return new WixToolset.Dtf.WindowsInstaller.ProductInstallation("{" + code + "}").IsInstalled;
        }
    }
}

namespace SetupBootstrapper.Tests
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Patch files (.msp) made with libmsi: MsiPatchMetadata and the summary that names the target
    /// product codes (Template) and the transforms (LastSavedBy).
    /// </summary>
    static class Msp
    {
        private const string Lib = "libmsi.so.0";
        [DllImport(Lib)] static extern IntPtr libmsi_database_new(string path, uint flags, IntPtr persist, IntPtr error);
        [DllImport(Lib)] static extern IntPtr libmsi_query_new(IntPtr database, string sql, IntPtr error);
        [DllImport(Lib)] static extern bool libmsi_query_execute(IntPtr query, IntPtr record, IntPtr error);
        [DllImport(Lib)] static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Lib)] static extern bool libmsi_record_set_string(IntPtr record, uint field, string value);
        [DllImport(Lib)] static extern IntPtr libmsi_summary_info_new(IntPtr database, uint updateCount, IntPtr error);
        [DllImport(Lib)] static extern bool libmsi_summary_info_set_string(IntPtr summaryInfo, int property, string value, IntPtr error);
        [DllImport(Lib)] static extern bool libmsi_summary_info_persist(IntPtr summaryInfo, IntPtr error);
        [DllImport(Lib)] static extern bool libmsi_database_commit(IntPtr database, IntPtr error);
        [DllImport("libgobject-2.0.so.0")] static extern void g_object_unref(IntPtr obj);

        /// <summary>
        /// Runs one statement; values are bound as strings to record fields 1 to n, and without
        /// values no record is made and IntPtr.Zero is passed.
        /// </summary>
        static void Sql(IntPtr database, string sql, params string[] values)
        {
            IntPtr query = libmsi_query_new(database, sql, IntPtr.Zero);
            IntPtr record = IntPtr.Zero;
            if (values.Length > 0)
            {
                record = libmsi_record_new((uint)values.Length);
                for (int i = 0; i < values.Length; i++) libmsi_record_set_string(record, (uint)i + 1, values[i]);
            }
            libmsi_query_execute(query, record, IntPtr.Zero);
            if (record != IntPtr.Zero) g_object_unref(record);
            g_object_unref(query);
        }

        /// <summary>
        /// targets: "{CODE}"; transforms: "1_0_0To1_1_0;#1_0_0To1_1_0"; metadata: property, value, ...
        /// (none: no MsiPatchMetadata table)
        /// </summary>
        public static void Make(string file, string targets, string transforms, params string[] metadata)
        {
            IntPtr db = libmsi_database_new(file, 2 | 8, IntPtr.Zero, IntPtr.Zero); // CREATE | PATCH
            // The key is Company plus Property, and the inserts leave Company empty.
            if (metadata.Length > 0) Sql(db, "CREATE TABLE `MsiPatchMetadata` (`Company` CHAR(72), `Property` CHAR(72) NOT NULL, `Value` CHAR(0) NOT NULL PRIMARY KEY `Company`, `Property`)");
            // The metadata is read as property, value pairs, so four arguments give two rows.
            for (int i = 0; i < metadata.Length; i += 2) Sql(db, "INSERT INTO `MsiPatchMetadata` (`Property`, `Value`) VALUES (?, ?)", metadata[i], metadata[i + 1]);
            IntPtr si = libmsi_summary_info_new(db, 10, IntPtr.Zero);
            libmsi_summary_info_set_string(si, 2, "Patch", IntPtr.Zero);
            libmsi_summary_info_set_string(si, 7, targets, IntPtr.Zero);
            libmsi_summary_info_set_string(si, 8, transforms, IntPtr.Zero);
            // Each call stores a new braced, upper-case GUID, so no two patches share it.
            libmsi_summary_info_set_string(si, 9, Guid.NewGuid().ToString("B").ToUpperInvariant(), IntPtr.Zero);
            // The summary is persisted before the commit, and the handles are released only after
            // the data is stored.
            libmsi_summary_info_persist(si, IntPtr.Zero);
            g_object_unref(si);
            libmsi_database_commit(db, IntPtr.Zero);
            g_object_unref(db);
        }
    }
}
