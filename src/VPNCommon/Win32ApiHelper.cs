/*
 * Declares kernel32 imports for waiting on, ending and closing handles; SetLastError lets callers
 * read failure codes through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace VPNCommon
{
    /// <summary>
    /// kernel32 calls on process and token handles.
    /// </summary>
    public static class Win32ApiHelper
    {
        /// <summary>
        /// Returns 0 when the handle is signalled, 0x102 on timeout and 0xFFFFFFFF on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
