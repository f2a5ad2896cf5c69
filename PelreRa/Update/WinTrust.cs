/*
 * Asks Windows whether a file's embedded Authenticode signature verifies. VerifyEmbeddedSignature
 * builds a WinTrustData that points at an unmanaged copy of a WinTrustFileInfo naming the file. It
 * passes that to WinVerifyTrust with the generic verify action, then frees the copy on dispose.
 * The call shows no UI, does no revocation checks and keeps no state between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace PelreRa.Update
{
    // Checks a file's embedded Authenticode signature with the Windows WinVerifyTrust API.
    internal static class WinTrust
    {
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Passed as hwnd, this value tells WinVerifyTrust that there is no interactive user, so no
        /// window is shown.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustFileInfo
        {
            /// <summary>
            /// Field order and types must match the native WINTRUST_FILE_INFO, and cbStruct gives
            /// the API its size.
            /// </summary>
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WinTrustData : IDisposable
        {
            /// <summary>
            /// Field order and types must match the native WINTRUST_DATA. The API reads cbStruct to
            /// know which fields are present.
            /// </summary>
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public int dwUIChoice = 2;           // WTD_UI_NONE
            public int fdwRevocationChecks = 0;  // WTD_REVOKE_NONE
            public int dwUnionChoice = 1;        // WTD_CHOICE_FILE
            public IntPtr pFile;
            public int dwStateAction = 0;        // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData = IntPtr.Zero;
            public string pwszURLReference = null;
            public int dwProvFlags = 0x1000;     // WTD_SAFER_FLAG
            public int dwUIContext = 0;

            public WinTrustData(string fileName)
            {
                pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // Passing false is correct because the block is freshly allocated, so there is no
                // old content to destroy. The path string is marshaled into separate unmanaged
                // memory, which Dispose releases through DestroyStructure before freeing the
                // block.
                Marshal.StructureToPtr(new WinTrustFileInfo { pcwszFilePath = fileName }, pFile, false);
            }

            public void Dispose()
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(pFile);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        public static bool VerifyEmbeddedSignature(string fileName)
        {
            using (WinTrustData data = new WinTrustData(fileName))
            {
                // Only a zero result counts as verified. Any other value, such as for an unsigned
                // file or a failed chain, gives false.
                return WinVerifyTrust(INVALID_HANDLE_VALUE, WINTRUST_ACTION_GENERIC_VERIFY_V2, data) == 0;
            }
        }
    }
}
