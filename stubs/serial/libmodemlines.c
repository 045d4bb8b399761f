/*
 * Stand-in for a serial port's modem lines on a pseudo-terminal.
 *
 * Mono's SerialPort reads and sets RTS, DTR, CTS, DSR and CD with ioctl, which a pty refuses
 * ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, this library keeps those lines
 * for each pty descriptor itself, so the calls succeed; every other ioctl goes to the system.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FDS 1024

static int lines[MAX_FDS];

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof(name)) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    if (fd >= 0 && fd < MAX_FDS &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) &&
        is_pty(fd)) {
        int *value = (int *)arg;
        switch (request) {
        case TIOCMGET: *value = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; break;
        case TIOCMSET: lines[fd] = *value; break;
        case TIOCMBIS: lines[fd] |= *value; break;
        case TIOCMBIC: lines[fd] &= ~*value; break;
        }
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
