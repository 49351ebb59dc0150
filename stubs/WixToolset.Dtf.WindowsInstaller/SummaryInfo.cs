// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. Summary info is read with libmsi.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// The summary information of an installer database, patch or transform.
    /// </summary>
    public class SummaryInfo : IDisposable
    {
        /// <summary>
        /// the file opened by the path constructor, held until Dispose as Windows Installer does
        /// </summary>
        private IntPtr database;
        private string template;
        private string lastSavedBy;
        private string revisionNumber;
        private int characterCount;

        /// <summary>
        /// reads the summary information of the file (.msi, .msp or .mst); the stand-in has no
        /// setters, so enableWrite changes nothing
        /// </summary>
        public SummaryInfo(string packagePath, bool enableWrite)
        {
            database = LibMsi.OpenDatabase(packagePath, LibMsi.FlagReadOnly);
            try
            {
                read(database);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal SummaryInfo(IntPtr database)
        {
            read(database);
        }

        /// <summary>
        /// platform and languages of a package ("x64;1033"), the target product codes of a patch
        /// </summary>
        public string Template
        {
            get { return template; }
        }

        /// <summary>
        /// the transform names of a patch ("1_0_0To1_1_0;#1_0_0To1_1_0")
        /// </summary>
        public string LastSavedBy
        {
            get { return lastSavedBy; }
        }

        /// <summary>
        /// the package code of a package or patch; product codes, versions and upgrade code of a
        /// transform
        /// </summary>
        public string RevisionNumber
        {
            get { return revisionNumber; }
        }

        /// <summary>
        /// the validation flags of a transform (upper 16 bits) and its error conditions
        /// </summary>
        public int CharacterCount
        {
            get { return characterCount; }
        }

        public void Dispose()
        {
            if (database != IntPtr.Zero)
            {
                LibMsi.g_object_unref(database);
                database = IntPtr.Zero;
            }
        }

        private void read(IntPtr database)
        {
            IntPtr error = IntPtr.Zero;
            IntPtr summaryInfo = LibMsi.libmsi_summary_info_new(database, 0, ref error);
            LibMsi.Check(ref error, 1620, "The summary information could not be read");
            try
            {
                template = (property(summaryInfo, 7) as string) ?? "";
                lastSavedBy = (property(summaryInfo, 8) as string) ?? "";
                revisionNumber = (property(summaryInfo, 9) as string) ?? "";
                characterCount = (property(summaryInfo, 16) as int?) ?? 0;
            }
            finally
            {
                LibMsi.g_object_unref(summaryInfo);
            }
        }

        /// <summary>
        /// a property as string or int, null when it is empty
        /// </summary>
        private static object property(IntPtr summaryInfo, int id)
        {
            IntPtr error = IntPtr.Zero;
            // libmsi fills in a value only when the property has the asked type
            int type = LibMsi.libmsi_summary_info_get_property_type(summaryInfo, id, ref error);
            LibMsi.Check(ref error, 1627, "The summary information property " + id + " could not be read");
            object value = null;
            if (type == 1)
            {
                value = LibMsi.libmsi_summary_info_get_int(summaryInfo, id, ref error);
            }
            else if (type == 2)
            {
                value = LibMsi.Utf8(LibMsi.libmsi_summary_info_get_string(summaryInfo, id, ref error));
            }
            LibMsi.Check(ref error, 1627, "The summary information property " + id + " could not be read");
            return value;
        }
    }
}
