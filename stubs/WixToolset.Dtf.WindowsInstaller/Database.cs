// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. Databases are read with libmsi.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// An installer database (.msi, .msp, .mst) opened for queries.
    /// </summary>
    public class Database : IDisposable
    {
        internal IntPtr handle;

        /// <summary>
        /// opens the database; the stand-in has no members that write, so every mode only reads.
        /// A .msp file is opened as a patch, as Windows Installer needs it.
        /// </summary>
        public Database(string filePath, DatabaseOpenMode mode)
        {
            bool patch = string.Equals(Path.GetExtension(filePath), ".msp", StringComparison.OrdinalIgnoreCase);
            handle = LibMsi.OpenDatabase(filePath, LibMsi.FlagReadOnly | (patch ? LibMsi.FlagPatch : 0));
        }

        /// <summary>
        /// the summary information of the database
        /// </summary>
        public SummaryInfo SummaryInfo
        {
            get { return new SummaryInfo(handle); }
        }

        /// <summary>
        /// runs the query with the record's fields for its ? markers
        /// </summary>
        /// <returns>all fields of all rows in order: int for integer columns, string otherwise</returns>
        public IList ExecuteQuery(string sql, Record record)
        {
            return new ArrayList(values(sql, record).ToArray());
        }

        /// <summary>
        /// runs the query with the record's fields for its ? markers
        /// </summary>
        /// <returns>the first field of the first row</returns>
        public object ExecuteScalar(string sql, Record record)
        {
            foreach (object value in values(sql, record))
            {
                return value;
            }
            throw new InstallerException(259, "No more data is available: " + sql);
        }

        public void Close()
        {
            if (handle != IntPtr.Zero)
            {
                LibMsi.g_object_unref(handle);
                handle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// the field values of the query's rows, one row after the other (a null integer is null,
        /// a null string "")
        /// </summary>
        private IEnumerable<object> values(string sql, Record record)
        {
            IntPtr error = IntPtr.Zero;
            IntPtr query = LibMsi.libmsi_query_new(handle, sql, ref error);
            LibMsi.Check(ref error, 1615, "SQL query syntax invalid or unsupported: " + sql);
            if (query == IntPtr.Zero) throw new InstallerException(1615, "SQL query syntax invalid or unsupported: " + sql);
            try
            {
                IntPtr parameters = record == null ? IntPtr.Zero : record.ToNative();
                LibMsi.libmsi_query_execute(query, parameters, ref error);
                if (parameters != IntPtr.Zero) LibMsi.g_object_unref(parameters);
                LibMsi.Check(ref error, 1627, "Function failed during execution: " + sql);

                // column types are texts like "s72", "L0", "i2", "I4": i and I are integers
                IntPtr types = LibMsi.libmsi_query_get_column_info(query, 1, ref error);
                LibMsi.Check(ref error, 1627, "Function failed during execution: " + sql);
                uint count = LibMsi.libmsi_record_get_field_count(types);
                var isInt = new bool[count + 1];
                for (uint i = 1; i <= count; i++)
                {
                    isInt[i] = LibMsi.RecordString(types, i).StartsWith("i", StringComparison.OrdinalIgnoreCase);
                }
                LibMsi.g_object_unref(types);

                while (true)
                {
                    IntPtr row = LibMsi.libmsi_query_fetch(query, ref error);
                    LibMsi.Check(ref error, 1627, "Function failed during execution: " + sql);
                    if (row == IntPtr.Zero) break;
                    var fields = new object[count];
                    for (uint i = 1; i <= count; i++)
                    {
                        if (!isInt[i]) fields[i - 1] = LibMsi.RecordString(row, i);
                        else if (!LibMsi.libmsi_record_is_null(row, i)) fields[i - 1] = LibMsi.libmsi_record_get_int(row, i);
                    }
                    LibMsi.g_object_unref(row);
                    foreach (object field in fields)
                    {
                        yield return field;
                    }
                }
            }
            finally
            {
                LibMsi.g_object_unref(query);
            }
        }
    }
}
