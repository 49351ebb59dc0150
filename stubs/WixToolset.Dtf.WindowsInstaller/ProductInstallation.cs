// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. Installed products are small text
// files in the folder that MSI_STANDIN_DIR names (else msi-standin in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// A product as the installer has it registered.
    /// </summary>
    public class ProductInstallation
    {
        private readonly string productCode;

        public ProductInstallation(string productCode)
        {
            this.productCode = productCode;
        }

        /// <summary>
        /// every installed product
        /// </summary>
        public static IEnumerable<ProductInstallation> AllProducts
        {
            get { return ProductStore.All().Select(p => new ProductInstallation(p["ProductCode"])).ToList(); }
        }

        /// <summary>
        /// the installed products with the upgrade code
        /// </summary>
        public static IEnumerable<ProductInstallation> GetRelatedProducts(string upgradeCode)
        {
            return ProductStore.All()
                .Where(p => string.Equals(p["UpgradeCode"], upgradeCode, StringComparison.OrdinalIgnoreCase))
                .Select(p => new ProductInstallation(p["ProductCode"])).ToList();
        }

        public string ProductCode
        {
            get { return productCode; }
        }

        public bool IsInstalled
        {
            get { return ProductStore.Read(productCode) != null; }
        }

        /// <summary>
        /// the product name (null when not installed)
        /// </summary>
        public string ProductName
        {
            get { return value("ProductName"); }
        }

        /// <summary>
        /// the product version (null when not installed)
        /// </summary>
        public Version ProductVersion
        {
            get
            {
                Version version;
                return Version.TryParse(value("ProductVersion"), out version) ? version : null;
            }
        }

        /// <summary>
        /// the folder given as INSTALLDIR or TARGETDIR at installation ("" when none was given)
        /// </summary>
        public string InstallLocation
        {
            get { return value("InstallLocation"); }
        }

        /// <summary>
        /// S-1-5-18 for a per-machine installation, else the installing user's id
        /// </summary>
        public string UserSid
        {
            get { return value("UserSid"); }
        }

        private string value(string key)
        {
            Dictionary<string, string> product = ProductStore.Read(productCode);
            string text;
            return product != null && product.TryGetValue(key, out text) ? text : null;
        }
    }

    /// <summary>
    /// The registered products: one file "{PRODUCT-CODE}.txt" a product, with lines key=value
    /// (ProductCode, ProductName, ProductVersion, UpgradeCode, InstallLocation, UserSid, Patches
    /// as ';'-separated patch files). It is read at every call.
    /// </summary>
    internal static class ProductStore
    {
        internal static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("MSI_STANDIN_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "msi-standin") : folder;
            }
        }

        /// <summary>
        /// the product's values, null when it is not installed; the code is compared ignoring case
        /// </summary>
        internal static Dictionary<string, string> Read(string productCode)
        {
            if (string.IsNullOrEmpty(productCode)) return null;
            string file = fileOf(productCode);
            return File.Exists(file) ? parse(file) : null;
        }

        internal static List<Dictionary<string, string>> All()
        {
            if (!Directory.Exists(Folder)) return new List<Dictionary<string, string>>();
            return Directory.GetFiles(Folder, "*.txt").Select(parse).ToList();
        }

        internal static void Write(Dictionary<string, string> product)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(fileOf(product["ProductCode"]), product.Select(p => p.Key + "=" + p.Value));
        }

        internal static void Remove(string productCode)
        {
            File.Delete(fileOf(productCode));
        }

        private static string fileOf(string productCode)
        {
            return Path.Combine(Folder, productCode.ToUpperInvariant() + ".txt");
        }

        private static Dictionary<string, string> parse(string file)
        {
            var product = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int split = line.IndexOf('=');
                if (split > 0) product[line.Substring(0, split)] = line.Substring(split + 1);
            }
            return product;
        }
    }
}
