/*
 * Stand-in for a serial adapter's modem lines and parity, loaded with LD_PRELOAD (see stubs/serial).
 * A pseudo-terminal has no DTR/RTS lines and drops PARENB, so the real SerialPort fails on it.
 * This keeps the modem-line bits and the parity bits per descriptor, and hands all else on.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

#define MAX_FD 4096

static int lines[MAX_FD];          /* TIOCM_* bits set through TIOCMSET, TIOCMBIS and TIOCMBIC */
static tcflag_t parity[MAX_FD];    /* PARENB and PARODD as last asked for by tcsetattr */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (fd >= 0 && fd < MAX_FD) {
        int *bits = arg;
        switch (request) {
        case TIOCMGET: *bits = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *bits; return 0;
        case TIOCMBIS: lines[fd] |= *bits; return 0;
        case TIOCMBIC: lines[fd] &= ~*bits; return 0;
        }
    }
    if (!next)
        next = dlsym(RTLD_NEXT, "ioctl");
    return next(fd, request, arg);
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*next)(int, int, const struct termios *);
    struct termios plain = *settings;

    if (fd >= 0 && fd < MAX_FD)
        parity[fd] = settings->c_cflag & (PARENB | PARODD);
    plain.c_cflag &= ~(PARENB | PARODD);
    if (!next)
        next = dlsym(RTLD_NEXT, "tcsetattr");
    return next(fd, actions, &plain);
}

int tcgetattr(int fd, struct termios *settings)
{
    static int (*next)(int, struct termios *);
    if (!next)
        next = dlsym(RTLD_NEXT, "tcgetattr");
    int result = next(fd, settings);
    if (result == 0 && fd >= 0 && fd < MAX_FD)
        settings->c_cflag |= parity[fd];
    return result;
}
