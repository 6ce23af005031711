/*
 * Looks up the owner of a running process by process ID and returns the owner's SID as a string.
 * GetProcessOwnerByPID opens the process for query access, and GetProcessNativeSID opens its
 * access token. ProcessTokenToSid then reads the token's TokenUser information through the Win32
 * API and copies the SID into a new unmanaged block. Each native handle is closed in a finally
 * block by the method that opened it. The copied SID is freed by GetProcessOwnerByPID once a
 * SecurityIdentifier has been built from it. Failed Win32 calls surface as plain exceptions that
 * carry the last Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace IBardService.API
{
    internal class ProcessSidUtil
    {
        #region Variables
        /// <summary>
        /// Win32 error code that GetTokenInformation leaves when the buffer is too small;
        /// ProcessTokenToSid uses it to decide whether to call again with the reported size.
        /// </summary>
        public const UInt32 ERROR_INSUFFICIENT_BUFFER = 0x7a;
        /// <summary>
        /// Token access right that GetTokenInformation needs; passed to OpenProcessToken.
        /// </summary>
        public const int TOKEN_QUERY = 0x0008;

        public const UInt32 OPEN_PROCESS_QUERYINFORMATION = 1024;
        public const UInt32 OPEN_PROCESS_READCONTROL = 131072;  // bitmask:Required to retrieve the security descriptor for the object.

        #endregion Variables
        #region DllImports
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the failure code that goes into
        /// the exception messages.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        static extern bool OpenProcessToken(
                                IntPtr ProcessHandle, // handle to process
                                int DesiredAccess, // desired access to process
                                ref IntPtr TokenHandle // handle to open access token
                                );

        /// <summary>
        /// When the buffer is too small, reqLength receives the size the call needs, and
        /// ProcessTokenToSid relies on that for its second call.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetTokenInformation(
                        IntPtr hToken,
                        TOKEN_INFORMATION_CLASS tokenInfoClass,
                        IntPtr TokenInformation,
                        int tokeInfoLength,
                        ref int reqLength
            );

        [DllImport("kernel32")]
        static extern bool CloseHandle(
                        IntPtr handle
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(
                        UInt32 dwDesiredAccess,
                [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
                        Int32 dwProcessId
            );
        #endregion

        /// <summary>
        /// Opens the token of an already open process handle and returns, through hSid, an
        /// unmanaged copy of its user SID. The caller must free that copy with Marshal.FreeHGlobal.
        /// hSid is set to zero before anything can throw.
        /// </summary>
        public static void GetProcessNativeSID(IntPtr hProcess, out IntPtr hSid)
        {
            // get the process token
            IntPtr TokenHandle = IntPtr.Zero;
            hSid = IntPtr.Zero;
            if (OpenProcessToken(hProcess, TOKEN_QUERY, ref TokenHandle))
            {
                try
                {
                    ProcessTokenToSid(TokenHandle, out hSid);
                }
                finally
                {
                    // Closed even when reading the SID throws, so the token handle does not
                    // outlive this call.
                    CloseHandle(TokenHandle);
                }
            }
            else
            {
                throw new Exception(string.Format("Unable to open process token, errorCode = {0}", Marshal.GetLastWin32Error()));
            }
        }

        private static void ProcessTokenToSid(IntPtr token, out IntPtr SID)
        {
            // Two bytes is smaller than TOKEN_USER itself, so the first call serves to learn the
            // required size, which is written into ReturnLength.
            IntPtr TokenInformation = Marshal.AllocHGlobal(2);
            SID = IntPtr.Zero;
            try
            {
                int ReturnLength = 2;
                GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, TokenInformation, ReturnLength, ref ReturnLength);
                long lastError = Marshal.GetLastWin32Error();
                if (lastError == ERROR_INSUFFICIENT_BUFFER)
                {
                    // Freed here because the finally block only sees whichever pointer
                    // TokenInformation holds last; the first block would otherwise be lost.
                    Marshal.FreeHGlobal(TokenInformation);
                    TokenInformation = Marshal.AllocHGlobal(ReturnLength);
                    if (!GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, TokenInformation, ReturnLength, ref ReturnLength))
                    {
                        throw new Exception(string.Format("Unable to get token user, error = {0}", Marshal.GetLastWin32Error()));
                    }
                }
                // Only the fixed-size head is marshaled; User.Sid is a raw pointer to the SID
                // bytes.
                TOKEN_USER UserToken = (TOKEN_USER)Marshal.PtrToStructure(TokenInformation, typeof(TOKEN_USER));

                // The SID lies inside TokenInformation, which is freed below, so the caller gets a
                // copy of its own to free.
                int sidLength = 8 + 4 * Marshal.ReadByte(UserToken.User.Sid, 1);
                // The length follows the binary SID layout: 1 revision byte, 1 sub-authority count
                // byte (read at offset 1), 6 authority bytes, then 4 bytes per sub-authority. With
                // 5 sub-authorities that gives 8 + 4 * 5 = 28 bytes.
                SID = Marshal.AllocHGlobal(sidLength);
                for (int i = 0; i < sidLength; i++)
                {
                    Marshal.WriteByte(SID, i, Marshal.ReadByte(UserToken.User.Sid, i));
                }
            }
            finally
            {
                // Frees whichever buffer is current, on success and on every exception path.
                Marshal.FreeHGlobal(TokenInformation);
            }
        }

        /// <summary>
        /// Returns the SID of the account that owns the process, in the S-1-... string form that
        /// SecurityIdentifier.Value produces. Throws if the process cannot be opened, for example
        /// when no such process exists or access is denied.
        /// </summary>
        public static string GetProcessOwnerByPID(int pid)
        {
            IntPtr ptrProcessHandle = OpenProcess(OPEN_PROCESS_QUERYINFORMATION, false, pid);
            // OpenProcess returns a null handle on failure, which this check reports as a missing
            // process.
            if (ptrProcessHandle.ToInt64() <= 0)
            {
                throw new Exception(string.Format("Unable to find such a process, pid = {0}, error = {1}", pid, Marshal.GetLastWin32Error()));
            }
            try
            {
                IntPtr pSID;
                GetProcessNativeSID(ptrProcessHandle, out pSID);
                SecurityIdentifier sid = new SecurityIdentifier(pSID);
                // Freed only after the SecurityIdentifier has been built, because its constructor
                // reads the binary SID through this pointer.
                Marshal.FreeHGlobal(pSID);
                return sid.Value;
            }
            finally
            {
                CloseHandle(ptrProcessHandle);
            }
        }

        /// <summary>
        /// Only TokenUser is declared; its value 1 matches the Win32 TOKEN_INFORMATION_CLASS entry
        /// of the same name.
        /// </summary>
        enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
        }

        /// <summary>
        /// Mirrors the native TOKEN_USER layout so Marshal.PtrToStructure can read it; the field
        /// order must match the native one.
        /// </summary>
        struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }

        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }
    }
}
