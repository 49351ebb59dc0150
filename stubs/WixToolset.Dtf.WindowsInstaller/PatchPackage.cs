// Stand-in for Windows Installer (msi.dll / the WixToolset.Dtf.WindowsInstaller package), used where
// that is not available. On Windows the real package replaces it. libmsi lists a patch's embedded
// transforms in _Storages but cannot read their data, so they are copied out with libgsf, the
// storage library libmsi itself uses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WixToolset.Dtf.WindowsInstaller.Package
{
    /// <summary>
    /// A patch package (.msp) and the transforms it carries.
    /// </summary>
    public class PatchPackage : Database
    {
        private const string Gsf = "libgsf-1.so.114";

        [DllImport(Gsf)] private static extern IntPtr gsf_input_stdio_new([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, ref IntPtr error);
        [DllImport(Gsf)] private static extern IntPtr gsf_infile_msole_new(IntPtr source, ref IntPtr error);
        [DllImport(Gsf)] private static extern IntPtr gsf_infile_child_by_name(IntPtr infile, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Gsf)] private static extern int gsf_infile_num_children(IntPtr infile);
        [DllImport(Gsf)] private static extern IntPtr gsf_infile_name_by_index(IntPtr infile, int i);
        [DllImport(Gsf)] private static extern IntPtr gsf_infile_child_by_index(IntPtr infile, int i);
        [DllImport(Gsf)] private static extern bool gsf_infile_msole_get_class_id(IntPtr infile, byte[] classId);
        [DllImport(Gsf)] private static extern IntPtr gsf_output_stdio_new([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, ref IntPtr error);
        [DllImport(Gsf)] private static extern IntPtr gsf_outfile_msole_new(IntPtr sink);
        [DllImport(Gsf)] private static extern bool gsf_outfile_msole_set_class_id(IntPtr outfile, byte[] classId);
        [DllImport(Gsf)] private static extern IntPtr gsf_outfile_new_child(IntPtr outfile, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, bool isDirectory);
        [DllImport(Gsf)] private static extern bool gsf_input_copy(IntPtr input, IntPtr output);
        [DllImport(Gsf)] private static extern bool gsf_output_close(IntPtr output);

        private readonly string packagePath;

        public PatchPackage(string packagePath)
            : base(packagePath, DatabaseOpenMode.ReadOnly)
        {
            this.packagePath = packagePath;
        }

        /// <summary>
        /// the transform names from the summary LastSavedBy, without empty and '#' entries
        /// </summary>
        public string[] GetTransforms()
        {
            var transforms = new List<string>();
            foreach (string transform in SummaryInfo.LastSavedBy.Split(';', ':'))
            {
                if (transform.Length != 0 && !transform.StartsWith("#", StringComparison.Ordinal)) transforms.Add(transform);
            }
            return transforms.ToArray();
        }

        /// <summary>
        /// writes the embedded transform (a sub-storage of the patch) to extractFile as a
        /// transform file of its own
        /// </summary>
        public void ExtractTransform(string transform, string extractFile)
        {
            // throws 259 when the patch has no such storage
            ExecuteScalar("SELECT `Name` FROM `_Storages` WHERE `Name` = ?", new Record(transform));

            IntPtr error = IntPtr.Zero;
            IntPtr input = gsf_input_stdio_new(packagePath, ref error);
            LibMsi.Check(ref error, 1620, "The patch could not be opened");
            IntPtr patch = gsf_infile_msole_new(input, ref error);
            LibMsi.g_object_unref(input);
            LibMsi.Check(ref error, 1620, "The patch could not be opened");
            IntPtr storage = gsf_infile_child_by_name(patch, transform);
            IntPtr output = gsf_output_stdio_new(extractFile, ref error);
            LibMsi.Check(ref error, 1627, "The transform file could not be written");
            IntPtr file = gsf_outfile_msole_new(output);
            LibMsi.g_object_unref(output);
            try
            {
                if (!copy(storage, file)) throw new InstallerException(1627, "The transform " + transform + " could not be extracted to " + extractFile);
            }
            finally
            {
                gsf_output_close(file);
                LibMsi.g_object_unref(file);
                LibMsi.g_object_unref(storage);
                LibMsi.g_object_unref(patch);
            }
        }

        /// <summary>
        /// copies a storage's class id, streams and sub-storages
        /// </summary>
        private static bool copy(IntPtr source, IntPtr target)
        {
            var classId = new byte[16];
            bool ok = gsf_infile_msole_get_class_id(source, classId) && gsf_outfile_msole_set_class_id(target, classId);
            for (int i = 0; ok && i < gsf_infile_num_children(source); i++)
            {
                IntPtr child = gsf_infile_child_by_index(source, i);
                // a stream has no children (-1), a storage has zero or more
                bool isStorage = gsf_infile_num_children(child) >= 0;
                IntPtr childTarget = gsf_outfile_new_child(target, LibMsi.Utf8(gsf_infile_name_by_index(source, i)), isStorage);
                ok = isStorage ? copy(child, childTarget) : gsf_input_copy(child, childTarget);
                gsf_output_close(childTarget);
                LibMsi.g_object_unref(childTarget);
                LibMsi.g_object_unref(child);
            }
            return ok;
        }
    }
}
