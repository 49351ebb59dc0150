// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// The values for the ? markers of a query, in order.
    /// </summary>
    public class Record
    {
        private readonly object[] fields;

        /// <summary>
        /// a record of fieldCount null fields
        /// </summary>
        public Record(int fieldCount)
        {
            fields = new object[fieldCount];
        }

        /// <summary>
        /// a record of the given int or string fields
        /// </summary>
        public Record(params object[] fields)
        {
            this.fields = (object[])fields.Clone();
        }

        /// <summary>
        /// a libmsi record with the same fields (IntPtr.Zero for an empty record)
        /// </summary>
        internal IntPtr ToNative()
        {
            if (fields.Length == 0) return IntPtr.Zero;
            IntPtr record = LibMsi.libmsi_record_new((uint)fields.Length);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] is int)
                {
                    LibMsi.libmsi_record_set_int(record, (uint)i + 1, (int)fields[i]);
                }
                else if (fields[i] != null)
                {
                    LibMsi.libmsi_record_set_string(record, (uint)i + 1, fields[i].ToString());
                }
            }
            return record;
        }
    }
}
