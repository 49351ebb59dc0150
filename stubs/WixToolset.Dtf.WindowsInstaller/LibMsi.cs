// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. This file reaches Debian's libmsi.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WixToolset.Dtf.WindowsInstaller
{
    /// <summary>
    /// The calls into libmsi (and glib for freeing what it returns). Every GError becomes an
    /// InstallerException with the Windows Installer code the caller names.
    /// </summary>
    internal static class LibMsi
    {
        private const string Msi = "libmsi.so.0";
        private const string GObject = "libgobject-2.0.so.0";
        private const string GLib = "libglib-2.0.so.0";

        internal const uint FlagReadOnly = 1 << 0;
        internal const uint FlagCreate = 1 << 1;
        internal const uint FlagTransact = 1 << 2;
        internal const uint FlagPatch = 1 << 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct GError
        {
            public uint Domain;
            public int Code;
            public IntPtr Message;
        }

        [DllImport(Msi)] internal static extern IntPtr libmsi_database_new([MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint flags, IntPtr persist, ref IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_new(IntPtr database, [MarshalAs(UnmanagedType.LPUTF8Str)] string query, ref IntPtr error);
        [DllImport(Msi)] internal static extern bool libmsi_query_execute(IntPtr query, IntPtr record, ref IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_fetch(IntPtr query, ref IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_query_get_column_info(IntPtr query, int info, ref IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Msi)] internal static extern uint libmsi_record_get_field_count(IntPtr record);
        [DllImport(Msi)] internal static extern bool libmsi_record_is_null(IntPtr record, uint field);
        [DllImport(Msi)] internal static extern int libmsi_record_get_int(IntPtr record, uint field);
        [DllImport(Msi)] internal static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);
        [DllImport(Msi)] internal static extern bool libmsi_record_set_int(IntPtr record, uint field, int value);
        [DllImport(Msi)] internal static extern bool libmsi_record_set_string(IntPtr record, uint field, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(Msi)] internal static extern IntPtr libmsi_summary_info_new(IntPtr database, uint updateCount, ref IntPtr error);
        [DllImport(Msi)] internal static extern int libmsi_summary_info_get_property_type(IntPtr summaryInfo, int property, ref IntPtr error);
        [DllImport(Msi)] internal static extern IntPtr libmsi_summary_info_get_string(IntPtr summaryInfo, int property, ref IntPtr error);
        [DllImport(Msi)] internal static extern int libmsi_summary_info_get_int(IntPtr summaryInfo, int property, ref IntPtr error);
        [DllImport(GObject)] internal static extern void g_object_unref(IntPtr obj);
        [DllImport(GLib)] private static extern void g_error_free(IntPtr error);
        [DllImport(GLib)] private static extern void g_free(IntPtr memory);

        /// <summary>
        /// opens a database with the libmsi flags
        /// </summary>
        /// <returns>the LibmsiDatabase</returns>
        internal static IntPtr OpenDatabase(string path, uint flags)
        {
            if (!File.Exists(path))
            {
                throw new InstallerException(1619, "This installation package could not be opened. Verify that the package exists and that you can access it: " + path);
            }
            IntPtr error = IntPtr.Zero;
            IntPtr database = libmsi_database_new(path, flags, IntPtr.Zero, ref error);
            // libmsi returns no GError when the file is no Windows Installer storage at all
            string reason = TakeError(ref error);
            if (database == IntPtr.Zero)
            {
                throw new InstallerException(1620, "This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package: " + path + (reason == null ? "" : " (" + reason + ")"));
            }
            return database;
        }

        /// <summary>
        /// throws an InstallerException with the code when error is set
        /// </summary>
        internal static void Check(ref IntPtr error, int errorCode, string what)
        {
            string reason = TakeError(ref error);
            if (reason != null)
            {
                throw new InstallerException(errorCode, what + ": " + reason);
            }
        }

        /// <summary>
        /// the message of a GError (null for none), which is freed and cleared
        /// </summary>
        internal static string TakeError(ref IntPtr error)
        {
            if (error == IntPtr.Zero) return null;
            var e = (GError)Marshal.PtrToStructure(error, typeof(GError));
            string message = Utf8(e.Message) + " (" + e.Code + ")";
            g_error_free(error);
            error = IntPtr.Zero;
            return message;
        }

        /// <summary>
        /// a string field of a record ("" for null), freeing libmsi's copy
        /// </summary>
        internal static string RecordString(IntPtr record, uint field)
        {
            IntPtr text = libmsi_record_get_string(record, field);
            string value = Utf8(text) ?? "";
            g_free(text);
            return value;
        }

        /// <summary>
        /// a NUL-terminated UTF-8 string
        /// </summary>
        internal static string Utf8(IntPtr text)
        {
            if (text == IntPtr.Zero) return null;
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
