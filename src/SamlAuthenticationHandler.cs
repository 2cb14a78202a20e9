/*
 * Handles the SAML and JWT multi-auth exchange with the tunnel server. HandleAuthenticationRequest
 * parses a server auth packet and either answers a JWT challenge by sending the stored token
 * upstream, or records the identity provider's host and parent domains in the DNS handler's
 * SamlDomains and raises the redirect flag with the URL. It takes the second path when no token is
 * stored or when the server asks for a plain SAML redirect. Other code reads the flag and URL
 * through the getters and clears them with ResetSAMLRedirectURLandURLFlag.
 * HandleJWTTokenCommandFromServer saves or clears the token in both the DatabaseHelper and LiteDb
 * stores.
 */
using System;
using VPNCommon;
using TunnelClient.Storage.DBHelper;
using System.Threading;

namespace TunnelClient
{
    public class SamlAuthenticationHandler
    {
        private static readonly Log4Net Log = Log4Net.GetLogger();
        private readonly Action onError;
        TunnelClient tunnelClient;

        public SamlAuthenticationHandler(Action onError, TunnelClient tunnelClient)
        {
            this.onError = onError;
            this.tunnelClient = tunnelClient;
        }

        public string SamlRequest { get; set; }

        public string RelayState { get; set; }

        public string SamlRedirectURL { get; set; }

        /// <summary>
        /// SetSAMLRedirectURLandFlag sets this together with SamlRedirectURL, and
        /// ResetSAMLRedirectURLandURLFlag clears it and empties the URL.
        /// </summary>
        public bool SamlRedirectURLFlag { get; set; }

        public void Init()
        {
        }

        public void OnSamlUIError()
        {
            onError();
        }

        public void ResetSAMLRedirectURLandURLFlag()
        {
            SamlRedirectURLFlag = false;
            SamlRedirectURL = string.Empty;
        }

        public bool GetSAMLRedirectURLFlag()
        {
            return SamlRedirectURLFlag;
        }

        public string GetSAMLRedirectURL()
        {
            return SamlRedirectURL;
        }

        /// <summary>
        /// Kills every running process named TunnelUI and waits up to 5 seconds for each one to
        /// exit. Returns true if at least one was killed and false when none was running. Any
        /// exception, even one raised after some kills, is logged and makes the result false.
        /// </summary>
        public bool KillTunnelUI()
        {
            bool bReturn = false;
            try
            {
                foreach (var process in System.Diagnostics.Process.GetProcessesByName("TunnelUI".Replace(".exe", string.Empty)))
                {
                    Log.DebugLog("Killing Process Name:{0} ProcessId:{1} SessionId:{2}", process.ProcessName, process.Id, process.SessionId);
                    Log.DebugLog("Window Name:{0}", process.MainWindowTitle);
                    process.Kill();
                    process.WaitForExit(5000);
                    Log.DebugLog("Killed Process");
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "KillTunnelUI");
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Byte 4 of the packet selects the command, so a packet under 5 bytes is rejected. Both
        /// stores are written, but the return value is the DatabaseHelper result; the LiteDb result
        /// is only logged.
        /// </summary>
        public bool HandleJWTTokenCommandFromServer(byte[] incomingPacket)
        {
            bool ret = true;           
            bool isSave = true;            
            Configuration config = Configuration.GetInstance();
            int packetLength = incomingPacket.Length;

            if (packetLength < 5)
            {
                Log.ErrorLog("SamlAuthenticationHandler::Incomplete JWT packet received. Failed");
                return false;
            }

            JWT_COMMAND jwtCommand = (JWT_COMMAND) incomingPacket[4];
            
            IStorage paramStore = global::TunnelClient.Storage.DatabaseHelper.Instance;
            LiteDbHelper liteDbParamStore = LiteDbHelper.Instance;
                        
                switch (jwtCommand)
                {
                    // Clearing is done by saving an empty token, keyed by the DatabaseHelper
                    // device UDID and, for LiteDb, by the configuration's device_id.
                    case JWT_COMMAND.MULTI_AUTH_JWT_TOKEN_DELETE:
                        Log.DebugLog("SamlAuthenticationHandler::Received invalidate JWT Token from server, deleting..");
                        ret = paramStore.SaveJWTToken(string.Empty, paramStore.GetDeviceUdId());
                        isSave = liteDbParamStore.SaveJWTToken(string.Empty, config["device_id"]);
                        Log.DebugLog("SamlAuthenticationHandler::Delete JWTToken returns {0}", ret);
                        Log.DebugLog("SamlAuthenticationHandler::Delete JWTToken returns {0}", isSave);
                        break;
                    case JWT_COMMAND.MULTI_AUTH_SERVER_JWT_TOKEN_SAVE:
                        Log.InfoLog("SamlAuthenticationHandler::Received JWT Token from server, saving..");
                        // In a save packet, bytes 5 and 6 hold the token length with the high byte
                        // first, and the token starts at offset 7. The packet must end exactly
                        // after the token: for length bytes 0x01 0x2C the length is 1*256+44=300,
                        // so the packet must be 307 bytes.
                        int nOffset = 7;
                        if (packetLength < nOffset)
                        {
                            Log.ErrorLog("SamlAuthenticationHandler::Incomplete JWT packet received. Failed");
                            ret = false;
                            break;
                        }
                        int jwtTokenLen = incomingPacket[5];
                        jwtTokenLen *= 256;
                        jwtTokenLen += incomingPacket[6];
                        if (packetLength != (nOffset + jwtTokenLen))
                        {
                            Log.ErrorLog("SamlAuthenticationHandler::Incomplete JWT packet received. Failed");
                            ret = false;
                            break;
                        }
                        string jwttoken = System.Text.Encoding.UTF8.GetString(incomingPacket, nOffset,
                        jwtTokenLen);
                        ret = paramStore.SaveJWTToken(jwttoken, paramStore.GetDeviceUdId());
                        isSave = liteDbParamStore.SaveJWTToken(jwttoken, config["device_id"]);                        
                        Log.DebugLog("SamlAuthenticationHandler::Save JWTToken returns {0}", ret);
                        Log.DebugLog("SamlAuthenticationHandler::Save JWTToken returns {0}", isSave);
                        break;
                    default:
                        Log.ErrorLog("SamlAuthenticationHandler::Unsupported JWT command received from server.");
                        ret = false;
                        break;
                }
            
            return ret;
        }

        /// <summary>
        /// A null or empty token goes out as an empty payload with
        /// MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN. Any other token is ASCII-encoded and sent with
        /// MULTI_AUTH_CLIENT_JWT_REQ_WITH_TOKEN. The packet goes through the tunnel client's
        /// upstream with opcode MultiAuth, and the returned command tells the caller which case was
        /// sent.
        /// </summary>
        public JWT_COMMAND SendMultiAuthJWTDataToServer(String jwt_token, bool highPriority = true)
        {
            if (string.IsNullOrEmpty(jwt_token))
            {
                jwt_token= string.Empty;
            }

            byte[] ascii_jwt_token = System.Text.Encoding.ASCII.GetBytes(jwt_token);
            Log.DebugLog("Sending JWT challenge response to server");

            JWT_COMMAND jwt_command = ascii_jwt_token.Length == 0 ? JWT_COMMAND.MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN : JWT_COMMAND.MULTI_AUTH_CLIENT_JWT_REQ_WITH_TOKEN;
            Byte[] client_payload = VpnFormat.AddMultiAuthJWTVpnHeader(ascii_jwt_token, VPN_OP_CODE.MultiAuth, jwt_command);

            this.tunnelClient.GetVpnUpStream().ProcessUpstreamPacket(VPN_OP_CODE.MultiAuth, client_payload, null, highPriority);                

            return jwt_command;
        }

        /// <summary>
        /// Reads the stored token from LiteDb when the configuration enables it, and otherwise from
        /// DatabaseHelper for the device UDID, then sends it. If nothing was stored, it falls back
        /// to the interactive flow with the URL the server gave. Returns true in every case.
        /// </summary>
        public bool HandleJWTChallenge(string redirectUrl)
        {
            bool ret = true;
            bool useLiteDb = Configuration.GetInstance().UseLiteDb();
            Log.DebugLog("On JWT token challenge from server");

            string jwtToken = string.Empty;
            
            if(useLiteDb)
            {
                jwtToken = LiteDbHelper.Instance.GetJwtToken();                
            }
            else
            {
                string deviceUdid = global::TunnelClient.Storage.DatabaseHelper.Instance.GetDeviceUdId();
                jwtToken = global::TunnelClient.Storage.DatabaseHelper.Instance.GetDeviceJwtToken(deviceUdid);                
            }                 
            
            JWT_COMMAND jwt_command = SendMultiAuthJWTDataToServer(jwtToken, true);

            if ((jwt_command == JWT_COMMAND.MULTI_AUTH_CLIENT_JWT_REQ_WITHOUT_TOKEN))
            {
                Log.DebugLog("No JWT Token, consuming RedirectURL {0}", redirectUrl);
                ParseSamlIdpUrl(redirectUrl);
                SetSAMLRedirectURLandFlag(redirectUrl);
            }

            return ret;
        }

        /// <summary>
        /// Requires an 8-byte header. Bytes 2 and 3 give a data length and byte 5 the SAML state.
        /// Bytes 6 and 7 give the payload length, and the packet must be exactly that length plus
        /// 8.
        /// </summary>
        public bool HandleAuthenticationRequest(byte[] incomingPacket)
        {
            bool isSuccess = true;
            string redirectURL = string.Empty;
            const int totalLenOffset = 2;
            int packetLength = incomingPacket.Length;
            int nHeaderLength = 8;

            if (packetLength < nHeaderLength)
            {
                Log.ErrorLog("HandleAuthenticationRequest: Incomplete auth payload received");
                return false;
            }

            // The URL is read from offset 8, one byte per char, for dataLength - 4 bytes, stopping
            // early at the end of the packet; with dataLength 50, up to 46 bytes are read.
            int dataLength = incomingPacket[totalLenOffset];
            dataLength = dataLength * 256;
            dataLength += incomingPacket[totalLenOffset + 1];

            // get samlIdpUrl from received payload
            for (int i = 0; i < dataLength - 4 && i + 4 + 4 < packetLength; i++)
            {
                char ch = (char)incomingPacket[i + 4 + 4];
                redirectURL += ch;
            }

            MULTI_AUTH_STATE samlState = (MULTI_AUTH_STATE)incomingPacket[5];
            int nLength = incomingPacket[6];
            nLength *= 256;
            nLength += incomingPacket[6 + 1];

            // With payload length bytes 0x00 0x28 the payload length is 40, so only a 48-byte
            // packet passes.
            if (packetLength != (nLength + nHeaderLength))
            {
                Log.ErrorLog("HandleAuthenticationRequest: Incomplete auth payload received");
                return false;
            }

            // A JWT redirect tries the stored token first, a plain SAML redirect goes straight to
            // the interactive flow, and any other state fails.
            if (samlState == MULTI_AUTH_STATE.SAML_JWT_AUTHNREQUEST_REDIRECT)
            {
                Log.DebugLog("SAML_JWT_AUTHNREQUEST_REDIRECT: RedirectURL {0}", redirectURL);
                HandleJWTChallenge(redirectURL); 
            }

            else if (samlState == MULTI_AUTH_STATE.SAML_AUTHNREQUEST_REDIRECT)
            {
                Log.DebugLog("SAML_AUTHNREQUEST_REDIRECT: RedirectURL {0}", redirectURL);
                ParseSamlIdpUrl(redirectURL);
                SetSAMLRedirectURLandFlag(redirectURL);
            }
            else
            {
                Log.ErrorLog("HandleAuthenticationRequest: Unsupported SAML State {0}", samlState);
                isSuccess = false;
            }

            return isSuccess;
        }

        private void ParseSamlIdpUrl(string samlurl)
        {
            string domain = string.Empty;

            Log.DebugLog("ParseSamlIdpUrl");
            if (samlurl.Contains("https://"))
            {
                int indexIdp = samlurl.IndexOf("https://");
                if (indexIdp > -1)
                {
                    int indexFirstSlashAfterIdpUrl = samlurl.IndexOf("/", indexIdp + 8);
                    if (indexFirstSlashAfterIdpUrl > -1)
                    {
                        domain = samlurl.Substring(indexIdp + 8, indexFirstSlashAfterIdpUrl - indexIdp - 8);
                        Log.DebugLog("Parsed domain {0}", domain);
                        this.tunnelClient.DnsHandler.SamlDomains.Add(domain);

                        /* Add only the saml parent domains */
                        bool disableDomainParsing = false;
                        // Parsing stops after the exact host only when disable_parse_saml_idp_url
                        // parses as true; a value that does not parse as a bool leaves parsing on.
                        bool.TryParse(VPNCommon.Configuration.GetInstance()["disable_parse_saml_idp_url"], out disableDomainParsing);
                        if (disableDomainParsing)
                        {
                            return;
                        }else {
                        int dot = 0;
                        int parsingIndex = 0;

                        // Adds a wildcard for each parent domain that still has at least two
                        // labels. For login.idp.example.com, the dot at 5 has another dot after it
                        // and adds *.idp.example.com, and the dot at 9 adds *.example.com. The dot
                        // at 17 has none after it, so the loop breaks and *.com is never added.
                        while (dot > -1 && dot <= domain.Length - 1)
                        {
                            dot = domain.IndexOf(".", parsingIndex + 1);
                            if (dot > -1)
                            {
                                int seconddot = domain.IndexOf(".", dot + 1);
                                if (seconddot != -1)
                                {
                                    string wildcardedDomain = "*." + domain.Substring(dot + 1);
                                    Log.DebugLog("Parsed domain {0}", wildcardedDomain);
                                    this.tunnelClient.DnsHandler.SamlDomains.Add(wildcardedDomain);
                                    parsingIndex = dot;
                                }
                                else
                                {
                                    dot = seconddot;
                                    break;
                                }
                            }
                        }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the server asked for a remote disconnect and TunnelUI is running, this kills
        /// TunnelUI and blocks the calling thread for 6 seconds; the flag and URL are set only
        /// after that pause.
        /// </summary>
        private void SetSAMLRedirectURLandFlag(string redirectURL)
        {
            if (tunnelClient.VpnDisconnectedReason == VPN_DISCONNECTED_REASON.SERVER_REQUESTED_REMOTE_DISCONNECT && IsTunnelUIProcessExists())
            {
                KillTunnelUI();
                Thread.Sleep(6000);
            }

            SamlRedirectURLFlag = true;
            SamlRedirectURL = redirectURL;
        }

        /// <summary>
        /// Returns true if any process named TunnelUI exists; an exception while listing processes
        /// is logged and reported as false.
        /// </summary>
        private bool IsTunnelUIProcessExists()
        {
            bool bReturn = false;
            try
            {
                foreach (var process in System.Diagnostics.Process.GetProcessesByName("TunnelUI"))
                {
                    bReturn = true;
                    Log.DebugLog("IsTunnelUIProcessExists::Process Name:{0} ProcessId:{1} SessionId:{2}",
                        process.ProcessName, process.Id, process.SessionId);
                    break;
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "IsTunnelUIProcessExists");
            }

            return bReturn;
        }
    }
}
