/*
 * Stand-in for ClientRunTime.dll, the user-mode library of the callout driver (wrapped by
 * VPNCommon.ClientRunTimeAdapter). There is no callout driver here, so this library plays it.
 * It keeps the callbacks from Init and the local proxy ports from InformLocalAddressPort, and
 * after StartIODevice a thread reads one text command per datagram on the loopback UDP control
 * port that the adapter passes in (setting driver_control_port), and answers the sender:
 *
 *   io <tcp|udp> <src ip> <src port> <dst ip> <dst port> <pid> [path]
 *       A new connection. Takes the lowest index the flow-index callback reports free (a slot
 *       table: an index is used again once the client has let go of it), calls the IO callback
 *       and answers "<redirect|block|bypass> <port> <index>": the port the app must use instead
 *       of the destination (redirect TCP: the v4 or v6 redirect port; redirect UDP: the v4 or v6
 *       UDP proxy port; blocked TCP: the block port), otherwise 0. v6 means an IPv6 destination
 *       or the source "::".
 *   dns <tcp|udp> <src ip> <src port> <dst ip> <dst port> <pid> <query in hex> [path]
 *       A held DNS packet. Takes the next index, counting on from the last one, that the
 *       flow-index callback reports free (so a late action on an earlier packet never meets a new
 *       one), calls the DNS callback and answers
 *       "<bypass|block|redirect|none> <index>": the action the client sets for that index
 *       through SetPacketAction, or none when it sets none within 5 seconds. With a DNS port of
 *       -1 for the destination's family (the client resolves through NRPT) the packet is not
 *       held: "bypass 0".
 *   reset
 *       A driver error. Calls the reset callback and answers "ok".
 *
 * Before WsoEnableFiltering(true) an io command is answered "bypass 0 0", a dns command "bypass 0".
 * A command that does not parse is answered "error <command>".
 *
 * The inbound half: the client hands each UDP reply, behind the WSO header (WsoUdpHeader, 20
 * bytes, or WsoUdpIPv6Header, 44), from its UDP proxy socket (the udp and udp v6 ports of
 * InformLocalAddressPort) to its inbound listeners on 127.0.0.1 and ::1, whose ports it tells
 * nobody. This library runs in the client's process, so a second thread looks for them among the
 * process's own sockets (/proc/self/fd): a UDP socket bound to 127.0.0.1 or ::1 whose first waiting
 * datagram (peeked, not taken) comes from the UDP proxy port is a listener; one whose first
 * datagram comes from anywhere else is not looked at again while it lives (same fd and inode).
 * From a listener it takes each datagram, reads the app's address and port from the header (the
 * source fields), strips the header and sends the payload to the app from a socket of its own
 * (the app sees it come from that socket, not from the original destination).
 *
 * StartIODevice starts both threads, Quit stops them.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

/* ClientRunTime.FlowAction */
enum { FLOW_BYPASS = 0, FLOW_BLOCK = 1, FLOW_REDIRECT = 2 };
static const char *action_names[] = { "bypass", "block", "redirect" };

typedef int (*io_callback)(int protocol, const char *src_ip, int src_port, const char *dst_ip, int dst_port,
                           int pid, int index, const char *path);
typedef void (*dns_callback)(int protocol, const char *src_ip, int src_port, const char *dst_ip, int dst_port,
                             int pid, int index, const char *path, const unsigned char *data, int length);
typedef void (*reset_callback)(void);
typedef int (*flow_index_callback)(int index);

/* Win32 PROCESS_INFORMATION */
typedef struct {
    void *process;
    void *thread;
    uint32_t process_id;
    uint32_t thread_id;
} process_information;

typedef struct {
    int protocol, src_port, dst_port, pid;
    char src_ip[64], dst_ip[64];
} connection;

static io_callback on_io;
static dns_callback on_dns;
static reset_callback on_reset;
static flow_index_callback on_flow_index;

static int redirect_port, redirect_v6_port, block_port, udp_port, udp_v6_port, dns_port, dns_v6_port;
static volatile int filtering, running;
static pthread_t control_thread, inbound_thread;
static int control_socket = -1;
static int last_index;

/* The DNS packet waiting for the client's action. */
static pthread_mutex_t held_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t held_cond = PTHREAD_COND_INITIALIZER;
static int held_index = -1, held_action = -1;

void Init(io_callback io, dns_callback dns, reset_callback reset, flow_index_callback flow_index)
{
    on_io = io;
    on_dns = dns;
    on_reset = reset;
    on_flow_index = flow_index;
}

int InformLocalAddressPort(int redirect_tcp, int redirect_v6_tcp, int block_tcp, int udp, int udp_v6,
                           int dns, int dns_v6, int svchost_flag, int reserved, int use_cache_for_reauth)
{
    redirect_port = redirect_tcp;
    redirect_v6_port = redirect_v6_tcp;
    block_port = block_tcp;
    udp_port = udp;
    udp_v6_port = udp_v6;
    dns_port = dns;
    dns_v6_port = dns_v6;
    fprintf(stderr, "[ClientRunTime] ports: redirect %d, redirect v6 %d, block %d, udp %d, udp v6 %d, dns %d, dns v6 %d,"
            " svchost flag %d, reauth cache %d\n", redirect_tcp, redirect_v6_tcp, block_tcp, udp, udp_v6, dns, dns_v6,
            svchost_flag, use_cache_for_reauth);
    return 1;
}

/* The lowest index the client reports free, or 0 when the first 1000 are taken. */
static int free_connection_index(void)
{
    for (int index = 1; index <= 1000; index++) {
        if (on_flow_index(index))
            return index;
    }
    return 0;
}

/* The next index the client reports free, or 0 when 1000 tries find none. */
static int free_index(void)
{
    for (int tries = 0; tries < 1000; tries++) {
        last_index = last_index % 1000000 + 1;
        if (on_flow_index(last_index))
            return last_index;
    }
    return 0;
}

/* Parses "<tcp|udp> <src ip> <src port> <dst ip> <dst port> <pid>"; returns what follows, or NULL. */
static char *parse_connection(char *s, connection *c)
{
    char protocol[8];
    int end = -1;
    if (sscanf(s, "%7s %63s %d %63s %d %d %n", protocol, c->src_ip, &c->src_port, c->dst_ip, &c->dst_port,
               &c->pid, &end) < 6 || end < 0)
        return NULL;
    c->protocol = strcmp(protocol, "tcp") == 0 ? 6 : strcmp(protocol, "udp") == 0 ? 17 : 0;
    return c->protocol ? s + end : NULL;
}

static void command_io(char *args, char *reply, size_t size)
{
    connection c;
    char *path = parse_connection(args, &c);
    if (!path) {
        snprintf(reply, size, "error io");
        return;
    }
    if (!filtering) {
        snprintf(reply, size, "bypass 0 0");
        return;
    }
    int index = free_connection_index();
    if (!index) {
        snprintf(reply, size, "error no free index");
        return;
    }
    int action = on_io(c.protocol, c.src_ip, c.src_port, c.dst_ip, c.dst_port, c.pid, index, path);
    int v6 = strchr(c.dst_ip, ':') != NULL || strcmp(c.src_ip, "::") == 0;
    int port = 0;
    if (action == FLOW_REDIRECT)
        port = c.protocol == 6 ? (v6 ? redirect_v6_port : redirect_port) : (v6 ? udp_v6_port : udp_port);
    else if (action == FLOW_BLOCK && c.protocol == 6)
        port = block_port;
    snprintf(reply, size, "%s %d %d", action_names[action], port, index);
}

static void command_dns(char *args, char *reply, size_t size)
{
    connection c;
    unsigned char data[4096];
    int length = 0;
    char *hex = parse_connection(args, &c);
    if (!hex || !*hex) {
        snprintf(reply, size, "error dns");
        return;
    }
    if (!filtering || (strchr(c.dst_ip, ':') ? dns_v6_port : dns_port) < 0) {
        snprintf(reply, size, "bypass 0");
        return;
    }
    char *path = strchr(hex, ' ');
    if (path)
        *path++ = '\0';
    else
        path = hex + strlen(hex);
    while (length < (int)sizeof data && sscanf(hex + 2 * length, "%2hhx", &data[length]) == 1)
        length++;
    int index = free_index();
    if (!index) {
        snprintf(reply, size, "error no free index");
        return;
    }

    pthread_mutex_lock(&held_lock);
    held_index = index;
    held_action = -1;
    pthread_mutex_unlock(&held_lock);

    on_dns(c.protocol, c.src_ip, c.src_port, c.dst_ip, c.dst_port, c.pid, index, path, data, length);

    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 5;
    pthread_mutex_lock(&held_lock);
    while (held_action < 0 && running && pthread_cond_timedwait(&held_cond, &held_lock, &until) == 0)
        ;
    int action = held_action;
    held_index = -1;
    pthread_mutex_unlock(&held_lock);
    snprintf(reply, size, "%s %d", action < 0 ? "none" : action_names[action], index);
}

static void *control_loop(void *arg)
{
    int sock = (int)(intptr_t)arg;
    static char line[65536];
    char reply[256];
    while (running) {
        struct sockaddr_in from;
        socklen_t from_length = sizeof from;
        ssize_t n = recvfrom(sock, line, sizeof line - 1, 0, (struct sockaddr *)&from, &from_length);
        if (n <= 0)
            continue;
        line[n] = '\0';
        line[strcspn(line, "\r\n")] = '\0';
        fprintf(stderr, "[ClientRunTime] command: %s\n", line);
        if (strncmp(line, "io ", 3) == 0) {
            command_io(line + 3, reply, sizeof reply);
        } else if (strncmp(line, "dns ", 4) == 0) {
            command_dns(line + 4, reply, sizeof reply);
        } else if (strcmp(line, "reset") == 0) {
            on_reset();
            snprintf(reply, sizeof reply, "ok");
        } else {
            snprintf(reply, sizeof reply, "error %.200s", line);
        }
        sendto(sock, reply, strlen(reply), 0, (struct sockaddr *)&from, from_length);
    }
    close(sock);
    return NULL;
}

/* What the inbound thread knows of a socket fd (fds below MAX_FDS): its inode and whether it is
   known not to be an inbound listener. */
#define MAX_FDS 4096
static struct { ino_t inode; int other; } sockets[MAX_FDS];

/* The port of a loopback address (127.0.0.1 or ::1), else 0. */
static int loopback_port(const struct sockaddr_storage *address)
{
    if (address->ss_family == AF_INET) {
        const struct sockaddr_in *v4 = (const struct sockaddr_in *)address;
        return v4->sin_addr.s_addr == htonl(INADDR_LOOPBACK) ? ntohs(v4->sin_port) : 0;
    }
    if (address->ss_family == AF_INET6) {
        const struct sockaddr_in6 *v6 = (const struct sockaddr_in6 *)address;
        return IN6_IS_ADDR_LOOPBACK(&v6->sin6_addr) ? ntohs(v6->sin6_port) : 0;
    }
    return 0;
}

/* Fills fds with this process's UDP sockets on a loopback address that are not known to be others;
   returns how many. */
static int candidate_sockets(struct pollfd *fds, int capacity)
{
    int n = 0;
    DIR *dir = opendir("/proc/self/fd");
    if (!dir)
        return 0;
    for (struct dirent *entry; (entry = readdir(dir)) != NULL && n < capacity;) {
        int fd = atoi(entry->d_name), type = 0;
        struct stat status;
        struct sockaddr_storage address;
        socklen_t length = sizeof type;
        if (fd <= 2 || fd >= MAX_FDS || fd == control_socket || fstat(fd, &status) != 0
            || !S_ISSOCK(status.st_mode))
            continue;
        if (sockets[fd].inode != status.st_ino) {
            sockets[fd].inode = status.st_ino;
            sockets[fd].other = 0;
        }
        if (sockets[fd].other || getsockopt(fd, SOL_SOCKET, SO_TYPE, &type, &length) != 0 || type != SOCK_DGRAM)
            continue;
        length = sizeof address;
        if (getsockname(fd, (struct sockaddr *)&address, &length) == 0 && loopback_port(&address))
            fds[n++] = (struct pollfd){ .fd = fd, .events = POLLIN };
    }
    closedir(dir);
    return n;
}

/* Takes the waiting datagram of a listener and sends its payload to the app the header names. */
static void deliver(int fd, int family, int sender_v4, int sender_v6)
{
    static unsigned char packet[65536];
    int header = family == AF_INET ? 20 : 44;
    ssize_t n = recv(fd, packet, sizeof packet, MSG_DONTWAIT);
    if (n <= header)
        return;
    struct sockaddr_storage app = { .ss_family = family };
    socklen_t length;
    if (family == AF_INET) {
        struct sockaddr_in *v4 = (struct sockaddr_in *)&app;
        memcpy(&v4->sin_addr, packet + 8, 4);
        memcpy(&v4->sin_port, packet + 16, 2);
        length = sizeof *v4;
    } else {
        struct sockaddr_in6 *v6 = (struct sockaddr_in6 *)&app;
        memcpy(&v6->sin6_addr, packet + 20, 16);
        memcpy(&v6->sin6_port, packet + 40, 2);
        length = sizeof *v6;
    }
    sendto(family == AF_INET ? sender_v4 : sender_v6, packet + header, n - header, 0, (struct sockaddr *)&app, length);
}

static void *inbound_loop(void *arg)
{
    int sender_v4 = socket(AF_INET, SOCK_DGRAM, 0), sender_v6 = socket(AF_INET6, SOCK_DGRAM, 0);
    struct pollfd fds[256];
    while (running) {
        int n = candidate_sockets(fds, 256);
        if (poll(fds, n, 200) <= 0)
            continue;
        for (int i = 0; i < n; i++) {
            if (!(fds[i].revents & POLLIN))
                continue;
            struct sockaddr_storage from;
            socklen_t length = sizeof from;
            char first;
            if (recvfrom(fds[i].fd, &first, 1, MSG_PEEK | MSG_DONTWAIT, (struct sockaddr *)&from, &length) < 0)
                continue;
            int port = loopback_port(&from), proxy = from.ss_family == AF_INET ? udp_port : udp_v6_port;
            if (!port || port != proxy) {
                sockets[fds[i].fd].other = 1;
                continue;
            }
            deliver(fds[i].fd, from.ss_family, sender_v4, sender_v6);
        }
    }
    close(sender_v4);
    close(sender_v6);
    return NULL;
}

int StartIODevice(int control_port)
{
    if (running)
        return 1;
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(control_port) };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    /* The thread looks at running at least every 200 ms. */
    struct timeval timeout = { 0, 200000 };
    setsockopt(sock, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    if (bind(sock, (struct sockaddr *)&address, sizeof address) != 0) {
        fprintf(stderr, "[ClientRunTime] control port %d: %s\n", control_port, strerror(errno));
        close(sock);
        return 0;
    }
    running = 1;
    control_socket = sock;
    pthread_create(&control_thread, NULL, control_loop, (void *)(intptr_t)sock);
    pthread_create(&inbound_thread, NULL, inbound_loop, NULL);
    fprintf(stderr, "[ClientRunTime] IO started, control port %d\n", control_port);
    return 1;
}

void WsoEnableFiltering(int enable)
{
    filtering = enable;
}

void SetPacketAction(int index, int action, int protocol)
{
    fprintf(stderr, "[ClientRunTime] packet %d (protocol %d): %s\n", index, protocol, action_names[action]);
    pthread_mutex_lock(&held_lock);
    if (index == held_index && held_action < 0) {
        held_action = action;
        pthread_cond_broadcast(&held_cond);
    }
    pthread_mutex_unlock(&held_lock);
}

/* Win32 error codes: 0 success, 5 access denied, 2 no such process. path holds MAX_PATH (260). */
int GetProcessPath(char *path, unsigned int pid)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%u/exe", pid);
    ssize_t n = readlink(link, path, 259);
    if (n < 0)
        return errno == EACCES || errno == EPERM ? 5 : 2;
    path[n] = '\0';
    return 0;
}

/* Expands %NAME% from the environment; the user token has no environment of its own here. A name
   that is not set stays as written. Returns 0 when the result does not fit. */
int GetExpandedPath(const char *path, char *destination, int capacity, void *token)
{
    int n = 0;
    while (*path) {
        const char *end = *path == '%' ? strchr(path + 1, '%') : NULL;
        const char *value = NULL;
        if (end) {
            char name[256];
            snprintf(name, sizeof name, "%.*s", (int)(end - path - 1), path + 1);
            value = getenv(name);
        }
        if (value) {
            n += snprintf(destination + n, n < capacity ? capacity - n : 0, "%s", value);
            path = end + 1;
        } else {
            if (n + 1 < capacity)
                destination[n] = *path;
            n++;
            path++;
        }
    }
    if (n >= capacity)
        return 0;
    destination[n] = '\0';
    return 1;
}

/* Starts app_path with the command line as its argument; the process id stands for the handle. */
int StartInteractiveProcess(void *user_token, const char *app_path, const char *command_line, process_information *info)
{
    pid_t pid;
    char *argv[] = { (char *)app_path, (char *)command_line, NULL };
    if (posix_spawn(&pid, app_path, NULL, NULL, argv, environ) != 0)
        return 0;
    info->process = (void *)(intptr_t)pid;
    info->thread = NULL;
    info->process_id = (uint32_t)pid;
    info->thread_id = 0;
    return 1;
}

/* No domain network detection to trigger here. */
void TriggerDomainNetwork(void)
{
    fprintf(stderr, "[ClientRunTime] TriggerDomainNetwork\n");
}

void Quit(void)
{
    if (!running)
        return;
    pthread_mutex_lock(&held_lock);
    running = 0;
    pthread_cond_broadcast(&held_cond);
    pthread_mutex_unlock(&held_lock);
    if (pthread_equal(pthread_self(), control_thread))
        pthread_detach(control_thread);
    else
        pthread_join(control_thread, NULL);
    pthread_join(inbound_thread, NULL);
    fprintf(stderr, "[ClientRunTime] IO stopped\n");
}
