/* Stand-in for a USB serial cable's modem lines (not part of GalteTix).
 * Mono's SerialPort.Open sets DTR/RTS with TIOCMGET/TIOCMSET, and a pseudo-terminal has no such
 * lines, so Open throws "Inappropriate ioctl for device". Preloaded (LD_PRELOAD), this library
 * lets just those modem-line ioctls succeed on a terminal that refuses them (TIOCMGET reports no
 * line set); every other call passes through unchanged.
 * Build: gcc -shared -fPIC -o libptyline.so ptyline.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
