using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SetupBootstrapper
{
    public static class Util
    {
        /// <summary>
        /// A non-empty, rooted path without invalid characters; whether it exists is not checked.
        /// </summary>
        public static bool IsValidFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            return Path.IsPathRooted(path);
        }

        /// <summary>
        /// Trims surrounding quotes and resolves a relative path against the current folder.
        /// </summary>
        public static string ConvertPath(string path)
        {
            path = path.Trim('"');
            if (path == "" || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(path))
            {
                return path;
            }
            return Path.Combine(Directory.GetCurrentDirectory(), path);
        }

        public static string ReverseString(string text)
        {
            return new string(text.Reverse().ToArray());
        }

        /// <summary>
        /// Adds start and end where the text does not already have them.
        /// </summary>
        public static string SurroundWith(string text, string start, string end)
        {
            if (!text.StartsWith(start)) text = start + text;
            if (!text.EndsWith(end)) text += end;
            return text;
        }

        /// <summary>
        /// The leading digits and dots of a text ('_' counts as a dot), so "1.2.3 beta" and "1_2_3" give 1.2.3.
        /// </summary>
        public static Version GetVersionFromString(string text)
        {
            string digits = Regex.Match(text.Replace('_', '.'), @"^\d+(\.\d+)*").Value;
            if (digits == "") digits = "0";
            if (!digits.Contains(".")) digits += ".0";
            return new Version(digits);
        }

        /// <summary>
        /// Drops the platform suffix before ".msi": App_64bit.msi, App_32bit.msi, App_Arm64.msi and App_Arm64EC.msi give App.msi.
        /// </summary>
        public static string RemovePlatformExtension(string file)
        {
            foreach (string suffix in new[] { "_64bit", "_32bit", "_Arm64EC", "_Arm64" })
            {
                if (file.EndsWith(suffix + ".msi"))
                {
                    return file.Substring(0, file.Length - suffix.Length - 4) + ".msi";
                }
            }
            return file;
        }
    }
}
