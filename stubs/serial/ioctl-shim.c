/* Stand-in part of the serial line: a pty has no modem lines, and Mono's SerialPort.Open fails on
 * one with "Inappropriate ioctl for device" when it sets RTS. Loaded with LD_PRELOAD, this answers 0
 * where ioctl with TIOCMBIS, TIOCMBIC, TIOCMGET or TIOCMSET fails with ENOTTY. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMBIS || request == TIOCMBIC
            || request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
