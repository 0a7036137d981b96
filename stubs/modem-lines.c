/*
 * Stand-in for a serial device's modem lines, part of the stand-in serial device that
 * stubs/serial-device.sh sets up. A pty has no modem lines, so the modem-line ioctls fail on it
 * with ENOTTY. Loaded through LD_PRELOAD, this answers only those failures: TIOCMGET reports DSR,
 * CTS and CD set, and TIOCMSET, TIOCMBIS and TIOCMBIC succeed. Every other call passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            return 0;
        }

        if (request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        {
            return 0;
        }
    }

    return result;
}
