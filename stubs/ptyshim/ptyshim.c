/*
 * Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD under Mono.
 * Mono's SerialPort asks for and sets the DTR/RTS modem bits (TIOCMGET, TIOCMSET, TIOCMBIS,
 * TIOCMBIC); a pseudo-terminal has none and answers ENOTTY, which makes SerialPort.Open fail.
 * Only for those four requests, and only when the real call fails with ENOTTY, this answers
 * success with all modem bits clear. Every other ioctl goes to the C library unchanged.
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
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && argument)
            *(int *)argument = 0;
        errno = 0;
        return 0;
    }
    return result;
}
