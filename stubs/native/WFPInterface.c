/*
 * Stand-in for WFPInterface.dll, the Windows Filtering Platform library that
 * TunnelClient.WfpInterfaceAdapter P/Invokes. There is no WFP here: plain stand-in that prints
 * the filters it is given and reports success (0).
 */
#include <arpa/inet.h>
#include <stdio.h>

unsigned int InitializeWFP(void)
{
    fprintf(stderr, "[WFPInterface] initialized\n");
    return 0;
}

/* local_ip holds the four address bytes in network order; local_ipv6 the 16 address bytes. */
unsigned int RegisterAllFilters(const char **apps, unsigned int app_count, unsigned int pid, unsigned int local_ip,
                                const unsigned char *local_ipv6, int dns_only_mode)
{
    char ip[INET_ADDRSTRLEN] = "", ipv6[INET6_ADDRSTRLEN] = "";
    struct in_addr address = { local_ip };
    inet_ntop(AF_INET, &address, ip, sizeof ip);
    if (local_ipv6)
        inet_ntop(AF_INET6, local_ipv6, ipv6, sizeof ipv6);
    fprintf(stderr, "[WFPInterface] filters: service pid %u, local %s %s, dns only mode %d, %u apps\n",
            pid, ip, ipv6, dns_only_mode, app_count);
    for (unsigned int i = 0; i < app_count; i++)
        fprintf(stderr, "[WFPInterface]   app %s\n", apps[i]);
    return 0;
}

void UnregisterAllFilter(void)
{
    fprintf(stderr, "[WFPInterface] filters removed\n");
}
