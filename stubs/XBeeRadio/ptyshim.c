/* Stands in for the modem-control lines of a real serial port (DTR, RTS, CTS...), which a pseudo-terminal lacks.
   Mono's SerialPort.Open() sets DTR/RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC; on a pty those ioctls fail with
   ENOTTY and Open() throws. Preloaded (LD_PRELOAD=.../libptyshim.so), this makes them succeed on any tty that has no
   modem lines (TIOCMGET then reports no lines set). Every other ioctl, and every other file, is left alone.
   Build: cc -shared -fPIC -o libptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;
    int r, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        saved = errno;
        if (isatty(fd)) {
            if (request == TIOCMGET && arg)
                *(int *)arg = 0;
            return 0;
        }
        errno = saved;
    }
    return r;
}
