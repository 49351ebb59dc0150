/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust API. IsTrusted builds
 * a WINTRUST_FILE_INFO for the path, wraps it in a WINTRUST_DATA, copies the action GUID and that
 * data into HGlobal blocks owned by UnmanagedPointer, and treats a zero return as trusted.
 * UnmanagedPointer frees its block on Dispose or, failing that, in its finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace SetupBootstrapper
{
        internal static class AuthenticodeTools
        {
            /// <summary>
            /// PreserveSig keeps the raw status as the return value instead of turning it into an
            /// exception.
            /// </summary>
            [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
            static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

            /// <summary>
            /// The using blocks end in reverse order, so both unmanaged blocks are freed before
            /// fileInfo is disposed, and all of them only after the native call has returned.
            /// </summary>
            private static uint WinVerifyTrust(string fileName)
            {
                Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
                uint result = 0;
                using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
                using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
                using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
                {
                    WINTRUST_DATA wdata = new WINTRUST_DATA(fileInfo);
                    IntPtr pGuid = guidPtr;
                    IntPtr pData = wvtDataPtr;
                    // The native call reads the action GUID and the trust data through pointers,
                    // so both are copied into the allocated memory first.
                    Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                    Marshal.StructureToPtr(wdata, pData, true);
                    result= WinVerifyTrust(IntPtr.Zero, pGuid, pData);
                }
            // Zero means the signature verified; any other value is the error status.
            return result;
        }

        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0;
        }
    }

    struct WINTRUST_FILE_INFO : System.IDisposable
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public System.IntPtr hFile;
        public System.IntPtr pgKnownSubject;
        public WINTRUST_FILE_INFO(string fileName, System.Guid subject)
        {

            // cbStruct passes the marshalled size of this struct to the native side as the
            // structure size.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;
            // The only caller passes Guid.Empty, so pgKnownSubject stays zero and Dispose has
            // nothing to free.
            if (subject != System.Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = System.IntPtr.Zero;
            }
            hFile = System.IntPtr.Zero;
        }
        public void Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != System.IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(System.Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA layout for a file check: no UI, no revocation check, file
    /// choice, with pFile pointing at a marshalled copy of the file info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public System.IntPtr pPolicyCallbackData;
        public System.IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public System.IntPtr pFile;
        public uint dwStateAction;
        public System.IntPtr hWVTStateData;
        public System.IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public System.IntPtr pSignatureSettings;
        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = System.IntPtr.Zero;
            pSIPClientData = System.IntPtr.Zero;
            // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE
            dwUIChoice = 2;
            fdwRevocationChecks = 0;
            dwUnionChoice = 1;
            // pFile gets its own HGlobal copy of fileInfo; fDeleteOld is false because the block
            // is freshly allocated and holds no earlier structure.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = 0;
            hWVTStateData = System.IntPtr.Zero;
            pwszURLReference = System.IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = 0;
            pSignatureSettings = System.IntPtr.Zero;
        }
    }

    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

/// <summary>
/// Owns one unmanaged pointer and frees it with the routine matching the AllocMethod it was created
/// with.
/// </summary>
sealed class UnmanagedPointer : IDisposable
{
    private IntPtr m_ptr;
    private AllocMethod m_meth;
    internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
    {
        m_meth = method;
        m_ptr = ptr;
    }
    /// <summary>
    /// Finalizer path for when Dispose was not called; disposing false skips SuppressFinalize.
    /// </summary>
    ~UnmanagedPointer()
    {
        Dispose(false);
    }
    private void Dispose(bool disposing)
    {
        if (m_ptr != IntPtr.Zero)
        {
            if (m_meth == AllocMethod.HGlobal)
            {
                Marshal.FreeHGlobal(m_ptr);
            }
            else if (m_meth == AllocMethod.CoTaskMem)
            {
                Marshal.FreeCoTaskMem(m_ptr);
            }
            // Zeroing the pointer makes a second Dispose a no-op.
            m_ptr = IntPtr.Zero;
        }
        if (disposing)
        {
            GC.SuppressFinalize(this);
        }
    }
    public void Dispose()
    {
        Dispose(true);
    }
    /// <summary>
    /// Hands out the raw pointer without giving up ownership; the pointer is only valid until this
    /// object is disposed.
    /// </summary>
    public static implicit operator IntPtr(UnmanagedPointer ptr)
    {
        return ptr.m_ptr;
    }
}
}
