/*
 * Stand-in for the native FoxTool64/FoxTool32 library (Windows Bluetooth sockets) that
 * FoxToolInterop calls. Mono loads it as libFoxTool64.so from the program's folder.
 *
 * Bluetooth links are TCP links on 127.0.0.1. Each process's own Bluetooth address is the
 * setting STUBS_BT_ADDRESS (default 00:11:22:33:44:55). ServerListen records its port and
 * service GUID in the stand-ins' shared state folder (STUBS_STATE_DIR, default
 * $TMPDIR/connect2-stubs) as bluetooth/<address>; ClientConnect looks the peer up there and
 * first sends its own address, so that GetPeerBthAddress can answer on both ends.
 * IsBthEnabled reads radios/Bluetooth in the same folder: on unless it says Off.
 * Every call returns 0 on success, except SocketSend/SocketRecv (byte counts, -1 on error).
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#define ADDRESS_LENGTH 12

typedef void (*logger_callback)(const char *log);

/* A link or a server. Never freed: a read thread may still hold it after close. */
typedef struct
{
    int fd;
    char address[ADDRESS_LENGTH + 1];
} endpoint;

static logger_callback logger = NULL;

static void log_line(const char *format, ...)
{
    char line[512];
    va_list args;
    if (logger == NULL)
        return;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    logger(line);
}

static void state_path(char *path, size_t size, const char *folder, const char *name)
{
    const char *root = getenv("STUBS_STATE_DIR");
    char base[400];
    if (root == NULL || *root == '\0')
    {
        const char *tmp = getenv("TMPDIR");
        snprintf(base, sizeof base, "%s/connect2-stubs", tmp != NULL && *tmp != '\0' ? tmp : "/tmp");
        root = base;
    }
    mkdir(root, 0777);
    snprintf(path, size, "%s/%s", root, folder);
    mkdir(path, 0777);
    snprintf(path, size, "%s/%s/%s", root, folder, name);
}

/* Keeps the hex digits of an address, upper case: "00:1a:7d:da:71:13" gives "001A7DDA7113". */
static void normalize(const char *address, char *out)
{
    int n = 0;
    for (; address != NULL && *address != '\0' && n < ADDRESS_LENGTH; address++)
        if (isxdigit((unsigned char)*address))
            out[n++] = (char)toupper((unsigned char)*address);
    out[n] = '\0';
}

static void own_address(char *out)
{
    const char *address = getenv("STUBS_BT_ADDRESS");
    normalize(address != NULL && *address != '\0' ? address : "00:11:22:33:44:55", out);
}

static int send_all(int fd, const void *buffer, int length)
{
    int sent = 0;
    while (sent < length)
    {
        ssize_t n = send(fd, (const char *)buffer + sent, (size_t)(length - sent), MSG_NOSIGNAL);
        if (n <= 0)
            return -1;
        sent += (int)n;
    }
    return sent;
}

static int recv_all(int fd, void *buffer, int length)
{
    int got = 0;
    while (got < length)
    {
        ssize_t n = recv(fd, (char *)buffer + got, (size_t)(length - got), 0);
        if (n <= 0)
            return -1;
        got += (int)n;
    }
    return got;
}

static endpoint *new_endpoint(int fd, const char *address)
{
    endpoint *e = calloc(1, sizeof *e);
    e->fd = fd;
    snprintf(e->address, sizeof e->address, "%s", address);
    return e;
}

static void close_endpoint(endpoint **e)
{
    if (e == NULL || *e == NULL)
        return;
    if ((*e)->fd >= 0)
    {
        shutdown((*e)->fd, SHUT_RDWR);
        close((*e)->fd);
        (*e)->fd = -1;
    }
    *e = NULL;
}

int Initialize(logger_callback callback)
{
    char address[ADDRESS_LENGTH + 1];
    logger = callback;
    own_address(address);
    log_line("FoxTool stand-in initialized, local address %s", address);
    return 0;
}

int GetBthAddress(char *address)
{
    char own[ADDRESS_LENGTH + 1];
    own_address(own);
    sprintf(address, "%.2s:%.2s:%.2s:%.2s:%.2s:%.2s", own, own + 2, own + 4, own + 6, own + 8, own + 10);
    return 0;
}

int GetPeerBthAddress(endpoint *link, char *address)
{
    if (link == NULL)
        return -1;
    strcpy(address, link->address);
    return 0;
}

int IsBthEnabled(void)
{
    char path[512], state[16] = "";
    FILE *file;
    state_path(path, sizeof path, "radios", "Bluetooth");
    file = fopen(path, "r");
    if (file != NULL)
    {
        if (fgets(state, sizeof state, file) == NULL)
            state[0] = '\0';
        fclose(file);
    }
    return strncmp(state, "Off", 3) != 0;
}

int ServerListen(endpoint **server, const char *serviceGuid)
{
    struct sockaddr_in addr;
    socklen_t length = sizeof addr;
    char own[ADDRESS_LENGTH + 1], path[512], temp[520];
    FILE *file;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0
        || getsockname(fd, (struct sockaddr *)&addr, &length) != 0)
    {
        log_line("ServerListen failed: %s", strerror(errno));
        if (fd >= 0)
            close(fd);
        return -1;
    }
    own_address(own);
    state_path(path, sizeof path, "bluetooth", own);
    snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    file = fopen(temp, "w");
    if (file == NULL)
    {
        close(fd);
        return -1;
    }
    fprintf(file, "%d %s\n", ntohs(addr.sin_port), serviceGuid);
    fclose(file);
    rename(temp, path);
    *server = new_endpoint(fd, own);
    log_line("ServerListen %s on port %d", own, ntohs(addr.sin_port));
    return 0;
}

int ServerAccept(endpoint *server, endpoint **newSocket)
{
    char peer[ADDRESS_LENGTH + 1];
    while (server != NULL && server->fd >= 0)
    {
        int fd = accept(server->fd, NULL, NULL);
        if (fd < 0)
        {
            if (errno == EINTR)
                continue;
            return -1;
        }
        if (recv_all(fd, peer, ADDRESS_LENGTH) != ADDRESS_LENGTH)
        {
            close(fd);
            continue;
        }
        peer[ADDRESS_LENGTH] = '\0';
        *newSocket = new_endpoint(fd, peer);
        log_line("ServerAccept from %s", peer);
        return 0;
    }
    return -1;
}

int ServerClose(endpoint **server)
{
    char path[512];
    if (server == NULL || *server == NULL)
        return -1;
    state_path(path, sizeof path, "bluetooth", (*server)->address);
    unlink(path);
    close_endpoint(server);
    return 0;
}

int ClientConnect(endpoint **link, const char *address, const char *serviceGuid)
{
    char peer[ADDRESS_LENGTH + 1], own[ADDRESS_LENGTH + 1], path[512], guid[128] = "";
    int port = 0, fd;
    struct sockaddr_in addr;
    FILE *file;
    normalize(address, peer);
    state_path(path, sizeof path, "bluetooth", peer);
    file = fopen(path, "r");
    if (file == NULL)
        return -1;
    if (fscanf(file, "%d %127s", &port, guid) != 2)
        port = 0;
    fclose(file);
    if (port == 0 || strcmp(guid, serviceGuid) != 0)
        return -1;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    addr.sin_port = htons((unsigned short)port);
    fd = socket(AF_INET, SOCK_STREAM, 0);
    own_address(own);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || send_all(fd, own, ADDRESS_LENGTH) != ADDRESS_LENGTH)
    {
        if (fd >= 0)
            close(fd);
        return -1;
    }
    *link = new_endpoint(fd, peer);
    log_line("ClientConnect to %s", peer);
    return 0;
}

int SocketSend(endpoint *link, const unsigned char *content, int length)
{
    if (link == NULL || link->fd < 0)
        return -1;
    return send_all(link->fd, content, length);
}

int SocketRecv(endpoint *link, unsigned char *buffer, int length)
{
    if (link == NULL || link->fd < 0)
        return -1;
    return (int)recv(link->fd, buffer, (size_t)length, 0);
}

int SocketClose(endpoint **link)
{
    close_endpoint(link);
    return 0;
}
