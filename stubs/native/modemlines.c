/*
 * STAND-IN for the USB-RS-485 adapter's modem lines, loaded with LD_PRELOAD. Mono's
 * SerialPort.Open sets DTR and RTS with the modem ioctls, which a pseudo-terminal (the module
 * stand-in's port) refuses with ENOTTY. Where the real ioctl refuses one of the four modem
 * requests that way, this answers it with success (TIOCMGET reports no lines set); every other
 * call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list list;
    void *argument;
    int result;
    va_start(list, request);
    argument = va_arg(list, void *);
    va_end(list);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real(fd, request, argument);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && argument) *(int *)argument = 0;
        errno = 0;
        return 0;
    }
    return result;
}
