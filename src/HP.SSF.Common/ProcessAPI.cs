/*
 * Looks up the account SID of a process by its ID through the Win32 process and token functions.
 * It opens the process with limited query rights, opens its token for query, reads the TOKEN_USER
 * data and turns the SID it points at into its string form. Any failure along the way gives null,
 * whether a call returns false or throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace HP.SSF.Common
{
    public static class ProcessAPI
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// Value of the TokenUser class of GetTokenInformation.
        /// </summary>
        private const int TokenUser = 1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        // The SID of the user who owns the process, or null where it can't be read.
        public static string GetSidFromPid(int pid)
        {
            IntPtr process = IntPtr.Zero;
            IntPtr token = IntPtr.Zero;
            IntPtr tokenUser = IntPtr.Zero;
            try
            {
                process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (process == IntPtr.Zero || !OpenProcessToken(process, TOKEN_QUERY, out token))
                {
                    return null;
                }
                int length;
                // Sizing call: with no buffer it fails by design and only sets length to the bytes
                // needed, so its result is not checked.
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out length);
                tokenUser = Marshal.AllocHGlobal(length);
                if (!GetTokenInformation(token, TokenUser, tokenUser, length, out length))
                {
                    return null;
                }
                // TOKEN_USER starts with SID_AND_ATTRIBUTES, whose first member points at the SID.
                return new SecurityIdentifier(Marshal.ReadIntPtr(tokenUser)).Value;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Released in reverse order of opening; each is guarded because an early return
                // leaves the later handles unset.
                if (tokenUser != IntPtr.Zero) Marshal.FreeHGlobal(tokenUser);
                if (token != IntPtr.Zero) CloseHandle(token);
                if (process != IntPtr.Zero) CloseHandle(process);
            }
        }
    }
}
