/*
 * Asks Windows, through a direct call to WinVerifyTrust in wintrust.dll, whether a file on disk
 * carries a valid Authenticode signature. IsSigned places a file-info struct in unmanaged memory
 * and points the trust-data struct at it. A zero result counts as signed. On other platforms, or
 * if anything throws, the file is reported as unsigned.
 */
using System.Runtime.InteropServices;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Windows Authenticode/WinVerifyTrust — indirilen kurulum dosyası geçerli bir Authenticode
/// imzası taşıyor mu?
/// </summary>
public static class Authenticode
{
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO layout exactly. cbStruct
        /// gets the marshalled size, which the native side uses to recognise the struct.
        /// </summary>
        public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public nint hFile; public nint pgKnownSubject;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData;
        public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
        public nint pFile; public uint dwStateAction; public nint hWVTStateData;
        public nint pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings;
    }

    public static bool IsSigned(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Only the path is set here, so hFile and pgKnownSubject stay zero.
        var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        // WINTRUST_DATA holds the file info only as a raw pointer, so the struct is copied into
        // unmanaged memory. The finally block frees it on every exit path.
        var fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fi, fiPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2u,               // WTD_UI_NONE
                fdwRevocationChecks = 0u,      // WTD_REVOKE_NONE
                dwUnionChoice = 1u,            // WTD_CHOICE_FILE
                pFile = fiPtr,
                dwProvFlags = 0x80u            // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Any non-zero result counts as not signed, including an untrusted or unsigned file.
            var hr = WinVerifyTrust(0, ref action, ref data);
            return hr == 0;
        }
        catch { return false; }
        finally { Marshal.FreeHGlobal(fiPtr); }
    }
}
