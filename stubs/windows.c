/* Stand-in for the Windows functions that Brinoren calls: kernel32 named events (one copy at a
 * time) and user32 FlashWindowEx. Built as libuser32.so; Mono finds the kernel32 functions through
 * LD_PRELOAD and user32.dll on LD_LIBRARY_PATH. A named event is an abstract Unix socket, so its
 * name vanishes with the process that made it, as a Windows event does. */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

typedef struct {
    int fd, signalled, closed;
    struct sockaddr_un addr;
} event_t;

typedef struct {
    unsigned int cbSize;
    void *hwnd;
    unsigned int dwFlags, uCount, dwTimeout;
} FLASHWINFO;

static event_t *new_event(const char *name)
{
    event_t *e = calloc(1, sizeof *e);
    e->fd = socket(AF_UNIX, SOCK_DGRAM, 0);
    e->addr.sun_family = AF_UNIX;
    strncpy(e->addr.sun_path + 1, name, sizeof e->addr.sun_path - 2);
    return e;
}

static socklen_t addr_len(event_t *e)
{
    return offsetof(struct sockaddr_un, sun_path) + 1 + strlen(e->addr.sun_path + 1);
}

void *CreateEvent(void *attributes, int manual_reset, int initial_state, const char *name)
{
    event_t *e = new_event(name);
    if (bind(e->fd, (struct sockaddr *)&e->addr, addr_len(e)) != 0) {
        close(e->fd);
        free(e);
        return NULL;
    }
    e->signalled = initial_state;
    return e;
}

void *OpenEvent(unsigned int access, int inheritable, const char *name)
{
    event_t *e = new_event(name);
    if (connect(e->fd, (struct sockaddr *)&e->addr, addr_len(e)) != 0) {
        close(e->fd);
        free(e);
        return NULL;
    }
    return e;
}

int SetEvent(event_t *e)
{
    return sendto(e->fd, "", 1, 0, (struct sockaddr *)&e->addr, addr_len(e)) == 1;
}

int ResetEvent(event_t *e)
{
    e->signalled = 0;
    return 1;
}

/* Returns 0 once the event is set, and WAIT_FAILED once its handle is closed or the runtime
 * interrupts the call (the kernel restarts recv after the runtime's other signals). */
unsigned int WaitForSingleObject(event_t *e, unsigned int milliseconds)
{
    char byte;
    while (!e->signalled) {
        if (e->closed || recv(e->fd, &byte, 1, 0) != 1)
            return 0xFFFFFFFF;
        e->signalled = 1;
    }
    return 0;
}

/* Wakes a waiter; the handle's memory is kept, since the waiting thread may still read it. */
int CloseHandle(event_t *e)
{
    e->closed = 1;
    shutdown(e->fd, SHUT_RDWR);
    close(e->fd);
    return 1;
}

int FlashWindowEx(FLASHWINFO *info)
{
    fprintf(stderr, "FlashWindowEx hwnd=%p count=%u\n", info->hwnd, info->uCount);
    return 1;
}
