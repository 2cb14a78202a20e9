/*
 * Binds the client to the native winclientlib.dll through P/Invoke, exposing its session, packet,
 * local TCP/UDP server, flow and certificate calls, and registering managed callbacks that the
 * native side invokes later. Each Set...Handler wrapper stores the delegate in a static field
 * before passing it as a function pointer, which keeps the delegate reachable while native code
 * may still call it. StartSession wires the certificate validation adapter and the impersonation
 * handlers first, then starts the native session on a thread-pool thread and reports the outcome
 * through a success or failure callback. All state is static and shared by every caller.
 */
using Newtonsoft.Json;
using System;
using System.Net.Security;
using System.Runtime.InteropServices;
using VPNCommon;
using System.Security.Cryptography.X509Certificates;

namespace TunnelClient
{
    public class NativeGo
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CB0();

        /// <summary>
        /// Native code passes a null-terminated ANSI string, which the marshaller converts into a
        /// managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CB1Str([In][MarshalAs(UnmanagedType.LPStr)] string data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CB1Buf2Len(IntPtr data, IntPtr length);

        /// <summary>
        /// The second argument points at a 32-bit byte count rather than carrying it, which is why
        /// ValidateCertAdapter reads it with Marshal.ReadInt32; the bool result is what the
        /// validator decided.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool CB1Buf2LenRBool(IntPtr data, IntPtr length);

        /// <summary>
        /// The marshaller does not keep a delegate alive after the call that passed it as a
        /// function pointer, so these static fields hold each registered delegate; without them the
        /// garbage collector could collect one that native code still calls.
        /// </summary>
        static CB0 disconnectCb;
        static CB1Str newConfigCb;
        static CB1Buf2Len internalDnsRespCb;
        static CB1Buf2Len clientInfoCb;
        static CB1Buf2Len mfaCb;
        static CB1Buf2LenRBool certValidateCbAdapter;
        static CB0 impersonationCb;
        static CB0 revertImpersonationCb;
        /// <summary>
        /// The managed validator that ValidateCertAdapter forwards to; it is assigned before the
        /// adapter is registered.
        /// </summary>
        static RemoteCertificateValidationCallback certValidateCbCSharp;
        static ImpersonationHelper impersonationHelper = null;

        /// <summary>
        /// I1 marshals the return as a one-byte bool instead of the four-byte Win32 BOOL default;
        /// the same applies to the other one-byte returns below.
        /// </summary>
        [DllImport("winclientlib.dll", EntryPoint = "Check", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Check();

        [DllImport("winclientlib.dll", EntryPoint = "SetLogLevel", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetLogLevel(int lv);

        /// <summary>
        /// Private; callers go through StartSession, which registers the callbacks first and runs
        /// this off the calling thread.
        /// </summary>
        [DllImport("winclientlib.dll", EntryPoint = "StartSession", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool StartSessionNative(string addr, int port);


        [DllImport("winclientlib.dll", EntryPoint = "StopSession", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool StopSession();

        /// <summary>
        /// Private; SendPacketToServer supplies the length from the array.
        /// </summary>
        [DllImport("winclientlib.dll", EntryPoint = "SendPacketToServer", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendPacketToServerNative([In] byte[] data, int length);

        [DllImport("winclientlib.dll", EntryPoint = "StartLocalTCPServer", CallingConvention = CallingConvention.StdCall)]
        public static extern void StartLocalTCPServer();

        [DllImport("winclientlib.dll", EntryPoint = "StopLocalTCPServer", CallingConvention = CallingConvention.StdCall)]
        public static extern void StopLocalTCPServer();

        [DllImport("winclientlib.dll", EntryPoint = "SetNewConfigurationHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetNewConfigurationHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB1Str h);

        [DllImport("winclientlib.dll", EntryPoint = "SetDisconnectHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetDisconnectHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB0 h);

        [DllImport("winclientlib.dll", EntryPoint = "GetTcpV4ServerPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetTcpV4ServerPort();

        [DllImport("winclientlib.dll", EntryPoint = "GetTcpV6ServerPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetTcpV6ServerPort();

        [DllImport("winclientlib.dll", EntryPoint = "GetTcpBlockServerPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetTcpBlockServerPort();

        [DllImport("winclientlib.dll", EntryPoint = "StartLocalUDPServer", CallingConvention = CallingConvention.StdCall)]
        public static extern void StartLocalUDPServer();

        [DllImport("winclientlib.dll", EntryPoint = "StopLocalUDPServer", CallingConvention = CallingConvention.StdCall)]
        public static extern void StopLocalUDPServer();

        [DllImport("winclientlib.dll", EntryPoint = "GetUdpV4ServerPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetUdpV4ServerPort();

        [DllImport("winclientlib.dll", EntryPoint = "GetUdpV6ServerPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetUdpV6ServerPort();

        /// <summary>
        /// The string is handed to native code as a null-terminated ANSI string.
        /// </summary>
        [DllImport("winclientlib.dll", EntryPoint = "AddV4Flow", CallingConvention = CallingConvention.StdCall)]
        public static extern void AddV4Flow(int proto, int srcPort, [In] [MarshalAs(UnmanagedType.LPStr)] string data);

        [DllImport("winclientlib.dll", EntryPoint = "AddV6Flow", CallingConvention = CallingConvention.StdCall)]
        public static extern void AddV6Flow(int proto, int srcPort,
            [In] [MarshalAs(UnmanagedType.LPStr)] string data);

        [DllImport("winclientlib.dll", EntryPoint = "SetSslAuthFailureHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetSslAuthFailureHandlerNative([MarshalAs(UnmanagedType.FunctionPtr)] CB0 sslAuthFailureCb);

        // Allows internal DNS responses to get to service on a DNS Response
        [DllImport("winclientlib.dll", EntryPoint = "SetInternalDnsResponseHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetInternalDnsResponseHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB1Buf2Len cb);

        // Allows internal DNS packets to get to the service.
        [DllImport("winclientlib.dll", EntryPoint = "SendInternalDns", CallingConvention = CallingConvention.StdCall)]
        private static extern int SendInternalDnsNative(byte[] bytes, int len);

        // Allows getting Client Info from the service
        [DllImport("winclientlib.dll", EntryPoint = "SetClientInfoHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetClientInfoHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB1Buf2Len cb);

        // Allows getting MFA Challenge from the service
        [DllImport("winclientlib.dll", EntryPoint = "SetMfaHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetMfaHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB1Buf2Len cb);

        // Allows getting CertValidate from the service
        [DllImport("winclientlib.dll", EntryPoint = "SetCertValidateHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetCertValidateHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB1Buf2LenRBool h);

        /// <summary>
        /// Called from native code with a pointer to the certificate bytes and a pointer to their
        /// length. It copies the bytes into a managed array, builds an X509Certificate2 and asks
        /// the stored RemoteCertificateValidationCallback, passing null for sender and chain and
        /// SslPolicyErrors.None, so the callback judges the certificate alone.
        /// </summary>
        internal static bool ValidateCertAdapter(IntPtr data, IntPtr lenptr)
        {
            Log.DebugLog("ValidateCertAdapter called");
            // lenptr is dereferenced as a 32-bit integer to get the byte count.
            var dataLen = Marshal.ReadInt32(lenptr);
            var dotNetCertBytes = new byte[dataLen];
            Marshal.Copy(data, dotNetCertBytes, 0, dotNetCertBytes.Length);
            // The try also covers the callback, so an exception from the validator, like an
            // unparsable certificate, makes the adapter return false instead of reaching native
            // code.
            try
            {
                var dotNetCert = new X509Certificate2(dotNetCertBytes);
                Log.DebugLog("ValidateCertAdapter: validating {0}", dotNetCert.Subject);
                return certValidateCbCSharp(null, dotNetCert, null, SslPolicyErrors.None);
            }
            catch (Exception e)
            {
                Log.LogException(e, "ValidateCertAdapter: failed to parse server certificate");
                return false;
            }
        }

        // Allows the native code to impersonate the logged-in user
        [DllImport("winclientlib.dll", EntryPoint = "SetImpersonateCurrentUserHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetImpersonateCurrentUserHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB0 h);

        //Allows getting certificate from the cert type stores 
        [DllImport("winclientlib.dll", EntryPoint = "LoadCertificateFromStore", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool LoadCertificateFromStore(string storeLoc, string thumbprint);

        // Allows the native code to revert the impersonation
        [DllImport("winclientlib.dll", EntryPoint = "SetRevertImpersonationHandler", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetRevertImpersonationHandlerNative(
            [MarshalAs(UnmanagedType.FunctionPtr)] CB0 h);

        /// <summary>
        /// Registers the validation adapter and impersonation handlers, then starts the native
        /// session in the background. It returns true at once, before the outcome is known; success
        /// or failure arrives later through onSslEstablished or onSSLAuthenticationFailure, on the
        /// thread-pool thread.
        /// </summary>
        internal static bool StartSession(string addr, int port, CB0 onSslEstablished, CB0 onSSLAuthenticationFailure, RemoteCertificateValidationCallback certvalidateCb)
        {
            /* Storing the C# callback */
            certValidateCbCSharp = certvalidateCb;

            /* Setting the C++ callback with an adapter */
            certValidateCbAdapter = (data,lenptr) => ValidateCertAdapter(data, lenptr);
            // The C# validator was stored first because the adapter reads certValidateCbCSharp
            // whenever native code calls it.
            SetCertValidateHandlerNative(certValidateCbAdapter);

            // Created by the first StartSession and reused by later sessions.
            if(impersonationHelper == null)
            {
                impersonationHelper = new ImpersonationHelper();
            }

            // Real impersonation is wired only when both Util checks pass; otherwise no-op
            // delegates are registered, so native code has a handler to call either way.
            if (Util.IsUserProfileEnable() && Util.IsInteractiveUserLoggedIn())
            {
                //Setting here callbacks at UserImpersonation classes, which will be called by Native code.
                impersonationCb = () => { impersonationHelper.ImpersonateLoggedInUser(); };
                revertImpersonationCb = () => { impersonationHelper.RevertImpersonation(); };
            }
            else
            {
                impersonationCb = () => { };
                revertImpersonationCb = () => { };
            }

            SetImpersonateCurrentUserHandlerNative(impersonationCb);
            SetRevertImpersonationHandlerNative(revertImpersonationCb);
            // The Task is not awaited, so an exception thrown inside it reaches neither callback.
            System.Threading.Tasks.Task.Run(() =>
            {
                if (StartSessionNative(addr, port))
                {
                    onSslEstablished();
                }
                else
                {
                    onSSLAuthenticationFailure();
                }
            });

            return true;
        }

        /// <summary>
        /// Stores the delegate before registering it, so the field keeps it alive while native code
        /// may call it; the handler setters below follow the same pattern.
        /// </summary>
        internal static void SetDisconnectHandler(CB0 cb)
        {
            disconnectCb = cb;
            SetDisconnectHandlerNative(disconnectCb);
        }

        internal static void SetNewConfigurationHandler(CB1Str cb)
        {
            newConfigCb = cb;
            SetNewConfigurationHandlerNative(newConfigCb);
        }

        internal static void SetInternalDnsResponseHandler(CB1Buf2Len cb)
        {
            internalDnsRespCb = cb;
            SetInternalDnsResponseHandlerNative(internalDnsRespCb);
        }

        internal static void SetClientInfoHandler(CB1Buf2Len cb)
        {
            clientInfoCb = cb;
            SetClientInfoHandlerNative(clientInfoCb);
        }

        internal static void SetMfaHandler(CB1Buf2Len cb)
        {
            mfaCb = cb;
            SetMfaHandlerNative(mfaCb);
        }
        //Request method is only used for Internal DNS
        internal static int SendInternalDns(DNS.Protocol.Request request)
        {
            Log.DebugLog("{0} DNS request sent to native", request.Id);
            // ToArray serializes the DNS request into a byte array; the int that native code
            // returns is passed through unchanged.
            var arr = request.ToArray();
            return SendInternalDnsNative(arr, arr.Length);
        }

        /// <summary>
        /// A null array throws NullReferenceException at data.Length before native code is reached;
        /// otherwise the whole array length is sent.
        /// </summary>
        internal static bool SendPacketToServer(byte[] data)
        {
            Log.AlwaysLog("SendPacketToServer native");
            return SendPacketToServerNative(data, data.Length);
        }
    }
}
