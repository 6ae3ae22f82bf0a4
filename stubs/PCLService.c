/*
 * Stand-in for the pinpad vendor's PCLService.dll, and for the pinpad behind it, on machines
 * that have neither. Only the functions that src/ calls. A bridge listens on its TCP port on all
 * addresses; the stand-in pinpad behind it sends back every message it receives, byte for byte,
 * until the peer closes, and logs each on stderr with its port.
 */
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define SERIAL "00000000123456789"

static int running = 0;
static int bridges[65536]; /* listening socket + 1 of each bridged port, 0 when not bridged */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int startPclService(void) { running = 1; return 1; }

int stopPclService(void) { running = 0; return 1; }

int serverStatus(char *result)
{
    strcpy(result, running ? "1" : "0");
    return 1;
}

int getFullSerialNumber(char *fullSN, unsigned int fullSNSize)
{
    if (!running)
        return 0;
    snprintf(fullSN, fullSNSize, "%s", SERIAL);
    return 1;
}

static void *pinpad(void *arg)
{
    int port = (int)(long)arg, peer, n;
    char buf[4096];

    while ((peer = accept(bridges[port] - 1, NULL, NULL)) >= 0) {
        while ((n = recv(peer, buf, sizeof buf, 0)) > 0) {
            fprintf(stderr, "pinpad %d: [%.*s]\n", port, n, buf);
            if (send(peer, buf, n, MSG_NOSIGNAL) != n)
                break;
        }
        close(peer);
    }
    return NULL;
}

int addDynamicBridge(int port, int direction)
{
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_ANY) };
    int fd, on = 1, result = -1;
    pthread_t thread;

    (void)direction;
    if (!running || port <= 0 || port > 65535)
        return -1;
    pthread_mutex_lock(&lock);
    if (bridges[port]) {
        result = -2;
    } else if ((fd = socket(AF_INET, SOCK_STREAM, 0)) >= 0) {
        addr.sin_port = htons(port);
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
        if (bind(fd, (struct sockaddr *)&addr, sizeof addr) == 0 && listen(fd, 8) == 0) {
            bridges[port] = fd + 1;
            pthread_create(&thread, NULL, pinpad, (void *)(long)port);
            pthread_detach(thread);
            result = 0;
        } else {
            close(fd);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
