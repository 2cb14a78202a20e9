using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VPNCommon
{
    /// <summary>
    /// Runs the calling thread as the user logged on at the console, so that the user's
    /// certificate stores and environment are used. The token comes from the WTS session; where
    /// WTS cannot be had the calls fail, are logged, and nothing is impersonated.
    /// </summary>
    public class ImpersonationHelper
    {
        private static VPNCommon.Log4Net Log = VPNCommon.Log4Net.GetLogger();

        // WTSGetActiveConsoleSessionId's answer when no session is attached to the console.
        private const uint C_NO_SESSION = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        private IntPtr userToken = IntPtr.Zero;
        private WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// The primary token of the console user; the caller closes it.
        /// </summary>
        public bool GetCurrentUserToken(ref IntPtr token)
        {
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == C_NO_SESSION)
                {
                    return false;
                }
                if (!WTSQueryUserToken(sessionId, out token))
                {
                    Log.DebugLog("GetCurrentUserToken: no user token for session {0}, error {1}", sessionId, Marshal.GetLastWin32Error());
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WarnLog("GetCurrentUserToken: no user session: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Impersonates the console user on this thread until RevertImpersonation.
        /// </summary>
        public bool ImpersonateLoggedInUser()
        {
            RevertImpersonation();
            if (!GetCurrentUserToken(ref userToken))
            {
                return false;
            }
            try
            {
                impersonationContext = WindowsIdentity.Impersonate(userToken);
                return true;
            }
            catch (Exception e)
            {
                Log.LogException(e, "ImpersonateLoggedInUser");
                RevertImpersonation();
                return false;
            }
        }

        public IntPtr ImpersonatedUserToken()
        {
            return userToken;
        }

        /// <summary>
        /// Ends the impersonation; nothing happens when there is none.
        /// </summary>
        public void RevertImpersonation()
        {
            try
            {
                impersonationContext?.Undo();
            }
            catch (Exception e)
            {
                Log.LogException(e, "RevertImpersonation");
            }
            impersonationContext = null;
            if (userToken != IntPtr.Zero)
            {
                Win32ApiHelper.CloseHandle(userToken);
                userToken = IntPtr.Zero;
            }
        }
    }
}
