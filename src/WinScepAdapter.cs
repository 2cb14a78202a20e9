/*
 * Bridges the managed client and the native SCEP enrollment library winscep.dll, then installs the
 * certificate that enrollment produces. The native side calls back into managed code for three
 * things. Log lines go to Log4Net. HTTP fetches are handed by ScepDataRequestCallbackHandler to
 * the callback given to Init, and the answer is marshalled back into native buffers. The
 * enrollment outcome arrives as raw bytes or an error code and goes to the success or failure
 * callback. Init must run before EnrollScep, because the enrollment handlers and the application
 * callbacks are only assigned there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TunnelClient.Entity;
using TunnelClient.Storage;
using TunnelClient.Storage.DBHelper;
using VPNCommon;

namespace TunnelClient
{   
    /// <summary>
    /// All state is static, so one set of callbacks serves the whole process; calling Init again
    /// replaces the previous callbacks and handlers.
    /// </summary>
    public static class WinScepAdapter
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();
        /// <summary>
        /// Public so callers can pass them to EnrollScep; they stay null until Init assigns them.
        /// </summary>
        public static ScepSuccessCallback ScepSuccessHandler;
        public static ScepErrorCallback ScepErrorHandler;
        /// <summary>
        /// Held in a static field so the delegate stays reachable by the garbage collector for as
        /// long as the native library may call the function pointer made from it.
        /// </summary>
        private static LogCallback logHandler;
        /// <summary>
        /// Application callbacks set by Init; the marshalled handlers below invoke them directly,
        /// so they must be set before the native side calls back.
        /// </summary>
        private static TcScepDataReqestCallBack tcDataReqCallBack;
        private static TcScepSuccessCallBack tcScepSuccessCallBack;
        private static TcScepFailedCallBack tcScepFailedCallback;
        /// <summary>
        /// Keeps the data-request delegate registered in Init alive, for the same reason as
        /// logHandler.
        /// </summary>
        private static ScepCallback mScepDataReqHandler;

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        private delegate void LogCallback(LOG_LEVEL level, string buffer);

        /// <summary>
        /// Starts enrollment in the native library with ANSI-marshalled strings; the two function
        /// pointers report the outcome, normally ScepSuccessHandler and ScepErrorHandler after
        /// Init, and the int result comes back to the caller unchanged.
        /// </summary>
        [DllImport("winscep.dll", EntryPoint = "EnrollScep", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int EnrollScep([MarshalAs(UnmanagedType.FunctionPtr)] ScepSuccessCallback scepCallbackFunction,
            [MarshalAs(UnmanagedType.FunctionPtr)] ScepErrorCallback scepErrorCallback,
            string enrollmentUrl,
            string challenge,
            string subjectName,
            string subjectAlternativeName,
            int keyUsageFlags,
            int keySize,
            string keyType,
            string pkcsPassword);


        /// <summary>
        /// Unlike EnrollScep, the password here is marshalled as UTF-16.
        /// </summary>
        [DllImport("winscep.dll", EntryPoint = "EnrollScepTest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int EnrollScepTest(string pkcsPassword);

        /// <summary>
        /// Native code passes a pointer to the enrolled certificate bytes and their count;
        /// ScepEnrollmentSuccessHandler copies them into managed memory.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void ScepSuccessCallback(IntPtr data, int datasize);

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void ScepErrorCallback(int error, string description);

        [DllImport("winscep.dll", EntryPoint = "SetScepDataRequestCallback",CharSet = CharSet.Auto)]
        private static extern void SetScepDataRequestCallback([MarshalAs(UnmanagedType.FunctionPtr)] ScepCallback scepCallbackFunction);

        /// <summary>
        /// infoOut receives a ScepDataResponse structure and data receives the response body; both
        /// buffers are supplied by the native caller.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void ScepCallback(ref IntPtr scepContext, string url, IntPtr infoOut, IntPtr data);

        [DllImport("winscep.dll", EntryPoint = "SaveDataToFile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int SaveDataToFile(int size,
            IntPtr dataout,
            string filepath);

        [DllImport("winscep.dll", EntryPoint = "SetLogCallback")]
        private static extern void SetLogCallback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback logCallbackFunction);

        /// <summary>
        /// Performs the HTTP request for a URL the native library asks for; the returned response's
        /// status, content type, encoding and body are marshalled back.
        /// </summary>
        public delegate HttpWebResponse TcScepDataReqestCallBack(ref IntPtr scepContext, string url);

        public delegate void TcScepSuccessCallBack(Byte[] certData);

        public delegate void TcScepFailedCallBack();

        /// <summary>
        /// Runs on first use of the class, so log forwarding is registered before any other native
        /// call made through it.
        /// </summary>
        static WinScepAdapter()
        {
            WinScepAdapter.logHandler = new WinScepAdapter.LogCallback(WinScepAdapter.LogCallbackHandler);
            SetLogCallback(WinScepAdapter.logHandler);
            // Registers the data-request handler before Init runs; Init registers it again through
            // a delegate kept in mScepDataReqHandler.
            SetScepDataRequestCallback(ScepDataRequestCallbackHandler);
        }

        /// <summary>
        /// Init should be called before connection is established
        /// </summary>
        public static void Init(TcScepDataReqestCallBack dataReqCallback, TcScepSuccessCallBack successCallback, TcScepFailedCallBack failedCallback)
        {
            // Application callbacks are stored first so the handlers created next have targets
            // when the native side calls them.
            WinScepAdapter.tcDataReqCallBack = dataReqCallback;
            WinScepAdapter.tcScepSuccessCallBack = successCallback;
            WinScepAdapter.tcScepFailedCallback = failedCallback;

            WinScepAdapter.mScepDataReqHandler = new WinScepAdapter.ScepCallback(ScepDataRequestCallbackHandler);
            WinScepAdapter.ScepSuccessHandler = new WinScepAdapter.ScepSuccessCallback(ScepEnrollmentSuccessHandler);
            WinScepAdapter.ScepErrorHandler = new WinScepAdapter.ScepErrorCallback(ScepEnrollmentErrorHandler);

            // set requestcallback
            SetScepDataRequestCallback(WinScepAdapter.mScepDataReqHandler);
        }

        /// <summary>
        /// Imports a certificate blob, optionally password protected. The certificate whose subject
        /// matches the one read first goes to the personal store and every other certificate to the
        /// trusted root store. Stores are in LocalMachine by default, or in CurrentUser under
        /// impersonation when userLoggedIn is true. Any exception is logged and rethrown after
        /// impersonation is reverted and the collection cleared.
        /// </summary>
        public static void InstallCertAtStoreLocation(byte[] bytesData, bool userLoggedIn, string password = "")
        {
            string exceptionText = string.Empty;
            X509Store certificateStore = null;
            X509Certificate2Collection certColl = null;
            ImpersonationHelper helper = new ImpersonationHelper();

            try
            {
                string? name = string.Empty;
                CertificateEntity certEnt = new CertificateEntity();
                // Opens the blob only to read the subject that marks the client certificate; with
                // an empty password the constructor without one is used. The object is disposed at
                // once, so the later import works from bytesData again.
                using (X509Certificate2 cert = string.IsNullOrEmpty(password) ? new X509Certificate2(bytesData) : new X509Certificate2(bytesData, password))
                {
                    name = cert.Subject;
                    certEnt.CertificateThumbprint = cert.Thumbprint;
                    certEnt.ValidFrom = cert.NotBefore;
                    certEnt.ValidUpto = cert.NotAfter;
                }

                // Machine store and machine key set are the defaults, replaced below when a user
                // is logged in.
                StoreLocation certStoreLocation = StoreLocation.LocalMachine;
                X509KeyStorageFlags keyStoreFlag = X509KeyStorageFlags.MachineKeySet;
                Log.DebugLog("Store Location :{0} ", certStoreLocation);

                certColl = new X509Certificate2Collection();
                var dbManager = DatabaseHelper.Instance;
                LiteDbHelper liteDbHelper = LiteDbHelper.Instance;
                var deviceId = dbManager.GetDeviceUdId();
                // Device will have certificate Imported already for the profile so Remove client Certificate
                CertificateManager.RemoveClientCertificate(dbManager.GetClientCertificateEntity(deviceId, string.Empty));
                Configuration config = Configuration.GetInstance();
                // Impersonating makes the CurrentUser store and the user key set those of the
                // logged-in user rather than of the process account.
                if (userLoggedIn)
                {
                    certStoreLocation = StoreLocation.CurrentUser;
                    keyStoreFlag = X509KeyStorageFlags.UserKeySet;
                    helper.ImpersonateLoggedInUser();
                }

                // PersistKeySet keeps imported private keys after the collection is cleared;
                // Exportable marks them as exportable.
                certColl.Import(bytesData, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | keyStoreFlag);

                //Loading Cert
                X509Certificate2? client_certificate = null;
                foreach (var cert in certColl)
                {
                    Log.DebugLog("InstallCertAtStoreLocation [{0}:{1}] ", name, cert.Subject);
                    // Subjects are compared ignoring case. For example, a blob with client,
                    // intermediate and root certificates puts the client in My and both others in
                    // Root, since only the client subject matches.
                    if (string.Compare(name, cert.Subject, StringComparison.OrdinalIgnoreCase) == 0) // Load client cert
                    {
                        certificateStore = new X509Store(StoreName.My, certStoreLocation);
                        certificateStore.Open(OpenFlags.ReadWrite);
                        certificateStore.Add(cert);
                        // Under Mono, X509Store.Add keeps no private key; Mono's own store keeps it with the certificate.
                        (certStoreLocation == StoreLocation.LocalMachine ? Mono.Security.X509.X509StoreManager.LocalMachine : Mono.Security.X509.X509StoreManager.CurrentUser)
                            .Personal.Import(new Mono.Security.X509.X509Certificate(cert.RawData) { RSA = (System.Security.Cryptography.RSA)cert.PrivateKey });
                        client_certificate = cert;
                    }
                    else // Load root cert
                    {
                        certificateStore = new X509Store(StoreName.Root, certStoreLocation);
                        certificateStore.Open(OpenFlags.ReadWrite);
                        certificateStore.Add(cert);
                    }
                }
                // Reverted before the database writes, so those run as the process account.
                if (helper != null)
                {
                    helper.RevertImpersonation();
                }
                // Nothing is recorded when no certificate in the blob matched the subject.
                if (client_certificate != null && !string.IsNullOrEmpty(client_certificate.Thumbprint))
                {
                    CertificateEntity certificateEntity = new CertificateEntity();
                    certificateEntity.CertificateName = client_certificate.Subject;
                    certificateEntity.CertificateThumbprint = client_certificate.Thumbprint;
                    certificateEntity.ValidFrom = client_certificate.NotBefore;
                    certificateEntity.ValidUpto = client_certificate.NotAfter;
                    // The password is stored with the entry, as an empty string when none was
                    // given.
                    certificateEntity.CertificatePassword = password;
                    dbManager.SaveClientCertificate(certificateEntity, deviceId, string.Empty);                   
                }

                // When the configuration enables LiteDb, the thumbprint is also mapped to the
                // active profile chosen by userLoggedIn.
                if (client_certificate != null && !string.IsNullOrEmpty(client_certificate.Thumbprint) && config.UseLiteDb())
                {
                    string profileName = liteDbHelper.GetActiveProfile(userLoggedIn);
                    liteDbHelper.SaveCertificateUserProfileMapping(client_certificate.Thumbprint, profileName, deviceId);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Installation of certificate failed.");
                exceptionText += ex;
                // throw; rethrows with the original stack trace once the failure is logged.
                throw;
            }
            finally
            {
                // A throw after the impersonation began must not leave the thread as the user.
                helper.RevertImpersonation();
                if (!string.IsNullOrEmpty(exceptionText))
                    Log.DebugLog(exceptionText);
                certColl?.Clear();
                certificateStore?.Close();
            }
        }

        /// <summary>
        /// Receives log lines from the native library and passes the level straight through to
        /// Log4Net.
        /// </summary>
        private static void LogCallbackHandler(LOG_LEVEL level, string buffer)
        {
            Log.Log(level, buffer);
        }

        /// <summary>
        /// Reads the stream to its end and returns every byte; e.g. a 1,234-byte response body
        /// yields a 1,234-element array.
        /// </summary>
        private static byte[] GetByteFromStream(Stream input)
        {
            using (var memoryStream = new MemoryStream())
            {
                input.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Called by the native library for each HTTP fetch it needs, with the application callback
        /// doing the request. On status 200 the body is copied into dataPtr, which must have room
        /// for all of it, and a ScepDataResponse carrying content type, encoding, lengths and
        /// status is written to ptrScepResp. Any other status writes only headers and status, with
        /// the status number as description, e.g. 404 gives "404". Exceptions are logged and
        /// reported as status -1 with the exception message instead of reaching native code.
        /// </summary>
        private static void ScepDataRequestCallbackHandler(ref IntPtr scepContext, string url, IntPtr ptrScepResp, IntPtr dataPtr)
        {
            Log.DebugLog("Scep Data Request Callback {0}", url);
            ScepDataResponse resp = new ScepDataResponse();
            try
            {
                HttpWebResponse httpResp = tcDataReqCallBack(ref scepContext, url);
                if (httpResp.StatusCode == HttpStatusCode.OK)
                {
                    Byte[] respData = GetByteFromStream(httpResp.GetResponseStream());
                    resp.ContentType = httpResp.ContentType;
                    // These lengths are character counts of the strings, not byte counts.
                    resp.ContentTypeLength = resp.ContentType.Length;
                    resp.StatusCode = (int)HttpStatusCode.OK;
                    resp.ContentEncoding = httpResp.ContentEncoding;
                    resp.ContentEncodingLength = resp.ContentEncoding.Length;
                    resp.ErrorDescription = string.Empty;
                    Log.DebugLog("CertaData Byte Length {0}", respData.Length);
                    resp.Length = respData.Length;
                    Marshal.Copy(respData, 0, dataPtr, respData.Length);
                    // Passing true makes StructureToPtr free marshalled data already held in the
                    // target block before writing.
                    Marshal.StructureToPtr(resp, ptrScepResp, true);
                }
                else
                {
                    resp.ContentType = httpResp.ContentType;
                    resp.ContentTypeLength = resp.ContentType.Length;
                    resp.ContentEncoding = httpResp.ContentEncoding;
                    resp.ContentEncodingLength = resp.ContentEncoding.Length;
                    resp.StatusCode = (int)httpResp.StatusCode;
                    resp.ErrorDescription = resp.StatusCode.ToString();
                    Marshal.StructureToPtr(resp, ptrScepResp, true);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ScepDataRequestCallbackHandler");
                resp.StatusCode = -1;
                resp.ErrorDescription = ex.Message;
                Marshal.StructureToPtr(resp, ptrScepResp, true);
            }
        }

        /// <summary>
        /// Copies size bytes out of native memory into a managed array before calling the success
        /// callback; if the copy or the callback throws, the failure callback runs instead and the
        /// exception is logged.
        /// </summary>
        private static void ScepEnrollmentSuccessHandler(IntPtr clientCertsPtr, int size)
        {
            Log.DebugLog("Scep Success Callback");                    
            try
            {
                byte[] certData = new byte[size];
                Marshal.Copy(clientCertsPtr, certData, 0, size);
                tcScepSuccessCallBack(certData);
            }
            catch (Exception ex)
            {
                tcScepFailedCallback();
                Log.LogException(ex, "ScepEnrollmentSuccessHandler");
            }
        }

        /// <summary>
        /// Logs the native error code and description and tells the application enrollment failed;
        /// an exception from that callback is logged and not passed back to native code.
        /// </summary>
        private static void ScepEnrollmentErrorHandler(int error, string description)
        {
            try
            {
                Log.DebugLog("Scep Error Error: {0} Description: {1}", error, description);
                tcScepFailedCallback();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ScepEnrollmentErrorHandler");
            }
        }        
    }
}
