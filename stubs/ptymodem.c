/*
 * STAND-IN for a serial device's modem lines, for the tests only (LD_PRELOAD). The SECS-I tests
 * run over a socat pseudo-terminal pair instead of a serial cable; Mono's SerialPort.Open sets
 * DTR/RTS through the modem-line ioctls, which a pty refuses with ENOTTY. This library answers
 * TIOCMGET (no lines set), TIOCMSET, TIOCMBIS and TIOCMBIC with success where the device says
 * ENOTTY; every other call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
