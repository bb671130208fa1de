/*
 * Stand-in for the modem lines of a serial port, for talking to the device stand-in over a Linux
 * pseudo-terminal. Pseudo-terminals have no modem lines, so TIOCMGET, TIOCMSET, TIOCMBIS and
 * TIOCMBIC fail there with ENOTTY. Loaded with LD_PRELOAD, this ioctl() passes every call on to
 * libc's and turns only that failure into success, TIOCMGET reporting DTR, RTS, CTS, DSR and CD.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, void *);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
