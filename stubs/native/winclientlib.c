/*
 * Stand-in for winclientlib.dll, the native data plane (TLS session to the gateway and local
 * proxies) that TunnelClient.NativeGo P/Invokes. Plain stand-in: it has no TLS here. Check
 * answers true, the handler setters keep the callbacks, LoadCertificateFromStore reports whether a
 * certificate was named, StartSession fails (there is no session to make), so no packet can be
 * sent, and the local proxies have no ports (0).
 */
#include <stdio.h>

typedef void (*callback0)(void);
typedef void (*callback_string)(const char *data);
typedef void (*callback_buffer)(void *data, int *length);
typedef int (*callback_buffer_bool)(void *data, int *length);

static callback_string new_configuration_handler;
static callback0 disconnect_handler, ssl_auth_failure_handler, impersonate_handler, revert_impersonation_handler;
static callback_buffer internal_dns_response_handler, client_info_handler, mfa_handler;
static callback_buffer_bool cert_validate_handler;

unsigned char Check(void) { return 1; }

void SetLogLevel(int level) {}

unsigned char StartSession(const char *address, int port)
{
    fprintf(stderr, "[winclientlib] StartSession %s:%d: no native TLS here\n", address, port);
    return 0;
}

unsigned char StopSession(void) { return 0; }

unsigned char SendPacketToServer(const unsigned char *data, int length) { return 0; }

void StartLocalTCPServer(void) {}
void StopLocalTCPServer(void) {}
int GetTcpV4ServerPort(void) { return 0; }
int GetTcpV6ServerPort(void) { return 0; }
int GetTcpBlockServerPort(void) { return 0; }

void StartLocalUDPServer(void) {}
void StopLocalUDPServer(void) {}
int GetUdpV4ServerPort(void) { return 0; }
int GetUdpV6ServerPort(void) { return 0; }

void AddV4Flow(int protocol, int source_port, const char *data)
{
    fprintf(stderr, "[winclientlib] v4 flow %d from port %d: %s\n", protocol, source_port, data);
}

void AddV6Flow(int protocol, int source_port, const char *data)
{
    fprintf(stderr, "[winclientlib] v6 flow %d from port %d: %s\n", protocol, source_port, data);
}

void SetNewConfigurationHandler(callback_string h) { new_configuration_handler = h; }
void SetDisconnectHandler(callback0 h) { disconnect_handler = h; }
void SetSslAuthFailureHandler(callback0 h) { ssl_auth_failure_handler = h; }
void SetInternalDnsResponseHandler(callback_buffer h) { internal_dns_response_handler = h; }
void SetClientInfoHandler(callback_buffer h) { client_info_handler = h; }
void SetMfaHandler(callback_buffer h) { mfa_handler = h; }
void SetCertValidateHandler(callback_buffer_bool h) { cert_validate_handler = h; }
void SetImpersonateCurrentUserHandler(callback0 h) { impersonate_handler = h; }
void SetRevertImpersonationHandler(callback0 h) { revert_impersonation_handler = h; }

/* Without a session there is nothing to send the query on. */
int SendInternalDns(const unsigned char *bytes, int length) { return -1; }

unsigned char LoadCertificateFromStore(const char *store, const char *thumbprint) { return thumbprint[0] != '\0'; }
