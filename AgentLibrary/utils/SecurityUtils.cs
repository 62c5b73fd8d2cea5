/*
 * Computes a file's SHA-256 and checks the Authenticode signatures of an agent executable and of
 * this library through a P/Invoke call to WinVerifyTrust. VerifyFiles resolves the executable
 * beside the library's own location and checks both files in turn. VerifySignature copies the
 * native WINTRUST_FILE_INFO into unmanaged memory, points a WINTRUST_DATA at it, and turns the
 * return code into an error message or null. Any exception during a check, including a failed load
 * of wintrust.dll, becomes an error message rather than escaping.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AgentLibrary.ApplicationData;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Checks the agent files' Authenticode signatures with Windows' WinVerifyTrust. A file that
    /// is unsigned, tampered with, or cannot be checked (no wintrust.dll) fails.
    /// </summary>
    public static class SecurityUtils
    {
        public static string SHA256CheckSum(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                // BitConverter yields dash-separated uppercase pairs; removing the dashes and
                // lowering gives 64 lowercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool VerifyServiceAgentFileSignature(out string error)
        {
            return VerifyFiles(out error, ServiceData.ExeName);
        }

        public static bool VerifySSPEAgentFileSignature(out string error)
        {
            return VerifyFiles(out error, "PAM360SSPE.exe");
        }

        /// <summary>Checks the program and this library, which ship together in the installation folder.</summary>
        private static bool VerifyFiles(out string error, string exeName)
        {
            string library = typeof(SecurityUtils).Assembly.Location;
            // The executable is checked before the library, and the loop returns at the first
            // failure, so a bad executable leaves the library unchecked.
            foreach (string file in new[] { Path.Combine(Path.GetDirectoryName(library), exeName), library })
            {
                error = VerifySignature(file);
                if (error != null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, error);
                    return false;
                }
            }
            // error is an out parameter, so every path assigns it; it is null only when both files
            // passed.
            error = null;
            return true;
        }

        /// <summary>Null when the file's signature is valid and trusted, else the reason.</summary>
        private static string VerifySignature(string file)
        {
            try
            {
                // cbStruct tells the API the size of the structure it was given. pcwszFilePath is
                // marshalled as a UTF-16 string because of the struct's CharSet.
                var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = file };
                // WINTRUST_DATA holds only a pointer to the file info, so the struct is copied
                // into unmanaged memory that stays valid through the call.
                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    var data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        dwUIChoice = 2, // WTD_UI_NONE
                        fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                        dwUnionChoice = 1, // WTD_CHOICE_FILE
                        pFile = fileInfoPtr,
                        dwStateAction = 0 // WTD_STATEACTION_IGNORE
                    };
                    Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                    int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                    // Zero is success. Any other code is printed as eight hex digits of its
                    // two's-complement form, so -1 appears as 0xFFFFFFFF.
                    return result == 0 ? null : String.Format("The signature of {0} is not valid (0x{1:X8}).", file, result);
                }
                finally
                {
                    // This runs whether WinVerifyTrust returns or throws, so the block allocated
                    // above is released on both paths.
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
            catch (Exception e)
            {
                return String.Format("Unable to verify the signature of {0}: {1}", file, e.Message);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Sequential layout keeps the fields in the order the native structure declares them, so
        /// the field order here must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Fields that VerifySignature does not set stay zero, and cbStruct must match this
        /// struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
