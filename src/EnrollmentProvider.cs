/*
 * Keeps the tunnel user interface running in the interactive user's session, launched with a
 * freshly generated key on its command line. Init starts a background loop that runs until the
 * shutdown flag is set. Each pass checks the executable's signing certificate against a fixed
 * serial number and hash, reads the configured mode and enrollment status, and then kills,
 * launches or relaunches the UI. The key from the last launch is kept so GetKey can return the
 * same value to a caller running as the system account. Quit and RestartEnrollmentThread steer the
 * loop through the shared flag and by killing the UI process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VPNCommon;
using TunnelClient;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using VPNUtils;
using System.Security.Cryptography;

namespace TunnelClient
{
    public class EnrollmentProvider : IEnrollment
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        private const uint WaitObject0 = 0;
        private const uint WaitTimeout = 258;

        private Thread enrollmentHandlerThread;
        /// <summary>
        /// Read by the enrollment loop only at the top of each pass; set by Quit and briefly raised
        /// by RestartEnrollmentThread.
        /// </summary>
        private bool shutdown = false;
        /// <summary>
        /// Copy of the key generated for the last launch, returned again when GetDecryptedKey is
        /// called with existing set to true; null until the first launch.
        /// </summary>
        private byte[] decryptedKey;
        public EnrollmentProvider()
        {
        }
        public void Init()
        {
            // Quit aborts this thread, so Init must have run for Quit to stop the loop.
            enrollmentHandlerThread = new Thread(EnrollmentThread);
            enrollmentHandlerThread.Start();
        }

        /// <summary>
        ///  Stops the enrollment thread and closes the Tunnel UI.
        /// </summary>
        public void Quit()
        {
            Log.DebugLog("EnrollmentProvider: Quit");
            try
            {
                shutdown = true;
                KillTunnelUI();
                // The thread sleeps up to 160 s between passes, so Abort ends it there.
                enrollmentHandlerThread?.Abort();
            }
            catch (Exception e)
            {
                Log.LogException(e, "EnrollmentProvider::Quit");
            }
        }

        /// <summary>
        ///  Closes the Tunnel UI so that the enrollment thread launches it again.
        /// </summary>
        public void RestartEnrollmentThread()
        {
            Log.DebugLog("EnrollmentProvider: RestartEnrollmentThread");
            try
            {
                // The flag is raised only while the UI is killed and then cleared, so the loop
                // keeps running and a later pass can launch the UI again with a new key.
                shutdown = true;

                KillTunnelUI();

                shutdown = false;
            }
            catch (Exception e)
            {
                Log.LogException(e, "EnrollmentProvider::RestartEnrollmentThread");
            }
        }

        /// <summary>
        ///  This function is used to fetch the current key.
        /// </summary>
        /// <returns>The key as a base64 string, or an empty string</returns>
        public String GetKey()
        {
            return GetDecryptedKey(true);
        }

        /// <summary>
        ///  This function is used to get the client key. It is called from
        ///  EnrollmentThread() to get the client key to be sent as an argument while starting
        ///  the application.
        /// </summary>
        /// <returns>The key as a base64 string, or an empty string</returns>
        public string GetDecryptedKey(bool existing)
        {
            string keyString = string.Empty;
            byte[] keyBytes = null;

            try
            {
                // A new key is generated and kept for later requests.
                if (!existing)
                {
                    // A fresh key replaces the stored one; the stored array is a separate copy of
                    // the generated bytes.
                    keyBytes = ProtectionHelper.GenerateKey();
                    decryptedKey = new byte[keyBytes.Length];
                    keyBytes.CopyTo(decryptedKey, 0);
                }
                else
                {
                    // If no key has been generated yet, keyBytes is null, the Length access in the
                    // system branch throws, and the catch returns an empty string.
                    keyBytes = decryptedKey;
                }

                // Only a caller running as the local system account receives the key; any other
                // identity gets an empty string.
                if (WindowsIdentity.GetCurrent().IsSystem)
                {
                    Log.DebugLog("System Process is accessing key.");
                    // API expects a string - to use this, we convert the byte
                    // array to a base64 string and send it back
                    keyString = Convert.ToBase64String(keyBytes, 0, keyBytes.Length);
                }
                else
                {
                    Log.DebugLog("User Process is accessing key.");
                }

                return keyString;
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to Decrypt Key.");
                return keyString;
            }
        }

        private void EnrollmentThread()
        {
            // Seconds between passes. It doubles only while tun VPN mode is on or the signature
            // check fails: 5 becomes 10, 20, 40, 80, then 160, and at 160 it resets to 5 and
            // doubles to 10. Otherwise it keeps its last value.
            int wait = 5;
            bool isValidSignature = false;
            // Records whether the previous pass was in tun VPN mode, so the first pass after
            // leaving that mode kills any UI still running from then.
            bool wasTunnelUILaunchedInUnifiedCompliance = false;
            while (!shutdown)
            {
                try
                {
                    bool istunvpnmode = VPNCommon.Configuration.GetInstance().IsTunVpnMode();
                    Log.DebugLog("EnrollmentThread running, isTunVpnMode {0}", istunvpnmode);

                    String enrollmentUI = "C:\\Program Files\\Renvivan\\Workspace ONE Tunnel\\TunnelUI.exe";

                    // Reads the signer certificate embedded in the executable; an unsigned file
                    // makes this throw, and the catch below logs it.
                    X509Certificate cert = X509Certificate.CreateFromSignedFile(enrollmentUI);

                    X509Certificate2 x509Cert = new X509Certificate2(cert.Handle);

                    Log.DebugLog("Certificate Hash {0} Issuer Name {1} Name {2} Serial Number {3}",
                        cert.GetCertHashString(), cert.Issuer, cert.Subject, cert.GetSerialNumberString());

                    // The UI is launched only when this check passes and tun VPN mode is off.
                    isValidSignature = VerifyUISignature(x509Cert);

                    if (!istunvpnmode && isValidSignature)
                    {
                        if (wasTunnelUILaunchedInUnifiedCompliance)
                        {
                            Log.InfoLog("Tunnel UI launched in ACE mode, killing it");
                            KillTunnelUI();
                        }
                        Configuration config = Configuration.GetInstance();
                        Log.DebugLog("Tunnel client is in {0} mode", config["config_mode"]);

                        // Not yet enrolled in STC mode: any running UI is closed and a device UDID
                        // is generated before launching with the RadiusDialog argument and a new
                        // key.
                        if (!Util.GetEnrollmentStatus() && config.IsStcMode())
                        {
                            // STC launch
                            KillTunnelUI();

                            Util.GenerateAndSaveDeviceUdid();

                            // Fetch a new Key
                            string key = GetDecryptedKey(false);
                            Log.DebugLog("Received Enrollment UI Launch command");
                            String arguments = " RadiusDialog " + key;

                            // Launching Enrollment UI
                            StartInteractiveProcess(enrollmentUI, arguments);
                        }
                        else if (!IsTunnelUIProcessExists())
                        {
                            string key = GetDecryptedKey(false);
                            Log.DebugLog("Launch normal Tunnel UI");
                            String arguments = " " + key;
                            // Launching Enrollment UI
                            StartInteractiveProcess(enrollmentUI, arguments);
                        }
                        else
                        {
                            // The UI is already running: once enrolled, a UI whose launch status
                            // is not KeyPresent is killed and replaced by one launched with a new
                            // key.
                            if (Util.GetEnrollmentStatus() && Utilities.GetTunnelUILaunchStatus() != "KeyPresent")
                            {
                                KillTunnelUI();
                                string key = GetDecryptedKey(false);
                                Log.DebugLog("Launch normal Tunnel UI, as it was launched manually");
                                String arguments = " " + key;
                                // Launching Enrollment UI
                                StartInteractiveProcess(enrollmentUI, arguments);
                            }
                        }
                    }
                    else
                    {
                        if (!isValidSignature)
                        {
                            Log.DebugLog("Something went wrong while launching normal Tunnel UI");
                        }
                    }

                    // Set only when the pass completes without an exception, so the next pass
                    // compares against the last mode that was fully handled.
                    wasTunnelUILaunchedInUnifiedCompliance = istunvpnmode;

                }
                catch (Exception e)
                {
                    Log.LogException(e, "EnrollmentThread");
                }
                if (wasTunnelUILaunchedInUnifiedCompliance || !isValidSignature)
                {
                    if (wait >= 120)
                    {
                        wait = 5;
                    }
                    wait *= 2;
                }

                Thread.Sleep(wait * 1000);
            }
            Log.DebugLog("EnrollmentThread Shutting down the Thread ");
        }

        private bool ValidateSystemTime(SystemTime fSigningTimeStamp, X509Certificate2 cert2)
        {
            bool fTimValidated = false;
            DateTime fTimeStamp = new DateTime((int)fSigningTimeStamp.Year, (int)fSigningTimeStamp.Month,
                (int)fSigningTimeStamp.Day, (int)fSigningTimeStamp.Hour,
                (int)fSigningTimeStamp.Minute, (int)fSigningTimeStamp.Second);

            TimeSpan diff1 = fTimeStamp.Subtract(cert2.NotBefore);
            TimeSpan diff2 = cert2.NotAfter.Subtract(fTimeStamp);

            // The signing time must be more than one second after NotBefore and no later than
            // NotAfter; a time exactly at NotAfter passes, one exactly at NotBefore fails.
            if (diff1.TotalSeconds > 1 && diff2.TotalSeconds >= 0)
            {
                fTimValidated = true;
                Log.DebugLog("Exe Certificate Timestamp validation successfull");
            }
            else
            {
                Log.DebugLog("Certificate Timestamp validation failed");
            }
            return fTimValidated;
        }

        private bool VerifyUISignature(X509Certificate2 cert2)
        {
            string serialno = "0db39fa985dc1b2df6ece2aeb38ca4d4";
            string hash = "d7db45dfb6beafef23f17a2b84488df8dbc5d167";
            bool isValid = false;

            if (cert2 == null)
            {
                return isValid;
            }

            try
            {
                // Both the serial number and the SHA-1 thumbprint must match the fixed values,
                // compared without regard to case; a null certificate or any exception leaves the
                // result false.
                if (serialno.Equals(cert2.GetSerialNumberString(), StringComparison.OrdinalIgnoreCase) &&
                    hash.Equals(cert2.GetCertHashString(), StringComparison.OrdinalIgnoreCase))
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "VerifyUISignature");
            }

            return isValid;
        }

        private bool IsTunnelUIProcessExists()
        {
            bool isTunnelUIRunning = false;

            try
            {
                // Matches processes by name in every session; the first match is logged and ends
                // the search, and a failed lookup reports false.
                Process[] processArray = Process.GetProcessesByName("TunnelUI");

                foreach (Process process in processArray)
                {
                    isTunnelUIRunning = true;
                    Log.DebugLog("IsTunnelUIProcessExists::Process Name:{0} ProcessId:{1} SessionId:{2}", process.ProcessName,
                        process.Id, process.SessionId);
                    break;
                }
            }
            catch (Exception Ex)
            {
                Log.LogException(Ex, "IsTunnelUIProcessExists");
            }
            return isTunnelUIRunning;
        }

        private bool KillTunnelUI()
        {
            bool isTunnelUIKilled = false;

            try
            {
                Process[] processArray = Process.GetProcessesByName("TunnelUI");

                // Every TunnelUI process is killed. The result is true when at least one was
                // killed, but an exception from the lookup or any Kill sets it to false even if
                // earlier processes were already ended.
                foreach (Process process in processArray)
                {
                    Log.DebugLog("IsTunnelUIProcessExists::Process Name:{0} ProcessId:{1} SessionId:{2}", process.ProcessName,
                         process.Id, process.SessionId);
                    process.Kill();
                    isTunnelUIKilled = true;
                }
            }
            catch (Exception Ex)
            {
                Log.LogException(Ex, "KillTunnelUI");
                isTunnelUIKilled = false;
            }
            return isTunnelUIKilled;
        }

        /// <summary>
        ///  Starts an application in the interactive user's session with the given
        ///  command line and waits for it to exit.
        /// </summary>
        private void StartInteractiveProcess(string applicationPath, string strcomandline)
        {
            Log.DebugLog("StartInteractiveProcess entry");
            IntPtr currentUserToken = IntPtr.Zero;
            try
            {
                ProcessInfo processInfo = new ProcessInfo();
                processInfo.PInfo = new Util.PROCESS_INFORMATION();
                ImpersonationHelper helper = new ImpersonationHelper();

                // Nothing is launched when no user token can be obtained; the token is still
                // closed in finally if one was set.
                if (true == helper.GetCurrentUserToken(ref currentUserToken))
                {
                    Log.DebugLog("StartInteractiveProcess::Starting interactive process, app path {0}", applicationPath);
                    // A return of 1 signals a successful launch, and only then is the process
                    // handle waited on.
                    if (1 == ClientRunTimeAdapter.StartInteractiveProcess(currentUserToken, applicationPath, strcomandline, ref processInfo))
                    {
                        // 0xFFFFFFFF is INFINITE, so this blocks until the UI exits; on a
                        // WaitTimeout result the process is terminated with exit code 10.
                        uint waitResult = Win32ApiHelper.WaitForSingleObject(processInfo.PInfo.HProcess, 0xFFFFFFFF);
                        switch (waitResult)
                        {
                            case WaitObject0:
                                Log.DebugLog("StartInteractiveProcess::Process has exited");
                                break;
                            case WaitTimeout:
                                Log.DebugLog("StartInteractiveProcess::Process Timed-out");
                                uint exitCode = 10;
                                Win32ApiHelper.TerminateProcess(processInfo.PInfo.HProcess, exitCode);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "StartInteractiveProcess");
            }
            finally
            {
                // The user token is closed whether the launch succeeds, fails or throws.
                if (currentUserToken != System.IntPtr.Zero)
                    Win32ApiHelper.CloseHandle(currentUserToken);
            }
        }

    }
}
